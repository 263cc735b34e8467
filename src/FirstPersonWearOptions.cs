namespace ForgeVisual;

/// <summary>Options for wear on your own player in first person.</summary>
public sealed class FirstPersonWearOptions
{
    /// <summary>The parents to follow, by name.</summary>
    public System.Collections.Generic.IReadOnlyCollection<string>? FollowParent { get; set; }
    /// <summary>Your own player's body parts hidden while the wear is shown.</summary>
    public BodyParts Hide { get; set; } = BodyParts.Head | BodyParts.Torso | BodyParts.Legs;
    /// <summary>The bones to put things on.</summary>
    public System.Collections.Generic.IReadOnlyList<WearBone> Bones { get; set; } = System.Array.Empty<WearBone>();
    /// <summary>Wear identity for diagnostics.</summary>
    public string? Label { get; set; }
}
