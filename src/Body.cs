using System;
using System.Collections.Generic;
using GameData;
using ForgeCore;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using RootMotion.FinalIK;
using UnityEngine;
using UnityEngine.Animations;
using Object = UnityEngine.Object;

namespace ForgeVisual;

/// <summary>The arithmetic a body is cut with: swizzle-free copies between the two vector families.</summary>
internal static class BodyConvert
{
    internal static System.Numerics.Vector3 N(Vector3 v) => new(v.x, v.y, v.z);
    internal static System.Numerics.Quaternion N(Quaternion q) => new(q.x, q.y, q.z, q.w);
    internal static Quaternion U(System.Numerics.Quaternion q) => new(q.X, q.Y, q.Z, q.W);
    internal static Vector3 U(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// The world matrix each bind pose puts its bone in, one per bone the meshes skin to: the bind's world-from-mesh
    /// transform times the inverse bind pose.
    ///
    /// Every mesh under the body, not only its first one; the first pose found per bone wins.
    /// </summary>
    internal static Dictionary<IntPtr, Matrix4x4> BindRest(Component root, Transform frame)
    {
        var pose = new Dictionary<IntPtr, Matrix4x4>();
        var toFrame = frame.worldToLocalMatrix;
        foreach (var skin in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var mesh = skin == null ? null : skin.sharedMesh;
            if (mesh == null)
                continue;
            var skinBones = skin.bones;
            var binds = mesh.bindposes;
            // A mesh whose bind poses do not pair one to one with its bones is skipped whole
            // rather than half-read.
            if (skinBones == null || binds == null || binds.Length != skinBones.Length)
                continue;
            // The bind's mesh-to-world matrix is taken relative to the frame, so each pose below
            // is the bone's rest matrix in the frame's space, not in world space.
            var worldFromMesh = toFrame * skin.transform.localToWorldMatrix;
            for (var i = 0; i < skinBones.Length; i++)
                if (skinBones[i] != null && !pose.ContainsKey(skinBones[i].Pointer))
                    pose[skinBones[i].Pointer] = worldFromMesh * binds[i].inverse;
        }
        return pose;
    }

    /// <summary>Whether this agent is the body we are driving: our own player, on this machine.</summary>
    internal static bool IsLocal(Player.PlayerAgent agent) => agent.IsLocallyOwned
        && agent.Owner != null && Session.LocalLookup != 0 && agent.Owner.Lookup == Session.LocalLookup;
}

/// <summary>The equipment the looks of this build carry, bound onto the game's own body and kept exactly where its weapons are.</summary>
public sealed class FirstPersonWear
{
    private readonly GameObject _root;                // the model, in the gun model's layer under the body's model root
    private readonly Transform[] _worn;                // the model's transforms reparented onto the game's bones, one per Bone
    private readonly Transform[] _on;                  // the game's bones, in the same order
    private readonly PlayerFPSBody _body;
    private readonly SkinnedMeshRenderer _renderer;
    private readonly Mesh _mesh;                       // the cut copy the renderer wears (destroyed with us)
    private readonly List<Material> _materials = new(); // the model's materials, for the glow pulse's colour
    private readonly List<Renderer> _hidden = new();   // the body parts it hides
    private readonly bool[] _wasOff;
    private readonly GameObject[] _arms;                // the arm objects of the game's body
    private bool _active;                // the item is held
    private bool _shown;                 // we drew this frame
    private bool _held;                  // the muted holds are set by us

    private FirstPersonWear(GameObject root, Transform[] worn, Transform[] on, PlayerFPSBody body,
        SkinnedMeshRenderer renderer, Mesh mesh, GameObject[] arms, BodyParts hide)
    {
        _root = root;
        _worn = worn;
        _on = on;
        _body = body;
        _renderer = renderer;
        _mesh = mesh;
        _arms = arms;

        foreach (var material in renderer.materials) // instances: ours, what SetColor tints
            _materials.Add(material);
        if ((hide & BodyParts.Torso) != 0) Collect(body.m_gfxTorso);
        if ((hide & BodyParts.Legs) != 0) Collect(body.m_gfxLegs);
        if ((hide & BodyParts.Head) != 0) Collect(body.m_gfxHead);
        if ((hide & BodyParts.Arms) != 0) Collect(body.m_gfxArms);
        _wasOff = new bool[_hidden.Count];
    }

