// Stand-in for the Unity engine: Texture, Texture2D and Texture2DArray with CPU float RGBA pixels.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int m_Width, m_Height;
        internal PixelPlane[] planes = new PixelPlane[0];

        public virtual int width => m_Width;
        public virtual int height => m_Height;
        public virtual FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public virtual TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_UNorm;
        public virtual bool isReadable => true;

        // The "GPU" pixels of one array element / slice (0 for plain textures).
        internal virtual PixelPlane Plane(int element) => element >= 0 && element < planes.Length ? planes[element] : null;

        protected internal override void OnDestroyInternal()
        {
            base.OnDestroyInternal();
            planes = new PixelPlane[0];
        }
    }

    public class Texture2D : Texture
    {
        TextureFormat _format;
        bool _linear, _readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// The mipChain argument is ignored, and only level 0 is stored. Unity allocates a full mip
        /// chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Init(width, height, textureFormat, linear);
        }

        void Init(int w, int h, TextureFormat fmt, bool linear)
        {
            if (w <= 0 || h <= 0) throw new ArgumentException("Texture2D: width and height must be positive");
            m_Width = w; m_Height = h; _format = fmt; _linear = linear;
            PixelFormats.Describe(fmt, out var precision, out var channels);
            planes = new[] { new PixelPlane(w, h, precision, channels, new Color(0f, 0f, 0f, 0f)) };
        }

        public override bool isReadable => _readable;
        public override GraphicsFormat graphicsFormat => GraphicsFormatUtility.GetGraphicsFormat(_format, !_linear);

        static Texture2D s_white;
        public static Texture2D whiteTexture => Builtin(ref s_white, "UnityWhite", new Color(1f, 1f, 1f, 1f));

        static Texture2D Builtin(ref Texture2D slot, string n, Color c)
        {
            if (slot == null)
            {
                slot = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
                slot.planes[0].Fill(c);
            }
            return slot;
        }

        void CheckReadable()
        {
            if (!_readable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
        }

        PixelPlane P => planes.Length > 0 ? planes[0] : throw new NullReferenceException("Texture2D was destroyed");

        public Color GetPixel(int x, int y) { CheckReadable(); return P.Get(x, y); }

        public void SetPixels(Color[] colors) => SetPixels(colors, 0);
        public void SetPixels(Color[] colors, int miplevel)
        {
            CheckReadable();
            // Writes to any level other than 0 are silently dropped in this stub. Unity writes the
            // pixels of the given mip level.
            if (miplevel != 0) return;
            WriteBlock(P, 0, 0, m_Width, m_Height, colors);
        }

        internal static void WriteBlock(PixelPlane p, int x, int y, int w, int h, Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < w * h) throw new ArgumentException("SetPixels: array size is too small");
            if (x < 0 || y < 0 || x + w > p.width || y + h > p.height) throw new ArgumentException("SetPixels: block out of the texture's bounds");
            p.Ensure();
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    p.data[(y + j) * p.width + x + i] = p.Quantize(colors[j * w + i]);
        }

        internal static Color[] ReadBlock(PixelPlane p, int x, int y, int w, int h)
        {
            var res = new Color[w * h];
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    res[j * w + i] = p.Get(x + i, y + j);
            return res;
        }

        public Color[] GetPixels() => GetPixels(0);
        /// <summary>
        /// The miplevel argument is ignored, so this always returns level 0. Unity returns the
        /// pixels of the requested mip level.
        /// </summary>
        public Color[] GetPixels(int miplevel) { CheckReadable(); return ReadBlock(P, 0, 0, m_Width, m_Height); }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) _readable = false;
        }

        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            var rt = RenderTexture.active;
            if (rt == null) return;   // the back buffer has no CPU pixels here
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            P.CopyRegion(rt.Plane(0), sx, sy, w, h, destX, destY);
        }

        /// <summary>
        /// The result is a fresh encoded copy of level 0, so writing to it leaves the texture
        /// unchanged. Unity's array points straight into the texture's memory and includes the mip
        /// levels.
        /// </summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            CheckReadable();
            var bytes = PixelFormats.Encode(P, _format);
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(bytes).ToArray());
        }
    }

    public sealed class Texture2DArray : Texture
    {
        TextureFormat _format;
        bool _linear, _readable = true;

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0 || depth <= 0) throw new ArgumentException("Texture2DArray: width, height and depth must be positive");
            m_Width = width; m_Height = height; _format = textureFormat; _linear = linear;
            PixelFormats.Describe(textureFormat, out var precision, out var channels);
            planes = new PixelPlane[depth];
            for (int i = 0; i < depth; i++) planes[i] = new PixelPlane(width, height, precision, channels, new Color(0f, 0f, 0f, 0f));
        }

        public override bool isReadable => _readable;
        public override GraphicsFormat graphicsFormat => GraphicsFormatUtility.GetGraphicsFormat(_format, !_linear);

        void CheckReadable()
        {
            if (!_readable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        PixelPlane Element(int arrayElement)
        {
            if (arrayElement < 0 || arrayElement >= planes.Length) throw new ArgumentException($"Texture2DArray: array element {arrayElement} out of range");
            return planes[arrayElement];
        }

        public void SetPixels(Color[] colors, int arrayElement, int miplevel)
        {
            CheckReadable();
            if (miplevel != 0) return;
            Texture2D.WriteBlock(Element(arrayElement), 0, 0, m_Width, m_Height, colors);
        }

        public void SetPixelData<T>(T[] data, int mipLevel, int element, int sourceDataStartIndex = 0) where T : struct
        {
            CheckReadable();
            if (mipLevel != 0) return;
            PixelFormats.Decode(Element(element), _format, MemoryMarshal.AsBytes(new ReadOnlySpan<T>(data, sourceDataStartIndex, data.Length - sourceDataStartIndex)));
        }

        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int element, int sourceDataStartIndex = 0) where T : struct
            => SetPixelData(data.Items, mipLevel, element, sourceDataStartIndex);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable) _readable = false;
        }
    }
}
