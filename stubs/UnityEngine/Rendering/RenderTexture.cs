// Stand-in for the Unity engine: RenderTexture, its descriptor, render buffers and the temporary pool.
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct RenderTextureDescriptor
    {
        public int width, height, msaaSamples, volumeDepth, mipCount;
        public RenderTextureFormat colorFormat;
        public int depthBufferBits;
        public TextureDimension dimension;
        public bool sRGB, useMipMap, autoGenerateMips, enableRandomWrite, bindMS;

        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
            : this(width, height, colorFormat, depthBufferBits, 1) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits, int mipCount)
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            this.mipCount = mipCount; msaaSamples = 1; volumeDepth = 1; dimension = TextureDimension.Tex2D;
            sRGB = QualitySettings.activeColorSpace == ColorSpace.Linear
                && (colorFormat == RenderTextureFormat.ARGB32 || colorFormat == RenderTextureFormat.Default);
            useMipMap = false; autoGenerateMips = true; enableRandomWrite = false; bindMS = false;
        }

        public GraphicsFormat graphicsFormat => GraphicsFormatUtility.GetGraphicsFormat(colorFormat, sRGB);
    }

    public struct RenderBuffer
    {
        internal RenderTexture rt;
        internal bool isDepth;
    }

    public class RenderTexture : Texture
    {
        RenderTextureDescriptor _desc;
        bool _created;

        public RenderTexture(RenderTextureDescriptor desc) { Init(desc); }
        public RenderTexture(int width, int height, int depth) : this(new RenderTextureDescriptor(width, height, RenderTextureFormat.Default, depth)) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(new RenderTextureDescriptor(width, height, format, depth)) { }

        static RenderTextureDescriptor Describe(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var d = new RenderTextureDescriptor(width, height, format, depth);
            if (readWrite == RenderTextureReadWrite.Linear) d.sRGB = false;
            else if (readWrite == RenderTextureReadWrite.sRGB) d.sRGB = true;
            return d;
        }

        void Init(RenderTextureDescriptor desc)
        {
            if (desc.width <= 0 || desc.height <= 0) throw new System.ArgumentException("RenderTexture: width and height must be positive");
            if (desc.msaaSamples <= 0) desc.msaaSamples = 1;
            if (desc.volumeDepth <= 0) desc.volumeDepth = 1;
            _desc = desc;
            m_Width = desc.width; m_Height = desc.height;
            filterMode = FilterMode.Bilinear;
            wrapMode = TextureWrapMode.Clamp;
            NewPlanes();
        }

        void NewPlanes()
        {
            PixelFormats.Describe(_desc.colorFormat, out var precision, out var channels);
            planes = new[] { new PixelPlane(_desc.width, _desc.height, precision, channels, new Color(0f, 0f, 0f, 0f)) };
        }

        internal override PixelPlane Plane(int element)
        {
            if (!_created) Create();
            return base.Plane(element);
        }

        public override GraphicsFormat graphicsFormat => _desc.graphicsFormat;
        public bool useMipMap { get => _desc.useMipMap; set => _desc.useMipMap = value; }
        public int antiAliasing { get => _desc.msaaSamples; set => _desc.msaaSamples = value < 1 ? 1 : value; }
        public override bool isReadable => false;

        public RenderBuffer colorBuffer => new RenderBuffer { rt = this };
        public RenderBuffer depthBuffer => new RenderBuffer { rt = this, isDepth = true };

        /// <summary>
        /// This stub always reports success and allocates nothing new. Unity's Create returns false
        /// when the texture cannot be created on the device.
        /// </summary>
        public bool Create()
        {
            if (planes.Length == 0) NewPlanes();
            _created = true;
            return true;
        }

        // Frees the "GPU" memory: the contents are gone; the texture is recreated when used again.
        public void Release()
        {
            _created = false;
            NewPlanes();
        }

        protected internal override void OnDestroyInternal()
        {
            if (s_active == this) active = null;
            _created = false;
            base.OnDestroyInternal();
        }

        // ---- active target ----
        static RenderTexture s_active;
        internal static RenderTexture[] s_activeTargets;   // MRT colour targets set through Graphics.SetRenderTarget

        public static RenderTexture active
        {
            get => s_active != null ? s_active : null;
            set { s_active = value; s_activeTargets = null; }
        }

        internal static RenderTexture[] ActiveTargets()
        {
            if (s_activeTargets != null) return s_activeTargets;
            var a = active;
            return a != null ? new[] { a } : new RenderTexture[0];
        }

        // ---- temporaries ----
        static readonly List<RenderTexture> s_freeTemps = new List<RenderTexture>();
        static readonly HashSet<RenderTexture> s_usedTemps = new HashSet<RenderTexture>();

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => GetTemporary(Describe(width, height, depthBuffer, format, readWrite));

        public static RenderTexture GetTemporary(RenderTextureDescriptor desc)
        {
            if (desc.msaaSamples <= 0) desc.msaaSamples = 1;
            if (desc.volumeDepth <= 0) desc.volumeDepth = 1;
            lock (s_freeTemps)
            {
                for (int i = 0; i < s_freeTemps.Count; i++)
                {
                    var t = s_freeTemps[i];
                    if (t == null) { s_freeTemps.RemoveAt(i--); continue; }
                    if (Same(t._desc, desc))
                    {
                        s_freeTemps.RemoveAt(i);
                        s_usedTemps.Add(t);
                        return t;
                    }
                }
                var rt = new RenderTexture(desc) { name = "TempBuffer " + (s_usedTemps.Count + s_freeTemps.Count + 1) };
                rt.Create();
                s_usedTemps.Add(rt);
                return rt;
            }
        }

        static bool Same(RenderTextureDescriptor a, RenderTextureDescriptor b)
            => a.width == b.width && a.height == b.height && a.colorFormat == b.colorFormat && a.depthBufferBits == b.depthBufferBits
            && a.sRGB == b.sRGB && a.msaaSamples == b.msaaSamples && a.useMipMap == b.useMipMap && a.enableRandomWrite == b.enableRandomWrite
            && a.volumeDepth == b.volumeDepth && a.dimension == b.dimension;

        /// <summary>
        /// Here a released temporary stays in the free list until ResetStatics clears the pool.
        /// Unity also destroys pooled temporaries that go unused for a few frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            lock (s_freeTemps)
            {
                if (s_usedTemps.Remove(temp)) s_freeTemps.Add(temp);
            }
        }

        internal static void ResetStatics()
        {
            s_active = null;
            s_activeTargets = null;
            lock (s_freeTemps) { s_freeTemps.Clear(); s_usedTemps.Clear(); }
        }
    }
}
