// Stand-in for the Unity engine's Texture, Texture2D and RenderTexture (not the engine): a Texture2D keeps
// its pixels (SetPixel/SetPixels32/LoadRawTextureData write them, GetPixel reads them) until Apply makes it no longer
// readable; a RenderTexture is only a sized target; RenderTexture.Temporaries counts the temporary ones still out.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D _white, _black;
        Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            this.linear = linear;
            _pixels = new Color[width * height];
        }

        public TextureFormat format { get; }
        public bool linear { get; }
        public bool isReadable => _pixels != null;

        public static Texture2D whiteTexture => _white != null ? _white : _white = Flat("white", Color.white);
        public static Texture2D blackTexture => _black != null ? _black : _black = Flat("black", new Color(0f, 0f, 0f, 0f));

        static Texture2D Flat(string name, Color c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            System.Array.Fill(t._pixels, c);
            return t;
        }

        public void SetPixel(int x, int y, Color color) => Readable()[y * width + x] = color;
        /// <summary>
        /// Out-of-range coordinates index the array directly in this stub (an x past width lands on
        /// the next row, or it throws), while the engine clamps or repeats them by wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => Readable()[y * width + x];

        public void SetPixels32(Il2CppStructArray<Color32> colors)
        {
            var p = Readable();
            for (int i = 0; i < p.Length; i++) p[i] = colors[i];
        }

        // RGBA32 bytes, bottom row first, as the engine lays them out.
        public void LoadRawTextureData(byte[] data)
        {
            var p = Readable();
            for (int i = 0; i < p.Length; i++) p[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }

        /// <summary>
        /// Nothing is uploaded and updateMipmaps is ignored; only makeNoLongerReadable has an
        /// effect, dropping the pixels so later reads and writes throw.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) _pixels = null;
        }

        Color[] Readable() => _pixels ?? throw new System.InvalidOperationException("Texture '" + name + "' is not readable.");

        protected internal override void Remap(System.Func<Object, Object> map) => _pixels = (Color[])_pixels?.Clone();
    }

    public sealed class RenderTexture : Texture
    {
        public static int Temporaries;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; }
        public RenderTextureFormat format { get; }
        public bool Create() => true;

        public void Release()
        {
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            Temporaries++;
            return new RenderTexture(width, height, depthBuffer, format, readWrite);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            Temporaries--;
        }
    }
}
