// Replacement of ForgeCore's JSON checks (not the published one): a Forge file's schema number, and
// strict reading that refuses unknown keys, wrong types and out-of-range numbers, naming the path.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ForgeCore;

public static class FormatVersion
{
    // The schema each Forge file format is at; a format not listed is at 1.
    static readonly Dictionary<string, int> Schemas = new() { ["forge-gun-grips"] = 2 };

    public static bool Matches(JsonElement root, string property) =>
        root.TryGetProperty(property, out var version) && version.ValueKind == JsonValueKind.Number
        && version.TryGetInt32(out int number)
        && number == (root.TryGetProperty("format", out var format) && format.ValueKind == JsonValueKind.String
                      && Schemas.TryGetValue(format.GetString()!, out int schema) ? schema : 1);
}

// Path is the key's place in the file, such as "Slots.Blast.Size"; every key of an object passed
// under path is path + its name.
public static class StrictJson
{
    public static void OnlyKnown(JsonElement element, string path, params string[] known)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new StrictJsonException(path.TrimEnd('.'), "must be an object.");
        foreach (var property in element.EnumerateObject())
            if (Array.IndexOf(known, property.Name) < 0)
                throw new StrictJsonException(path + property.Name, "is not a known key.");
    }

    public static JsonElement Object(JsonElement element, string path, string key) =>
        element.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.Object
            ? value
            : throw new StrictJsonException(path + key, "is required and must be an object.");

    public static bool Bool(JsonElement element, string path, string key, bool fallback)
    {
        if (!element.TryGetProperty(key, out var value)) return fallback;
        return value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : throw new StrictJsonException(path + key, "must be true or false.");
    }

    // Without a fallback the key is required.
    public static double Number(JsonElement element, string path, string key, double? fallback = null, double min = 0,
        double max = double.MaxValue)
    {
        if (!element.TryGetProperty(key, out var value))
            return fallback ?? throw new StrictJsonException(path + key, "is required.");
        if (value.ValueKind == JsonValueKind.Number && value.GetDouble() is var number && number >= min && number <= max)
            return number;
        throw new StrictJsonException(path + key, max == double.MaxValue
            ? FormattableString.Invariant($"must be a number of at least {min}.")
            : FormattableString.Invariant($"must be a number from {min} to {max}."));
    }
}

public sealed class StrictJsonException : Exception
{
    public StrictJsonException(string path, string problem) : base((path.Length == 0 ? "the file" : path) + " " + problem) =>
        Path = path;

    public string Path { get; }
}
