/*
 * Keeps a registry of named models filled from bundles, and puts them on show over native game
 * objects. Dress spawns a model as a child of a native object, hides the native meshes through
 * HeldOff, and can stretch the model to the native's length. The Dressed result is later used to
 * catch late meshes or to undo everything. Most other entry points check their arguments and hand
 * off to pose, rig and first-person classes. Hides, shows and placements are reported to Recording
 * whenever it is watched.
 */
using System;
using Il2CppInterop.Runtime;
using ForgeCore;
using Player;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// By default the native meshes are hidden, no length fit is made, the scale cap is 2, the native's
/// layer is copied, and no extra rotation is applied.
/// </summary>
public sealed class DressOptions
{
    /// <summary>
    /// Dress uses this shared instance when it is given null options, so setting one of its
    /// properties changes every such call.
    /// </summary>
    public static readonly DressOptions Default = new();

    public bool HideNative { get; set; } = true;
    public bool FitLength { get; set; }
    /// <summary>
    /// This is the upper clamp for FitTo's scale. Values below 1 act as 1, so a fit never shrinks
    /// the model.
    /// </summary>
    public float MaxScale { get; set; } = 2f;
    public string? Name { get; set; }
    public bool Layer { get; set; } = true;
    /// <summary>
    /// Applied after the native's rotation (anchor.rotation * Rotation), which makes it a turn in
    /// the native's own frame.
    /// </summary>
    public Quaternion Rotation { get; set; } = Quaternion.identity;
}

public static class Models
{
    /// <summary>
    /// Keyed by model name. Add returns a refusal text, or null when the entry was stored.
    /// </summary>
    private static readonly NameTable<ModelHandle> All = new();

    public static ModelHandle? Get(string name)
    {
        // A name that is not registered returns null. The error is logged only when Missing.First
        // returns true, and ErrorOnce further limits repeats under its fixed key.
        if (All.TryGet(name, out ModelHandle? model)) return model;
        if (Missing.First("model", name))
            Plugin.Logger.ErrorOnce("visual-has-no-model-model", "ForgeVisual has no model " + name + ": " + Missing.Why(name, Bundles.Known, "model") + ".");
        return null;
    }

    public static System.Collections.Generic.IReadOnlyList<string> Names => All.Names;

    internal static void Index(BundleHandle bundle)
    {
        foreach (ModelHandle model in bundle.AllModels)
        {
            // A refused model is logged and left out, and the loop still registers the rest of the
            // bundle.
            string? refusal = All.Add(model.Name, model);
            if (refusal != null)
                Plugin.Logger.ErrorOnce("visual-model-not-added", "ForgeVisual model " + model.Name + " not added: " + refusal + ".");
        }
    }

    /// <summary>Puts a Forge-model under a native item or enemy and swaps out its mesh. The native
    /// object keeps every script attached; only its meshes stop drawing.
    /// Null if the model could not be spawned.</summary>
    public static Dressed? Dress(GameObject native, ModelHandle look, DressOptions? options)
    {
        // WasCollected also rejects a managed wrapper whose native Unity object has already gone.
        if (native == null || native.WasCollected) throw new ArgumentNullException(nameof(native));
        if (look == null) throw new ArgumentNullException(nameof(look));
        options ??= DressOptions.Default;

        Transform anchor = native.transform;
        Bounds original = default;
        // The native is measured before anything is spawned, so the new child cannot count toward
        // its size. Thanks to &&, NativeBounds runs only when FitLength is set, and wantFit ends
        // up false when the native has no measurable mesh.
        bool wantFit = options.FitLength && NativeBounds(anchor, null, out original);

        // The instance is parented under the native at the native's own position. This is why the
        // hide filter below must spare the instance's subtree.
        GameObject? instance = look.Spawn(anchor.position, anchor.rotation * options.Rotation, anchor);
        // Make returns null when the bundle cannot be prepared. Nothing has been hidden yet at
        // this point, so there is nothing to restore.
        if (instance == null) return null;
        instance.name = options.Name ?? ("ForgeVisual." + look.Name);

        float scale = 1f;
        var hidden = new System.Collections.Generic.List<Renderer>();
        if (options.HideNative)
            HideRenderers(anchor, r => !IsMesh(r) || r.transform.IsChildOf(instance.transform), hidden);

        // The fit runs after the instance exists, because FitTo measures and moves it. Without a
        // fit, the reported scale stays 1.
        if (wantFit) scale = FitTo(instance, anchor, original, options.MaxScale);
        if (options.Layer) SetLayer(instance.transform, native.layer);
        // The hidden list now belongs to the Dressed value. Its Undo and HideLate both work on
        // this same list.
        return new Dressed(native, instance, hidden, scale);
    }

