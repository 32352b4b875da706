// Stand-in for the Unity engine: GraphicsFormat and its mapping from texture / render-texture formats.
namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8_SRGB = 1, R8G8_SRGB = 2, R8G8B8_SRGB = 3, R8G8B8A8_SRGB = 4,
        R8_UNorm = 5, R8G8_UNorm = 6, R8G8B8_UNorm = 7, R8G8B8A8_UNorm = 8,
        R16_SFloat = 45, R16G16_SFloat = 46, R16G16B16_SFloat = 47, R16G16B16A16_SFloat = 48,
        R32_SFloat = 49, R32G32_SFloat = 50, R32G32B32_SFloat = 51, R32G32B32A32_SFloat = 52,
        B8G8R8A8_SRGB = 58, B8G8R8A8_UNorm = 62, B10G11R11_UFloatPack32 = 74, D16_UNorm = 90, D24_UNorm_S8_UInt = 92,
        D32_SFloat = 93, RGB_BC6H_UFloat = 140
    }

    internal static class GraphicsFormatUtility
    {
        public static GraphicsFormat GetGraphicsFormat(TextureFormat format, bool isSRGB)
        {
            switch (format)
            {
                case TextureFormat.RGBAFloat: return GraphicsFormat.R32G32B32A32_SFloat;
                case TextureFormat.RGFloat: return GraphicsFormat.R32G32_SFloat;
                case TextureFormat.RFloat: return GraphicsFormat.R32_SFloat;
                case TextureFormat.RGBAHalf: return GraphicsFormat.R16G16B16A16_SFloat;
                case TextureFormat.RGHalf: return GraphicsFormat.R16G16_SFloat;
                case TextureFormat.RHalf: return GraphicsFormat.R16_SFloat;
                case TextureFormat.RGB24: return isSRGB ? GraphicsFormat.R8G8B8_SRGB : GraphicsFormat.R8G8B8_UNorm;
                case TextureFormat.R8: return isSRGB ? GraphicsFormat.R8_SRGB : GraphicsFormat.R8_UNorm;
                case TextureFormat.RG16: return isSRGB ? GraphicsFormat.R8G8_SRGB : GraphicsFormat.R8G8_UNorm;
                case TextureFormat.BGRA32: return isSRGB ? GraphicsFormat.B8G8R8A8_SRGB : GraphicsFormat.B8G8R8A8_UNorm;
                case TextureFormat.BC6H: return GraphicsFormat.RGB_BC6H_UFloat;
                // Every texture format not listed above, compressed ones included, becomes 8-bit
                // RGBA here; Unity maps each format to its own graphics format.
                default: return isSRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
            }
        }

        public static GraphicsFormat GetGraphicsFormat(RenderTextureFormat format, bool isSRGB)
        {
            switch (format)
            {
                case RenderTextureFormat.ARGBFloat: return GraphicsFormat.R32G32B32A32_SFloat;
                case RenderTextureFormat.RGFloat: return GraphicsFormat.R32G32_SFloat;
                case RenderTextureFormat.RFloat: return GraphicsFormat.R32_SFloat;
                case RenderTextureFormat.ARGBHalf:
                case RenderTextureFormat.DefaultHDR: return GraphicsFormat.R16G16B16A16_SFloat;
                case RenderTextureFormat.RGHalf: return GraphicsFormat.R16G16_SFloat;
                case RenderTextureFormat.RHalf: return GraphicsFormat.R16_SFloat;
                case RenderTextureFormat.RGB111110Float: return GraphicsFormat.B10G11R11_UFloatPack32;
                case RenderTextureFormat.R8: return GraphicsFormat.R8_UNorm;
                case RenderTextureFormat.Depth: return GraphicsFormat.None;
                // Render-texture formats not listed above, for example ARGB64, fall back to 8-bit
                // RGBA here; Unity gives each its own graphics format.
                default: return isSRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
            }
        }
    }
}
