// Stand-in for the Unity engine's AssetBundle (not the engine): the binary format is not rebuilt; a
// stand-in bundle is UTF-8 JSON text listing its assets by name and type:
// {"assets":[
//   {"name":"assets/fx/spark.prefab","type":"GameObject","object":{
//      "name":"Spark", "layer":0, "active":true,
//      "position":[0,0,0], "euler":[0,0,0], "scale":[1,1,1],          (local; all optional)
//      "components":[{"type":"ParticleSystem","fields":{"enabled":true}}],
//      "children":[ ...objects like this one... ]}},
//   {"name":"assets/x/profile.txt","type":"TextAsset","text":"..."},
//   {"name":"assets/x/glow.shader","type":"Shader","shader":"Hidden/Glow","properties":["_Color"]},
//   {"name":"assets/x/white.png","type":"Texture2D","width":1,"height":1},
//   {"name":"assets/x/glow.mat","type":"Material","shader":"Hidden/Glow"},
//   {"name":"assets/x/mesh.asset","type":"Mesh","fields":{...}}   (any other type: made by its
//      parameterless constructor, then "fields" applied)]}
// A component or asset "type" is a type name (short or full) of the Host assembly. "fields" sets
// public fields/properties by reflection: booleans, numbers, strings, enums by name, structs such as
// Vector3/Color from number arrays, and objects or arrays of objects by the name of an asset listed
// earlier in the same bundle. An asset is named by its file name (a Shader by its shader name).
// LoadAsset finds an asset by its full name or its file name, with or
// without extension, ignoring case.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        readonly List<(string Name, Object Asset)> _assets = new();

        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? LoadFromMemory(File.ReadAllBytes(path)) : null;

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            try
            {
                var bundle = new AssetBundle();
                using var json = JsonDocument.Parse(binary);
                foreach (var a in json.RootElement.GetProperty("assets").EnumerateArray())
                    bundle._assets.Add((a.GetProperty("name").GetString(), bundle.Make(a)));
                return bundle;
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                return null;
            }
        }

        Object Make(JsonElement a)
        {
            string type = a.GetProperty("type").GetString();
            Object made = type switch
            {
                "GameObject" => Build(a.GetProperty("object"), null),
                "TextAsset" => new TextAsset(a.GetProperty("text").GetString()),
                "Shader" => new Shader(a.GetProperty("shader").GetString(),
                    a.TryGetProperty("properties", out var p) ? p.EnumerateArray().Select(e => e.GetString()).ToArray() : Array.Empty<string>()),
                "Texture2D" => new Texture2D(a.GetProperty("width").GetInt32(), a.GetProperty("height").GetInt32()),
                "Material" => new Material(Shader.Find(a.GetProperty("shader").GetString())),
                _ => (Object)Activator.CreateInstance(Find(type), true),
            };
            if (made is not GameObject)
            {
                if (made is not Shader) made.name = Path.GetFileNameWithoutExtension(a.GetProperty("name").GetString());
                Apply(made, a);
            }
            return made;
        }

        GameObject Build(JsonElement o, Transform parent)
        {
            var go = new GameObject(o.TryGetProperty("name", out var n) ? n.GetString() : "GameObject");
            var t = go.transform;
            t.SetParent(parent, false);
            if (o.TryGetProperty("layer", out var v)) go.layer = v.GetInt32();
            if (o.TryGetProperty("active", out v)) go.SetActive(v.GetBoolean());
            if (o.TryGetProperty("position", out v)) t.localPosition = (Vector3)Value(v, typeof(Vector3));
            if (o.TryGetProperty("euler", out v)) t.localEulerAngles = (Vector3)Value(v, typeof(Vector3));
            if (o.TryGetProperty("scale", out v)) t.localScale = (Vector3)Value(v, typeof(Vector3));
            if (o.TryGetProperty("components", out v))
                foreach (var c in v.EnumerateArray())
                    Apply(go.AddComponent(Find(c.GetProperty("type").GetString())), c);
            if (o.TryGetProperty("children", out v))
                foreach (var c in v.EnumerateArray())
                    Build(c, t);
            return go;
        }

        static Type Find(string name) =>
            typeof(AssetBundle).Assembly.GetTypes().FirstOrDefault(t => t.FullName == name || t.Name == name)
            ?? throw new InvalidOperationException("No type " + name);

        void Apply(object target, JsonElement a)
        {
            if (!a.TryGetProperty("fields", out var fields)) return;
            foreach (var f in fields.EnumerateObject())
            {
                var member = target.GetType().GetMember(f.Name, BindingFlags.Public | BindingFlags.Instance)[0];
                if (member is PropertyInfo p) p.SetValue(target, Value(f.Value, p.PropertyType));
                else if (member is FieldInfo fi) fi.SetValue(target, Value(f.Value, fi.FieldType));
            }
        }

        object Value(JsonElement v, Type type)
        {
            if (typeof(Object).IsAssignableFrom(type)) return Get(v.GetString(), type);
            if (type.IsEnum) return v.ValueKind == JsonValueKind.String ? Enum.Parse(type, v.GetString()) : Enum.ToObject(type, v.GetInt32());
            if (v.ValueKind != JsonValueKind.Array) return v.Deserialize(type);
            var items = v.EnumerateArray().ToArray();
            if (type.IsArray || type.IsGenericType)
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var array = Array.CreateInstance(element, items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(Value(items[i], element), i);
                return type.IsArray ? array : Activator.CreateInstance(type, array);
            }
            return Activator.CreateInstance(type, items.Select(i => (object)i.GetSingle()).ToArray());
        }

        Object Get(string name, Type type)
        {
            foreach (var (full, asset) in _assets)
                if (type.IsInstanceOfType(asset) && (Same(full, name) || Same(Path.GetFileName(full), name) || Same(Path.GetFileNameWithoutExtension(full), name)))
                    return asset;
            return null;
        }

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public bool Contains(string name) => Get(name, typeof(Object)) != null;

        public string[] GetAllAssetNames() => _assets.Select(a => a.Name).ToArray();

        public T LoadAsset<T>(string name) where T : Object => (T)Get(name, typeof(T));
    }
}
