using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using ForgeCore;

namespace ForgeVisual;

/// <summary>One sight: the direction it looks down and how far it magnifies.</summary>
public sealed record SightKind(string Id, Vector3 Look, float Magnification);

/// <summary>Where one model's sight prefab sits, and what comes out of the gun to take it.</summary>
public sealed record GunSightFit(string Sight, Vector3 At, IReadOnlyList<string> Replace);

/// <summary>
/// The sight fit of each gun model, read from a `forge-gun-sights` file and checked
/// against the sight kinds read from `Data/sights.json`.
/// </summary>
public sealed class GunSights
{
    /// <summary>
    /// Model names match case-sensitively, so a file's keys must match the model names exactly.
    /// </summary>
    private readonly Dictionary<string, GunSightFit> _models = new(StringComparer.Ordinal);
    private static IReadOnlyDictionary<string, SightKind> _kinds;

    /// <summary>
    /// The sight kinds, keyed the way `gun-sights.json` names them.
    /// A magnification under 1 or not finite fails the whole file.
    /// </summary>
    public static IReadOnlyDictionary<string, SightKind> ParseKinds(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.GetProperty("format").GetString() != "forge-sights"
            || !FormatVersion.Matches(root, "schemaVersion"))
        {
            throw new FormatException("Not a forge-sights file of schema 1.");
        }

        var kinds = new Dictionary<string, SightKind>(StringComparer.Ordinal);
        // When a sight name repeats, the later entry replaces the earlier one.
        foreach (var entry in root.GetProperty("sights").EnumerateObject())
        {
            float magnification = entry.Value.GetProperty("magnification").GetSingle();
            // NaN fails the first test but is still caught by IsFinite, as are both infinities.
            if (magnification < 1f || !float.IsFinite(magnification))
            {
                throw new FormatException($"sight {entry.Name} magnifies under 1.");
            }

            kinds[entry.Name] = new SightKind(
                entry.Name, GunHoldRules.Vector(entry.Value.GetProperty("look")), magnification);
        }

        return kinds;
    }

    /// <summary>
    /// Every model must name a sight found in kinds, or the whole file is rejected. No partial
    /// result is returned.
    /// </summary>
    public static GunSights Parse(string json, IReadOnlyDictionary<string, SightKind> kinds)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.GetProperty("format").GetString() != "forge-gun-sights"
            || !FormatVersion.Matches(root, "schemaVersion"))
        {
            throw new FormatException("Not a forge-gun-sights file of schema 1.");
        }

        var sights = new GunSights();
        foreach (var entry in root.GetProperty("models").EnumerateObject())
        {
            string sight = entry.Value.GetProperty("sight").GetString() ?? "";
            // The lookup uses the comparer of the kinds dictionary passed in. Kinds from
            // ParseKinds compare ordinally.
            if (!kinds.ContainsKey(sight))
            {
                throw new FormatException($"gun-sights model {entry.Name} names the sight {sight}, which ForgeVisual does not ship.");
            }

            // A model with no replace array gets an empty list, so callers never see null.
            var replace = new List<string>();
            if (entry.Value.TryGetProperty("replace", out var parts))
            {
                foreach (var each in parts.EnumerateArray())
                {
                    // A JSON null in the array fails the file rather than leaving a gap in the
                    // list.
                    replace.Add(each.GetString() ?? throw new FormatException($"gun-sights model {entry.Name} replaces a part with no name."));
                }
            }

            // When a model name repeats, the last entry wins.
            sights._models[entry.Name] = new GunSightFit(sight, GunHoldRules.Vector(entry.Value.GetProperty("at")), replace);
        }

        return sights;
    }

    /// <summary>
    /// Triggers the one-time parse of the shipped kinds if nothing has read them yet.
    /// </summary>
    public static GunSights Read(Assembly assembly, string resource)
        => Parse(Text(assembly, resource), Kinds);

    /// <summary>The shipped sight kinds, parsed once on first use.</summary>
    public static IReadOnlyDictionary<string, SightKind> Kinds
        => _kinds ??= ParseKinds(Text(typeof(GunSights).Assembly, "ForgeVisual.Data.sights.json"));

    /// <summary>
    /// A resource missing from the build throws InvalidDataException naming the assembly, rather
    /// than returning empty text.
    /// </summary>
    internal static string Text(Assembly assembly, string resource)
    {
        using var stream = assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidDataException(assembly.GetName().Name + " is built without " + resource + ".");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public bool TryGet(string model, out GunSightFit fit) => _models.TryGetValue(model, out fit);
}
