/*
 * Serialises objects to and from a brace-delimited text by reflecting over their public, readable,
 * publicly settable, non-indexed properties. Write emits Name=value; for each value type Value
 * understands, and drops the rest, recursing into arrays of this namespace's classes. Read<T>
 * walks the text with one shared cursor, setting only the properties it recognises and can parse,
 * and skipping unknown names and unknown lists. Malformed text raises an exception inside the
 * private reader, which Read<T> turns into a single logged error and a null result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// One text format for a look: `{Name=value;...}`, where a value is a
/// number, an enum as its number, a colour as four numbers, a vector as
/// three, a sprite sheet as `@name`, or a list of nested `{...}` objects in
/// `[...]`. Floats are written "R" round-trip in the invariant culture.
/// A reader takes what it names and skips the rest.
///
/// By reflection, from the public settable properties of a type, cached once.
/// </summary>
public static class LookText
{
    private static readonly Dictionary<Type, PropertyInfo[]> Properties = [];

    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    public static string Write(object look)
    {
        var text = new StringBuilder();
        // A null look is rejected here. Null elements inside arrays are skipped by Value instead.
        Write(text, look ?? throw new ArgumentNullException(nameof(look)));
        return text.ToString();
    }

    /// <summary>Reads what the pack itself writes. Anything unreadable
    /// is logged once and gives the default.</summary>
    public static T Read<T>(string text) where T : class, new()
    {
        // Reading past the end of the text raises IndexOutOfRangeException, which is caught along
        // with parse errors.
        try
        {
            var at = 0;
            return (T)Read(typeof(T), text, ref at);
        }
        catch (Exception e) when (e is FormatException or IndexOutOfRangeException
            or ArgumentException or OverflowException)
        {
            Plugin.Logger.ErrorOnce("visual-look-text-unreadable",
                $"ForgeVisual: a {typeof(T).Name} look could not be read back: {e.Message}");
            return default;
        }
    }

    private static PropertyInfo[] Of(Type type)
    {
        if (Properties.TryGetValue(type, out var cached)) return cached;
        var settable = new List<PropertyInfo>();
        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // GetSetMethod() with no argument returns only a public setter, so non-public setters
            // and indexers are left out.
            if (property.CanRead && property.CanWrite &&
                property.GetIndexParameters().Length == 0 && property.GetSetMethod() != null)
                settable.Add(property);
        }
        return Properties[type] = [.. settable];
    }

    private static void Write(StringBuilder text, object look)
    {
        text.Append('{');
        foreach (var property in Of(look.GetType()))
        {
            var value = property.GetValue(look);
            // For a float Size of 1.5 and a bool On of true, this writes Size=1.5;On=1;. If Value
            // rejects a value, the saved length cuts the half-written Name= back off.
            var before = text.Length;
            // A member whose value cannot be written is not emitted at all.
            text.Append(property.Name).Append('=');
            if (!Value(text, value))
            {
                text.Length = before;
                continue;
            }
            text.Append(';');
        }
        text.Append('}');
    }

    private static bool Value(StringBuilder text, object value)
    {
        switch (value)
        {
            case float f: text.Append(f.ToString("R", Inv)); return true;
            case int i: text.Append(i.ToString(Inv)); return true;
            // Booleans are written as 1 or 0. Parse reads only "1" as true, so any other text
            // reads back false.
            case bool b: text.Append(b ? '1' : '0'); return true;
            case Enum e: text.Append(Convert.ToInt32(e, Inv).ToString(Inv)); return true;
            case Color c:
                text.Append(c.r.ToString("R", Inv)).Append(',')
                    .Append(c.g.ToString("R", Inv)).Append(',')
                    .Append(c.b.ToString("R", Inv)).Append(',')
                    .Append(c.a.ToString("R", Inv));
                return true;
            case Vector3 v:
                text.Append(v.x.ToString("R", Inv)).Append(',')
                    .Append(v.y.ToString("R", Inv)).Append(',')
                    .Append(v.z.ToString("R", Inv));
                return true;
            case SpriteSheet sheet:
                text.Append('@').Append(sheet.Name);
                return true;
            case Array list:
                // Only arrays whose element type is a class in this namespace are written, each
                // element as a nested {...}. Other arrays, including arrays of numbers, are
                // dropped like any unsupported value.
                if (list.GetType().GetElementType() is { IsClass: true } element &&
                    element.Namespace == typeof(LookText).Namespace)
                {
                    text.Append('[');
                    foreach (var one in list)
                        if (one != null) Write(text, one);
                    text.Append(']');
                    return true;
                }
                return false;
            default:
                return false;
        }
    }

    private static object Read(Type type, string text, ref int at)
    {
        Expect(text, ref at, '{');
        var look = Activator.CreateInstance(type);
        var properties = Of(type);
        while (text[at] != '}')
        {
            // The name runs up to the next '='. A missing '=' makes IndexOf return -1, and the
            // range then throws, which ends the read.
            var name = text[at..text.IndexOf('=', at)];
            at = text.IndexOf('=', at) + 1;
            var property = Array.Find(properties, p => p.Name == name);

            // An array property is read as a list of nested objects of its element type. Each
            // recursive Read moves the shared cursor past that object's closing brace.
            if (property is { PropertyType.IsArray: true } array)
            {
                var element = array.PropertyType.GetElementType();
                Expect(text, ref at, '[');
                var members = new List<object>();
                while (text[at] != ']') members.Add(Read(element, text, ref at));
                ++at;
                var set = Array.CreateInstance(element, members.Count);
                for (var i = 0; i < members.Count; ++i) set.SetValue(members[i], i);
                array.SetValue(look, set);
            }
            // A list this reader does not know is skipped whole.
            else if (text[at] == '[')
            {
                // Depth counts brackets from the opening '[', so nested lists are skipped too. The
                // loop stops just past the matching ']'.
                for (int depth = 0; ;)
                {
                    depth += text[at] == '[' ? 1 : text[at] == ']' ? -1 : 0;
                    if (depth == 0) { ++at; break; }
                    ++at;
                }
            }
            else
            {
                var enclosed = new StringBuilder();
                // A scalar runs up to the next ';', so a value can never contain one.
                while (text[at] != ';')
                {
                    enclosed.Append(text[at]);
                    ++at;
                }
                // An unknown name, or a value Parse returns null for, leaves the property at
                // whatever its constructor set.
                if (property != null && Parse(property.PropertyType, enclosed.ToString()) is { } member)
                    property.SetValue(look, member);
            }

            Expect(text, ref at, ';');
        }
        ++at;
        return look;
    }

    private static object Parse(Type type, string raw)
    {
        if (type == typeof(float)) return float.Parse(raw, Inv);
        if (type == typeof(int)) return int.Parse(raw, Inv);
        if (type == typeof(bool)) return raw == "1";
        if (type.IsEnum) return Enum.ToObject(type, int.Parse(raw, Inv));
        // A sheet is looked up by the text after '@'. Text without '@' falls through to the split
        // and ends as null.
        if (type == typeof(SpriteSheet) && raw.StartsWith("@", StringComparison.Ordinal))
            return SpriteSheet.Get(raw[1..]);
        var part = raw.Split(',');
        // Colours need exactly four comma-separated parts and vectors three. Any other count or
        // type gives null, not an exception.
        if (type == typeof(Color) && part.Length == 4)
            return new Color(float.Parse(part[0], Inv), float.Parse(part[1], Inv),
                float.Parse(part[2], Inv), float.Parse(part[3], Inv));
        if (type == typeof(Vector3) && part.Length == 3)
            return new Vector3(float.Parse(part[0], Inv), float.Parse(part[1], Inv),
                float.Parse(part[2], Inv));
        return null;
    }

    private static void Expect(string text, ref int at, char c)
    {
        if (text[at] != c)
            throw new FormatException($"expected '{c}' at {at}");
        ++at;
    }
}