    /// <summary>Shows a Forge-model as the local player's own, in first person.</summary>
    public static FirstPersonWear? WearFirstPerson(global::Player.PlayerAgent agent, ModelHandle look, FirstPersonWearOptions? options)
    {
        if (agent == null || agent.WasCollected) throw new ArgumentNullException(nameof(agent));
        if (look == null) throw new ArgumentNullException(nameof(look));
        // Unlike Dress, a null options value is refused here rather than given a default.
        if (options == null) throw new ArgumentNullException(nameof(options));
        return FirstPersonWear.Build(agent, look, options);
    }

    public static PoseTarget? ReadPoseTarget(Transform root, SkinnedMeshRenderer skin, System.Collections.Generic.IReadOnlyList<PoseLink> links, string label)
    {
        if (root == null || root.WasCollected) throw new ArgumentNullException(nameof(root));
        if (skin == null || skin.WasCollected) throw new ArgumentNullException(nameof(skin));
        // Only root and skin are checked here. The links are passed to PoseTarget.Read as given.
        return PoseTarget.Read(root, skin, links, label);
    }

    /// <summary>Lays a Forge-model's matching bones under the body skeleton.</summary>
    public static PoseCopy? CopyPose(
        Animator body,
        PoseTarget target,
        System.Collections.Generic.IReadOnlyList<PoseReach> reach,
        string label) => target == null ? throw new ArgumentNullException(nameof(target)) : reach == null ? throw new ArgumentNullException(nameof(reach)) : PoseCopy.Bind(body, target, reach, label);

    /// <summary>Lays a Forge-model's matching bones under a body's skeleton.</summary>
    public static PoseCopy? CopyPose(Transform body, System.Collections.Generic.IReadOnlyList<Transform> bones, System.Collections.Generic.IReadOnlyList<Matrix4x4> rest, Animator? animator, PoseTarget target, string label)
    {
        if (body == null || body.WasCollected) throw new ArgumentNullException(nameof(body));
        // The bones, rest poses and animator are not checked here and go to PoseCopy.Bind
        // unchanged.
        if (target == null) throw new ArgumentNullException(nameof(target));
        return PoseCopy.Bind(body, bones, rest, animator, target, label);
    }

    public static HeldMirror? MirrorHeld(PlayerAgent agent, int layer, string label)
    {
        if (agent == null || agent.WasCollected) throw new ArgumentNullException(nameof(agent));
        return new HeldMirror(agent, layer, label);
    }

    public static BodyClipRig? BodyClipRig(Transform root, GameObject animated, string rootBone, string label)
    {
        if (root == null || root.WasCollected) throw new ArgumentNullException(nameof(root));
        if (animated == null || animated.WasCollected) throw new ArgumentNullException(nameof(animated));
        // The method has the same name as the type it builds, so the type is named with its
        // namespace.
        return ForgeVisual.BodyClipRig.Create(root, animated, rootBone, label);
    }

    public static BodyClip? BindBodyClip(global::Player.PlayerAgent agent, BodyClipRig? rig, BodyClipOptions? options)
    {
        if (agent == null || agent.WasCollected) throw new ArgumentNullException(nameof(agent));
        if (rig == null) throw new ArgumentNullException(nameof(rig));
        // A null options value becomes a fresh default BodyClipOptions for each call.
        return ForgeVisual.BodyClip.Bind(agent, rig, options ?? new BodyClipOptions());
    }

