// Stand-in for Unity's rendering assets (not Unity's code): shaders with a property list, materials keeping their
// values, property blocks, textures with bottom-up pixel rows (PNG decoded through StbImageSharp), sprites, render textures.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> registry = new();
        static readonly Dictionary<string, int> ids = new();
        static readonly List<string> idNames = new();
        readonly List<string> properties;

        Shader(string name, IEnumerable<string> properties) { this.name = name; this.properties = properties.Distinct().ToList(); }

        /// <summary>
        /// Always 2000 in this stub, whatever shader it is. Unity's Shader.renderQueue reports the
        /// queue the shader itself declares, so a material that keeps its shader's queue reads 2000
        /// here for every shader.
        /// </summary>
        public int renderQueue { get; } = 2000;
        internal bool Declares(string propertyName) => properties.Contains(propertyName);

        // Stand-in only: the host registers the shaders the game would ship, with their property names.
        public static Shader Register(string name, params string[] properties)
        {
            var shader = new Shader(name, properties ?? Array.Empty<string>());
            registry[name] = shader;
            Engine.Assets.Add(shader);
            return shader;
        }
        /// <summary>
        /// Only shaders passed to Register are found in this stub. Unity's Shader.Find also finds
        /// shaders that ship with the engine or are included in the build.
        /// </summary>
        public static Shader Find(string name) => name != null && registry.TryGetValue(name, out var s) && s ? s : null;

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id)) { ids[name] = id = idNames.Count; idNames.Add(name); }
            return id;
        }
        internal static string IDToName(int id) => id >= 0 && id < idNames.Count ? idNames[id] : "<" + id + ">";
    }

    // Values kept by property name: float (ints too), Color, Vector4, Texture.
    public class Material : Object
    {
        Dictionary<string, object> values = new();
        List<string> keywords = new();
        int queue = -1;

        public Material(Shader shader)
        {
            if (ReferenceEquals(shader, null)) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }
        public Material(Material source)
        {
            if (ReferenceEquals(source, null)) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            CopyPropertiesFromMaterial(source);
            name = source.name;
        }

        public Shader shader { get; set; }
        public int renderQueue { get => queue >= 0 ? queue : shader ? shader.renderQueue : 2000; set => queue = value; }
        public bool enableInstancing { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public bool HasProperty(string name) => shader && shader.Declares(name);
        public bool HasProperty(int nameID) => HasProperty(Shader.IDToName(nameID));

        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IDToName(nameID), value);
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetInt(int nameID, int value) => SetInt(Shader.IDToName(nameID), value);
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IDToName(nameID), value);
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IDToName(nameID), value);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IDToName(nameID), value);

        public float GetFloat(string name) => values.TryGetValue(name, out var v) ? v switch { float f => f, Color c => c.r, Vector4 x => x.x, _ => 0f } : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.IDToName(nameID));
        public int GetInt(string name) => (int)GetFloat(name);
        public int GetInt(int nameID) => GetInt(Shader.IDToName(nameID));
        public int GetInteger(string name) => GetInt(name);
        public Color GetColor(string name) => values.TryGetValue(name, out var v) ? v switch { Color c => c, Vector4 x => new Color(x.x, x.y, x.z, x.w), float f => new Color(f, f, f, f), _ => default } : default;
        public Color GetColor(int nameID) => GetColor(Shader.IDToName(nameID));
        public Vector4 GetVector(string name) { var c = GetColor(name); return values.TryGetValue(name, out var v) && v is Vector4 x ? x : new Vector4(c.r, c.g, c.b, c.a); }
        public Vector4 GetVector(int nameID) => GetVector(Shader.IDToName(nameID));
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) && v is Texture t ? t : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.IDToName(nameID));

        public void CopyPropertiesFromMaterial(Material mat)
        {
            values = new Dictionary<string, object>(mat.values);
            keywords = new List<string>(mat.keywords);
            queue = mat.queue;
            enableInstancing = mat.enableInstancing;
        }

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy.values = new Dictionary<string, object>(values);
            copy.keywords = new List<string>(keywords);
            return copy;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, object> values = new();
        public void Clear() => values.Clear();
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloat(int nameID, float value) => SetFloat(Shader.IDToName(nameID), value);
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetInt(int nameID, int value) => SetInt(Shader.IDToName(nameID), value);
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetColor(int nameID, Color value) => SetColor(Shader.IDToName(nameID), value);
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetVector(int nameID, Vector4 value) => SetVector(Shader.IDToName(nameID), value);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTexture(int nameID, Texture value) => SetTexture(Shader.IDToName(nameID), value);
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public float GetFloat(int nameID) => GetFloat(Shader.IDToName(nameID));
        public int GetInt(string name) => (int)GetFloat(name);
        public Color GetColor(string name) => values.TryGetValue(name, out var v) ? v switch { Color c => c, Vector4 x => new Color(x.x, x.y, x.z, x.w), _ => default } : default;
        public Color GetColor(int nameID) => GetColor(Shader.IDToName(nameID));
        public Vector4 GetVector(string name) => values.TryGetValue(name, out var v) ? v switch { Vector4 x => x, Color c => new Vector4(c.r, c.g, c.b, c.a), _ => default } : default;
        public Vector4 GetVector(int nameID) => GetVector(Shader.IDToName(nameID));
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public Texture GetTexture(int nameID) => GetTexture(Shader.IDToName(nameID));
        public bool HasProperty(string name) => values.ContainsKey(name);
        internal void CopyFrom(MaterialPropertyBlock other) => values = new Dictionary<string, object>(other.values);
    }

    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14,
        RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, BC7 = 25, R8 = 63, RG16 = 62,
    }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = wrapModeW = value; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public virtual bool isReadable => false;
    }

    // Pixels are kept row by row from the bottom row (y = 0) upwards, as Unity addresses them.
    public class Texture2D : Texture
    {
        Color[] pixels;
        bool readable = true;
        static Texture2D white;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            format = textureFormat; mipChainWanted = mipChain; isLinear = linear;
            Resize(width, height, new Color(0.804f, 0.804f, 0.804f, 1f));
        }

        readonly bool mipChainWanted;
        public TextureFormat format { get; private set; }
        public bool isLinear { get; }
        public override bool isReadable => readable;
        // Stand-in only: how many times Apply uploaded the pixels.
        public int ApplyCount { get; private set; }

        public static Texture2D whiteTexture => white ? white : white = Solid("UnityWhite", Color.white);
        static Texture2D Solid(string name, Color color)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = color;
            t.Apply();
            return t;
        }

        void Resize(int w, int h, Color fill)
        {
            width = w; height = h;
            pixels = new Color[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = fill;
        }

        void CheckReadable()
        {
            if (!readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        bool Bytes => format is TextureFormat.Alpha8 or TextureFormat.RGB24 or TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.BGRA32
            or TextureFormat.R8 or TextureFormat.RG16 or TextureFormat.DXT1 or TextureFormat.DXT5 or TextureFormat.BC7;
        // What the texture's format can hold: 8-bit formats round to 1/255, missing channels read as 1 (alpha) or 0.
        Color Store(Color c)
        {
            if (Bytes) { Color32 q = c; c = q; }
            return format switch
            {
                TextureFormat.Alpha8 => new Color(1f, 1f, 1f, c.a),
                TextureFormat.RGB24 or TextureFormat.RGB565 or TextureFormat.DXT1 => new Color(c.r, c.g, c.b, 1f),
                TextureFormat.R8 or TextureFormat.R16 or TextureFormat.RHalf or TextureFormat.RFloat => new Color(c.r, 0f, 0f, 1f),
                TextureFormat.RG16 or TextureFormat.RGHalf or TextureFormat.RGFloat => new Color(c.r, c.g, 0f, 1f),
                _ => c,
            };
        }

        int Wrap(int v, int size, TextureWrapMode mode)
        {
            switch (mode)
            {
                case TextureWrapMode.Repeat: v %= size; return v < 0 ? v + size : v;
                case TextureWrapMode.Mirror:
                    int period = size * 2; v %= period; if (v < 0) v += period;
                    return v < size ? v : period - 1 - v;
                case TextureWrapMode.MirrorOnce: v = v < 0 ? -v - 1 : v; return Mathf.Clamp(v, 0, size - 1);
                default: return Mathf.Clamp(v, 0, size - 1);
            }
        }

        public Color GetPixel(int x, int y) { CheckReadable(); return pixels[Wrap(y, height, wrapModeV) * width + Wrap(x, width, wrapModeU)]; }
        /// <summary>
        /// The mip level is ignored here and in the other mip-level overloads below, because the
        /// stub keeps a single level of pixels. Unity reads from or writes to the requested mip.
        /// </summary>
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = Store(color);
        }
        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);

        // Bilinear sampling with texel centres at (i + 0.5) / size, wrapping as the texture's wrap mode says.
        public Color GetPixelBilinear(float u, float v)
        {
            CheckReadable();
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            Color P(int x, int y) => pixels[Wrap(y, height, wrapModeV) * width + Wrap(x, width, wrapModeU)];
            Color bottom = Color.Lerp(P(x0, y0), P(x0 + 1, y0), tx), top = Color.Lerp(P(x0, y0 + 1), P(x0 + 1, y0 + 1), tx);
            return Color.Lerp(bottom, top, ty);
        }
        public Color GetPixelBilinear(float u, float v, int mipLevel) => GetPixelBilinear(u, v);

        public Color[] GetPixels() { CheckReadable(); return (Color[])pixels.Clone(); }
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height) throw new ArgumentException("Texture rectangle is out of bounds.");
            var block = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++) Array.Copy(pixels, (y + row) * width + x, block, row * blockWidth, blockWidth);
            return block;
        }
        public Color32[] GetPixels32() { CheckReadable(); return pixels.Select(c => (Color32)c).ToArray(); }
        public Color32[] GetPixels32(int miplevel) => GetPixels32();

        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height) throw new ArgumentException("Texture rectangle is out of bounds.");
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("Array size must be at least width*height.");
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                    pixels[(y + row) * width + x + col] = Store(colors[row * blockWidth + col]);
        }
        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, width, height, colors);
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            SetPixels(x, y, blockWidth, blockHeight, colors.Select(c => (Color)c).ToArray());
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Nothing is uploaded and no mipmaps are built in this stub: the call only checks
        /// readability, counts itself and may drop readability. Unity copies the pixels to the GPU
        /// and, when updateMipmaps is true, regenerates the mip chain.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            ApplyCount++;
            if (makeNoLongerReadable) readable = false;
        }

        public bool Reinitialize(int width, int height) => Reinitialize(width, height, format, mipChainWanted);
        /// <summary>
        /// hasMipMap is ignored in this stub; only the size and the format change.
        /// </summary>
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            CheckReadable();
            this.format = format;
            Resize(width, height, default);
            return true;
        }

        // Decodes PNG (or JPG...) bytes; the texture takes the image's size and RGBA32. False when the data is no image.
        public bool LoadImage(byte[] data) => LoadImage(data, false);
        /// <summary>
        /// Unlike Unity, which loads JPG data as RGB24, this stub always gives RGBA32. When the
        /// data is not an image, it returns false and leaves the texture unchanged, whereas Unity
        /// replaces the texture with a small placeholder image.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            format = TextureFormat.RGBA32;
            Resize(image.Width, image.Height, default);
            // The decoder gives the top row first; Unity's row 0 is the bottom one.
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int s = ((image.Height - 1 - y) * image.Width + x) * 4;
                    pixels[y * width + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
                }
            readable = true;
            Apply(true, markNonReadable);
            return true;
        }

        internal override Object CloneAsset()
        {
            var copy = (Texture2D)base.CloneAsset();
            copy.pixels = (Color[])pixels.Clone();
            return copy;
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.LoadImage(data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.LoadImage(data, markNonReadable);
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public int depth { get; set; }
        /// <summary>
        /// Create allocates nothing and always reports success in this stub, and Release does
        /// nothing. In Unity they create and free the render texture's GPU surface.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
        public static RenderTexture active { get; set; }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new(new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit));
        // The pivot is given normalised (0..1) and kept in pixels, as Unity does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            texture ? new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, name = texture.name } : null;
    }
}