    /// <summary>Whether our root still stands (lobby, level change, game over tear bodies and everything they carry).</summary>
    private bool RootAlive => _root != null && !_root.WasCollected;

    /// <summary>Whether the body under us still lives too (a respawn is fresh transforms, and a fresh body).</summary>
    public bool Alive => RootAlive && _body != null && !_body.WasCollected;

    /// <summary>Whether what we wear is in hand right now.</summary>
    public bool Active => _active;

    /// <summary>The game's parts the wear hides, for the log.</summary>
    public int Hidden => _hidden.Count;

    /// <summary>
    /// Binds a built look onto a placed agent's first-person body: the rig fixed at build, the skinning cut and the bones set
    /// by solved rotations and scales. Null when the body is not there yet or the rig is broken (the looks say which, once).
    /// </summary>
    internal static FirstPersonWear? Build(Player.PlayerAgent agent, ModelHandle look, FirstPersonWearOptions options)
    {
        var label = options.Label ?? look.Name;
        var bones = options.Bones;
        if (bones.Count == 0)
        {
            Error(label, "lists no bones");
            return null;
        }
        var fps = agent.FPItemHolder == null ? null : agent.FPItemHolder.FPSArms;
        if (fps == null || fps.WasCollected)
        {
            Error(label, "the player has no first-person body");
            return null;
        }
        var root = look.Make(Vector3.zero, Quaternion.identity, null);
        if (root == null)
            return null;
        root.name = "ForgeVisual.Wear." + look.Name;
        // The model stays hidden until Follow decides to draw it.
        root.SetActive(false);
        foreach (var animation in root.GetComponentsInChildren<Animation>(true)) // the body's pose is ours
            animation.enabled = false;
        FirstPersonWear? wear = null;
        try
        {
            wear = Bind(agent, fps, root, bones, options, label);
        }
        catch (Exception e)
        {
            Error(label, "building failed: " + e);
        }
        // A failed or throwing bind must not leave the built model lying in the scene; a
        // successful one hands the root to the wear.
        if (wear == null && root != null && !root.WasCollected)
            Object.Destroy(root);
        return wear;
    }

