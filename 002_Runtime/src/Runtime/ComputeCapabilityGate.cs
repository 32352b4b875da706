using System;
using UnityEngine;

namespace RuntimeLightbaker
{
    /// <summary>
    /// One-time compute-render-mode gate — SystemInfo gate, kernel check and a
    /// buffer / RWTexture2D readback self-test (a one-shot dispatch), in the
    /// manner of <see cref="WebGLReadbackHarness"/>.
    ///
    /// <para>The verdict is cached for the app session (cleared on subsystem
    /// registration) and logged as a one-line verdict under the
    /// <c>[RLBCOMPUTE]</c> prefix through <see cref="RlbLog.Trace"/>. When
    /// <see cref="ComputeGateResult.usable"/> is false the session stays on the
    /// fragment path and the reason says why.</para>
    /// </summary>
    public static class ComputeCapabilityGate
    {
        // Every kernel the compute dispatcher needs (RLB_BakeAccumulateCompute.compute),
        // plus the two gate self-test kernels at the end.
        private static readonly string[] RequiredKernels =
        {
            "RLBAccumulateTile", "RLBAccumulateTileDir", "RLBResolveAccum",
            "RLBResetCounts", "RLBClearAccum",
            "RLBGateWrite", "RLBGateRead",
        };

        private static ComputeGateResult? s_cached;
        private static bool s_cachedSkip;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetCache() => s_cached = null;

        /// <summary>Run the gates. <paramref name="skipSelfTest"/> skips the golden
        /// self-dispatch (the computeForceUnverified testing escape hatch). A cached
        /// verdict is reused only when it was computed with the same flag.</summary>
        public static ComputeGateResult Run(bool skipSelfTest = false, bool log = true)
        {
            if (s_cached.HasValue && s_cachedSkip == skipSelfTest)
            {
                if (log)
                    RlbLog.Trace("[RuntimeLightbaker] Compute gate: cached verdict — "
                                 + (s_cached.Value.usable ? "PASS" : $"fragment fallback ({s_cached.Value.reason})")
                                 + ". [RLBCOMPUTE]");
                return s_cached.Value;
            }
            var res = RunUncached(skipSelfTest, log);
            s_cached = res;
            s_cachedSkip = skipSelfTest;
            return res;
        }

        private static ComputeGateResult RunUncached(bool skipSelfTest, bool log)
        {
            var r = new ComputeGateResult();

            // ---- Gate 1: SystemInfo ----
            if (!SystemInfo.supportsComputeShaders)
            {
                r.reason = "SystemInfo.supportsComputeShaders is false (expected on WebGL2/GLES3.0)";
                return Report(r, log);
            }

            // ---- The dispatcher itself must exist in the build. ----
            r.shader = Resources.Load<ComputeShader>("RLB_BakeAccumulateCompute");
            if (r.shader == null)
            {
                r.reason = "compute kernel asset 'RLB_BakeAccumulateCompute' not found in Resources (is the package's Shaders/Resources folder present in the build?)";
                return Report(r, log);
            }

            // Kernel-validity (unknown kernel name vs. not supported).
            try
            {
                for (int i = 0; i < RequiredKernels.Length; i++)
                {
                    int k = r.shader.FindKernel(RequiredKernels[i]);
                    if (!r.shader.IsSupported(k))
                    {
                        r.reason = $"kernel '{RequiredKernels[i]}' reports unsupported on this device";
                        return Report(r, log);
                    }
                }
            }
            catch (Exception kex)
            {
                r.reason = $"kernel lookup failed ({kex.Message})";
                return Report(r, log);
            }

            // Render-target readback (a compute accumulator on a device that
            // cannot even write+read back an ARGBHalf is a non-starter).
            if (!SystemInfo.SupportsRandomWriteOnRenderTextureFormat(RenderTextureFormat.ARGBHalf))
            {
                r.reason = "no random-write (UAV store) support on ARGBHalf render textures";
                return Report(r, log);
            }

            // ---- One-time self-test ----
            if (!skipSelfTest && !GoldenSelfTest(r.shader, out string why))
            {
                r.reason = $"golden self-dispatch FAILED ({why}) — the device claims compute support it cannot deliver";
                return Report(r, log);
            }

            r.usable = true;
            r.reason = skipSelfTest ? "gates passed (self-test SKIPPED by computeForceUnverified)" : null;
            return Report(r, log);
        }

        private static ComputeGateResult Report(ComputeGateResult r, bool log)
        {
            if (log)
            {
                if (r.usable)
                    RlbLog.Trace("[RuntimeLightbaker] Compute gate: PASS"
                                 + (r.reason != null ? $" ({r.reason})" : "")
                                 + " — compute render mode available. [RLBCOMPUTE]");
                else
                    RlbLog.Trace($"[RuntimeLightbaker] Compute gate: fragment fallback — {r.reason}. [RLBCOMPUTE]");
            }
            return r;
        }

        private struct U2 { public uint x, y; }

