/*
 * Parses a JSON table of per-model gun placement points into a lookup keyed by exact,
 * case-sensitive model name. Parse checks the format tag and schema version, then builds one row
 * per model from three optional points and refuses a model that gives none. TryGet and Models only
 * read the parsed table.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.Json;
using ForgeCore;

namespace ForgeVisual;

// Gun placement's own points in a model's authoring: where the muzzle and the sight are, and
// where the left hand meets the gun.
public sealed record GunPartPoint(Vector3? Muzzle, Vector3? LeftHand, Vector3? Sight);

public sealed class GunPartPoints
{
    private readonly Dictionary<string, GunPartPoint> _models = new(StringComparer.Ordinal);

    public static GunPartPoints Parse(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        if (root.GetProperty("format").GetString() != "forge-gun-part-points" || !FormatVersion.Matches(root, "schemaVersion"))
        {
            throw new FormatException("Not a forge-gun-part-points file of schema 1.");
        }

        GunPartPoints points = new();
        foreach (JsonProperty model in root.GetProperty("models").EnumerateObject())
        {
            JsonElement v = model.Value;
            // A missing property leaves that point null, not zero.
            Vector3? Point(string name) =>
                v.TryGetProperty(name, out JsonElement p) ? GunHoldRules.Vector(p) : null;
            GunPartPoint row = new(Muzzle: Point("muzzle"), LeftHand: Point("leftHand"), Sight: Point("sight"));
            // A row with all three points null would carry nothing to place, so it is refused.
            if (row.Muzzle is null && row.LeftHand is null && row.Sight is null)
            {
                throw new FormatException("gun-part-points model " + model.Name + " gives no point.");
            }

            // If the JSON repeats a model name, the later row replaces the earlier one.
            points._models[model.Name] = row;
        }

        return points;
    }

    public bool TryGet(string model, out GunPartPoint row) => _models.TryGetValue(model, out row!);

    public IReadOnlyDictionary<string, GunPartPoint> Models => _models;
}