    private static FirstPersonWear? Bind(Player.PlayerAgent agent, PlayerFPSBody body, GameObject root,
        IReadOnlyList<WearBone> bones, FirstPersonWearOptions options, string label)
    {
        int n = bones.Count;
        var model = new Transform[n];
        var missing = "";
        for (int i = 0; i < n; i++)
        {
            model[i] = Models.Find(root.transform, bones[i].Model);
            // Every missing bone name is gathered before failing, so one message names them all.
            if (model[i] == null) missing += (missing.Length > 0 ? ", " : "") + bones[i].Model;
        }
        if (missing.Length > 0)
        {
            Error(label, "the model has no bone " + missing);
            return null;
        }
        var parentIndex = new int[n];
        for (int i = 0; i < n; i++) // the nearest listed ancestor
        {
            parentIndex[i] = -1;
            // Walks up from the parent to the nearest transform that is also listed; -1 means no
            // listed ancestor, so the bone is a root among the listed ones.
            for (var p = model[i].parent; p != null && parentIndex[i] < 0; p = p.parent)
                for (int j = 0; j < n; j++)
                    if (j != i && model[j].Pointer == p.Pointer) { parentIndex[i] = j; break; }
        }

        var on = new Transform[n];
        var gone = "";
        for (int i = 0; i < n; i++)
        {
            on[i] = Resolve(body, bones[i].Body);
            if (on[i] == null) gone += (gone.Length > 0 ? ", " : "") + bones[i].Body;
        }
        // Unresolved game bones are not fatal; their entries stay null and those parts are simply
        // not worn.
        if (gone.Length > 0)
            Error(label, "the game's first-person body has no " + gone
                + " bone (its animator " + (body.m_anim != null && body.m_anim.isHuman ? "is humanoid" : "has no humanoid avatar")
                + "); those parts are left out", false);

        var skin = root.GetComponentInChildren<SkinnedMeshRenderer>(true);
        var mesh = skin == null ? null : skin.sharedMesh;
        if (skin == null || mesh == null)
        {
            Error(label, "the model has no skinned mesh");
            return null;
        }
        if (!mesh.isReadable)
        {
            Error(label, "the model's mesh is not readable (build its bundle with readable meshes)");
            return null;
        }
        var modelBones = skin.bones;
        var binds = mesh.bindposes;
        if (binds == null || binds.Length != modelBones.Length)
        {
            Error(label, "the model has no bind poses for its bones");
            return null;
        }
        // Rest poses are expressed in the model root's space, so the model's own placement does
        // not enter the solve.
        var restFrame = root.transform.worldToLocalMatrix * skin.transform.localToWorldMatrix;
        var rest = new RestPose[n];
        for (int i = 0; i < n; i++)
        {
            var skinned = -1;
            for (int j = 0; j < modelBones.Length; j++)
                if (modelBones[j] != null && modelBones[j].Pointer == model[i].Pointer) { skinned = j; break; }
            if (skinned < 0)
            {
                Error(label, "the model's bone " + bones[i].Model + " skins nothing");
                return null;
            }
            var m = restFrame * binds[skinned].inverse;
            // Scale is read from the x axis only, so the rig is assumed uniformly scaled.
            rest[i] = new RestPose(BodyConvert.N(m.GetColumn(3)), BodyConvert.N(m.rotation), m.lossyScale.x);
        }
        var onRest = new RestPose?[n];
        var bindRest = BodyConvert.BindRest(body, body.transform);
        var unbound = "";
        for (int i = 0; i < n; i++)
        {
            if (on[i] == null)
                continue;
            if (!bindRest.TryGetValue(on[i].Pointer, out var matrix))
            {
                unbound += (unbound.Length > 0 ? ", " : "") + bones[i].Body;
                // Nulling the entry drops the bone from the worn set, so the cut leaves out its
                // vertices too.
                on[i] = null; // worn parts ride a skinned skeleton, or they are not one
                continue;
            }
            // The game's rest scale is fixed at 1; its real scale enters later through LocalScale.
            onRest[i] = new RestPose(BodyConvert.N(matrix.GetColumn(3)), BodyConvert.N(matrix.rotation), 1f);
        }
        if (unbound.Length > 0)
            Error(label, "the game's first-person body has no bind pose for " + unbound + "; those parts are left out", false);

        // A non-null result is the reason the solve failed, and it is fatal.
        var solve = WearSolver.Solve(bones, parentIndex, rest, onRest, out var rotations, out var localScales);
        if (solve != null)
        {
            Error(label, solve);
            return null;
        }

        // The cut: the vertices this build's rig wears on the body's side, every worn bone one that is in place
        var worn = new bool[n];
        for (int i = 0; i < n; i++)
            worn[i] = on[i] != null && bones[i].Worn;
        // The cut reads the mesh's original bone order, the same order its bone weights index.
        var cut = Cut(mesh, skin.bones, model, worn, options.FollowParent);
        if (cut == null)
        {
            Error(label, "no triangle of the model is skinned to a worn bone on the game's body");
            return null;
        }
        // The renderer gets a new copy, so the shared source mesh is left unchanged for other
        // instances.
        skin.sharedMesh = cut;
        skin.updateWhenOffscreen = true; // the skeleton is ours, not the walk's, and the view can be clipped
        skin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        skin.receiveShadows = false;

        // Where it belongs to draw: the arms' layer, beside them under the body's model root.
        var arms = new List<GameObject>();
        Renderer? armRenderer = null;
        if (body.m_gfxArms != null)
            foreach (var arm in body.m_gfxArms)
                if (arm != null)
                {
                    arms.Add(arm);
                    armRenderer ??= arm.GetComponentInChildren<Renderer>(true);
                }
        // The frame falls back from the arms' parent to the model root, then to the body itself,
        // so the model always has a parent on the body.
        var frame = arms.Count > 0 && arms[0].transform.parent != null
            ? arms[0].transform.parent
            : body.m_modelRoot != null ? body.m_modelRoot.transform : body.transform;
        // Passing false keeps the root's local placement, which is zero from Make, so the root
        // sits at the frame's origin.
        root.transform.SetParent(frame, false);
        Models.SetLayer(root.transform, armRenderer != null ? armRenderer.gameObject.layer : body.gameObject.layer);
        Player.PlayerBackpackManager.SetFPSRendering(root, true);

        var bodyScale = body.transform.lossyScale.x;
        var order = new List<Transform>();
        var onOrder = new List<Transform>();
        // Every worn bone is reparented first, and local values are set only in the next loop, so
        // none is set under a parent that is about to change.
        for (int i = 0; i < n; i++)
            if (worn[i])
                model[i].SetParent(on[i], false);
        for (int i = 0; i < n; i++)
            if (worn[i])
            {
                model[i].localPosition = Vector3.zero;
                model[i].localRotation = BodyConvert.U(rotations[i]);
                // The local scale takes the body's scale, the rig's rest scale and the target
                // bone's world scale, so the worn size matches the game's bone whatever scale sits
                // above it.
                model[i].localScale = Vector3.one * WearSolver.LocalScale(localScales[i], bodyScale, rest[i].Scale, on[i].lossyScale.x);
                order.Add(model[i]);
                onOrder.Add(on[i]);
            }

        // Only worn bones are kept, so _worn and _on pair by index, which Destroy relies on.
        var wear = new FirstPersonWear(root, order.ToArray(), onOrder.ToArray(), body, skin, cut, arms.ToArray(), options.Hide);
        wear.DrawOnce(label);
        return wear;
    }

