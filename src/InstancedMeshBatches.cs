/*
 * Collects repeated mesh draws under an anchor transform and draws them every frame with Unity's
 * Graphics API. Register pools the draws by mesh and material set, sorts each pool and splits it
 * into chunks with precomputed anchor-space bounds. Draw walks all groups under a lock and drops
 * groups whose anchor is gone. It rebuilds world matrices only when the anchor moves, culls chunks
 * against the main camera's frustum, and picks the layer, materials and shadow modes for
 * first-person items. Clear empties the list, and ViewReport, when set, receives a text line each
 * time a group's view changes.
 */
using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeVisual
{
    // Draws repeated mod meshes in instanced batches: every draw under one anchor with the same mesh, materials and shadow flags becomes a group, split into chunks Unity can submit in one call.
    public static class InstancedMeshBatches
    {
        /// <summary>
        /// Chunk counts round up: 2500 matrices give (2500 + 1022) / 1023 = 3 chunks of 1023, 1023
        /// and 454.
        /// </summary>
        public const int ChunkSize = 1023;

        /// <summary>
        /// Cached from Camera.main and fetched again while it compares null, so a destroyed camera
        /// is replaced on a later frame.
        /// </summary>
        private static Camera _camera;
        private static readonly List<Group> Groups = new();
        /// <summary>
        /// Reused by every Draw call for the six frustum planes, so no new array is made each
        /// frame.
        /// </summary>
        private static readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Plane> Planes = new(6);

        // Unity takes at most 1023 matrices per instanced call, so each chunk holds up to that many, with its bounds for culling.
        private sealed class Chunk
        {
            internal int Count;
            internal readonly Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Matrix4x4> World = new(ChunkSize);
            internal Matrix4x4[] Local = Array.Empty<Matrix4x4>();
            internal Bounds LocalBounds, WorldBounds;
        }

        private sealed class Group
        {
            internal Transform Anchor;
            internal Mesh Mesh;
            internal Material[] Materials = Array.Empty<Material>(), FirstPerson;
            internal bool[] ShadowOnly;
            /// <summary>
            /// SeenLayer starts at -1, which no layer matches, so the first Draw always looks up
            /// the owning item.
            /// </summary>
            internal int SubMeshes, SeenLayer = -1;
            internal bool OnFirstPersonItem, Instanced;
            internal ItemEquippable Item;
            /// <summary>
            /// Null means the group follows the anchor object's current layer.
            /// </summary>
            internal int? Layer;
            internal Chunk[] Chunks = Array.Empty<Chunk>();
            /// <summary>
            /// Last and HasLast hold the anchor matrix used for the current world matrices.
            /// </summary>
            internal Matrix4x4 Last;
            internal bool HasLast;
            internal GameObject AnchorObject;
        }

        public static void Register(Transform anchor, List<InstancedDraw> draws, int? layer = null, bool instanced = true)
        {
            // Keyed by the native pointer, since Il2CppInterop may wrap the same Unity object in different C# objects.
            var pooled = new Dictionary<(nint Mesh, Material[] Materials, bool[] Shadow), List<Matrix4x4>>();

            foreach (InstancedDraw draw in draws)
            {
                if (draw.Mesh == null) continue;
                // Value-tuple equality compares the two arrays by reference, so draws pool
                // together only when they share the same materials and shadow-flag array
                // instances.
                var key = (draw.Mesh.Pointer, draw.Materials, draw.ShadowOnly);
                if (!pooled.TryGetValue(key, out List<Matrix4x4> locals)) pooled[key] = locals = new();
                locals.Add(draw.Local);
            }

            foreach (InstancedDraw draw in draws)
            {
                // Remove succeeds only for the first draw of each key, so later draws with that
                // key are skipped and each pool becomes exactly one group.
                if (draw.Mesh == null || !pooled.Remove((draw.Mesh.Pointer, draw.Materials, draw.ShadowOnly), out List<Matrix4x4> locals)) continue;

                if (instanced) foreach (Material material in draw.Materials) if (material != null) material.enableInstancing = true;

                // Sorting by x translation gives each chunk a contiguous range of x positions.
                locals.Sort((a, b) => a.m03.CompareTo(b.m03));
                var chunks = new Chunk[(locals.Count + ChunkSize - 1) / ChunkSize];
                for (int c = 0; c < chunks.Length; c++)
                {
                    var chunk = chunks[c] = new Chunk { Count = Math.Min(ChunkSize, locals.Count - c * ChunkSize) };
                    chunk.Local = new Matrix4x4[chunk.Count];
                    locals.CopyTo(c * ChunkSize, chunk.Local, 0, chunk.Count);
                    // Bounds are built around the identity matrix, so they sit in anchor space;
                    // Draw only moves them with the anchor.
                    chunk.LocalBounds = Enclose(draw.Mesh.bounds, chunk.Local, chunk.Count, Matrix4x4.identity);
                    // These world matrices are placeholders: HasLast starts false, so the first
                    // Draw overwrites them with anchor-transformed values.
                    for (int k = 0; k < chunk.Count; k++) chunk.World[k] = chunk.Local[k];

                }

                lock (Groups) Groups.Add(new Group { Anchor = anchor, Mesh = draw.Mesh, Materials = draw.Materials,
                    ShadowOnly = draw.ShadowOnly, Chunks = chunks,
                    SubMeshes = Math.Min(draw.Mesh.subMeshCount, draw.Materials.Length), Layer = layer, Instanced = instanced });
            }
        }

        public static void Draw()
        {
            lock (Groups)
            {
                if (Groups.Count == 0) return;

                if (_camera == null) _camera = Camera.main;
                if (_camera != null) GeometryUtility.CalculateFrustumPlanes(_camera, Planes);

                // Iterating backwards lets RemoveAt drop a group without skipping the next one.
                for (int g = Groups.Count - 1; g >= 0; g--)
                {
                    Group group = Groups[g];
                    // A group dies with its anchor.
                    if (NativeObjects.Gone(group.Anchor)) { Groups.RemoveAt(g); continue; }

                    GameObject gameObject = group.AnchorObject ??= group.Anchor.gameObject;
                    if (!gameObject.activeInHierarchy) continue;

                    int layer = group.Layer ?? gameObject.layer;
                    ItemEquippable item = group.Item;
                    // The item is looked up again only when the layer changes or the cached item
                    // has been destroyed. Otherwise only its first-person flag is polled.
                    if (layer != group.SeenLayer || (item != null && NativeObjects.Gone(item)))
                    {
                        group.SeenLayer = layer;
                        // The owning item, if any, is looked up among the anchor's parents.
                        item = group.Item = group.Anchor.GetComponentInParent<ItemEquippable>();
                        group.OnFirstPersonItem = item != null && item.IsFirstPerson;
                        // A report is sent only when an owning item is found.
                        if (item != null) ReportView(group, group.OnFirstPersonItem && group.Layer == null ? GunMount.FirstPersonLayer : layer);
                    }
                    else if (item != null)
                    {
                        bool first = item.IsFirstPerson;
                        if (first != group.OnFirstPersonItem)
                        {
                            group.OnFirstPersonItem = first;
                            ReportView(group, first && group.Layer == null ? GunMount.FirstPersonLayer : layer);
                        }
                    }

                    // A first-person item is drawn on the first-person layer unless the group has a fixed layer.
                    if (group.OnFirstPersonItem && group.Layer == null) layer = GunMount.FirstPersonLayer;
                    // A group counts as first-person either through its item or because it already
                    // sits on the first-person layer.
                    bool firstPerson = group.OnFirstPersonItem || layer == GunMount.FirstPersonLayer;
                    // First-person materials are converted once and cached on the group.
                    var materials = !firstPerson ? group.Materials : group.FirstPerson ??= Array.ConvertAll(group.Materials, LitMaterial.FirstPerson);
                    int subMeshes = group.SubMeshes;

                    Matrix4x4 outer = group.Anchor.localToWorldMatrix;
                    // On the first frame, or when the anchor matrix differs from the last one,
                    // every chunk is rebuilt below.
                    bool moved = !group.HasLast || !Vec.Same(outer, group.Last);
                    if (moved) { group.Last = outer; group.HasLast = true; }

                    foreach (Chunk chunk in group.Chunks)
                    {
                        // World matrices and bounds are only recomputed when the anchor has moved.
                        if (moved)
                        {
                            for (int k = 0; k < chunk.Count; k++) chunk.World[k] = Vec.Multiply(outer, chunk.Local[k]);
                            // Only the chunk's anchor-space bounds are moved, not every instance,
                            // so this costs one encapsulation per chunk.
                            chunk.WorldBounds = Transformed(chunk.LocalBounds, outer);
                        }

                        // A chunk outside the camera's view is skipped.
                        if (_camera != null && !GeometryUtility.TestPlanesAABB(Planes, chunk.WorldBounds))
                            continue;

                        for (int sub = 0; sub < subMeshes; sub++)
                        {
                            Material material = materials[sub];
                            if (material == null) continue;

                            // With no shadow-flag array, every submesh draws normally.
                            bool shadow = group.ShadowOnly?[sub] ?? false;
                            // A first-person draw casts no shadow and receives none, unless it
                            // is shadow-only.
                            bool visual = !firstPerson;
                            var casting = shadow ? ShadowCastingMode.ShadowsOnly : visual ? ShadowCastingMode.On : ShadowCastingMode.Off;
                            // The instanced path submits a whole chunk in one call. Otherwise each
                            // instance gets its own DrawMesh with the same casting mode, shadow
                            // receiving and layer.
                            if (group.Instanced) Graphics.DrawMeshInstanced(group.Mesh, sub, material, chunk.World, chunk.Count,
                                null, casting, visual, layer);
                            else
                                for (int k = 0; k < chunk.Count; k++)
                                    Graphics.DrawMesh(group.Mesh, chunk.World[k], material, layer, null, sub, null, casting, visual);
                        }
                    }
                }
            }
        }

        public static void Clear()
        {
            // This drops every group, including those whose anchors still exist.
            lock (Groups) Groups.Clear();
        }

        public static Action<string> ViewReport { get; set; }
        /// <summary>
        /// The message names the anchor, its parent or "none", the layer being reported and the
        /// first-person flag.
        /// </summary>
        private static void ReportView(Group group, int layer)
            => ViewReport?.Invoke($"model-draw-view: anchor={group.Anchor.name} parent={(group.Anchor.parent != null ? group.Anchor.parent.name : "none")}"
                + $" layer={layer} firstPerson={group.OnFirstPersonItem}");

        private static Bounds Enclose(Bounds mesh, Matrix4x4[] matrices, int count, Matrix4x4 outer)
        {
            var bounds = default(Bounds);
            int encapsulated = 0;
            // Each matrix places one copy of the mesh bounds, and all copies are merged into a
            // single box.
            for (int k = 0; k < count; k++) Models.Encapsulate(ref bounds, ref encapsulated, Vec.Multiply(outer, matrices[k]), mesh);
            return bounds;
        }

        private static Bounds Transformed(Bounds local, Matrix4x4 matrix)
        {
            var bounds = default(Bounds);
            int encapsulated = 0;
            // This encapsulates the whole local box under one matrix instead of merging
            // per-instance boxes.
            Models.Encapsulate(ref bounds, ref encapsulated, matrix, local);
            return bounds;
        }
    }
}