    /// <summary>Puts a player's body under a pose.</summary>
    public static JointPlayer? BindJoints(PlayerAgent agent)
    {
        if (agent == null || agent.WasCollected) throw new ArgumentNullException(nameof(agent));
        // The IK pause callback closes over this agent and is asked for each set of bones. The
        // refusal text is thrown away, so a failure shows only as null. A null Owner leaves the
        // label as just "player ".
        JointPlayer? joints = JointPlayer.Bind(agent.AnimatorBody, bones => IkPause.Of(agent, bones), "player " + agent.Owner?.Lookup, out _, RigShape.Body);
        // Reports is switched on only in the player and enemy overloads. The Animator and RigMap
        // overloads leave it at its default.
        if (joints != null) joints.Reports = true;
        return joints;
    }

    /// <summary>Puts an enemy's body under a pose.</summary>
    public static JointPlayer? BindJoints(Enemies.EnemyAgent enemy, out string? refusal)
    {
        if (enemy == null || enemy.WasCollected) throw new ArgumentNullException(nameof(enemy));
        // Enemies get no IK pause, and the refusal reason is handed back to the caller.
        JointPlayer? joints = JointPlayer.Bind(enemy.Anim, _ => IkPause.None, "enemy " + enemy.GlobalID, out refusal, RigShape.Body);
        if (joints != null) joints.Reports = true;
        return joints;
    }

    /// <summary>Any animator's body.</summary>
    public static JointPlayer? BindJoints(Animator body, string label, out string? refusal)
    {
        if (body == null || body.WasCollected) throw new ArgumentNullException(nameof(body));
        return JointPlayer.Bind(body, _ => IkPause.None, label, out refusal, RigShape.Body);
    }

    /// <summary>The local player's own arms and held weapon in first person.</summary>
    public static FirstPersonArms? BindFirstPersonArms(PlayerAgent agent)
    {
        if (agent == null || agent.WasCollected) throw new ArgumentNullException(nameof(agent));
        return FirstPersonArms.Build(agent);
    }

    /// <summary>Whether the local player's own arms are ready.</summary>
    public static bool FirstPersonArmsReady(PlayerAgent? agent) => agent != null && !agent.WasCollected && FirstPersonArms.Ready(agent);

    /// <summary>Shows the local player's own body.</summary>
    public static OwnBodyView? ShowOwnBody(PlayerAgent agent, OwnBodyOptions? options = null)
    {
        if (agent == null || agent.WasCollected) throw new ArgumentNullException(nameof(agent));
        // A remote player throws ArgumentException here rather than returning null.
        if (!agent.IsLocallyOwned) throw new ArgumentException("Only the local player's own body can be shown this way.", nameof(agent));
        return new OwnBodyView(agent, options ?? new OwnBodyOptions());
    }

    /// <summary>Hides the item the player is holding until the returned value is disposed.</summary>
    public static HeldHiding? HideHeld(PlayerAgent agent)
    {
        if (agent == null || agent.WasCollected) throw new ArgumentNullException(nameof(agent));
        var hidden = new System.Collections.Generic.List<Renderer>();
        // A missing inventory passes a null item to HoldAll, and the renderers it holds off are
        // collected into hidden.
        HeldOff.HoldAll(agent.Inventory == null ? null : agent.Inventory.WieldedItem, hidden, true);
        // The caller owns this value, and disposing it hands the same list to HeldOff.ReleaseAll.
        return new HeldHiding(hidden);
    }

    /// <summary>The same, for any root and bone map.</summary>
    public static JointPlayer? BindJoints(Transform root, RigMap map, string label)
    {
        if (root == null || root.WasCollected) throw new ArgumentNullException(nameof(root));
        if (map == null) throw new ArgumentNullException(nameof(map));
        // This overload binds through an explicit bone map rather than an Animator, and it has no
        // IK pause.
        return JointPlayer.Bind(root, map, _ => IkPause.None, label);
    }

