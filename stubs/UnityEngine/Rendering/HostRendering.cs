// Stand-in for the Unity engine: the player-loop host's reset of the rendering statics.
namespace UnityEngine
{
    public static partial class Host
    {
        static partial void ResetRendering()
        {
            LightmapSettings.Reset();
            RenderSettings.Reset();
            QualitySettings.Reset();
            Rendering.GraphicsSettings.Reset();
            RenderTexture.ResetStatics();
            Shader.ResetGlobals();
            // Unity reads this from the device.
            SystemInfo.supportedRenderTargetCount = 8;
        }

        // A device with fewer simultaneous render targets, for the capability checks.
        public static void SetSupportedRenderTargetCount(int count) => SystemInfo.supportedRenderTargetCount = count;
    }
}