        private static uint Pack2(float a, float b)
            => Mathf.FloatToHalf(a) | ((uint)Mathf.FloatToHalf(b) << 16);

        private static bool Approx(Vector4 got, Vector4 want, float eps)
            => Mathf.Abs(got.x - want.x) <= eps && Mathf.Abs(got.y - want.y) <= eps
            && Mathf.Abs(got.z - want.z) <= eps && Mathf.Abs(got.w - want.w) <= eps;

        /// <summary>Self-test: RLBGateWrite (dispatched twice) read-modify-writes a
        /// uint2 buffer and writes an ARGBHalf texture, with a Texture2DArray bound;
        /// RLBGateRead reads the texture back into a float4 buffer. The CPU verifies
        /// the buffer state, the Texture2DArray fetch, the FP16 pack/unpack round
        /// trip and the ARGBHalf UAV store / SRV load.</summary>
        private static bool GoldenSelfTest(ComputeShader cs, out string reason)
        {
            reason = null;
            GraphicsBuffer state = null, outBuf = null;
            Texture2DArray arr = null;
            RenderTexture tex = null;
            try
            {
                int kW = cs.FindKernel("RLBGateWrite");
                int kR = cs.FindKernel("RLBGateRead");
                state = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 8, 8); // RLB_GateState uint2
                var stateData = new U2[8];
                var initS = new U2 { x = Pack2(0.25f, 0.5f), y = Pack2(0.75f, 1f) }; // 0.25,0.5,0.75,1
                for (int i = 0; i < 8; i++) stateData[i] = initS;
                state.SetData(stateData);
                outBuf = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 4, 16); // RLB_GateOut float4
                outBuf.SetData(new Vector4[4]);
                // tiny RGBAFloat Texture2DArray (w=h=4, count=1): (i, i*2, i*3, 1) at texel i
                arr = new Texture2DArray(4, 4, 1, TextureFormat.RGBAFloat, false, true) { name = "RLB_GateArr" };
                arr.filterMode = FilterMode.Point; arr.wrapMode = TextureWrapMode.Clamp;
                var layer = new Vector4[16];
                for (int i = 0; i < 16; i++) layer[i] = new Vector4(i, 2 * i, 3 * i, 1);
                arr.SetPixelData(layer, 0, 0);
                arr.Apply(false, true); // upload, drop the CPU copy
                tex = Bake.BakeRtFactory.Create(4, 4, RenderTextureFormat.ARGBHalf, "RLB_GateTex", false, 0, true);
                cs.SetBuffer(kW, "_RLB_GateState", state);
                cs.SetBuffer(kW, "_RLB_GateOut", outBuf);
                cs.SetTexture(kW, "_RLB_GateArr", arr);
                cs.SetVector("_RLB_GateArrParam", new Vector4(4, 4, 16, 0)); // (w,h,N,0)
                cs.SetTexture(kW, "_RLB_GateTex", tex);
                cs.Dispatch(kW, 1, 1, 1);
                cs.Dispatch(kW, 1, 1, 1); // second read-modify-write

                cs.SetBuffer(kR, "_RLB_GateOut", outBuf);
                cs.SetTexture(kR, "_RLB_GateTexRead", tex);
                cs.Dispatch(kR, 1, 1, 1);

                var inState = new U2[8];
                state.GetData(inState);
                var o = new Vector4[4];
                outBuf.GetData(o);

                // expected state after both passes: 0.5,1,1.5,3
                var expectS = new U2 { x = Pack2(0.5f, 1f), y = Pack2(1.5f, 3f) };
                for (int i = 0; i < 8; i++)
                {
                    if (inState[i].x != expectS.x || inState[i].y != expectS.y)
                    { reason = $"buffer read-modify-write mismatch at [{i}] (got {inState[i].x:X8}/{inState[i].y:X8}, want {expectS.x:X8}/{expectS.y:X8})"; return false; }
                }
                // Texture2DArray fetch of texel 5 == (5,10,15,1)
                if (!Approx(o[0], new Vector4(5, 10, 15, 1), 1e-3f))
                { reason = $"Texture2DArray RLB_Addr fetch wrong (got {o[0]}, want (5,10,15,1))"; return false; }
                if (!Approx(o[1], new Vector4(1.5f, -2.25f, 100.5f, 7), 1e-3f))
                { reason = $"FP16 pack/unpack round trip wrong (got {o[1]})"; return false; }
                if (!Approx(o[2], new Vector4(0.5f, 1f, 2f, 4), 1e-3f))
                { reason = $"ARGBHalf UAV store / SRV load wrong (got {o[2]})"; return false; }
                return true;
            }
            catch (Exception ex) { reason = $"self-test threw: {ex.Message}"; return false; }
            finally
            {
                state?.Dispose();
                outBuf?.Dispose();
                if (arr != null) UnityEngine.Object.Destroy(arr);
                if (tex != null) { tex.Release(); UnityEngine.Object.Destroy(tex); }
            }
        }
    }
}
