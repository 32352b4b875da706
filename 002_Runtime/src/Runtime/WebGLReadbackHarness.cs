using System;
using UnityEngine;

namespace RuntimeLightbaker
{
    /// <summary>
    /// FP16 render-to-texture + readback probe. Runtime lightmap baking needs
    /// HDR accumulation, but <see cref="Texture2D.ReadPixels"/> from a
    /// render-target-convention (FBO-backed) RenderTexture is itself the risky
    /// leg — so the harness probes format renderability and a full
    /// RTT → ReadPixels round trip. On WebGL2 this validates that reading
    /// RGBA16F-backed render targets back is possible (the EXT_color_buffer_half_float
    /// gamble).
    /// </summary>
    public static class WebGLReadbackHarness
    {
        public static ReadbackProbeResult Run(bool log = true)
        {
            var res = new ReadbackProbeResult();
            Color written = new Color(2.0f, 0.5f, 8.0f, 1.0f); // HDR, above 1.0
            res.written = written;

            if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf))
            {
                if (log) Debug.LogError("[RuntimeLightbaker] Readback probe: RGBA16F not renderable on this device.");
                res.pass = false;
                return res;
            }

            var prev = RenderTexture.active;
            RenderTexture rt = null;
            Texture2D tex = null;
            try
            {
                rt = new RenderTexture(new RenderTextureDescriptor(4, 4, RenderTextureFormat.ARGBHalf, 0)
                {
                    sRGB = false,
                });
                rt.filterMode = FilterMode.Point;
                rt.Create();
                RenderTexture.active = rt;
                GL.Clear(false, true, written);

                tex = new Texture2D(4, 4, TextureFormat.RGBAHalf, false, true);
                tex.ReadPixels(new Rect(0, 0, 4, 4), 0, 0);
                tex.Apply(updateMipmaps: false);
                Color got = tex.GetPixel(2, 2);
                res.readBack = got;

                float eps = 0.05f; // FP16 has ~3 decimal digits
                res.rgba16fRoundTrip = Mathf.Abs(got.r - written.r) < eps
                                    && Mathf.Abs(got.g - written.g) < eps
                                    && Mathf.Abs(got.a - written.a) < eps;
                // HDR survived (if a driver clamped to [0,1], this catches it):
                res.hdrValuePreserved = got.b > 4.0f;
                res.pass = res.rgba16fRoundTrip && res.hdrValuePreserved;

                if (log)
                {
                    RlbLog.Trace($"[RuntimeLightbaker] Readback probe: wrote {written}, read {got} => "
                                      + (res.pass ? "PASS" : "FAIL")
                                      + $" (roundTrip={res.rgba16fRoundTrip}, hdrUnclamped={res.hdrValuePreserved})");
                    if (!res.hdrValuePreserved)
                        Debug.LogWarning("[RuntimeLightbaker] HDR value was clamped — FP16 "
                                         + "RT not fully renderable (EXT_color_buffer_half_float "
                                         + "missing or float-RT clamping).");
                }
            }
            finally
            {
                RenderTexture.active = prev;
                if (rt != null) { rt.Release(); UnityEngine.Object.Destroy(rt); }
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
            return res;
        }
    }
}