    private void Collect(Il2CppReferenceArray<GameObject>? group)
    {
        if (group == null)
            return;
        foreach (var part in group)
            if (part != null)
                foreach (var renderer in part.GetComponentsInChildren<Renderer>(true))
                    if (renderer != null)
                        _hidden.Add(renderer);
    }

    /// <summary>One draw with a camera on it, so the first worn frame does not stall.</summary>
    private void DrawOnce(string label)
    {
        GameObject? rigObject = null;
        RenderTexture? target = null;
        // The root's own active state is restored afterwards, so drawing ahead does not show the
        // model early.
        var was = _root.activeSelf;
        try
        {
            var rig = new GameObject("ForgeVisual.WearWarm") { hideFlags = HideFlags.HideAndDontSave };
            rigObject = rig;
            var camera = rig.AddComponent<Camera>();
            camera.enabled = false;
            // Only the root's layer is drawn, which keeps the scene out of the warm-up.
            camera.cullingMask = 1 << _root.layer;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.clear;
            camera.useOcclusionCulling = false;
            camera.allowMSAA = false;
            camera.nearClipPlane = 0.05f;
            camera.farClipPlane = 20f;
            // A tiny temporary target is enough to force the first draw; it is always released in
            // finally.
            target = RenderTexture.GetTemporary(16, 16, 16);
            camera.targetTexture = target;
            _root.SetActive(true);
            var centre = _renderer.bounds.center;
            // Three units back along -z with clip planes 0.05 to 20 keeps the bounds' centre
            // inside the view.
            rig.transform.position = centre - Vector3.forward * 3f; // in front of the model, looking at it
            rig.transform.rotation = Quaternion.LookRotation(Vector3.forward);
            camera.Render();
        }
        catch (Exception e)
        {
            Error(label, "could not be drawn ahead (the first worn frame pays for it): " + e, false);
        }
        finally
        {
            // The root may already be torn down, and it must not be touched then.
            if (RootAlive)
                _root.SetActive(was);
            if (target != null)
                RenderTexture.ReleaseTemporary(target);
            if (rigObject != null)
                Object.Destroy(rigObject);
        }
    }

    /// <summary>The item is in hand: the model draws, the body's parts under it go dark.</summary>
    public void Activate()
    {
        if (_active)
            return;
        _active = true;
        Hold(true);
    }

