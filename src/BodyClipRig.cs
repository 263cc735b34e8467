namespace ForgeVisual;

/// <summary>
/// A puppet skeleton for playing an animation on a player. Feed it to <see cref="BodyClip.Bind"/>.
/// </summary>
public sealed class BodyClipRig
{
    private BodyClipRig(UnityEngine.Transform root, UnityEngine.GameObject animated, UnityEngine.Transform[] bones)
    {
        Root = root;
        Animated = animated;
        Bones = bones;
    }

    /// <summary>The mod's own transform, placed on the player each time a clip is posed.</summary>
    public UnityEngine.Transform Root { get; }

    /// <summary>The GameObject the clip is sampled onto.</summary>
    public UnityEngine.GameObject Animated { get; }

    /// <summary>The bones, the root first. What <see cref="Bone"/> addresses.</summary>
    public System.Collections.Generic.IReadOnlyList<UnityEngine.Transform> Bones { get; }

    /// <summary>A bone by its name, or null.</summary>
    public UnityEngine.Transform? Bone(string name)
    {
        for (int i = 0; i < Bones.Count; i++)
        {
            if (Bones[i].name == name)
            {
                return Bones[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Collect a rig's bones from its root bone down, paired with the object that carries the
    /// animation.
    /// </summary>
    internal static BodyClipRig? Create(UnityEngine.Transform root, UnityEngine.GameObject animated, string rootBone, string label)
    {
        // A rig without its root bone is logged once and gives no rig.
        UnityEngine.Transform? hips = Models.Find(animated.transform, rootBone);
        if (hips is null)
        {
            Plugin.Logger.ErrorOnce("visual-body-clip-rig-has-no-bone", $"ForgeVisual body clip rig {label} has no bone {rootBone}; it plays nothing.");
            return null;
        }
        // The root bone comes first because BodyClip poses index 0 in world space and the rest
        // locally.
        System.Collections.Generic.List<UnityEngine.Transform> bones = [hips];
        foreach (UnityEngine.Transform t in hips.GetComponentsInChildren<UnityEngine.Transform>(true))
        {
            // GetComponentsInChildren includes the root itself, which is already in the list.
            if (t != hips)
            {
                bones.Add(t);
            }
        }
        return new BodyClipRig(root, animated, bones.ToArray());
    }
}

/// <summary>Options for binding a clip to a player.</summary>
public sealed class BodyClipOptions
{
    /// <summary>Whether the head bone is posed too. Left false so a first-person camera keeps its look.</summary>
    public bool FirstPersonHead { get; set; }
    /// <summary>Pause the game's own skeleton-composing step while the clip is playing.</summary>
    public bool PauseIk { get; set; } = true;
    /// <summary>The bone names the first-person body view skips.</summary>
    public System.Collections.Generic.IReadOnlyList<string>? FirstPersonSkip { get; set; }
    /// <summary>What to call the player in a log line; when left null, the player's lookup is used.</summary>
    public string? Label { get; set; }
}

/// <summary>
/// A clip bound to one player. Each pose: pause the game's skeleton composing, move the mod's
/// root onto the player, and sample the clip into the game's own bones.
/// </summary>
public sealed class BodyClip
{
    private readonly Player.PlayerAgent _agent;
    private readonly BodyClipRig _rig;
    private readonly bool _local;
    private readonly UnityEngine.Transform[] _game;
    private readonly IkPause _ik;
    private readonly OwnBodyOptions _view;

    private OwnBodyView? _own;
    private bool _posing;
    private bool _firstPerson;

    private BodyClip(Player.PlayerAgent agent, BodyClipRig rig, bool local, UnityEngine.Transform[] game, IkPause ik, OwnBodyOptions view)
    {
        _agent = agent;
        _rig = rig;
        _local = local;
        _game = game;
        _ik = ik;
        _view = view;
        // Counts only bones with a match; any unmatched bone stays null in _game and is skipped
        // when posing.
        foreach (UnityEngine.Transform t in game)
        {
            if (t is not null)
            {
                Matched++;
            }
        }
    }

    /// <summary>How many of the rig's bones were matched to a bone of the player's body.</summary>
    public int Matched { get; }
    /// <summary>Whether the clip is being driven.</summary>
    public bool Posing => _posing;

    internal static BodyClip? Bind(Player.PlayerAgent agent, BodyClipRig rig, BodyClipOptions options)
    {
        string label = options.Label ?? $"player {agent.Owner?.Lookup}";
        UnityEngine.Animator? animator = agent.AnimatorBody;
        UnityEngine.Transform? hips = animator is not null ? animator.GetBoneTransform(UnityEngine.HumanBodyBones.Hips) : null;
        if (hips is null)
        {
            Plugin.Logger.ErrorOnce("visual-body-clip-players-body", $"ForgeVisual body clip {label}: the player's body has no hips; no clip plays on it.");
            return null;
        }
        System.Collections.Generic.Dictionary<string, UnityEngine.Transform> bones = new(System.StringComparer.Ordinal);
        foreach (UnityEngine.Transform t in hips.GetComponentsInChildren<UnityEngine.Transform>(true))
        {
            // On duplicate names the first found wins.
            bones.TryAdd(t.name, t);
        }
        System.Collections.Generic.IReadOnlyList<UnityEngine.Transform> from = rig.Bones;
        UnityEngine.Transform[] game = new UnityEngine.Transform[from.Count];
        for (int i = 0; i < from.Count; i++)
        {
            if (bones.TryGetValue(from[i].name, out UnityEngine.Transform? match))
            {
                game[i] = match;
            }
        }
        // Index 0 is always the player's hips, even when the rig's root bone is named differently.
        game[0] = hips;
        bool local = BodyConvert.IsLocal(agent);
        IkPause ik = options.PauseIk ? IkPause.Of(agent, null) : IkPause.None;
        OwnBodyOptions view = new() { HeadAndArms = false, KeepHead = !options.FirstPersonHead, Skip = options.FirstPersonSkip };
        return new BodyClip(agent, rig, local, game, ik, view);
    }

    /// <summary>
    /// Fifty weights of 1, handed to the IK hold while posing.
    /// </summary>
    private static readonly float[] Whole = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Repeat(1f, ClipRig.Count));

    /// <summary>
    /// Sample a clip at a time and draw it onto the player. The root carries the world transform, so a
    /// prop parented to the rig's root moves with the body.
    /// </summary>
    public bool Pose(UnityEngine.AnimationClip clip, float time, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation)
    {
        // The agent is cast to the interop base type to reach WasCollected.
        if (((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)_agent).WasCollected || _rig.Root is null || _rig.Root.WasCollected)
        {
            return false;
        }
        // The game's composing is paused only on the first pose after a stop.
        if (!_posing)
        {
            Pause();
        }
        _rig.Root.SetPositionAndRotation(position, rotation);
        // The clip is sampled onto the rig and then copied bone by bone, never straight onto the
        // player's body.
        clip.SampleAnimation(_rig.Animated, time);
        System.Collections.Generic.IReadOnlyList<UnityEngine.Transform> src = _rig.Bones;
        UnityEngine.Transform hips = _game[0];
        if (hips is not null && !hips.WasCollected)
        {
            // Only the hips take a world pose; the other bones copy local rotation alone, so the
            // player's own bone lengths are kept.
            hips.SetPositionAndRotation(src[0].position, src[0].rotation);
        }
        for (int i = 1; i < src.Count; i++)
        {
            UnityEngine.Transform dst = _game[i];
            if (dst is not null)
            {
                dst.localRotation = src[i].localRotation;
            }
        }
        return true;
    }

    /// <summary>Hand the body back to the game: composing resumes, and the own body view ends.</summary>
    public void Stop()
    {
        // The first-person view is ended even when no pose ever ran.
        FirstPerson(false);
        if (!_posing)
        {
            return;
        }
        _posing = false;
        _ik.Release();
    }

    private void Pause()
    {
        _posing = true;
        _ik.Hold(Whole);
    }

    /// <summary>
    /// Start or end rendering the body on the local player in first person, using the given camera.
    /// Does nothing for a remote player.
    /// </summary>
    public void FirstPerson(bool on, UnityEngine.Camera? camera = null)
    {
        // Returns on a repeated state, so a second call with the same flag makes no new view.
        if (!_local || on == _firstPerson)
        {
            return;
        }
        _firstPerson = on;
        if (!on)
        {
            _own?.Dispose();
            _own = null;
            return;
        }
        // The shared options carry the camera into the new view.
        _view.Camera = camera;
        _own = new OwnBodyView(_agent, _view);
    }
}
