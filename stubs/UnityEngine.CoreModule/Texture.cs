// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture, Sprite and their enums. Textures
// keep their pixels (8 bits a channel, row 0 at the bottom as in Unity): SetPixels, Get/SetPixels32, Apply,
// ReadPixels from the active RenderTexture, readability. A RenderTexture holds pixels that a camera
// render clears to its background colour (nothing is drawn).
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB32 = 5,
        RGB24 = 3,
        RGBA32 = 4,
        DXT1 = 10,
        DXT5 = 12
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7
    }

    public class Texture : Object
    {
        public virtual int width => 0;
        public virtual int height => 0;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private int m_Width, m_Height;
        private Color32[] m_Pixels;
        private TextureFormat m_Format;
        private bool m_MipChain;
        private bool m_Readable = true;
        private static Texture2D s_White;

        /// <summary>For Object.Instantiate, which fills in every field.</summary>
        private Texture2D()
        {
        }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// The linear argument is ignored here and never stored; in Unity it makes the texture
        /// sample as linear rather than sRGB colour.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture2D: width and height must be positive.");
            name = "";
            Reinitialize(width, height, textureFormat, mipChain);
        }

        public override int width => m_Width;
        public override int height => m_Height;
        public TextureFormat format => m_Format;
        public int mipmapCount => m_MipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(m_Width, m_Height), 2)) : 1;

        /// <summary>A 4x4 white texture shared by all callers.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    var px = new Color32[16];
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
                    s_White.SetPixels32(px);
                    s_White.Apply(false, true);
                }
                return s_White;
            }
        }

        /// <summary>New size and format; the pixels start out clear.</summary>
        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            if (!m_Readable) throw new UnityException("Texture '" + name + "' is not readable, Reinitialize is not allowed.");
            m_Width = width;
            m_Height = height;
            m_Format = format;
            m_MipChain = hasMipMap;
            m_Pixels = new Color32[width * height];
            return true;
        }

        private void CheckReadable()
        {
            if (!m_Readable) throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }

        private Color32 Store(Color32 c)
        {
            if (m_Format == TextureFormat.RGB24 || m_Format == TextureFormat.DXT1) c.a = 255;
            else if (m_Format == TextureFormat.Alpha8) { c.r = 255; c.g = 255; c.b = 255; }
            return c;
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])m_Pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != m_Pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data to be written.");
            for (int i = 0; i < colors.Length; i++) m_Pixels[i] = Store(colors[i]);
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, m_Width, m_Height, colors);

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < blockWidth * blockHeight) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the size of data to be written.");
            if (x < 0 || y < 0 || x + blockWidth > m_Width || y + blockHeight > m_Height) throw new ArgumentException("Texture2D.SetPixels32: the block lies outside the texture.");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    m_Pixels[(y + j) * m_Width + x + i] = Store(colors[j * blockWidth + i]);
        }

        /// <summary>Uploads the pixels (to no GPU); makeNoLongerReadable drops the CPU access.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // updateMipmaps is ignored and no mip levels are ever built, though mipmapCount still
            // reports a full chain; Unity recomputes the mip levels from level 0 when it is true.
            CheckReadable();
            if (makeNoLongerReadable) m_Readable = false;
        }

        /// <summary>Block compression: RGB textures become DXT1, the others DXT5.</summary>
        public void Compress(bool highQuality)
        {
            CheckReadable();
            // Only the format changes here; every stored pixel keeps its exact value, whereas
            // Unity's DXT compression is lossy and changes the colours that GetPixels32 returns
            // afterwards.
            m_Format = m_Format == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5;
        }

        /// <summary>Copies a block of the active RenderTexture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
            {
                int dy = destY + j;
                if (dy < 0 || dy >= m_Height) continue;
                for (int i = 0; i < w; i++)
                {
                    int dx = destX + i;
                    if (dx < 0 || dx >= m_Width) continue;
                    // With no active RenderTexture, Unity reads from the screen; in this stub
                    // every pixel copied that way becomes opaque black (0, 0, 0, 255).
                    Color32 c = rt != null ? rt.Pixel(sx + i, sy + j) : new Color32(0, 0, 0, 255);
                    m_Pixels[dy * m_Width + dx] = Store(c);
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        private int m_Width, m_Height;
        private Color32[] m_Pixels;

        public static RenderTexture active { get; set; }

        /// <summary>For Object.Instantiate, which fills in every field.</summary>
        private RenderTexture()
        {
        }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
            name = "";
        }

        public override int width => m_Width;
        public override int height => m_Height;
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;

        public bool Create()
        {
            if (m_Pixels == null) m_Pixels = new Color32[m_Width * m_Height];
            return true;
        }

        internal void Clear(Color c)
        {
            Create();
            Color32 p = c;
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = p;
        }

        internal Color32 Pixel(int x, int y)
        {
            Create();
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return new Color32(0, 0, 0, 0);
            return m_Pixels[y * m_Width + x];
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);

        /// <summary>A sprite over rect of texture (pivot and scale are not kept: nothing is drawn).</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, name = texture.name };
        }
    }
}