    /// <summary>No item anymore: everything the wear touches stands down.</summary>
    public void Deactivate()
    {
        if (!_active)
            return;
        _active = false;
        _shown = false;
        Hold(false);
        if (RootAlive)
            _root.SetActive(false);
    }

    /// <summary>
    /// Keeps the body's parts muted and draws the model this frame if any of the body's arm objects is active.
    /// Called once a frame.
    /// </summary>
    public void Follow()
    {
        if (!_active || !RootAlive || _body == null || _body.WasCollected)
            return;
        for (int i = 0; i < _hidden.Count; i++)
        {
            var part = _hidden[i];
            // The flag is forced on every frame, and written only when it is off, so the engine
            // cannot re-show a part while the item is held.
            if (part != null && !part.WasCollected && !part.forceRenderingOff)
                part.forceRenderingOff = true;
        }
        var want = false;
        for (int i = 0; i < _arms.Length; i++)
            if (_arms[i] != null && !_arms[i].WasCollected && _arms[i].activeSelf)
            {
                want = true;
                break;
            }
        // Activation changes only on a transition, so the root is not toggled every frame.
        if (want == _shown)
            return;
        _shown = want;
        _root.SetActive(want);
    }

    /// <summary>Sets a brightness property on the model's materials, where they carry one (the glow pulse).</summary>
    public void SetColor(string property, Color colour)
    {
        foreach (var material in _materials)
            if (material != null && !material.WasCollected && material.HasProperty(property))
                material.SetColor(property, colour);
    }

    /// <summary>Hides the body's parts under our hand, restoring what the engine had set itself when it lets go.</summary>
    private void Hold(bool hide)
    {
        // Repeated calls are no-ops, so _wasOff is captured only once per hold and is never
        // overwritten by our own hidden state.
        if (_held == hide)
            return;
        _held = hide;
        for (int i = 0; i < _hidden.Count; i++)
        {
            var part = _hidden[i];
            if (part == null || part.WasCollected)
                continue;
            if (hide)
            {
                // The prior state is read before we set it, so release restores what the engine
                // had, not false.
                _wasOff[i] = HeldOff.IsOff(part);
                HeldOff.SetUnder(part, true);
            }
            else
                HeldOff.SetUnder(part, _wasOff[i]);
        }
    }

    /// <summary>Leaves the body as the engine built it: the hold stands down, our root goes (live mesh, cut mesh, materials).</summary>
    public void Destroy()
    {
        // The hold is released before _hidden is cleared; in the other order the parts would stay
        // hidden.
        _active = false;
        Hold(false);
        _hidden.Clear();
        // The bones we reparented onto the body's skeleton go with us.
        for (int i = 0; i < _worn.Length; i++)
        {
            var worn = _worn[i];
            var bone = _on[i];
            // The worn bones now live under the game's skeleton, so destroying the root would not
            // take them; only those still under their bone are removed.
            if (worn != null && !worn.WasCollected && bone != null && !bone.WasCollected
                && worn.parent != null && worn.parent.Pointer == bone.Pointer)
                Object.Destroy(worn.gameObject);
        }
        // These are renderer instances made for this wear, so they are destroyed here and not left
        // behind.
        foreach (var material in _materials)
            if (material != null && !material.WasCollected)
                Object.Destroy(material);
        _materials.Clear();
        if (_mesh != null && !_mesh.WasCollected)
            Object.Destroy(_mesh);
        if (RootAlive)
            Object.Destroy(_root);
    }

    /// <summary>The game's transform for a wear bone: a limb's bone from its IK chain, anything else among the humanoid bones.</summary>
    internal static Transform? Resolve(PlayerFPSBody body, BodyBone bone) => bone switch
    {
        BodyBone.LeftUpperArm => Limb(body.m_leftHandIK, 1),
        BodyBone.LeftLowerArm => Limb(body.m_leftHandIK, 2),
        BodyBone.LeftHand => Limb(body.m_leftHandIK, 3),
        BodyBone.RightUpperArm => Limb(body.m_rightHandIK, 1),
        BodyBone.RightLowerArm => Limb(body.m_rightHandIK, 2),
        BodyBone.RightHand => Limb(body.m_rightHandIK, 3),
        _ => body.m_anim != null && body.m_anim.isHuman ? body.m_anim.GetBoneTransform((HumanBodyBones)bone) : null
    };

