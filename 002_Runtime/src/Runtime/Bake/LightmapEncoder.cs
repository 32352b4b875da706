using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuntimeLightbaker.Bake
{
    /// <summary>
    /// Encodes a finished accumulate-only <see cref="BakeAtlas"/>'s HDR running mean
    /// into the BAKED DISPLAY lightmap — the texture the renderer actually samples.
    ///
    /// Each encode multiplies the linear radiance by the reinject exposure (clamped
    /// to ≥ 0), applies the global contrast γ (<c>_RLB_Contrast</c>, 1 = neutral) and
    /// the per-machine lightmap-encoding factor, and writes an <b>RGBAHalf</b> texture.
    ///
    /// PERF — where supported, a fullscreen resolve pass renders into a transient
    /// RenderTexture that is then <c>CopyTexture</c>d into the lightmap, entirely on the
    /// GPU. Otherwise the CPU path reads the accumulator back and writes the pixels.
    /// <para>
    /// DIRECTIONAL LIGHTMAP MODE — unless <see cref="DirMode"/> is
    /// <see cref="DirectionalLightMode.Off"/>, each lightmap also gets a Linear RGBA32
    /// companion texture holding the light direction, filled by
    /// <see cref="ResolveDirInto"/> through its own dir-only resolve shader.
    /// </para>
    /// </summary>
    public sealed class LightmapEncoder : IDisposable
    {
        /// <summary>
        /// True only when GPU copy was allowed and the resolve material loaded. A missing shader
        /// forces the CPU path even on hardware that supports RTToTexture copies.
        /// </summary>
        readonly bool _canCopy;              // resolve-blit + GPU-copy fast path usable

        // WebGL blit path flag (only reported in the logs).
        readonly bool _webglBlit;
        Material _resolveMat;                // Hidden/RuntimeLightbaker/Resolve
        // The dedicated DIRECTIONAL resolve shader — writes ONLY the dir map.
        Material _resolveDirMat;
        CommandBuffer _cmd;                  // cmd buffer for the resolve blits
        bool _verifiedCopy;
        bool _gpuCopyFailed;
        int _publishCount;                   // EncodeInto calls (diagnostic only)

        // Resolved per-machine lightmap-encoding multiplier
        // (<see cref="LightmapEncodingProbe"/>), baked into the encode as a constant.
        readonly float _decodeRcp;
        // Lazily-sized, reused CPU buffers (no per-frame allocation): the readback
        // Texture2D + encoded-pixel array the encode writes into.
        Texture2D _readbackTex;
        Color[] _scratchPx;

        /// <summary>
        /// Which direction map the encoder produces. <see cref="DirectionalLightMode.Off"/>
        /// produces none; the other modes pick the source the dir resolve writes
        /// (dominant direction from the bake, the sun direction, or the surface normal).
        /// </summary>
        public DirectionalLightMode DirMode = DirectionalLightMode.DominantLightDirection;

        /// <param name="matchLightmapEncoding">Apply the live lightmapper's LDR/HDR
        /// encoding factor to the baked output (default false = store RAW radiance).</param>
        /// <param name="encodingMode">Force which encoding the output matches. AutoDetect
        /// (default) follows the lightmapper/tier.</param>
        public LightmapEncoder(bool allowGpuCopy, bool forceUnsupported = false,
                               bool matchLightmapEncoding = false,
                               LightmapEncodingMode encodingMode = LightmapEncodingMode.AutoDetect)
        {
            var copySupport = SystemInfo.copyTextureSupport;
            bool rtCopy = (copySupport & CopyTextureSupport.RTToTexture) != 0;
            // forceUnsupported lets the GPU path be tried when the device does not report
            // RTToTexture copy support. VerifyGpuCopy then decides whether the copy really worked.
            bool tryGpu = allowGpuCopy && (rtCopy || forceUnsupported);
            if (tryGpu)
            {
                var sh = Shader.Find("Hidden/RuntimeLightbaker/Resolve");
                if (sh != null)
                {
                    // HideAndDontSave: a GPU resource with no MonoBehaviour owner.
                    _resolveMat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
                    _cmd = new CommandBuffer { name = "RLB_Resolve" };
                }
                else
                {
                    Debug.LogWarning("[RuntimeLightbaker] Resolve shader NOT FOUND — GPU copy disabled, using CPU readback. Run Tools ▸ Configure Project to add RLB_Resolve to Always-Included Shaders. [RLBCOPY]");
                }
            }
            // Fixed for the encoder's lifetime. Runtime failures are tracked separately in
            // _gpuCopyFailed.
            _canCopy = tryGpu && _resolveMat != null;

            // DIRECTIONAL resolve shader, loaded by name.
            {
                // Loaded regardless of allowGpuCopy, because ResolveDirInto can still fill a
                // readable dir map through ReadPixels when copying is unavailable.
                var shDir = Shader.Find("Hidden/RuntimeLightbaker/ResolveDir");
                if (shDir != null)
                {
                    _resolveDirMat = new Material(shDir) { hideFlags = HideFlags.HideAndDontSave };
                }
                else
                {
                    Debug.LogWarning("[RuntimeLightbaker] ResolveDir shader NOT FOUND — directional lightmaps fall back to a neutral (color-reproducing) dir map. Run Tools ▸ Runtime Lightbaker ▸ Configure Project (Always Included Shaders). [RLBCOPY]");
                }
            }

            // Resolve the per-machine lightmap-encoding factor; with the match off
            // the encode stores raw radiance (×1). <see cref="LightmapEncodingProbe"/>.
            LightmapEncodingProbe.Mode = encodingMode;
            // Mode is assigned first so that Detect works under the forced encoding rather than
            // the previous setting.
            LightmapEncodingProbe.Detect(true);
            // Captured once here. A later change to the probe or its mode does not affect this
            // encoder, so a new instance is needed to pick it up.
            _decodeRcp = matchLightmapEncoding ? LightmapEncodingProbe.EncodeScale : 1f;
            if (!matchLightmapEncoding)
            {
                RlbLog.Trace("[RuntimeLightbaker] Lightmap-encoding match OFF → storing raw radiance (no scale). [RLBENC]");
            }
            else
            {
                RlbLog.Trace($"[RuntimeLightbaker] Lightmap-encoding match ON → {LightmapEncodingProbe.ActiveScheme} (runtime decode ×{LightmapEncodingProbe.DecodeMultiplier:F3}) → " +
                      $"pre-scaling stored radiance ×{LightmapEncodingProbe.EncodeScale:F3} to match the dLDR/Low reference. [RLBENC]");
            }
            string path = !_canCopy ? "CPU ReadPixels readback (~11ms sync stall)"
                        : _webglBlit ? "GPU blitFramebuffer (WebGL jslib, no readback)"
                                     : "GPU CopyTexture (no readback)";
            RlbLog.Trace($"[RuntimeLightbaker] ENCODE PATH = {path} | gpuLightmapCopy={allowGpuCopy} forceUnsupported={forceUnsupported} webglBlit={_webglBlit} | " +
                  $"device={SystemInfo.graphicsDeviceType} '{SystemInfo.graphicsDeviceName}' v={SystemInfo.graphicsDeviceVersion} shaderLevel={SystemInfo.graphicsShaderLevel} | " +
                  $"copyTextureSupport=[{copySupport}] RTToTexture={rtCopy} | supportsAsyncGPUReadback={SystemInfo.supportsAsyncGPUReadback} | " +
                  $"resolveShaderLoaded={_resolveMat != null} [RLBCOPY]");
        }

        bool ResolveAndCopy(BakeAtlas atlas, float exposure, Texture2D dst)
        {
            int res = atlas.resolution;
            float texelSize = 1f / res;
            var rt = RenderTexture.GetTemporary(res, res, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
            bool ok = false;
            try
            {
                // Resolve the accumulator into a TRANSIENT target first, then copy it
                // into the destination — never render straight into the destination.
                _resolveMat.SetTexture("_RLB_ResolveSrc", atlas.AccumResult);
                // Same layout as Unity's _TexelSize convention, (1/w, 1/h, w, h). For res 1024
                // this is (0.000977, 0.000977, 1024, 1024).
                _resolveMat.SetVector("_RLB_AtlasTexelSize", new Vector4(texelSize, texelSize, res, res));
                _resolveMat.SetFloat("_RLB_Exposure", Mathf.Max(0f, exposure));
                _resolveMat.SetFloat("_RLB_LightmapDecodeRcp", _decodeRcp);
                _cmd.Clear();
                _cmd.SetRenderTarget(rt);
                _cmd.DrawProcedural(Matrix4x4.identity, _resolveMat, 0, MeshTopology.Triangles, 3);
                Graphics.ExecuteCommandBuffer(_cmd);
                // The temporary target and dst must match in size, which holds because both use
                // the atlas resolution. EncodeInto rejects a mismatched destination before
                // reaching this point.
                Graphics.CopyTexture(rt, dst);
                ok = true;
            }
            finally
            {
                RenderTexture.ReleaseTemporary(rt);
            }
            // One-time on-device proof: does the GPU→lightmap copy actually put content
            // into the lightmap texture? Runs once after the first successful copy.
            if (ok && !_verifiedCopy) { _verifiedCopy = true; VerifyGpuCopy(dst); }
            // This can be false even on the first call. VerifyGpuCopy may have just set
            // _gpuCopyFailed, so callers fall back to the CPU path for that same encode.
            return ok && !_gpuCopyFailed;
        }

        /// <summary>Sync GPU read + encode + CPU write into a caller-owned (mutable)
        /// lightmap texture — the CPU fallback for <see cref="EncodeInto"/>.</summary>
        bool ReadbackInto(BakeAtlas atlas, float exposure, Texture2D color,
                          bool makeNoLongerReadable)
        {
            if (!ReadColor(atlas, exposure, out var px, out var res)) return false;
            color.SetPixels(px);
            color.Apply(updateMipmaps: false, makeNoLongerReadable: makeNoLongerReadable);
            return true;
        }

        // GPU-copy verification. After the FIRST successful GPU copy, read back a few
        // pixels of the destination lightmap texture: if content landed, the copy works;
        // if not, the copy counts as failed and the CPU readback takes over.
        void VerifyGpuCopy(Texture2D dst)
        {
            RenderTexture tmp = null;
            Texture2D probe = null;
            try
            {
                tmp = RenderTexture.GetTemporary(8, 8, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
                // The blit scales the whole lightmap down to 8×8, so the probe samples averaged
                // regions rather than a few corner texels.
                Graphics.Blit(dst, tmp); // read the GPU lightmap back via a small RT + ReadPixels
                probe = new Texture2D(8, 8, TextureFormat.RGBAFloat, false, true);
                var prev = RenderTexture.active;
                try
                {
                    RenderTexture.active = tmp; probe.ReadPixels(new Rect(0, 0, 8, 8), 0, 0, false); probe.Apply(false);
                }
                finally
                {
                    RenderTexture.active = prev;
                }
                var px = probe.GetPixels();
                float mx = 0f, sum = 0f;
                for (int i = 0; i < px.Length; i++) { float m = Mathf.Max(px[i].r, Mathf.Max(px[i].g, px[i].b)); if (m > mx) mx = m; sum += m; }
                // Any sampled texel whose brightest channel exceeds 1e-5 counts as content. A
                // result that is black across all 64 samples reads the same as a failed copy and
                // switches later encodes to CPU readback.
                bool has = mx > 1e-5f;
                // This is the only place that can clear the flag, and it runs before any failure
                // has been recorded. Once set true, it stays true for this encoder's life.
                _gpuCopyFailed = !has;
                RlbLog.Trace($"[RuntimeLightbaker] GPU-COPY VERIFY ({(_webglBlit ? "WebGL jslib blitFramebuffer" : "CopyTexture")}): dst lightmap → max={mx:F4} avg={sum / px.Length:F4} → " +
                      (has ? "HAS CONTENT — GPU copy WORKED on this device!" : "EMPTY/BLACK — GPU copy produced nothing (readback fallback)") + ". [RLBCOPY]");
            }
            catch (Exception e) { Debug.LogWarning("[RuntimeLightbaker] GPU-copy verify failed: " + e.Message + " [RLBCOPY]"); }
            finally
            {
                if (probe != null) UnityEngine.Object.Destroy(probe);
                if (tmp != null) RenderTexture.ReleaseTemporary(tmp);
            }
        }

        /// <summary>
        /// One array is shared by ReadColor, CreateDirTexture and EncodeConstant. Its contents must
        /// be consumed by SetPixels before the next of these calls overwrites it. For example,
        /// Encode copies the colour pixels first and only then builds the dir map.
        /// </summary>
        Color[] EnsureScratch(int res)
        {
            int need = res * res;
            // It is reallocated only when the resolution changes, e.g. 512 → 262,144 Colors. An
            // unchanged size reuses the array with no allocation.
            if (_scratchPx == null || _scratchPx.Length != need) _scratchPx = new Color[need];
            return _scratchPx;
        }

        Texture2D EnsureReadbackTex(int res)
        {
            if (_readbackTex == null || _readbackTex.width != res || _readbackTex.height != res)
            {
                if (_readbackTex != null) UnityEngine.Object.Destroy(_readbackTex);
                // RGBAFloat gives 16 bytes per texel, which matches the Color struct. This lets
                // GetRawTextureData<Color> be read directly with one Color per texel.
                _readbackTex = new Texture2D(res, res, TextureFormat.RGBAFloat, mipChain: false, linear: true);
            }
            return _readbackTex;
        }

        /// <summary>
        /// The per-machine lightmap-encoding multiplier the encode bakes in
        /// (1 = no match).
        /// </summary>
        public float DecodeRcp => _decodeRcp;

        /// <summary>
        /// Global contrast γ from the <c>_RLB_Contrast</c> shader global.
        /// 1 (also used when the global is unset or ≤ 1e-4) = the neutral path.
        /// </summary>
        public static float GlobalContrast()
        {
            float g = Shader.GetGlobalFloat("_RLB_Contrast");
            // An unset global reads as 0. Any value at or below 1e-4 falls back to neutral 1,
            // which keeps pow away from a zero or negative exponent.
            return g > 1e-4f ? g : 1f;
        }

        // -- Encode / decode of a single value ---------------------------------
        //   encode : pow(max(0, lin) * e, γ) * rcp
        //   decode : pow(max(0, stored) * (1/rcp), 1/γ) * (1/e)

        /// <summary>Encode of one linear term: pow(max(0, lin) × e, γ) × rcp.</summary>
        public static Color EncodeLinear(Color lin, float e, float gC, float rcp)
        {
            // Worked example: lin 0.25, e 2, γ 2, rcp 2 gives pow(0.5, 2) × 2 = 0.5. Negative
            // input clamps to 0 before the pow, and alpha is always 1.
            return new Color(
                Mathf.Pow(Mathf.Max(0f, lin.r) * e, gC) * rcp,
                Mathf.Pow(Mathf.Max(0f, lin.g) * e, gC) * rcp,
                Mathf.Pow(Mathf.Max(0f, lin.b) * e, gC) * rcp, 1f);
        }

        /// <summary>Inverse of <see cref="EncodeLinear"/>:
        /// linear = pow(max(0, stored) / rcp, 1/γ) / e.</summary>
        public static Color DecodeStored(Color stored, float e, float gC, float rcp)
        {
            // The floors keep a zero exposure, contrast or rcp from dividing by zero. An exposure
            // of 0 still encodes every texel to 0, so the original cannot be recovered. Worked
            // example: 0.5 with e 2, γ 2, rcp 2 gives 0.5 / 2 = 0.25, pow(0.25, 0.5) = 0.5, then /
            // 2 = 0.25.
            float A = 1f / Mathf.Max(1e-8f, e);       // 1/e
            float b = 1f / Mathf.Max(1e-4f, gC);      // 1/γ
            float d = 1f / Mathf.Max(1e-8f, rcp);     // 1/rcp
            return new Color(
                Mathf.Pow(Mathf.Max(0f, stored.r) * d, b) * A,
                Mathf.Pow(Mathf.Max(0f, stored.g) * d, b) * A,
                Mathf.Pow(Mathf.Max(0f, stored.b) * d, b) * A, 1f);
        }

        /// <summary>
        /// CPU-readback encode of the atlas's running mean out of the GPU
        /// accumulator RenderTexture into the HDR float array.
        /// </summary>
        /// <param name="exposure">The reinject exposure. Linear radiance × exposure,
        /// clamped ≥ 0.</param>
        /// <returns>true on success (arrays filled). false if the accumulator is
        /// missing.</returns>
        bool ReadColor(BakeAtlas atlas, float exposure,
                                 out Color[] px, out int res)
        {
            px = null;
            res = 0;
            if (atlas == null || atlas.AccumResult == null)
            {
                Debug.LogError("[RuntimeLightbaker] LightmapEncoder: no accumulator to encode.");
                return false;
            }

            res = atlas.resolution;

            // --- 1. Readback into ONE reused readback texture -----------
            var readbackTex = EnsureReadbackTex(res);
            var prevRT = RenderTexture.active;
            try
            {
                RenderTexture.active = atlas.AccumResult;
                readbackTex.ReadPixels(new Rect(0, 0, res, res), 0, 0, recalculateMipMaps: false);
            }
            finally { RenderTexture.active = prevRT; }
            // This is a view into the readback texture's memory rather than a copy. It must be
            // fully read before that texture is read into or resized again.
            var raw = readbackTex.GetRawTextureData<Color>();   // linear RGBA32F, (0,0)=bottom-left

            // --- 2. Encode into the REUSED pixel buffer ---
            var encoded = EnsureScratch(res);
            float e = Mathf.Max(0f, exposure);
            float gC = GlobalContrast();
            float rcp = _decodeRcp;
            // raw.Length equals res × res, the same length as the scratch array for this
            // resolution.
            for (int i = 0; i < raw.Length; i++) encoded[i] = EncodeLinear(raw[i], e, gC, rcp);
            // The returned array is the shared scratch buffer, not a new one.
            px = encoded;
            return true;
        }

        // ----- DIRECTIONAL LIGHTMAP MODE --------------------------------

        /// <summary>A neutral (0.5 grey) Linear RGBA32 dir companion, or null when
        /// <see cref="DirMode"/> is Off.</summary>
        Texture2D CreateDirTexture(int res)
        {
            // It also returns null when the mode is Off, so Encode and EncodeConstant hand back a
            // null dir.
            if (DirMode == DirectionalLightMode.Off) return null;
            var px = EnsureScratch(res);
            var neutral = new Color(0.5f, 0.5f, 0.5f, 0.5f);
            for (int i = 0; i < px.Length; i++) px[i] = neutral;
            var dir = new Texture2D(res, res, TextureFormat.RGBA32, mipChain: false, linear: true)
            {
                name = "RLB_LightmapDir",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            dir.SetPixels(px);
            dir.Apply(false, false);
            return dir;
        }

        /// <summary>
        /// Renders the direction map for the current <see cref="DirMode"/> into
        /// <paramref name="dir"/> — by GPU copy where available, otherwise by
        /// ReadPixels if the texture is readable. Returns false when nothing was written.
        /// </summary>
        public bool ResolveDirInto(BakeAtlas atlas, Texture2D dir, Vector3 sunDir, bool makeNoLongerReadable)
        {
            if (DirMode == DirectionalLightMode.Off) return false;
            if (dir == null || atlas == null || atlas.gbufferNormal == null) return false;
            if (_resolveDirMat == null) return false;

            bool dominant = DirMode == DirectionalLightMode.DominantLightDirection;
            // Dominant mode needs the atlas's directional accumulator. Without it, the mode
            // returns false rather than writing a map.
            if (dominant && (!atlas.HasDirAccum || atlas.DirAccumResult == null)) return false;

            // Shader mode index: 0 = dominant, 1 = sun direction, 2 = any other mode, which falls
            // to the surface normal.
            float mode = dominant ? 0f : DirMode == DirectionalLightMode.SunDir ? 1f : 2f;
            int res = atlas.resolution;
            float texelSize = 1f / res;
            var rt = RenderTexture.GetTemporary(new RenderTextureDescriptor(res, res, RenderTextureFormat.ARGB32, 0)
            {
                sRGB = false,
                msaaSamples = 1,
                useMipMap = false,
                autoGenerateMips = false
            });
            var prevRT = RenderTexture.active;
            bool ok = false;
            try
            {
                _resolveDirMat.SetTexture("_RLB_GBufferNormal", atlas.gbufferNormal);
                _resolveDirMat.SetVector("_RLB_AtlasTexelSize", new Vector4(texelSize, texelSize, res, res));
                _resolveDirMat.SetFloat("_RLB_DirResolveMode", mode);
                if (DirMode == DirectionalLightMode.SunDir)
                {
                    // The shader receives the direction towards the light, so the incoming sun
                    // direction is negated. A near-zero sunDir falls back to straight up instead
                    // of normalizing to garbage.
                    Vector3 toLight = sunDir.sqrMagnitude > 1e-6f ? -sunDir.normalized : Vector3.up;
                    _resolveDirMat.SetVector("_RLB_ConstDir", toLight);
                }
                if (dominant)
                    _resolveDirMat.SetTexture("_RLB_DirSrc", atlas.DirAccumResult);

                // This draws immediately rather than through _cmd. It changes the active target,
                // which the finally block restores.
                Graphics.SetRenderTarget(rt);
                _resolveDirMat.SetPass(0);
                Graphics.DrawProceduralNow(MeshTopology.Triangles, 3, 1);

                // The dir map follows the same GPU/CPU decision as the colour lightmap, including
                // any failure found earlier by VerifyGpuCopy.
                if (_canCopy && !_gpuCopyFailed)
                {
                    Graphics.CopyTexture(rt, dir);
                    ok = true;
                }
                // The ReadPixels fallback only works on a readable texture. After Apply with
                // makeNoLongerReadable true, this path writes nothing on later calls.
                if (!ok && dir.isReadable)
                {
                    RenderTexture.active = rt;
                    dir.ReadPixels(new Rect(0, 0, res, res), 0, 0, false);
                    dir.Apply(false, makeNoLongerReadable);
                    ok = true;
                }
            }
            finally
            {
                RenderTexture.active = prevRT;
                RenderTexture.ReleaseTemporary(rt);
            }
            return ok;
        }

        /// <summary>
        /// Creates a new lightmap (and, unless <see cref="DirMode"/> is Off, a neutral
        /// dir companion) from the atlas's running mean.
        /// </summary>
        public bool Encode(BakeAtlas atlas, float exposure, out Texture2D color, out Texture2D dir)
        {
            color = null;
            dir = null;
            if (atlas == null || atlas.AccumResult == null)
            {
                Debug.LogError("[RuntimeLightbaker] LightmapEncoder.Encode: no accumulator.");
                return false;
            }

            int res = atlas.resolution;
            color = new Texture2D(res, res, TextureFormat.RGBAHalf, mipChain: false, linear: true)
            {
                name = "RLB_Lightmap",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            // The texture is left readable so that ReadbackInto can still SetPixels into it if the
            // GPU copy fails below.
            color.Apply(false, false);

            if (_canCopy && !_gpuCopyFailed)
            {
                if (!ResolveAndCopy(atlas, exposure, color))
                {
                    // The flag is set before falling back, so every later encode on this instance
                    // skips the GPU path.
                    _gpuCopyFailed = true;
                    Debug.LogWarning("[RuntimeLightbaker] GPU lightmap copy failed (blit returned empty) → CPU readback fallback for the rest of this bake. [RLBCOPY]");
                    if (!ReadbackInto(atlas, exposure, color, false))
                    {
                        UnityEngine.Object.Destroy(color);
                        color = null;
                        return false;
                    }
                }
            }
            else if (!ReadbackInto(atlas, exposure, color, false))
            {
                UnityEngine.Object.Destroy(color);
                color = null;
                return false;
            }

            // The dir map is only the neutral grey companion. Filling it is left to
            // ResolveDirInto.
            dir = CreateDirTexture(res);
            return true;
        }

        /// <summary>
        /// Creates a lightmap filled with one constant color (scaled by
        /// <see cref="DecodeRcp"/>) plus the neutral dir companion.
        /// </summary>
        public bool EncodeConstant(int res, Color fill, out Texture2D color, out Texture2D dir)
        {
            color = null;
            dir = null;
            if (res <= 0) return false;

            color = new Texture2D(res, res, TextureFormat.RGBAHalf, mipChain: false, linear: true)
            {
                name = "RLB_Lightmap",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var px = EnsureScratch(res);
            // Only the encoding factor is applied here. Exposure and contrast are not, so fill is
            // stored as-is apart from rcp.
            var value = new Color(fill.r * _decodeRcp, fill.g * _decodeRcp, fill.b * _decodeRcp, 1f);
            for (int i = 0; i < px.Length; i++) px[i] = value;
            color.SetPixels(px);
            color.Apply(false, false);

            dir = CreateDirTexture(res);
            return true;
        }

        /// <summary>
        /// Re-encodes the atlas's running mean into an existing lightmap of the same
        /// size — by GPU copy where possible, otherwise by CPU readback.
        /// </summary>
        public bool EncodeInto(BakeAtlas atlas, Texture2D color, float exposure, bool makeNoLongerReadable)
        {
            if (color == null) return false;
            if (atlas == null || atlas.AccumResult == null) return false;
            // Both CopyTexture and SetPixels need the destination to match the atlas resolution
            // exactly.
            if (color.width != atlas.resolution || color.height != atlas.resolution)
            {
                Debug.LogError("[RuntimeLightbaker] EncodeInto: lightmap texture size mismatch — skipped.");
                return false;
            }

            bool verbose = RlbLog.Verbose;
            var sw = verbose ? System.Diagnostics.Stopwatch.StartNew() : null;
            bool gpu = _canCopy && !_gpuCopyFailed;
            bool ok;
            if (gpu && ResolveAndCopy(atlas, exposure, color))
            {
                ok = true;
            }
            else
            {
                if (gpu)
                {
                    _gpuCopyFailed = true;
                    gpu = false;
                    Debug.LogWarning("[RuntimeLightbaker] GPU lightmap copy failed (blit returned empty) → CPU readback fallback for the rest of this bake. [RLBCOPY]");
                }
                // When makeNoLongerReadable is true, the texture drops its CPU copy. Any later
                // CPU-path encode into it then cannot SetPixels.
                ok = ReadbackInto(atlas, exposure, color, makeNoLongerReadable);
            }

            // This counts failed calls as well. The counter is only used in the trace message.
            _publishCount++;
            if (verbose)
            {
                sw.Stop();
                string via = gpu ? (_webglBlit ? "GPU blitFramebuffer (jslib)" : "GPU CopyTexture") : "CPU ReadPixels readback";
                RlbLog.Trace($"[RuntimeLightbaker] EncodeInto #{_publishCount} {atlas.resolution}px via {via} " +
                             $"= {sw.Elapsed.TotalMilliseconds:F2} ms main-thread{(ok ? "" : " (FAILED)")}. [RLBCOPY]");
            }
            return ok;
        }

        /// <summary>
        /// Object.Destroy is deferred to the end of the frame. The scratch array is simply released
        /// for collection.
        /// </summary>
        public void Dispose()
        {
            if (_cmd != null)
            {
                _cmd.Dispose();
                _cmd = null;
            }
            if (_resolveMat != null)
            {
                UnityEngine.Object.Destroy(_resolveMat);
                _resolveMat = null;
            }
            if (_resolveDirMat != null)
            {
                UnityEngine.Object.Destroy(_resolveDirMat);
                _resolveDirMat = null;
            }
            if (_readbackTex != null)
            {
                UnityEngine.Object.Destroy(_readbackTex);
                _readbackTex = null;
            }
            _scratchPx = null;
        }
    }
}
