// Stand-in for the Unity engine (UnityEngine): textures — Texture, Texture2D (pixels kept in memory),
// RenderTexture (size only, nothing renders), the texture enums, and ImageConversion.LoadImage,
// which reads width and height from a PNG (IHDR) or JPEG (SOFn) header and does not decode pixels.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public class Texture : Object
    {
        protected int _width, _height;
        public virtual int width => _width;
        public virtual int height => _height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D size must be positive");
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; private set; }

        /// <summary>A 4×4 white texture shared by everyone.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (IsNull(_white))
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite", hideFlags = HideFlags.HideAndDontSave };
                    for (int i = 0; i < _white._pixels.Length; i++) _white._pixels[i] = new Color32(255, 255, 255, 255);
                }
                return _white;
            }
        }

        /// <summary>New size; the pixels become transparent black.</summary>
        internal void Resize(int width, int height)
        {
            _width = width;
            _height = height;
            _pixels = new Color32[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= _width || y >= _height) return;
            _pixels[y * _width + x] = color;
        }
        public Color GetPixel(int x, int y)
        {
            x = Mathf.Clamp(x, 0, _width - 1);
            y = Mathf.Clamp(y, 0, _height - 1);
            return _pixels[y * _width + x];
        }
        /// <summary>Row by row from the bottom, as Unity lays them out; the array must cover the whole texture.</summary>
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < _pixels.Length) throw new ArgumentException("SetPixels32: array size does not match the texture");
            Array.Copy(colors, _pixels, _pixels.Length);
        }
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < _pixels.Length) throw new ArgumentException("SetPixels: array size does not match the texture");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = colors[i];
        }
        public Color[] GetPixels()
        {
            var result = new Color[_pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = _pixels[i];
            return result;
        }
        /// <summary>Uploading to a GPU has no meaning here.</summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            _width = width;
            _height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; }
        public RenderTextureFormat format { get; }
        public bool IsCreated() => _created && !_destroyed;
        public bool Create() { _created = true; return true; }
        /// <summary>Frees the (notional) GPU memory; the object stays usable.</summary>
        public void Release() { _created = false; }
        private bool _created;
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>
        /// Reads width and height from a PNG or JPEG header and resizes the texture to them; false
        /// (texture unchanged) for other bytes. Pixels are not decoded.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null) return false;
            if (!ReadPngSize(data, out int w, out int h) && !ReadJpegSize(data, out w, out h)) return false;
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }

        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        private static bool ReadPngSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length < 24) return false;
            for (int i = 0; i < 8; i++) if (d[i] != PngSignature[i]) return false;
            // First chunk: length (4), type "IHDR" (4), width (4, big-endian), height (4).
            if (d[12] != 'I' || d[13] != 'H' || d[14] != 'D' || d[15] != 'R') return false;
            w = BigEndian32(d, 16);
            h = BigEndian32(d, 20);
            return true;
        }

        private static bool ReadJpegSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8) return false;
            int pos = 2;
            while (pos + 3 < d.Length)
            {
                if (d[pos] != 0xFF) return false;
                byte marker = d[pos + 1];
                if (marker == 0xFF) { pos++; continue; }                                   // fill byte
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { pos += 2; continue; } // no length
                if (marker == 0xD9 || marker == 0xDA) return false;                      // end / scan before any frame header
                int len = (d[pos + 2] << 8) | d[pos + 3];
                if (len < 2) return false;
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof)
                {
                    // Segment: length (2), precision (1), height (2), width (2).
                    if (pos + 8 >= d.Length) return false;
                    h = (d[pos + 5] << 8) | d[pos + 6];
                    w = (d[pos + 7] << 8) | d[pos + 8];
                    return true;
                }
                pos += 2 + len;
            }
            return false;
        }

        private static int BigEndian32(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
    }
}