    /// <summary>A limb's chained transform; the chain's third bone is the hand.</summary>
    private static Transform? Limb(LimbIK ik, int index)
    {
        var solver = ik == null ? null : ik.solver;
        if (solver == null)
            return null;
        var bone = index switch
        {
            1 => solver.bone1,
            2 => solver.bone2,
            _ => solver.bone3
        };
        return bone == null ? null : bone.transform;
    }

    /// <summary>
    /// The worn body's copy of a mesh, cut down to the triangles the covered bones keep, with the kept vertices' weights
    /// renormalized. Null when no triangle is left at all.
    /// </summary>
    private static Mesh? Cut(Mesh source, Il2CppReferenceArray<Transform> skin, Transform[] model, bool[] worn,
        IReadOnlyCollection<string> followParent)
    {
        // The bones listed here count as their parent when matched against the worn bones.
        var chained = followParent != null && followParent.Count > 0 ? new HashSet<string>(followParent, StringComparer.Ordinal) : null;
        var coveredBone = new bool[skin.Length];
        for (int k = 0; k < skin.Length; k++)
        {
            var bone = skin[k];
            if (bone == null)
                continue;
            var wornOn = bone;
            // A listed name, matched by ordinal comparison, makes the bone count as its parent
            // when deciding what is covered.
            if (chained != null && bone.parent != null && chained.Contains(bone.name))
                wornOn = bone.parent;
            for (int i = 0; i < model.Length; i++)
                if (worn[i] && model[i].Pointer == wornOn.Pointer)
                {
                    coveredBone[k] = true;
                    break;
                }
        }
        var boneWeights = source.boneWeights.ToManaged();
        var weights = new Weights4[boneWeights.Length];
        for (int i = 0; i < boneWeights.Length; i++)
        {
            var bw = boneWeights[i];
            weights[i] = new Weights4 { I0 = bw.boneIndex0, I1 = bw.boneIndex1, I2 = bw.boneIndex2, I3 = bw.boneIndex3,
                W0 = bw.weight0, W1 = bw.weight1, W2 = bw.weight2, W3 = bw.weight3 };
        }
        // Vertices are kept per coverage, and their weights are renormalized in place inside
        // weights.
        var keepVertex = MeshCut.KeepVertices(weights, coveredBone);

        var mesh = Object.Instantiate(source)!;
        mesh.name = source.name + ".worn";
        var kept = false;
        for (int s = 0; s < source.subMeshCount; s++)
        {
            // A triangle survives only if KeepTriangles keeps it given the kept vertices; an empty
            // submesh stays as an empty slot, so material indices still line up.
            var triangles = MeshCut.KeepTriangles(source.GetTriangles(s).ToManaged(), keepVertex);
            kept |= triangles.Length != 0;
            // Passing true recalculates bounds from the kept triangles.
            mesh.SetTriangles(triangles.ToGame(), s, true);
        }
        // With no triangle in any submesh the copy is useless and is destroyed at once.
        if (!kept)
        {
            Object.Destroy(mesh);
            return null;
        }
        // The renormalized copy the cut makes of the weights: body and mesh wear the same four bones.
        for (int i = 0; i < boneWeights.Length; i++)
            if (keepVertex[i])
            {
                var bw = boneWeights[i];
                bw.weight0 = weights[i].W0;
                bw.weight1 = weights[i].W1;
                bw.weight2 = weights[i].W2;
                bw.weight3 = weights[i].W3;
                boneWeights[i] = bw;
            }
        mesh.boneWeights = boneWeights.ToGame();
        return mesh;
    }

    /// <summary>
    /// Every message shares one log key.
    /// </summary>
    private static void Error(string label, string why, bool fatal = true) =>
        Plugin.Logger.ErrorOnce("visual-first-person-wear-games-own-body",
            "ForgeVisual first-person wear " + label + ": " + why + (fatal ? "; the game's own body stays." : "."));
}
