// Stand-in for the Unity engine's Shader, Material and MaterialPropertyBlock (not the engine): a shader is a
// name with the property names it declares (made by a bundle, the game or a test; Shader.Find finds the live
// ones, "Sprites/Default" is built in); a material keeps its shader, its property values by id, its keywords
// and render queue, and has a property its shader declares or that was set on it.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new();
        static readonly List<Shader> Loaded = new();
        static readonly Dictionary<int, float> Globals = new();
        internal readonly HashSet<int> Declared = new();

        public Shader(string name, params string[] properties)
        {
            this.name = name;
            foreach (var p in properties) Declared.Add(PropertyToID(p));
            Loaded.Add(this);
        }

        static Shader() => new Shader("Sprites/Default", "_MainTex", "_Color");

        /// <summary>
        /// Always true here, whereas Unity reports whether the shader can run on the current
        /// hardware.
        /// </summary>
        public bool isSupported => true;

        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }

        public static Shader Find(string name)
        {
            Loaded.RemoveAll(s => s == null);
            return Loaded.FindLast(s => s.name == name);
        }

        public static void SetGlobalFloat(int id, float value) => Globals[id] = value;
        public static float GetGlobalFloat(int id) => Globals.GetValueOrDefault(id);
    }

    public sealed class MaterialPropertyBlock : Il2CppSystem.Object
    {
        internal Dictionary<int, object> Values = new();

        /// <summary>
        /// A property that was never set, or was set with another type, gives default here (0, a
        /// zero Color, or null).
        /// </summary>
        T Get<T>(int id) => Values.TryGetValue(id, out var v) && v is T t ? t : default;

        public void SetFloat(int id, float value) => Values[id] = value;
        public void SetColor(int id, Color value) => Values[id] = value;
        public void SetVector(int id, Vector4 value) => Values[id] = value;
        public void SetTexture(int id, Texture value) => Values[id] = value;
        public void SetMatrixArray(int id, Matrix4x4[] values) => Values[id] = values.Clone();
        public float GetFloat(int id) => Get<float>(id);
        public Color GetColor(int id) => Values.TryGetValue(id, out var v) && v is Vector4 w ? w : Get<Color>(id);
        public Vector4 GetVector(int id) => Values.TryGetValue(id, out var v) && v is Color c ? c : Get<Vector4>(id);
        public Texture GetTexture(int id) => Get<Texture>(id);
        public Il2CppStructArray<Matrix4x4> GetMatrixArray(int id) => Get<Matrix4x4[]>(id);
    }

    public sealed class Material : Object
    {
        static readonly int ColorId = Shader.PropertyToID("_Color"), MainTexId = Shader.PropertyToID("_MainTex");
        MaterialPropertyBlock P = new();
        HashSet<string> _keywords = new();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            Copy(source);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }

        public void SetFloat(int id, float value) => P.SetFloat(id, value);
        public void SetFloat(string name, float value) => P.SetFloat(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => P.SetColor(id, value);
        public void SetColor(string name, Color value) => P.SetColor(Shader.PropertyToID(name), value);
        public void SetVector(int id, Vector4 value) => P.SetVector(id, value);
        public void SetTexture(int id, Texture value) => P.SetTexture(id, value);
        /// <summary>
        /// Unlike Unity, whose materials start with the default values their shader declares, an
        /// unset property reads as 0 here.
        /// </summary>
        public float GetFloat(int id) => P.GetFloat(id);
        public float GetFloat(string name) => P.GetFloat(Shader.PropertyToID(name));
        public Color GetColor(int id) => P.GetColor(id);
        public Vector4 GetVector(int id) => P.GetVector(id);
        public Texture GetTexture(int id) => P.GetTexture(id);
        public bool HasProperty(int id) => P.Values.ContainsKey(id) || shader != null && shader.Declared.Contains(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        protected internal override void Remap(System.Func<Object, Object> map) => Copy(this);

        void Copy(Material source)
        {
            P = new MaterialPropertyBlock { Values = new(source.P.Values) };
            _keywords = new(source._keywords);
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
        }
    }
}