    /// <summary>Bounds of all meshes under a root, in the root's own frame.</summary>
    public static bool NativeBounds(Transform root, Transform? skip, out Bounds bounds)
    {
        bounds = default;
        int count = 0;
        Matrix4x4 toRoot = root.worldToLocalMatrix;
        // Inactive children are included. Any renderer under skip is left out, which lets a caller
        // exclude a subtree such as an attached model.
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (skip != null && renderer.transform.IsChildOf(skip)) continue;
            if (renderer.TryCast<MeshRenderer>() != null)
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) continue;
                // A MeshRenderer's mesh bounds are in its own local frame, so each of the box's
                // eight corners is carried into the root's frame. The box stays axis-aligned
                // there, so a unit cube turned 45 degrees about y measures about 1.414 wide.
                Encapsulate(ref bounds, ref count, toRoot * renderer.transform.localToWorldMatrix, filter.sharedMesh.bounds);
            }
            else if (renderer.TryCast<SkinnedMeshRenderer>() != null)
                Encapsulate(ref bounds, ref count, toRoot, renderer.bounds);
        }
        // False means nothing was measured and bounds is left at default: zero size at the origin.
        return count > 0;
    }

    /// <summary>Bounds of some renderers together, in world space.</summary>
    public static bool WorldBounds(System.Collections.Generic.IList<Renderer> renderers, out Bounds bounds)
    {
        bounds = default;
        bool any = false;
        for (int i = 0; i < renderers.Count; i++)
        {
            Renderer renderer = renderers[i];
            if (renderer == null || renderer.WasCollected) continue;
            // The first live renderer seeds the box. Encapsulating into a default Bounds would
            // otherwise drag the origin into the result.
            if (!any) { bounds = renderer.bounds; any = true; }
            else bounds.Encapsulate(renderer.bounds);
        }
        return any;
    }

    /// <summary>The meshes of a built instance, in world space: what its silhouette is.</summary>
    public static Bounds WorldBounds(GameObject instance)
    {
        // The result of the call is ignored. With no live renderer, the default zero box at the
        // origin is returned.
        WorldBounds(instance.GetComponentsInChildren<Renderer>(true), out Bounds bounds);
        return bounds;
    }

    /// <summary>
    /// The direct child of a model named <paramref name="name"/> that is a bare anchor: a node with
    /// no mesh and no renderer on it.
    /// Null when there is no such anchor; a second one of the same name is refused rather than guessed.
    /// </summary>
    public static Transform? FindSocket(Transform model, string name)
    {
        if (model == null) throw new ArgumentNullException(nameof(model));
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("Socket name is required.", nameof(name));
        Transform? found = null;
        // Only direct children are examined, whether active or not.
        for (int i = 0; i < model.childCount; i++)
        {
            Transform child = model.GetChild(i);
            if (child.name != name) continue;
            // A same-named child that carries a mesh or renderer is skipped, and it does not count
            // toward ambiguity.
            if (child.GetComponent<MeshFilter>() != null || child.GetComponent<Renderer>() != null) continue;
            // A second bare match throws, so a model with two identical anchors fails loudly
            // instead of using the first one.
            if (found != null) throw new System.IO.InvalidDataException("Model socket is ambiguous: " + name);
            found = child;
        }
        return found;
    }

    /// <summary>
    /// Like <see cref="FindSocket"/>, but throws when the model has no socket of this name.
    /// </summary>
    public static Transform RequireSocket(Transform model, string name) => FindSocket(model, name) ?? throw new System.IO.InvalidDataException("Model socket missing: " + name);

    /// <summary>
    /// This is a depth-first search that checks the root before its children and returns the first
    /// match. It does no mesh or duplicate check, and it never throws for a missing name.
    /// </summary>
    public static Transform? Find(Transform root, string name)
    {
        if (root.name == name) return root;
        for (int i = 0; i < root.childCount; i++)
        {
            Transform? hit = Find(root.GetChild(i), name);
            if (hit != null) return hit;
        }
        return null;
    }

    /// <summary>
    /// childCount includes inactive children, so the whole subtree, hidden parts included, gets the
    /// layer.
    /// </summary>
    public static void SetLayer(Transform root, int layer)
    {
        root.gameObject.layer = layer;
        for (int i = 0; i < root.childCount; i++) SetLayer(root.GetChild(i), layer);
    }

    public static bool IsMesh(Renderer renderer) => renderer.TryCast<MeshRenderer>() != null || renderer.TryCast<SkinnedMeshRenderer>() != null;

    public static int HideRenderers(Transform root, Func<Renderer, bool>? keep, System.Collections.Generic.List<Renderer> hidden)
    {
        int count = 0;
        // Inactive renderers are included, so one that turns on later is already held off.
        foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            // A renderer that HeldOff already marks as off is skipped. This keeps it from being
            // listed twice and lets repeated calls add only new ones.
            if (renderer == null || HeldOff.IsOff(renderer)) continue;
            if (keep != null && keep(renderer)) continue;
            HeldOff.SetUnder(renderer, true);
            // The list is appended to and never cleared here. The return value counts only this
            // call's additions.
            hidden.Add(renderer);
            count++;
        }
        if (count > 0 && Recording.Watched)
        {
            // The record is given the whole list, which may still hold renderers from earlier
            // calls that shared it.
            var shown = new ShownModel(ShownModelKind.Hid, 0, null, root, hidden);
            Recording.Model(ref shown);
        }
        return count;
    }

    /// <summary>Keeps what a sentry shows as its working rather than its shell: the scanner plane,
    /// the muzzle flash, and whatever sits under the muzzle and the shell eject.</summary>
    public static Func<Renderer, bool> KeepsSentryEffects(SentryGunInstance sentry)
    {
        // Both components are read once, when the filter is built. TryCast gives null when the
        // component is some other subtype.
        var firing = sentry.m_firingComp?.TryCast<SentryGunInstance_Firing_Bullets>();
        SentryScannerPlane? scanner = sentry.m_visualsComp?.TryCast<SentryGunInstance_ScannerVisuals_Plane>()?.m_scannerPlane;
        return renderer =>
        {
            Transform at = renderer.transform;
            if (scanner != null && at.IsChildOf(scanner.transform)) return true;
            // Muzzle flash, muzzle and shell-eject subtrees are kept only when the firing
            // component is the bullet variant.
            return firing != null && (
                (firing.m_muzzleFlash != null && at.IsChildOf(firing.m_muzzleFlash.transform)) ||
                (firing.MuzzleAlign != null && at.IsChildOf(firing.MuzzleAlign)) ||
                (firing.ShellEjectAlign != null && at.IsChildOf(firing.ShellEjectAlign)));
        };
    }

    /// <summary>Hides a sentry's meshes; its effects, and whatever <paramref name="alsoKeep"/> keeps, stay.</summary>
    public static int HideSentryBody(SentryGunInstance sentry, System.Collections.Generic.List<Renderer> hidden, Func<Renderer, bool>? alsoKeep = null)
    {
        Func<Renderer, bool> effects = KeepsSentryEffects(sentry);
        // A renderer stays visible if it is not a mesh, if it is a sentry effect, or if alsoKeep
        // says so.
        return HideRenderers(sentry.transform, r => !IsMesh(r) || effects(r) || (alsoKeep != null && alsoKeep(r)), hidden);
    }

    public static void ShowRenderers(System.Collections.Generic.List<Renderer> hidden)
    {
        if (hidden.Count > 0 && Recording.Watched)
        {
            // The show is recorded before the renderers come back, while the list still holds
            // them.
            var shown = new ShownModel(ShownModelKind.Shown, 0, null, null, hidden);
            Recording.Model(ref shown);
        }
        // Renderers that have been destroyed in the meantime are skipped.
        foreach (Renderer renderer in hidden) if (renderer != null && !renderer.WasCollected) HeldOff.SetUnder(renderer, false);
        // Clearing the list makes a second call do nothing, and it lets the owner reuse the list.
        hidden.Clear();
    }

    private static float FitTo(GameObject look, Transform native, Bounds nativeBounds, float maxScale)
    {
        // A native with no length along z cannot set a ratio, so the model keeps scale 1.
        if (nativeBounds.size.z <= 0.0001f) return 1f;
        Transform lookTransform = look.transform;

        // Undo the native's own scale first: the visible size is <extent × local × world scale>.
        Vector3 parent = native.lossyScale;
        // A near-zero axis inverts to 1 rather than to infinity.
        Vector3 undo = new(SafeInverse(parent.x), SafeInverse(parent.y), SafeInverse(parent.z));

        // The model is measured in its own frame, so its current scale does not affect lookBounds.
        // If it cannot be measured, it is left untouched at scale 1.
        if (!NativeBounds(lookTransform, null, out Bounds lookBounds) || lookBounds.size.z <= 0.0001f) return 1f;
        // The native's local z length times its world z scale gives its world length. For example,
        // native length 0.5 at scale 2 is 1.0; a model length of 0.25 gives a ratio of 4, which
        // the default cap clamps to 2. A model longer than the native gives 1.
        float scale = Mathf.Clamp(Math.Max(nativeBounds.size.z * Math.Abs(parent.z), lookBounds.size.z) / lookBounds.size.z, 1f, Math.Max(1f, maxScale));
        // The model is a child of the native, so the native scale times undo times scale leaves
        // the world scale at about scale on each axis.
        lookTransform.localScale = undo * scale;

        // Centre width and height on the native's, and start the mesh at the native's near end.
        Vector3 point = native.InverseTransformPoint(lookTransform.TransformPoint(lookBounds.center));
        // Half the model's length in native-local units. With native z scale 2 and scale 2, a
        // length of 0.25 gives 0.25 × 0.5 × 2 × 0.5 = 0.125.
        float half = lookBounds.size.z * undo.z * scale * 0.5f;
        float near = point.z - half;
        // x and y are centred on the native's bounds, and the model's near end is placed at the
        // native's minimum z.
        lookTransform.localPosition += new Vector3(nativeBounds.center.x - point.x, nativeBounds.center.y - point.y, nativeBounds.min.z - near);
        return scale;
    }

    public static void Encapsulate(ref Bounds into, ref int count, Matrix4x4 matrix, Bounds box)
    {
        // The fields are read and written directly, bypassing the Bounds properties.
        Vector3 c = box.m_Center, e = box.m_Extents;
        float minX, minY, minZ, maxX, maxY, maxZ;
        if (count == 0)
        {
            // The first box starts from infinities, so it replaces whatever into held. This is why
            // count, not into, marks the empty case.
            minX = minY = minZ = float.PositiveInfinity;
            maxX = maxY = maxZ = float.NegativeInfinity;
        }
        else
        {
            Vector3 ic = into.m_Center, ie = into.m_Extents;
            minX = ic.x - ie.x; minY = ic.y - ie.y; minZ = ic.z - ie.z;
            maxX = ic.x + ie.x; maxY = ic.y + ie.y; maxZ = ic.z + ie.z;
        }
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i pick the low or high side on x, y and z, which covers all eight
            // corners.
            float x = c.x + ((i & 1) == 0 ? -e.x : e.x);
            float y = c.y + ((i & 2) == 0 ? -e.y : e.y);
            float z = c.z + ((i & 4) == 0 ? -e.z : e.z);
            Vector3 p = Vec.Point(matrix, x, y, z);
            minX = Math.Min(minX, p.x);
            minY = Math.Min(minY, p.y);
            minZ = Math.Min(minZ, p.z);
            maxX = Math.Max(maxX, p.x);
            maxY = Math.Max(maxY, p.y);
            maxZ = Math.Max(maxZ, p.z);
        }
        // For example, a box at the origin with extents 1, under a matrix that moves by 5 on x,
        // yields centre (5,0,0) and extents (1,1,1).
        into.m_Center = Vec.Of(0.5f * (minX + maxX), 0.5f * (minY + maxY), 0.5f * (minZ + maxZ));
        into.m_Extents = Vec.Of(0.5f * (maxX - minX), 0.5f * (maxY - minY), 0.5f * (maxZ - minZ));
        count++;
    }

    /// <summary>
    /// For example, 0.5 gives 2, while 0 or 0.00005 give 1.
    /// </summary>
    internal static float SafeInverse(float v) => Math.Abs(v) < 0.0001f ? 1f : 1f / v;
}

