// Replacement of ForgeCore's recording of what mods show (not the published one): while Watched is
// on, every effect, model and pose a mod reports is kept in memory, in order, readable afterwards.
using System.Collections.Generic;
using Enemies;
using Player;
using UnityEngine;

namespace ForgeCore;

public static class Recording
{
    public static bool Watched { get; set; }
    public static readonly List<ShownEffect> Effects = new();
    public static readonly List<ShownModel> Models = new();
    public static readonly List<ShownPose> Poses = new();

    public static void Effect(ref readonly ShownEffect shown)
    {
        if (Watched) lock (Effects) Effects.Add(shown);
    }

    public static void Model(ref readonly ShownModel shown)
    {
        if (Watched) lock (Models) Models.Add(shown);
    }

    public static void Pose(ref readonly ShownPose shown)
    {
        if (Watched) lock (Poses) Poses.Add(shown);
    }

    // What the body under root belongs to: the local player, another player, an enemy, or none.
    public static ShownAnchor Anchor(Transform root)
    {
        if (NativeObjects.Gone(root)) return default;
        var player = root.GetComponentInParent<PlayerAgent>();
        if (player != null) return new(player.IsLocallyOwned ? AnchorKind.LocalPlayer : AnchorKind.Player, root);
        return new(root.GetComponentInParent<EnemyAgent>() != null ? AnchorKind.Enemy : AnchorKind.Object, root);
    }

    public static void Clear()
    {
        Effects.Clear();
        Models.Clear();
        Poses.Clear();
    }
}

// Names recorded as small numbers: the same name always gives the same number, 0 for none.
public static class RecordingNames
{
    static readonly List<string> Names = new() { "" };

    public static int Of(string name)
    {
        if (string.IsNullOrEmpty(name)) return 0;
        lock (Names)
        {
            int at = Names.IndexOf(name);
            if (at > 0) return at;
            Names.Add(name);
            return Names.Count - 1;
        }
    }

    public static string Name(int id) => Names[id];
}

public enum ShownKind
{
    Play,
    Line,
    HeldLine,
    Hold,
    Release,
    Sprite,
    BeamShown,
    BeamHidden,
    Trail,
    TrailStopped,
}

// One effect shown: its name id, hold key, two points (position and direction, or line ends), size,
// colour, head flag, life (or opacity), clear time and the style it was drawn in.
public readonly record struct ShownEffect(ShownKind Kind, int Name, int Key, Vector3 From, Vector3 To, float Size,
    Color Colour, bool Head, float Life, float Clears, object? Style);

public enum ShownModelKind
{
    Placed,
    Hid,
    Shown,
}

public readonly struct ShownModel
{
    public readonly ShownModelKind Kind;
    public readonly int Name;
    public readonly GameObject? Instance;
    public readonly Transform? Parent;
    public readonly Renderer[]? Renderers;

    // The renderers are copied: the caller's list changes later.
    public ShownModel(ShownModelKind kind, int name, GameObject? instance, Transform? parent, List<Renderer>? renderers)
    {
        Kind = kind;
        Name = name;
        Instance = instance;
        Parent = parent;
        Renderers = renderers?.ToArray();
    }
}

public enum AnchorKind
{
    None,
    LocalPlayer,
    Player,
    Enemy,
    Object,
}

public readonly record struct ShownAnchor(AnchorKind Kind, Transform? Root);

public enum ShownPoseKind
{
    Play,
    Stop,
}

// One clip started or stopped on a body: the slot, the clip's name id, how far in, loop, weight,
// fades and the joint mask.
public readonly record struct ShownPose(ShownPoseKind Kind, ShownAnchor Anchor, int Slot, int Clip, float Time, bool Loop,
    float Weight, float FadeIn, float FadeOut, object? Mask);
