/*
 * Records and runs compute dispatches that accumulate baked lighting into an atlas's state buffers
 * tile by tile, plus immediate dispatches that clear state, reset sample counts and resolve state
 * into a texture. The constructor looks up five kernels, reads the plain accumulate kernel's group
 * size and binds scene data; if the shader is missing or a lookup throws, Ready stays false and
 * every dispatch path returns without work. A batch is BeginBatch, then StepTileBatched per tile,
 * then EndBatch, which flushes pending tiles and executes the shared command buffer.
 */
using UnityEngine;
using UnityEngine.Rendering;
using RuntimeLightbaker.Gpu;
namespace RuntimeLightbaker.Bake {
    public sealed class ComputeTexelBakePass : ITexelBakePass, System.IDisposable {
        public const string ResourceName = "RLB_BakeAccumulateCompute";
        public const int MaxTilesPerDispatch = 64;
        readonly ComputeShader _cs;
        readonly CommandBuffer _cmd;
        readonly int _kSel, _kSelDir, _kResolve, _kReset, _kClear;
        readonly bool _kernelsOk;
        bool _directional;
        readonly int _groupW = 8, _groupH = 8;
        public int GroupWidth => _groupW; public int GroupHeight => _groupH;
        public string KernelDescription { get; private set; } = "unavailable";
        public int TilesDispatched => _tilesDispatched;
        public long TexelSamplesDispatched => _texelSamplesDispatched;
        public bool Ready => _cs != null && _kernelsOk;
        public ComputeTexelBakePass(ComputeShader cs, SceneGpuData gpu) {
            // On a missing shader the command buffer is never created, so _cmd stays null; Dispose
            // tolerates that through its null-conditional call.
            _cs = cs; if (_cs == null) { Debug.LogError("[RuntimeLightbaker] ComputeTexelBakePass: no compute shader — the gate should have prevented this. Falling back is the caller's responsibility. [RLBCOMPUTE]"); return; }
            try { _kSel = _cs.FindKernel("RLBAccumulateTile"); _kSelDir = _cs.FindKernel("RLBAccumulateTileDir"); _kResolve = _cs.FindKernel("RLBResolveAccum"); _kReset = _cs.FindKernel("RLBResetCounts"); _kClear = _cs.FindKernel("RLBClearAccum"); _kernelsOk = true; } catch (System.Exception e) { Debug.LogWarning("[RuntimeLightbaker] ComputeTexelBakePass: kernel lookup failed (" + e.Message + ") — compute path unavailable. [RLBCOMPUTE]"); _kernelsOk = false; return; }
            // Sizes come from the plain kernel, and FlushTiles uses them for both accumulate
            // variants; the floor of 1 keeps its group-count divisions from dividing by zero.
            _cs.GetKernelThreadGroupSizes(_kSel, out uint tx, out uint ty, out _); _groupW = Mathf.Max(1, (int)tx); _groupH = Mathf.Max(1, (int)ty);
            KernelDescription = $"{_groupW}×{_groupH} groups, groupshared stack";
            _cmd = new CommandBuffer { name = ResourceName }; BindScene(gpu);
        }
        /// <summary>
        /// Binds scene data to both accumulate variants, so it can be called again when the scene
        /// data changes.
        /// </summary>
        public void BindScene(SceneGpuData gpu) { if (!Ready || gpu == null) return; SceneGpuBinder.BindToCompute(gpu, _cs, _kSel, _kSelDir); }
        public void SetDirectional(bool on) { _directional = on; }
        /// <summary>
        /// Constants go straight onto the shader rather than through the command buffer, so they
        /// hold for every later dispatch until overwritten.
        /// </summary>
        void ApplyConstantShade(in BakeShadeParams p, int passIndex) {
            _cs.SetVector("_RLB_SkyColor", p.skyColor);
            // Ambient SH is used only when requested and at least seven coefficient vectors exist;
            // otherwise the flag is 0 and the SH vectors keep whatever they held before.
            bool envOk = p.useEnvSky && p.ambientSH != null && p.ambientSH.Length >= 7;
            _cs.SetFloat("_RLB_UseEnvSky", envOk ? 1f : 0f);
            _cs.SetFloat("_RLB_SkyIntensity", Mathf.Max(0f, p.skyIntensity));
            if (envOk) { _cs.SetVector("_RLB_SHAr", p.ambientSH[0]); _cs.SetVector("_RLB_SHAg", p.ambientSH[1]); _cs.SetVector("_RLB_SHAb", p.ambientSH[2]); _cs.SetVector("_RLB_SHBr", p.ambientSH[3]); _cs.SetVector("_RLB_SHBg", p.ambientSH[4]); _cs.SetVector("_RLB_SHBb", p.ambientSH[5]); _cs.SetVector("_RLB_SHC", p.ambientSH[6]); }
            _cs.SetFloat("_RLB_GatherRange", p.gatherRange);
            _cs.SetFloat("_RLB_GatherMinDist", Mathf.Max(0f, p.gatherMinDist));
            _cs.SetFloat("_RLB_MaxBounces", Mathf.Max(1f, p.maxBounces));
            // A non-positive clamp is replaced by 65504, the largest finite half-precision value.
            _cs.SetFloat("_RLB_FireflyClamp", p.fireflyClamp > 0f ? p.fireflyClamp : 65504f);
            _cs.SetFloat("_RLB_ColorBleedIntensity", Mathf.Max(0f, p.colorBleedIntensity));
            _cs.SetFloat("_RLB_ColorBleedSaturation", Mathf.Max(0f, p.colorBleedSaturation));
            _cs.SetFloat("_RLB_PassIndex", passIndex);
            _cs.SetFloat("_RLB_BakeDebug", p.bakeDebug);
            _cs.SetFloat("_RLB_LightCullEps", Mathf.Max(0f, p.lightCullThreshold));
            _cs.SetFloat("_RLB_FreezeEps", Mathf.Max(0f, p.freezeEps));
            _cs.SetFloat("_RLB_FreezeMinSamples", Mathf.Max(1f, p.freezeMinSamples));
            _cs.SetFloat("_RLB_RayStartBias", 0f);
        }
        /// <summary>
        /// The directional kernel runs only when enabled and the atlas owns a directional state
        /// buffer; otherwise the plain kernel runs.
        /// </summary>
        bool IsDirectional(BakeAtlas atlas) => _directional && atlas.dirAccumState != null;
        // ---- persistent batching: Begin once → N×StepTileBatched → End once ----
        readonly Vector4[] _tileArr = new Vector4[MaxTilesPerDispatch]; // bulk-uploaded tile rects to _RLB_Tiles (SetComputeVectorArrayParam)
        int _tileCount, _tileMaxW, _tileMaxH, _tilesDispatched; long _texelSamplesDispatched;
        BakeAtlas _batchAtlas; int _batchKernel; bool _batchIsDir; // flush target (atlas + variant)
        void AppendTile(BakeAtlas atlas, RectInt tile) {
            // Bindings are recorded into the command buffer here, so the previous atlas's tiles
            // are flushed first to dispatch with its bindings before the new atlas is bound.
            if (atlas != _batchAtlas) {
                FlushTiles(); _batchAtlas = atlas; _batchIsDir = IsDirectional(atlas); _batchKernel = _batchIsDir ? _kSelDir : _kSel;
                float inv = 1f / atlas.resolution;
                _cmd.SetComputeVectorParam(_cs, "_RLB_AtlasTexelSize", new Vector4(inv, inv, atlas.resolution, atlas.resolution));
                _cmd.SetComputeTextureParam(_cs, _batchKernel, "_RLB_GBufferPos", atlas.gbufferPos);
                _cmd.SetComputeTextureParam(_cs, _batchKernel, "_RLB_GBufferNormal", atlas.gbufferNormal);
                _cmd.SetComputeBufferParam(_cs, _batchKernel, "_RLB_AccumState", atlas.accumState);
                if (_batchIsDir) _cmd.SetComputeBufferParam(_cs, _batchKernel, "_RLB_DirAccumState", atlas.dirAccumState);
            }
            var rect = new Vector4(tile.x, tile.y, tile.width, tile.height);
            for (int i = 0; i < _tileCount; i++) if (_tileArr[i] == rect) { FlushTiles(); break; } // same rect twice in one batch — flush so it lands in its own dispatch
            _tileArr[_tileCount++] = rect;
            if (tile.width > _tileMaxW) _tileMaxW = tile.width; if (tile.height > _tileMaxH) _tileMaxH = tile.height; // dispatch covers the batch's largest tile extent
            if (_tileCount >= MaxTilesPerDispatch) FlushTiles(); // array full → dispatch everything so far, keep accumulating into the same batch
        }
        void FlushTiles() {
            if (_tileCount <= 0) return;
            _cmd.SetComputeVectorArrayParam(_cs, "_RLB_Tiles", _tileArr);
            // Groups come from the largest pending tile: with 8×8 groups and a largest tile of
            // 20×13, (20+7)/8 = 3 and (13+7)/8 = 2, so every tile layer gets a 3×2 grid.
            _cmd.DispatchCompute(_cs, _batchKernel, (_tileMaxW + _groupW - 1) / _groupW, (_tileMaxH + _groupH - 1) / _groupH, _tileCount); // one group layer per tile along Z
            _tileCount = 0; _tileMaxW = 0; _tileMaxH = 0;
        }
        /// <summary>
        /// Drops pending tiles without dispatching; nulling _batchAtlas forces the next AppendTile
        /// to rebind textures and buffers that a cleared command buffer no longer holds.
        /// </summary>
        void ResetPending() { _batchAtlas = null; _tileCount = 0; _tileMaxW = 0; _tileMaxH = 0; }
        public void StepTile(BakeAtlas atlas, in BakeShadeParams p, int passIndex, RectInt tile) { // single standalone tile = one-tile batch, executed immediately
            // Unlike StepTileBatched, this path leaves the dispatch counters and the atlas's
            // dirtySincePublish flag unchanged.
            if (!Ready || atlas == null || atlas.accumState == null) return;
            ApplyConstantShade(p, passIndex); _cmd.Clear(); ResetPending(); AppendTile(atlas, tile); FlushTiles(); Graphics.ExecuteCommandBuffer(_cmd);
        }
        /// <summary>
        /// StepTile clears this same command buffer, so calling it between BeginBatch and EndBatch
        /// discards the batch recorded so far.
        /// </summary>
        public void BeginBatch(in BakeShadeParams p, int passIndex) { if (!Ready) return; _cmd.Clear(); _cmd.BeginSample("RLB Bake Tiles (compute)"); ApplyConstantShade(p, passIndex); ResetPending(); }
        /// <summary>
        /// A 32×32 tile adds 1024 texel samples; the long product and total keep large runs from
        /// overflowing int.
        /// </summary>
        public void StepTileBatched(BakeAtlas atlas, RectInt tile) { if (!Ready || atlas == null || atlas.accumState == null) return; atlas.dirtySincePublish = true; _tilesDispatched++; _texelSamplesDispatched += (long)tile.width * tile.height; AppendTile(atlas, tile); }
        /// <summary>
        /// Flushes the last partial group of tiles before closing the profiler sample and
        /// executing.
        /// </summary>
        public void EndBatch() { if (!Ready) return; FlushTiles(); _cmd.EndSample("RLB Bake Tiles (compute)"); Graphics.ExecuteCommandBuffer(_cmd); }
        public void ClearAccum(BakeAtlas atlas) {
            if (!Ready || atlas == null || atlas.accumState == null) return;
            // Dispatches at once through the shader, not the command buffer, so a batch recorded
            // but not yet executed runs after this clear.
            DispatchOverBuffer(_kClear, atlas.accumState, atlas.resolution);
            if (atlas.dirAccumState != null) DispatchOverBuffer(_kClear, atlas.dirAccumState, atlas.resolution); // clear the companion state too when directional
        }
        public void ResetSampleCounts(BakeAtlas atlas) { if (!Ready || atlas == null || atlas.accumState == null) return; DispatchOverBuffer(_kReset, atlas.accumState, atlas.resolution); }
        void DispatchOverBuffer(int kernel, GraphicsBuffer buf, int resolution) {
            _cs.SetFloat("_RLB_StateRes", resolution);
            _cs.SetBuffer(kernel, "_RLB_StateBuf", buf);
            // Uses a fixed 8×8 grid independent of the accumulate group size: resolution 1000
            // gives 125 groups per axis, 1001 gives 126.
            _cs.Dispatch(kernel, (resolution + 7) / 8, (resolution + 7) / 8, 1);
        }
        // accumulation state buffer → displayable texture
        public void ResolveAccum(GraphicsBuffer state, RenderTexture dst, int resolution) {
            if (!Ready || state == null || dst == null) return;
            _cs.SetFloat("_RLB_ResolveRes", resolution);
            _cs.SetBuffer(_kResolve, "_RLB_ResolveSrc", state);
            _cs.SetTexture(_kResolve, "_RLB_ResolveDst", dst);
            _cs.Dispatch(_kResolve, (resolution + 7) / 8, (resolution + 7) / 8, 1);
        }
        public void Dispose() { _cmd?.Dispose(); }
        // ITexelBakePass explicit members — same calls, reachable through the interface reference.
        void ITexelBakePass.StepTile(BakeAtlas atlas, in BakeShadeParams p, int passIndex, RectInt tile) => StepTile(atlas, p, passIndex, tile);
        void ITexelBakePass.BeginBatch(in BakeShadeParams p, int passIndex) => BeginBatch(p, passIndex);
    }
}