public sealed class ModelHandle
{
    /// <summary>
    /// A recording id looked up once from the name, and sent with every placement this handle
    /// records.
    /// </summary>
    internal readonly int Seen;

    internal ModelHandle(BundleHandle bundle, string name, GameObject prefab)
    {
        Bundle = bundle;
        Name = name;
        Prefab = prefab;
        Seen = RecordingNames.Of(name);
    }

    public BundleHandle Bundle { get; }
    public string Name { get; }
    public GameObject? Prefab { get; }
    /// <summary>
    /// Every read calls Bundle.Prepare again; the result is not cached.
    /// </summary>
    public bool Ready => Bundle.Prepare();

    public GameObject? Spawn(Vector3 position, Quaternion rotation, Transform? parent = null)
    {
        // Spawn records the placement when Recording is watched, while Make alone never records.
        GameObject? instance = Make(position, rotation, parent);
        if (instance != null && Recording.Watched)
        {
            var shown = new ShownModel(ShownModelKind.Placed, Seen, instance, parent, null);
            Recording.Model(ref shown);
        }
        return instance;
    }

    internal GameObject? Make(Vector3 position, Quaternion rotation, Transform? parent = null)
    {
        // An unprepared bundle yields null, and nothing is instantiated.
        if (!Bundle.Prepare()) return null;
        return parent != null
            ? global::UnityEngine.Object.Instantiate(Prefab, position, rotation, parent)
            : global::UnityEngine.Object.Instantiate(Prefab, position, rotation);
    }
}

