/*
 * Checks whether the current graphics device can run the runtime baker and packs the answer into a
 * CapabilityReport. Run reads raw SystemInfo and QualitySettings values, then records the first
 * unmet requirement in a fixed order: render-target count, renderable ARGBHalf, then the stricter
 * MeetsHardRequirements. It can optionally log the result. MeetsHardRequirements can also be
 * called on its own to get a readable reason for the first shortfall.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RuntimeLightbaker
{
    /// <summary>
    /// Runtime capability self-test — the runtime baker's safety net.
    ///
    /// Below 4 MRT-capable render targets or without a renderable RGBAHalf the
    /// trace shader silently fails to compile. The report names the first
    /// shortfall instead.
    /// </summary>
    public static class CapabilitySelfTest
    {
        /// <summary>
        /// Both Run and MeetsHardRequirements compare against this, so changing it moves both
        /// checks and the logged text together.
        /// </summary>
        public const int MinRenderTargets = 4;

        public static CapabilityReport Run(bool log = true)
        {
            var r = new CapabilityReport
            {
                graphicsDeviceType = SystemInfo.graphicsDeviceType,
                activeColorSpace = QualitySettings.activeColorSpace,
                supportedRenderTargetCount = SystemInfo.supportedRenderTargetCount,
                maxTextureSize = SystemInfo.maxTextureSize,
                rgba16fRenderable = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf),
                rgba32fRenderable = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat),
                supportsComputeShaders = SystemInfo.supportsComputeShaders,
                supportsAsyncGPUReadback = SystemInfo.supportsAsyncGPUReadback,
            };
            r.firstError = BakeErrorCode.None;
            // Only the first failure is kept: a device with 2 render targets and no ARGBHalf
            // reports UnsupportedMRT. The third branch fires only after MRT and ARGBHalf have
            // passed, so it means RGBAFloat sampling or renderable ARGBFloat is missing. That case
            // also maps to NoFloatRT, and its reason string is discarded.
            if (r.supportedRenderTargetCount < MinRenderTargets) r.firstError = BakeErrorCode.UnsupportedMRT;
            else if (!r.rgba16fRenderable) r.firstError = BakeErrorCode.NoFloatRT;
            else if (!MeetsHardRequirements(out string _)) r.firstError = BakeErrorCode.NoFloatRT;
            // meetsMinimum comes solely from firstError, so a new check only affects it by setting
            // firstError.
            r.meetsMinimum = r.firstError == BakeErrorCode.None;
            if (log)
            {
                // RlbLog.Trace prints only while RlbLog.Verbose is set, so this detailed line is
                // silent by default even when log is true.
                RlbLog.Trace("[RuntimeLightbaker] Capability self-test: "
                    + $"device={r.graphicsDeviceType}, colorSpace={r.activeColorSpace}, MRT={r.supportedRenderTargetCount} (need >={MinRenderTargets}), "
                    + $"maxTexSize={r.maxTextureSize}, RGBA16F-render={r.rgba16fRenderable}, RGBA32F-render={r.rgba32fRenderable}, "
                    + $"compute={r.supportsComputeShaders}, asyncReadback={r.supportsAsyncGPUReadback} => "
                    + (r.meetsMinimum ? "OK" : $"FAIL ({r.firstError})"));
                // Always-on (one line): record the project colour space for the support log.
                Debug.Log($"[RLBCOLOR] colorSpace={r.activeColorSpace}, device={r.graphicsDeviceType}");
                // This goes through Debug.LogError directly, so a below-minimum device is reported
                // even with verbose tracing off.
                if (!r.meetsMinimum)
                    Debug.LogError($"[RuntimeLightbaker] Device below minimum for runtime baking: {r.firstError}. " +
                                   "Below 4 MRT or without a renderable RGBA16F the trace shader silently fails to compile.");
            }
            return r;
        }

        /// <summary>The baker's hard requirements (stricter than the MRT / RGBA16F
        /// check that <see cref="Run"/> makes first).</summary>
        public static bool MeetsHardRequirements(out string reason)
        {
            // SystemInfo is queried again here rather than taken from a report, so this method
            // works without calling Run first.
            if (SystemInfo.supportedRenderTargetCount < MinRenderTargets)
            {
                reason = $"only {SystemInfo.supportedRenderTargetCount} simultaneous render targets (need ≥{MinRenderTargets})";
                return false;
            }
            if (!SystemInfo.SupportsTextureFormat(TextureFormat.RGBAFloat))
            {
                reason = "no RGBAFloat texture SAMPLING (the BVH / vertex / triangle / material / light data arrays require it)";
                return false;
            }
            if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat))
            {
                reason = "no renderable ARGBFloat (the FP32 worldPos G-buffer)";
                return false;
            }
            if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf))
            {
                reason = "no renderable ARGBHalf (the progressive accumulator)";
                return false;
            }
            // reason is null only on success; each failure returns at the first unmet requirement,
            // in the order above.
            reason = null;
            return true;
        }
    }
}
