/*
 * Creates render textures from one fixed descriptor (linear, single-sample, no mips,
 * point-filtered, clamped) and runs a one-shot check of whether two-attachment float render
 * targets work on the current device. The probe builds three 4×4 targets through Create and draws
 * two procedural passes with a hidden shader. It then reads one pixel back on the CPU and turns
 * its channels into a verdict. RenderTexture.active is swapped during the probe and restored
 * afterwards, and every object the probe creates is destroyed before it returns.
 */
using System;
using UnityEngine;

namespace RuntimeLightbaker.Bake {
    /// <summary>
    /// Single point for render-texture creation so the format/descriptor decisions (depthBufferBits,
    /// no mipmaps, linear data) live in one place.
    /// </summary>
    public static class BakeRtFactory {
        /// <summary>
        /// Returns a texture that is already created; the caller owns it and must Release and
        /// Destroy it, as ProbeFp32Mrt does. randomWrite enables use as a compute write target.
        /// </summary>
        public static RenderTexture Create(int width, int height, RenderTextureFormat format,
                                           string name, bool log = false, int depthBits = 0, bool randomWrite = false)
        {
            var desc = new RenderTextureDescriptor(width, height, format, depthBits) {
                    sRGB = false,                       // linear lightmap data must stay linear
                    msaaSamples = 1,
                    useMipMap = false,
                    autoGenerateMips = false,
                    depthBufferBits = depthBits,        // 0 = no depth
                    enableRandomWrite = randomWrite,
                };
            // Point filtering and clamping keep texel reads from blending with neighbours or
            // wrapping across edges.
            var rt = new RenderTexture(desc) {
                name = name,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            // Allocating now means the logged graphicsFormat is the format the device actually
            // picked for the requested one.
            rt.Create();
            if (log) RlbLog.Trace($"[RuntimeLightbaker] RT '{name}': {width}×{height} {format} → {rt.graphicsFormat}");
            return rt;
        }

        /// <summary>
        /// FP32-MRT / precision viability probe: renders into a two-attachment float MRT, samples it
        /// back and reads the verdict from the result.
        /// </summary>
        public struct Fp32MrtProbe {
            public bool usable;            // FP32 worldPos G-buffer is usable
            public bool formatSupported;   // plain ARGBFloat/ARGBHalf renderability
            public Vector4 checks;         // the probe pixel's raw channels
            public BakeErrorCode error;
        }
        /// <summary>
        /// Returns early with NoFloatRT when either float format is unrenderable or the shader is
        /// missing; in those cases usable is false and checks stays zero.
        /// </summary>
        public static Fp32MrtProbe ProbeFp32Mrt(bool log = true) {
            var fp32Mrt = default(Fp32MrtProbe);
            fp32Mrt.formatSupported =
                SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat) &&
                SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf);
            if (!fp32Mrt.formatSupported) {
                fp32Mrt.error = BakeErrorCode.NoFloatRT;
                if (log) Debug.LogError("[RuntimeLightbaker] FP32-MRT probe: ARGBFloat/ARGBHalf not renderable on this device — the FP32 worldPos G-buffer cannot be created.");
                return fp32Mrt;
            }
            // Shader.Find returns null when the shader was stripped from the build.
            var shader = Shader.Find("Hidden/RuntimeLightbaker/MRTProbe");
            if (shader == null) {
                fp32Mrt.error = BakeErrorCode.NoFloatRT;
                if (log) Debug.LogError("[RuntimeLightbaker] FP32-MRT probe: 'Hidden/RuntimeLightbaker/MRTProbe' not found — run Tools ▸ Runtime Lightbaker ▸ Configure Project (Always Included Shaders) so it survives the build.");
                return fp32Mrt;
            }
            var mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            // Only rtA gets a 16-bit depth buffer, because it supplies the depth attachment for
            // the MRT pass.
            var rtA = Create(4, 4, RenderTextureFormat.ARGBFloat, "RLB_MRTProbe0", depthBits: 16);
            var rtB = Create(4, 4, RenderTextureFormat.ARGBFloat, "RLB_MRTProbe1");
            var rtOut = Create(4, 4, RenderTextureFormat.ARGB32, "RLB_MRTProbeResult");             // plain single target for the sampling pass
            var prevRT = RenderTexture.active;
            Texture2D rb = null;
            try {
                // Pass 0: MRT write into both float attachments.
                Graphics.SetRenderTarget(new[] { rtA.colorBuffer, rtB.colorBuffer }, rtA.depthBuffer);
                // Clears colour and depth so leftover contents cannot leak into the verdict.
                GL.Clear(true, true, Color.clear);
                mat.SetPass(0);
                // Three vertices are drawn with no mesh bound, so the shader produces the triangle
                // positions.
                Graphics.DrawProceduralNow(MeshTopology.Triangles, 3, 1);
                // Pass 1: sample the MRT output into the result target.
                mat.SetTexture("_RLB_ProbeSrc", rtA);
                Graphics.SetRenderTarget(rtOut);
                mat.SetPass(1);
                Graphics.DrawProceduralNow(MeshTopology.Triangles, 3, 1);
                // ReadPixels copies from the active render texture, so rtOut must be active here.
                RenderTexture.active = rtOut;           // sync readback
                // The linear flag stops an sRGB conversion from shifting the read-back values.
                rb = new Texture2D(4, 4, TextureFormat.RGBA32, false, true);
                rb.ReadPixels(new Rect(0, 0, 4, 4), 0, 0, false);
                rb.Apply(false);
                // The readback is 8-bit, so each channel is treated as a flag against 0.5: red is
                // the overall verdict, while green, blue and alpha are the individual checks
                // logged on failure.
                var p = rb.GetPixel(2, 2);
                fp32Mrt.checks = new Vector4(p.r, p.g, p.b, p.a);
                fp32Mrt.usable = p.r > 0.5f;
                // Unknown marks a passing probe; a failed render or sample check becomes
                // PrecisionFailure.
                fp32Mrt.error = fp32Mrt.usable ? BakeErrorCode.Unknown : BakeErrorCode.PrecisionFailure;
                if (log) {
                    RlbLog.Trace($"[RuntimeLightbaker] FP32-MRT probe → " +
                        (fp32Mrt.usable ? "PASS — FP32 worldPos G-buffer usable" : $"FAIL (big={p.g > 0.5f} neg={p.b > 0.5f} small={p.a > 0.5f})"));
                    if (!fp32Mrt.usable) Debug.LogWarning("[RuntimeLightbaker] FP32 render/sample clamps or the mixed MRT is incomplete — the FP32 worldPos G-buffer is NOT usable here. The bake must fall back to a bounds-relative FP16 (or barycentric) worldPos encoding.");
                }
            } finally {
                // The finally block also runs if a draw or readback throws, so the previous target
                // is always restored and nothing leaks.
                RenderTexture.active = prevRT;
                if (rb != null) UnityEngine.Object.Destroy(rb);
                if (rtA != null) { rtA.Release(); UnityEngine.Object.Destroy(rtA); }
                if (rtB != null) { rtB.Release(); UnityEngine.Object.Destroy(rtB); }
                if (rtOut != null) { rtOut.Release(); UnityEngine.Object.Destroy(rtOut); }
                UnityEngine.Object.Destroy(mat);
            }
            return fp32Mrt;
        }
    }
}