/// <summary>What was done to an item in hand: its meshes drawn no longer.</summary>
public sealed class HeldHiding : IDisposable
{
    /// <summary>
    /// Filled by HeldOff.HoldAll when the value is created, and later handed back through
    /// ReleaseAll.
    /// </summary>
    private readonly System.Collections.Generic.List<Renderer> _hidden;

    internal HeldHiding(System.Collections.Generic.List<Renderer> hidden) => _hidden = hidden;

    public void Dispose() => HeldOff.ReleaseAll(_hidden);
}

/// <summary>A model dressed over a native object; <see cref="Undo"/> puts everything back.</summary>
public sealed class Dressed
{
    private readonly System.Collections.Generic.List<Renderer> _hidden;

    internal Dressed(GameObject native, GameObject look, System.Collections.Generic.List<Renderer> hidden, float scale)
    {
        Native = native;
        Look = look;
        _hidden = hidden;
        Scale = scale;
    }

    public GameObject Native { get; }
    public GameObject Look { get; }
    public float Scale { get; }
    /// <summary>
    /// This is the count of renderers currently held hidden. It returns to 0 after Undo, because
    /// ShowRenderers clears the list.
    /// </summary>
    public int Hidden => _hidden.Count;

    /// <summary>
    /// False once either object is gone. HideLate then does nothing and returns 0.
    /// </summary>
    public bool Alive => Native != null && !Native.WasCollected && Look != null && !Look.WasCollected;

    /// <summary>Hides renderers that appeared after <see cref="Models.Dress"/> ran. A gun can build its
    /// mesh a frame late; hiding on top of that never reaches it, and undoing then leaves the native
    /// on show across the look. Idempotent; call it again until the native's count stops growing.</summary>
    public int HideLate()
    {
        if (!Alive) return 0;
        int before = _hidden.Count;
        Transform look = Look!.transform;
        // The filter is the same as Dress's, and renderers already held off are skipped. So the
        // return value is the count of newly hidden ones, and 0 means nothing new appeared.
        Models.HideRenderers(Native.transform, r => !Models.IsMesh(r) || r.transform.IsChildOf(look), _hidden);
        return _hidden.Count - before;
    }

    public void Undo()
    {
        // The native's meshes are shown before the look is destroyed. Unity's Destroy takes effect
        // at the end of the frame, and a second Undo finds an empty list.
        Models.ShowRenderers(_hidden);
        if (Look != null && !Look.WasCollected) global::UnityEngine.Object.Destroy(Look);
    }
}
