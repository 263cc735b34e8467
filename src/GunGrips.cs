using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using ForgeCore;

namespace ForgeVisual;

// The configured placement points of a model by vanilla preset. Parse refuses a table of another
// format or schema, a model that names its own hands, a model that names no preset, and a hand
// adjustment whose angle is not finite.
public sealed class GunGrips
{
    private readonly Dictionary<string, GunGripEntry> _models = new(StringComparer.Ordinal);

    public static GunGrips Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (root.GetProperty("format").GetString() != "forge-gun-grips" || !FormatVersion.Matches(root, "schemaVersion"))
        {
            throw new FormatException("Not a forge-gun-grips file of schema 2.");
        }

        GunGrips grips = new();
        foreach (JsonProperty model in root.GetProperty("models").EnumerateObject())
        {
            JsonElement v = model.Value;
            Vector3? Point(string name) =>
                v.TryGetProperty(name, out JsonElement p) ? GunHoldRules.Vector(p) : null;
            GunHandAdjust Adjust(string side)
            {
                // A missing adjust object or a missing side both fall back to the default, not an
                // error.
                if (!v.TryGetProperty("adjust", out JsonElement adjust) ||
                    !adjust.TryGetProperty(side, out JsonElement sideAdjust))
                {
                    return default;
                }

                Vector3 offset = sideAdjust.TryGetProperty("offset", out JsonElement o) ? GunHoldRules.Vector(o) : Vector3.Zero;
                // GetSingle throws on a non-numeric angle; a number too large for float may come
                // back as infinity, which the check below rejects.
                float angle = sideAdjust.TryGetProperty("angle", out JsonElement a) ? a.GetSingle() : 0f;
                if (!float.IsFinite(angle))
                {
                    throw new FormatException(
                        "gun-grips model " + model.Name + " " + side + " angle must be finite.");
                }

                return new GunHandAdjust(offset, angle);
            }

            // The hands come from the model and the preset, and adjusts are fine tunes on that,
            // so a table that names its own hands is refused.
            foreach (string hand in new[] { "rightHand", "leftHand" })
            {
                if (v.TryGetProperty(hand, out _))
                {
                    throw new FormatException(
                        "gun-grips model " + model.Name + " gives " + hand + ": hands come from the model's RightHand " +
                        "and LeftHand sockets and the preset's vanilla hold, and adjust is the per-gun fine-tune.");
                }
            }

            // A non-string preset makes GetString throw; null and empty both end in the message
            // below.
            string preset = v.TryGetProperty("preset", out JsonElement p) ? p.GetString() : null;
            if (string.IsNullOrEmpty(preset))
            {
                throw new FormatException("gun-grips model " + model.Name + " names no preset.");
            }

            // Missing muzzle, sight, shellEject or flashlight stay null; only the preset is
            // required.
            grips._models[model.Name] = new GunGripEntry(
                preset, Point("muzzle"), Point("sight"),
                Adjust("right"), Adjust("left"))
            {
                ShellEject = Point("shellEject"),
                Flashlight = Point("flashlight"),
            };
        }

        return grips;
    }

    /// <summary>
    /// A resource name absent from the assembly is reported as a build fault, not as a parse error.
    /// </summary>
    public static GunGrips Read(Assembly assembly, string resource)
    {
        using Stream stream = assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidDataException(assembly.GetName().Name + " is built without " + resource + ".");
        using StreamReader reader = new(stream);
        return Parse(reader.ReadToEnd());
    }

    public bool TryGet(string model, out GunGripEntry entry) => _models.TryGetValue(model, out entry!);

    public IReadOnlyDictionary<string, GunGripEntry> Models => _models;
}

// Where the gun sits and, when given, how it turns.
public readonly record struct GunGrip(Vector3 Position, Nullable<Quaternion> Rotation = null);
