using System.Collections.Generic;
using RuntimeLightbaker.Scene;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuntimeLightbaker.Bake
{
    /// <summary>
    /// GPU replacement for the per-texel CPU surface scan. Draws every placement's mesh with UVs
    /// remapped to atlas position (Hidden/RuntimeLightbaker/GBufferRaster), and the pixel shader writes
    /// world pos/normal into float targets — the GPU rasterizer fills coverage (edges, holes,
    /// overlapping charts).
    /// </summary>
    public sealed class GBufferRasterizer : System.IDisposable
    {
        private Material _mat;
        private CommandBuffer _cmd;

        public bool Ready => _mat != null;

        public GBufferRasterizer()
        {
            var shader = Shader.Find("Hidden/RuntimeLightbaker/GBufferRaster");
            if (shader == null)
            {
                Debug.LogError("[RuntimeLightbaker] GBufferRaster shader not found — run Tools ▸ Runtime Lightbaker ▸ Configure Project (Always Included Shaders) so it survives the build. Rasterizer disabled.");
                return;
            }
            _mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            _cmd = new CommandBuffer { name = "RLB_GBufferRaster" };
        }

        /// <summary>
        /// Rasterizes every placement's mesh into atlas.gbufferPos/gbufferNormal at atlas res. Returns
        /// false when nothing was drawn.
        /// </summary>
        public bool RasterizeAll(IReadOnlyList<AtlasPlacement> placements, BakeAtlas atlas, Vector2 jitterTexels = default)
        {
            if (!Ready || placements == null || atlas == null) return false;

            _cmd.Clear();
            _cmd.SetGlobalFloat("_RLB_UVStartsAtTop", SystemInfo.graphicsUVStartsAtTop ? 1f : 0f);
            _cmd.SetGlobalVector("_RLB_RasterJitter", jitterTexels);
            _cmd.SetGlobalFloat("_RLB_AtlasRes", atlas.resolution);

            _cmd.SetRenderTarget(
                new RenderTargetIdentifier[] { atlas.gbufferPos, atlas.gbufferNormal },
                atlas.gbufferPos);
            // Alpha = -1 clear: the sign bit marks texels that nothing covered.
            _cmd.ClearRenderTarget(true, true, new Color(0f, 0f, 0f, -1f));

            int drawn = 0;
            for (int p = 0; p < placements.Count; p++)
            {
                var m = placements[p];
                var em = m.mesh;
                if (em == null || em.mesh == null) continue;
                if (!em.hasUV2)
                {
                    Debug.LogError($"[RuntimeLightbaker] '{em?.name}' has no authored UV2 — skipped in raster ({BakeErrorCode.NoUV2}). v1 requires authored UV2 (or Generate Lightmap UVs on import).");
                    continue;
                }

                // Mirrored transforms flip triangle winding: fold the determinant sign with the
                // mesh winding parity into the shader's flip constant.
                float flip = (em.m2w.determinant < 0f ? -1f : 1f) * em.meshWindingParity;
                int[] gMat = em.submeshGlobalMatId;

                for (int sm = 0; sm < em.mesh.subMeshCount; sm++)
                {
                    float gid = gMat != null && sm < gMat.Length ? gMat[sm] : -1f;
                    var mpb = new MaterialPropertyBlock();
                    mpb.SetVector("_RLB_ST", m.scaleOffset);
                    mpb.SetFloat("_RLB_DrawMatId", gid);
                    mpb.SetFloat("_RLB_Flip", flip);
                    _cmd.DrawMesh(em.mesh, em.m2w, _mat, sm, 0, mpb);
                }
                drawn++;
            }

            Graphics.ExecuteCommandBuffer(_cmd);
            return drawn > 0;
        }

        public void Dispose()
        {
            _cmd?.Dispose(); _cmd = null;
            if (_mat != null) { Object.Destroy(_mat); _mat = null; }
        }
    }
}
