using System;
using System.Collections.Generic;

namespace ForgeVisual;

/// <summary>
/// Names for things that show up: a pack, and the things inside one. Same shape as the other libraries: pack
/// names are what the mod and the player type, item names are what the game expects.
/// </summary>
internal static class VisualNames
{
    /// <summary>
    /// 'Game' is refused for every pack, 'Forge' only when builtIn is false. Both compare ignoring
    /// case, so "game" and "FORGE" are refused too.
    /// </summary>
    internal const string Game = "Game";
    internal const string Forge = "Forge";

    internal static string? CheckPack(string pack, bool builtIn = false)
    {
        if (string.IsNullOrEmpty(pack)) return "the pack name is empty";
        foreach (var c in pack)
            if (!IsNameChar(c) || c == '.') return "the pack name '" + pack + "' may only hold letters, digits, '_' and '-'";
        if (string.Equals(pack, Game, StringComparison.OrdinalIgnoreCase)) return "'Game' is the game's own catalog";
        if (!builtIn && string.Equals(pack, Forge, StringComparison.OrdinalIgnoreCase)) return "'Forge' is this library's own namespace";
        return null;
    }

    internal static string? CheckItem(string item)
    {
        if (string.IsNullOrEmpty(item)) return "the item name is empty";
        foreach (var c in item)
            if (!IsNameChar(c)) return "the item name '" + item + "' may only hold letters, digits, '_', '-' and '.'";
        return null;
    }

    /// <summary>
    /// Nothing is checked here. The result splits back only when the pack holds no ':' or '.' and
    /// the item passes CheckItem.
    /// </summary>
    internal static string Join(string pack, string item) => pack + ":" + item;

    internal static bool TrySplit(string name, out string pack, out string item, out string? why)
    {
        item = pack = "";
        why = null;
        if (string.IsNullOrEmpty(name)) { why = "the name is empty"; return false; }
        var colon = name.IndexOf(':');
        // There must be exactly one colon with text on both sides. "Pack:item" splits; ":item",
        // "Pack:" and "A:b:c" do not.
        if (colon <= 0 || colon == name.Length - 1 || name.IndexOf(':', colon + 1) >= 0)
        { why = "'" + name + "' is not Pack:item"; return false; }
        pack = name[..colon];
        item = name[(colon + 1)..];
        // The item's problem wins over the pack's, since ??= only fills an empty why.
        why = CheckItem(item);
        foreach (var c in pack)
            if (!IsNameChar(c) || c == '.')
                why ??= "the pack name '" + pack + "' may only hold letters, digits, '_' and '-'";
        return why is null;
    }

    private static bool IsNameChar(char c)
    {
        // ASCII only, so accented letters and other scripts are refused.
        bool ident = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_';
        return ident || c == '-' || c == '.';
    }
}

/// <summary>
/// A name table keyed by <c>Pack:item</c>. Add rejects a malformed or duplicate name; TryGet looks one up and
/// leaves the caller to say what is missing.
/// </summary>
internal sealed class NameTable<T> where T : class
{
    /// <summary>
    /// Ordinal comparison, so names that differ only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, T> _byName = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds names in registration order for Names. Add and Remove keep it in step with the
    /// dictionary.
    /// </summary>
    private readonly List<string> _names = new();

    internal int Count => _byName.Count;
    internal IReadOnlyList<string> Names => _names;

    internal string? Add(string name, T value)
    {
        // Only the shape of the name is checked, not whether its pack is registered.
        if (!VisualNames.TrySplit(name, out _, out _, out var why)) return why;
        if (_byName.ContainsKey(name)) return "'" + name + "' is already registered";
        _byName.Add(name, value);
        _names.Add(name);
        return null;
    }

    internal bool TryGet(string name, out T value)
    {
        value = null!;
        // A null name answers false instead of reaching the dictionary, which would throw.
        return name is not null && _byName.TryGetValue(name, out value!);
    }

    internal bool Remove(string name)
    {
        if (!_byName.Remove(name)) return false;
        _names.Remove(name);
        return true;
    }
}

/// <summary>
/// Misses to report. A name may be asked for every frame, so a name that is not there has to be said once, with the pack that owns it.
/// </summary>
internal static class Missing
{
    /// <summary>
    /// Never cleared, so each kind and name pair is reported once for the life of the process.
    /// </summary>
    private static readonly HashSet<(string Kind, string Name)> Reported = new();

    /// <summary>True the first time <paramref name="name"/> is missing for this kind, so it is reported once.</summary>
    internal static bool First(string kind, string name) => Reported.Add((kind, name));

    /// <summary>
    /// Why <paramref name="name"/> is not registered: either it is not a valid name, or no pack with that name is
    /// there, which is the common case while the mod that owns it still loads.
    /// </summary>
    internal static string Why(string name, Func<string, bool> packKnown, string kind)
    {
        // why is always set when TrySplit fails.
        if (!VisualNames.TrySplit(name, out var pack, out _, out var why)) return why!;
        return packKnown(pack) ? "pack " + pack + " has no " + kind + " '" + name + "'"
                               : "no pack " + pack + " is registered (is the mod that owns it installed?)";
    }
}
