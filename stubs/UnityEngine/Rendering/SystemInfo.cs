// Stand-in for the Unity engine: SystemInfo reporting a capable desktop GPU (Vulkan, compute, 8 MRT, float formats, RT copies).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
        public static string graphicsDeviceName => "Stand-in GPU";
        public static string graphicsDeviceVersion => "Vulkan 1.3.0 [stand-in]";
        public static int graphicsShaderLevel => 50;
        public static bool graphicsUVStartsAtTop => true;
        public static bool supportsComputeShaders => true;
        public static bool supportsAsyncGPUReadback => true;
        public static int supportedRenderTargetCount { get; internal set; } = 8;
        public static int maxTextureSize => 16384;
        public static int maxTextureArraySlices => 2048;
        public static CopyTextureSupport copyTextureSupport =>
            CopyTextureSupport.Basic | CopyTextureSupport.Copy3D | CopyTextureSupport.DifferentTypes
            | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;

        /// <summary>
        /// Every format is reported as supported here. Unity answers per format, according to the
        /// running graphics device.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
        public static bool SupportsRandomWriteOnRenderTextureFormat(RenderTextureFormat format) => true;
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }
}
