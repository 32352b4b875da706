/*
 * Accumulates baked lighting into a lightmap atlas one tile at a time with GPU draws, then syncs
 * each written tile back into the read accumulator so later draws sample the updated values.
 * StepTile stages properties on the shared material and runs one command buffer per tile.
 * BeginBatch, StepTileBatched and EndBatch must be called in that order: they record many tiles
 * into one buffer, rebuild property blocks only when the atlas changes, and execute everything at
 * EndBatch. The write-to-read sync uses a partial CopyTexture on Direct3D 11/12, Metal and Vulkan
 * and an AccumCopy shader draw on every other backend. SetDirectional adds a second accumulator,
 * bound as a second colour target.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RuntimeLightbaker.Bake
{
    public sealed class TexelBakePass : ITexelBakePass, System.IDisposable
    {
        /// <summary>
        /// Null when the BakeAccumulate shader is missing, which makes Ready false so every public
        /// entry point returns early.
        /// </summary>
        Material _mat;          // Hidden RuntimeLightbaker shaders, hideFlags.HideAndDontSave
        Material _copyMat;      // AccumCopy (WebGL-safe region→full copy)
        CommandBuffer _cmd;
        /// <summary>
        /// Replaced with a fresh block whenever StepTileBatched sees an atlas different from
        /// _batchAtlas.
        /// </summary>
        MaterialPropertyBlock _tileMpb;   // batched mode — rebuilt per atlas
        MaterialPropertyBlock _copyMpb;   // AccumCopy — texel size baked per atlas
        MaterialPropertyBlock _copyDirMpb;// AccumCopy for the aux directional buffer
        /// <summary>
        /// Compared by reference. BeginBatch resets it to null so the first tile of each batch
        /// rebuilds the blocks.
        /// </summary>
        BakeAtlas _batchAtlas;            // targets the current MPBs were baked for
        bool _directional;                // RLB_DIR_ACCUM on; auxiliary buffer bound as MRT1
        /// <summary>
        /// Incremented only by StepTileBatched. The single-tile StepTile path does not count.
        /// </summary>
        int _tilesDispatched;             // bake stats
        long _texelSamplesDispatched;
        bool _resetWarned;                // one-shot warning when the WebGL sample-count reset is unavailable

        /// <summary>
        /// Off the fast path the region sync needs the AccumCopy material, so Ready requires it
        /// there as well as the accumulate material.
        /// </summary>
        public bool Ready => _mat != null && (RegionCopyUseFastPath() || _copyMat != null);

        public int TilesDispatched => _tilesDispatched;
        public long TexelSamplesDispatched => _texelSamplesDispatched;

        /// <summary>
        /// Reused for every MRT binding to avoid a per-tile allocation. RecordTile overwrites both
        /// slots before each use.
        /// </summary>
        readonly RenderTargetIdentifier[] _mrt = new RenderTargetIdentifier[2];

        public TexelBakePass()
        {
            var shader = Shader.Find("Hidden/RuntimeLightbaker/BakeAccumulate");
            if (shader == null)
            {
                Debug.LogError("[RuntimeLightbaker] BakeAccumulate shader not found — run Tools ▸ Runtime Lightbaker ▸ Configure Project (Always Included Shaders) so it survives the build. Bake pass disabled.");
                return;
            }
            _mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            // Created only after the accumulate shader is found, so _cmd is null exactly when _mat
            // is.
            _cmd = new CommandBuffer { name = "RLB_BakeAccumulate" };
            var copy = Shader.Find("Hidden/RuntimeLightbaker/AccumCopy");
            // A missing AccumCopy is only an error off the fast path. On fast-path backends Ready
            // stays true, but ResetSampleCounts then warns and skips.
            if (copy != null)
                _copyMat = new Material(copy) { hideFlags = HideFlags.HideAndDontSave };
            else if (!RegionCopyUseFastPath())
                Debug.LogError("[RuntimeLightbaker] AccumCopy shader not found — the WebGL-safe accumulator sync is unavailable on this backend. Run Tools ▸ Runtime Lightbaker ▸ Configure Project.");
        }

        // Backends that take the fast path (partial CopyTexture of a tile region);
        // every other backend syncs the accumulator through the AccumCopy shader.
        static bool RegionCopyUseFastPath()
        {
            switch (SystemInfo.graphicsDeviceType)
            {
                case GraphicsDeviceType.Direct3D11:
                case GraphicsDeviceType.Direct3D12:
                case GraphicsDeviceType.Metal:
                case GraphicsDeviceType.Vulkan:
                    return true;
                default:
                    return false;
            }
        }

        public void SetDirectional(bool on)
        {
            _directional = on;
            if (_mat == null) return;
            if (on) _mat.EnableKeyword("RLB_DIR_ACCUM");
            else _mat.DisableKeyword("RLB_DIR_ACCUM");
        }

        /// <summary>
        /// Writes the per-pass constants onto the shared material, clamping most inputs to be
        /// non-negative, with MaxBounces and FreezeMinSamples at least 1. In batched mode the tile
        /// blocks carry only textures and texel size, so these material values apply to every
        /// batched draw.
        /// </summary>
        void ApplyConstantShade(in BakeShadeParams p, int passIndex)
        {
            _mat.SetColor("_RLB_SkyColor", p.skyColor);
            // Spherical-harmonic sky needs seven vectors (three A, three B, one C). With fewer,
            // UseEnvSky is set to 0 and the SH vectors are left untouched.
            bool sh = p.useEnvSky && p.ambientSH != null && p.ambientSH.Length >= 7;
            _mat.SetFloat("_RLB_UseEnvSky", sh ? 1f : 0f);
            _mat.SetFloat("_RLB_SkyIntensity", Mathf.Max(0f, p.skyIntensity));
            if (sh)
            {
                _mat.SetVector("_RLB_SHAr", p.ambientSH[0]);
                _mat.SetVector("_RLB_SHAg", p.ambientSH[1]);
                _mat.SetVector("_RLB_SHAb", p.ambientSH[2]);
                _mat.SetVector("_RLB_SHBr", p.ambientSH[3]);
                _mat.SetVector("_RLB_SHBg", p.ambientSH[4]);
                _mat.SetVector("_RLB_SHBb", p.ambientSH[5]);
                _mat.SetVector("_RLB_SHC", p.ambientSH[6]);
            }
            _mat.SetFloat("_RLB_GatherRange", p.gatherRange);
            _mat.SetFloat("_RLB_GatherMinDist", Mathf.Max(0f, p.gatherMinDist));
            _mat.SetFloat("_RLB_MaxBounces", Mathf.Max(1f, p.maxBounces));
            // A non-positive clamp disables clamping by using 65504, the largest finite
            // half-precision value.
            _mat.SetFloat("_RLB_FireflyClamp", p.fireflyClamp > 0f ? p.fireflyClamp : 65504f);
            _mat.SetFloat("_RLB_ColorBleedIntensity", Mathf.Max(0f, p.colorBleedIntensity));
            _mat.SetFloat("_RLB_ColorBleedSaturation", Mathf.Max(0f, p.colorBleedSaturation));
            _mat.SetFloat("_RLB_PassIndex", passIndex);
            _mat.SetFloat("_RLB_BakeDebug", p.bakeDebug);
            _mat.SetFloat("_RLB_LightCullEps", Mathf.Max(0f, p.lightCullThreshold));
            _mat.SetFloat("_RLB_FreezeEps", Mathf.Max(0f, p.freezeEps));
            _mat.SetFloat("_RLB_FreezeMinSamples", Mathf.Max(1f, p.freezeMinSamples));
        }

        /// <summary>
        /// Records one accumulate draw plus the write-to-read sync for a single tile into _cmd
        /// without executing it. Null property blocks fall back to whatever is staged on the
        /// materials.
        /// </summary>
        void RecordTile(BakeAtlas atlas, RectInt tile,
                        MaterialPropertyBlock mpb, MaterialPropertyBlock copyMpb,
                        MaterialPropertyBlock copyDirMpb)
        {
            var rect = new Rect(tile.x, tile.y, tile.width, tile.height);
            // MRT: color→AccumWrite, direction→DirAccumWrite, one draw, one
            // viewport. Needs an aux buffer; otherwise plain AccumWrite.
            bool mrt = _directional && atlas.HasDirAccum;
            if (mrt)
            {
                _mrt[0] = atlas.AccumWrite;
                _mrt[1] = atlas.DirAccumWrite;
                // _mrtLoad and _mrtStore hold default zero values, which are Load and Store.
                // Texels outside the tile therefore keep their accumulated contents.
                var binding = new RenderTargetBinding(_mrt, _mrtLoad, _mrtStore,
                    atlas.DirAccumWrite, RenderBufferLoadAction.DontCare,
                    RenderBufferStoreAction.DontCare);
                _cmd.SetRenderTarget(binding);
            }
            else _cmd.SetRenderTarget(atlas.AccumWrite, RenderBufferLoadAction.Load, RenderBufferStoreAction.Store);
            // The procedural draw is a 3-vertex triangle, and the viewport limits its output to
            // the tile rectangle.
            _cmd.SetViewport(rect);
            // Batched path supplies a per-atlas block; the single-tile path stages
            // the same properties on the shared material.
            if (mpb != null) _cmd.DrawProcedural(Matrix4x4.identity, _mat, 0, MeshTopology.Triangles, 3, 1, mpb);
            else _cmd.DrawProcedural(Matrix4x4.identity, _mat, 0, MeshTopology.Triangles, 3);
            // Without this sync, later draws reading AccumPrev would see the tile's old values.
            // Example: tile (64,128,32,32) copies only that 32×32 region at the same offset.
            if (RegionCopyUseFastPath())
            {
                _cmd.CopyTexture(atlas.AccumWrite, 0, 0, tile.x, tile.y, tile.width, tile.height,
                                 atlas.AccumRead, 0, 0, tile.x, tile.y);
                if (mrt)
                    _cmd.CopyTexture(atlas.DirAccumWrite, 0, 0, tile.x, tile.y, tile.width, tile.height,
                                     atlas.DirAccumRead, 0, 0, tile.x, tile.y);
            }
            else
            {
                // Shader path: copy the tile region from the write to the read
                // accumulator with AccumCopy.
                _cmd.SetRenderTarget(atlas.AccumRead, RenderBufferLoadAction.Load, RenderBufferStoreAction.Store);
                _cmd.SetViewport(rect);
                if (copyMpb != null) _cmd.DrawProcedural(Matrix4x4.identity, _copyMat, 0, MeshTopology.Triangles, 3, 1, copyMpb);
                else _cmd.DrawProcedural(Matrix4x4.identity, _copyMat, 0, MeshTopology.Triangles, 3);
                if (mrt)
                {
                    _cmd.SetRenderTarget(atlas.DirAccumRead, RenderBufferLoadAction.Load, RenderBufferStoreAction.Store);
                    _cmd.SetViewport(rect);
                    if (copyDirMpb != null) _cmd.DrawProcedural(Matrix4x4.identity, _copyMat, 0, MeshTopology.Triangles, 3, 1, copyDirMpb);
                    else _cmd.DrawProcedural(Matrix4x4.identity, _copyMat, 0, MeshTopology.Triangles, 3);
                }
            }
        }

        // Load/Store for both MRT color attachments — one shared pair, never reallocated.
        static readonly RenderBufferLoadAction[] _mrtLoad = new RenderBufferLoadAction[2];
        static readonly RenderBufferStoreAction[] _mrtStore = new RenderBufferStoreAction[2];

        /// <summary>
        /// Runs one tile immediately. Unlike StepTileBatched, it does not update the dispatch
        /// counters or the atlas dirty flag.
        /// </summary>
        public void StepTile(BakeAtlas atlas, in BakeShadeParams p, int passIndex, RectInt tile)
        {
            if (!Ready || atlas == null) return;
            ApplyConstantShade(in p, passIndex);
            // Example: resolution 1024 gives (1/1024, 1/1024, 1024, 1024), the texel-size layout
            // both shaders receive.
            float inv = 1f / atlas.resolution;
            var texelSize = new Vector4(inv, inv, atlas.resolution, atlas.resolution);
            _mat.SetTexture("_RLB_GBufferPos", atlas.gbufferPos);
            _mat.SetTexture("_RLB_GBufferNormal", atlas.gbufferNormal);
            _mat.SetTexture("_RLB_AccumPrev", atlas.AccumRead);
            _mat.SetVector("_RLB_AtlasTexelSize", texelSize);
            bool mrt = _directional && atlas.HasDirAccum;
            if (mrt) _mat.SetTexture("_RLB_DirAccumPrev", atlas.DirAccumRead);
            // The colour copy source goes on the shared copy material. The directional copy needs
            // a different source, so it gets its own block, allocated per call.
            MaterialPropertyBlock copyDirMpb = null;
            if (!RegionCopyUseFastPath())
            {
                _copyMat.SetTexture("_RLB_CopySrc", atlas.AccumWrite);
                _copyMat.SetVector("_RLB_AtlasTexelSize", texelSize);
                if (mrt)
                {
                    copyDirMpb = new MaterialPropertyBlock();
                    copyDirMpb.SetTexture("_RLB_CopySrc", atlas.DirAccumWrite);
                    copyDirMpb.SetVector("_RLB_AtlasTexelSize", texelSize);
                }
            }

            // Clearing first ensures only this tile's commands run in the Execute below.
            _cmd.Clear();
            RecordTile(atlas, tile, null, null, copyDirMpb);
            Graphics.ExecuteCommandBuffer(_cmd);
        }

        // ---- batched mode ------------------------------------------------
        // MaterialPropertyBlocks are rebuilt only when the atlas changes within a
        // batch; each tile then only records its draw and copy.
        public void BeginBatch(in BakeShadeParams p, int passIndex)
        {
            if (!Ready) return;
            // Starts the batch's recording. EndBatch executes it without clearing, so the next
            // BeginBatch or StepTile clears it.
            _cmd.Clear();
            // Paired with the EndSample in EndBatch under the same condition, so the profiler
            // sample stays balanced.
            if (RegionCopyUseFastPath()) _cmd.BeginSample("RLB Bake Tiles");
            ApplyConstantShade(in p, passIndex);
            _batchAtlas = null;
        }

        public void StepTileBatched(BakeAtlas atlas, RectInt tile)
        {
            if (!Ready || atlas == null) return;
            // Only the batched path sets this flag.
            atlas.dirtySincePublish = true;
            _tilesDispatched++;
            // The cast to long keeps the running total from overflowing int. A 64×64 tile adds
            // 4096.
            _texelSamplesDispatched += (long)tile.width * tile.height;
            if (atlas != _batchAtlas)
            {
                _batchAtlas = atlas;
                float inv = 1f / atlas.resolution;
                var texelSize = new Vector4(inv, inv, atlas.resolution, atlas.resolution);
                _tileMpb = new MaterialPropertyBlock();
                _tileMpb.SetTexture("_RLB_GBufferPos", atlas.gbufferPos);
                _tileMpb.SetTexture("_RLB_GBufferNormal", atlas.gbufferNormal);
                _tileMpb.SetTexture("_RLB_AccumPrev", atlas.AccumRead);
                _tileMpb.SetVector("_RLB_AtlasTexelSize", texelSize);
                if (_directional && atlas.HasDirAccum)
                    _tileMpb.SetTexture("_RLB_DirAccumPrev", atlas.DirAccumRead);
                // Copy blocks exist only for the shader sync path. The fast path never reads them.
                if (!RegionCopyUseFastPath())
                {
                    _copyMpb = new MaterialPropertyBlock();
                    _copyMpb.SetTexture("_RLB_CopySrc", atlas.AccumWrite);
                    _copyMpb.SetVector("_RLB_AtlasTexelSize", texelSize);
                    if (_directional && atlas.HasDirAccum)
                    {
                        _copyDirMpb = new MaterialPropertyBlock();
                        _copyDirMpb.SetTexture("_RLB_CopySrc", atlas.DirAccumWrite);
                        _copyDirMpb.SetVector("_RLB_AtlasTexelSize", texelSize);
                    }
                }
            }
            // Only recorded here; nothing reaches the GPU until EndBatch executes the buffer.
            RecordTile(atlas, tile, _tileMpb, _copyMpb, _copyDirMpb);
        }

        public void EndBatch()
        {
            if (!Ready) return;
            if (RegionCopyUseFastPath()) _cmd.EndSample("RLB Bake Tiles");
            Graphics.ExecuteCommandBuffer(_cmd);
        }

        /// <summary>
        /// Draws AccumCopy pass 1 from the read accumulator over the whole write accumulator, then
        /// copies the result back so both hold the reset data.
        /// </summary>
        public void ResetSampleCounts(BakeAtlas atlas)
        {
            if (!Ready || atlas == null) return;
            if (_copyMat == null)
            {
                // Without the AccumCopy material the reset is unavailable; warn once.
                if (!_resetWarned)
                {
                    _resetWarned = true;
                    Debug.LogWarning("[RuntimeLightbaker] Sample-count reset skipped — the AccumCopy material is unavailable, so the refinement phase will AVERAGE with the baseline samples (final slightly biased toward the baseline bounce depth). Run Tools ▸ Runtime Lightbaker ▸ Configure Project to include RLB_AccumCopy.");
                }
                return;
            }
            float inv = 1f / atlas.resolution;
            _copyMat.SetVector("_RLB_AtlasTexelSize", new Vector4(inv, inv, atlas.resolution, atlas.resolution));
            _copyMat.SetTexture("_RLB_CopySrc", atlas.AccumRead);
            _cmd.Clear();
            // No viewport is set, so the draw covers the full target rather than a tile.
            _cmd.SetRenderTarget(atlas.AccumWrite);
            _cmd.DrawProcedural(Matrix4x4.identity, _copyMat, 1, MeshTopology.Triangles, 3);
            Graphics.ExecuteCommandBuffer(_cmd);
            // Runs after the buffer is executed, so it copies the result just written. Both
            // textures end up identical, like the per-tile sync but for the whole atlas.
            Graphics.CopyTexture(atlas.AccumWrite, atlas.AccumRead);
        }

        /// <summary>
        /// Releases the command buffer and the hidden materials. Calling it twice is harmless
        /// because each field is nulled.
        /// </summary>
        public void Dispose()
        {
            _cmd?.Dispose(); _cmd = null;
            // The Unity object bool check skips materials that were never created or were already
            // destroyed.
            if (_mat) { Object.Destroy(_mat); _mat = null; }
            if (_copyMat) { Object.Destroy(_copyMat); _copyMat = null; }
        }
    }
}
