// Stand-in for the Unity engine: CPU pixel storage behind textures and render textures (float RGBA, lazily allocated).
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // How a format keeps a channel value.
    internal enum PixelPrecision { Float, Half, Unorm8 }

    // One 2D plane of float RGBA texels, (0,0) = bottom-left, row-major from the bottom.
    // Holds a single fill colour until a texel is written.
    internal sealed class PixelPlane
    {
        public readonly int width, height;
        public PixelPrecision precision;
        public int channels;                 // 1..4 stored channels (r, rg, rgb, rgba)
        public Color fill;
        public Color[] data;

        public PixelPlane(int width, int height, PixelPrecision precision, int channels, Color fill)
        {
            this.width = Math.Max(1, width);
            this.height = Math.Max(1, height);
            this.precision = precision;
            this.channels = channels;
            this.fill = Quantize(fill);
        }

        public int Length => width * height;

        public Color Quantize(Color c)
        {
            if (channels < 4) c.a = 1f;
            if (channels < 3) c.b = 0f;
            if (channels < 2) c.g = 0f;
            switch (precision)
            {
                case PixelPrecision.Half:
                    return new Color(Half(c.r), Half(c.g), Half(c.b), Half(c.a));
                case PixelPrecision.Unorm8:
                    return new Color(U8(c.r), U8(c.g), U8(c.b), U8(c.a));
                default:
                    return c;
            }
        }

        static float Half(float v) => Mathf.HalfToFloat(Mathf.FloatToHalf(v));
        static float U8(float v) => (float)ToByte(v) / 255f;

        public static byte ToByte(float v)
        {
            if (float.IsNaN(v) || v <= 0f) return 0;
            if (v >= 1f) return 255;
            return (byte)Math.Round(v * 255f);
        }

        public void Fill(Color c)
        {
            fill = Quantize(c);
            data = null;
        }

        public Color Get(int x, int y)
        {
            x = Math.Clamp(x, 0, width - 1);
            y = Math.Clamp(y, 0, height - 1);
            return data == null ? fill : data[y * width + x];
        }

        public void Set(int x, int y, Color c)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            Ensure();
            data[y * width + x] = Quantize(c);
        }

        public void Ensure()
        {
            if (data != null) return;
            data = new Color[Length];
            if (fill.r != 0f || fill.g != 0f || fill.b != 0f || fill.a != 0f)
                for (int i = 0; i < data.Length; i++) data[i] = fill;
        }

        public Color Bilinear(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Get(x0, y0), b = Get(x0 + 1, y0), c = Get(x0, y0 + 1), d = Get(x0 + 1, y0 + 1);
            return Lerp(Lerp(a, b, tx), Lerp(c, d, tx), ty);
        }

        public Color Point(float u, float v)
        {
            return Get((int)Math.Floor(u * width), (int)Math.Floor(v * height));
        }

        static Color Lerp(Color a, Color b, float t)
            => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);

        // Copy a region of src into this plane (with this plane's precision).
        public void CopyRegion(PixelPlane src, int sx, int sy, int w, int h, int dx, int dy)
        {
            if (src.data == null && data == null && Quantize(src.fill).Equals(fill)) return;   // one colour onto the same colour
            if (src.data == null && sx == 0 && sy == 0 && dx == 0 && dy == 0
                && w >= width && h >= height && src.width >= width && src.height >= height)
            {
                Fill(src.fill);
                return;
            }
            for (int y = 0; y < h; y++)
            {
                int ty = dy + y, ssy = sy + y;
                if (ty < 0 || ty >= height || ssy < 0 || ssy >= src.height) continue;
                for (int x = 0; x < w; x++)
                {
                    int tx = dx + x, ssx = sx + x;
                    if (tx < 0 || tx >= width || ssx < 0 || ssx >= src.width) continue;
                    Set(tx, ty, src.Get(ssx, ssy));
                }
            }
        }

        // Resample src over the whole plane (Blit).
        public void Resample(PixelPlane src, bool bilinear)
        {
            if (src.data == null) { Fill(src.fill); return; }
            if (src.width == width && src.height == height) { CopyRegion(src, 0, 0, width, height, 0, 0); return; }
            Ensure();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    float u = (x + 0.5f) / width, v = (y + 0.5f) / height;
                    data[y * width + x] = Quantize(bilinear ? src.Bilinear(u, v) : src.Point(u, v));
                }
        }
    }

    // Byte layouts of the texture formats the stand-in encodes and decodes.
    internal static class PixelFormats
    {
        public static void Describe(TextureFormat f, out PixelPrecision precision, out int channels)
        {
            switch (f)
            {
                case TextureFormat.RGBAFloat: precision = PixelPrecision.Float; channels = 4; return;
                case TextureFormat.RGFloat: precision = PixelPrecision.Float; channels = 2; return;
                case TextureFormat.RFloat: precision = PixelPrecision.Float; channels = 1; return;
                case TextureFormat.RGBAHalf: precision = PixelPrecision.Half; channels = 4; return;
                case TextureFormat.RGHalf: precision = PixelPrecision.Half; channels = 2; return;
                case TextureFormat.RHalf: precision = PixelPrecision.Half; channels = 1; return;
                case TextureFormat.RGB24: precision = PixelPrecision.Unorm8; channels = 3; return;
                case TextureFormat.R8: precision = PixelPrecision.Unorm8; channels = 1; return;
                case TextureFormat.RG16: precision = PixelPrecision.Unorm8; channels = 2; return;
                case TextureFormat.BC6H: precision = PixelPrecision.Half; channels = 3; return;
                default: precision = PixelPrecision.Unorm8; channels = 4; return;
            }
        }

        public static void Describe(RenderTextureFormat f, out PixelPrecision precision, out int channels)
        {
            switch (f)
            {
                case RenderTextureFormat.ARGBFloat: precision = PixelPrecision.Float; channels = 4; return;
                case RenderTextureFormat.RGFloat: precision = PixelPrecision.Float; channels = 2; return;
                case RenderTextureFormat.RFloat: precision = PixelPrecision.Float; channels = 1; return;
                case RenderTextureFormat.Depth:
                case RenderTextureFormat.Shadowmap: precision = PixelPrecision.Float; channels = 1; return;
                case RenderTextureFormat.ARGBHalf:
                case RenderTextureFormat.DefaultHDR: precision = PixelPrecision.Half; channels = 4; return;
                case RenderTextureFormat.RGB111110Float: precision = PixelPrecision.Half; channels = 3; return;
                case RenderTextureFormat.RGHalf: precision = PixelPrecision.Half; channels = 2; return;
                case RenderTextureFormat.RHalf: precision = PixelPrecision.Half; channels = 1; return;
                case RenderTextureFormat.R8: precision = PixelPrecision.Unorm8; channels = 1; return;
                default: precision = PixelPrecision.Unorm8; channels = 4; return;
            }
        }

        /// <summary>
        /// In this stub, block-compressed formats such as BC6H or DXT1 fall to the default of 4
        /// bytes per texel. In Unity their raw data is laid out in 4x4 blocks, which is 1 byte per
        /// texel for BC6H and half a byte for DXT1.
        /// </summary>
        public static int BytesPerPixel(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.RGBAFloat: return 16;
                case TextureFormat.RGFloat: return 8;
                case TextureFormat.RFloat: return 4;
                case TextureFormat.RGBAHalf: return 8;
                case TextureFormat.RGHalf: return 4;
                case TextureFormat.RHalf: return 2;
                case TextureFormat.RGB24: return 3;
                case TextureFormat.R8:
                case TextureFormat.Alpha8: return 1;
                case TextureFormat.RG16: return 2;
                default: return 4;
            }
        }

        public static byte[] Encode(PixelPlane p, TextureFormat f)
        {
            int bpp = BytesPerPixel(f);
            var bytes = new byte[p.Length * bpp];
            for (int i = 0, n = p.Length; i < n; i++)
            {
                Color c = p.data == null ? p.fill : p.data[i];
                int o = i * bpp;
                switch (f)
                {
                    case TextureFormat.RGBAFloat: F(bytes, o, c.r); F(bytes, o + 4, c.g); F(bytes, o + 8, c.b); F(bytes, o + 12, c.a); break;
                    case TextureFormat.RGFloat: F(bytes, o, c.r); F(bytes, o + 4, c.g); break;
                    case TextureFormat.RFloat: F(bytes, o, c.r); break;
                    case TextureFormat.RGBAHalf: H(bytes, o, c.r); H(bytes, o + 2, c.g); H(bytes, o + 4, c.b); H(bytes, o + 6, c.a); break;
                    case TextureFormat.RGHalf: H(bytes, o, c.r); H(bytes, o + 2, c.g); break;
                    case TextureFormat.RHalf: H(bytes, o, c.r); break;
                    case TextureFormat.RGB24: B(bytes, o, c.r); B(bytes, o + 1, c.g); B(bytes, o + 2, c.b); break;
                    case TextureFormat.ARGB32: B(bytes, o, c.a); B(bytes, o + 1, c.r); B(bytes, o + 2, c.g); B(bytes, o + 3, c.b); break;
                    case TextureFormat.BGRA32: B(bytes, o, c.b); B(bytes, o + 1, c.g); B(bytes, o + 2, c.r); B(bytes, o + 3, c.a); break;
                    case TextureFormat.R8: B(bytes, o, c.r); break;
                    case TextureFormat.Alpha8: B(bytes, o, c.a); break;
                    case TextureFormat.RG16: B(bytes, o, c.r); B(bytes, o + 1, c.g); break;
                    default: B(bytes, o, c.r); B(bytes, o + 1, c.g); B(bytes, o + 2, c.b); B(bytes, o + 3, c.a); break;
                }
            }
            return bytes;
        }

        public static void Decode(PixelPlane p, TextureFormat f, ReadOnlySpan<byte> bytes)
        {
            int bpp = BytesPerPixel(f);
            int n = Math.Min(p.Length, bytes.Length / bpp);
            p.Ensure();
            for (int i = 0; i < n; i++)
            {
                int o = i * bpp;
                Color c;
                switch (f)
                {
                    case TextureFormat.RGBAFloat: c = new Color(F(bytes, o), F(bytes, o + 4), F(bytes, o + 8), F(bytes, o + 12)); break;
                    case TextureFormat.RGFloat: c = new Color(F(bytes, o), F(bytes, o + 4), 0f, 1f); break;
                    case TextureFormat.RFloat: c = new Color(F(bytes, o), 0f, 0f, 1f); break;
                    case TextureFormat.RGBAHalf: c = new Color(H(bytes, o), H(bytes, o + 2), H(bytes, o + 4), H(bytes, o + 6)); break;
                    case TextureFormat.RGHalf: c = new Color(H(bytes, o), H(bytes, o + 2), 0f, 1f); break;
                    case TextureFormat.RHalf: c = new Color(H(bytes, o), 0f, 0f, 1f); break;
                    case TextureFormat.RGB24: c = new Color(B(bytes, o), B(bytes, o + 1), B(bytes, o + 2), 1f); break;
                    case TextureFormat.ARGB32: c = new Color(B(bytes, o + 1), B(bytes, o + 2), B(bytes, o + 3), B(bytes, o)); break;
                    case TextureFormat.BGRA32: c = new Color(B(bytes, o + 2), B(bytes, o + 1), B(bytes, o), B(bytes, o + 3)); break;
                    case TextureFormat.R8: c = new Color(B(bytes, o), 0f, 0f, 1f); break;
                    case TextureFormat.Alpha8: c = new Color(1f, 1f, 1f, B(bytes, o)); break;
                    case TextureFormat.RG16: c = new Color(B(bytes, o), B(bytes, o + 1), 0f, 1f); break;
                    default: c = new Color(B(bytes, o), B(bytes, o + 1), B(bytes, o + 2), B(bytes, o + 3)); break;
                }
                p.data[i] = p.Quantize(c);
            }
        }

        static void F(byte[] b, int o, float v) => BitConverter.TryWriteBytes(new Span<byte>(b, o, 4), v);
        static void H(byte[] b, int o, float v) => BitConverter.TryWriteBytes(new Span<byte>(b, o, 2), Mathf.FloatToHalf(v));
        static void B(byte[] b, int o, float v) => b[o] = PixelPlane.ToByte(v);
        static float F(ReadOnlySpan<byte> b, int o) => BitConverter.ToSingle(b.Slice(o, 4));
        static float H(ReadOnlySpan<byte> b, int o) => Mathf.HalfToFloat(BitConverter.ToUInt16(b.Slice(o, 2)));
        static float B(ReadOnlySpan<byte> b, int o) => b[o] / 255f;
    }
}
