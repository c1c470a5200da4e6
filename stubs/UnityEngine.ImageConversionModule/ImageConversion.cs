// Stand-in for UnityEngine.ImageConversion (Texture2D.LoadImage / EncodeToPNG / EncodeToJPG):
// decoding hands on to StbImageSharp and encoding to StbImageWriteSharp. Images are stored top row
// first, Unity textures bottom row first, so rows are flipped both ways.
using System;
using System.IO;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>
        /// Decodes a PNG or JPG (or another format stb reads) into tex: new size, PNG as ARGB32 and
        /// JPG as RGB24 as Unity does, pixels uploaded; markNonReadable then drops the CPU copy.
        /// False, with tex unchanged, when the bytes are not an image.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try
            {
                img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            bool jpg = data.Length > 2 && data[0] == 0xFF && data[1] == 0xD8;
            int w = img.Width, h = img.Height;
            tex.Reinitialize(w, h, jpg ? TextureFormat.RGB24 : TextureFormat.ARGB32, tex.mipmapCount > 1);
            var px = new Color32[w * h];
            byte[] d = img.Data;
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++, src += 4) px[y * w + x] = new Color32(d[src], d[src + 1], d[src + 2], d[src + 3]);
            }
            tex.SetPixels32(px);
            tex.Apply(true, markNonReadable);
            return true;
        }

        /// <summary>The texture as PNG: RGB for formats without alpha, RGBA otherwise.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24 && tex.format != TextureFormat.DXT1;
            using (var ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WritePng(Rows(tex, alpha), tex.width, tex.height,
                    alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, ms);
                return ms.ToArray();
            }
        }

        /// <summary>The texture as JPG at quality 1..100 (alpha dropped).</summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            using (var ms = new MemoryStream())
            {
                new StbImageWriteSharp.ImageWriter().WriteJpg(Rows(tex, false), tex.width, tex.height,
                    StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, Math.Max(1, Math.Min(100, quality)));
                return ms.ToArray();
            }
        }

        /// <summary>The pixels top row first, 3 or 4 bytes each (throws for a non-readable texture, as Unity does).</summary>
        private static byte[] Rows(Texture2D tex, bool alpha)
        {
            Color32[] px = tex.GetPixels32();
            int w = tex.width, h = tex.height, n = alpha ? 4 : 3;
            var d = new byte[w * h * n];
            int o = 0;
            for (int y = h - 1; y >= 0; y--)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[y * w + x];
                    d[o++] = c.r; d[o++] = c.g; d[o++] = c.b;
                    if (alpha) d[o++] = c.a;
                }
            return d;
        }
    }
}
