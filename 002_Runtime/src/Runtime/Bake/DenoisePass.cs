/*
 * Filters the bake atlas's accumulation textures on the GPU with one material and one reused
 * command buffer. Each step draws a fullscreen triangle from the atlas's read texture into its
 * write texture, then swaps the two. FireflyPrefilter (shader pass 2) runs once. Run (pass 0) and
 * RunDir (pass 1) repeat an à-trous filter, doubling its step each time and using the atlas
 * position gbuffer as a guide. If the shader is missing, every method returns without doing work.
 */
using UnityEngine;
using UnityEngine.Rendering;
namespace RuntimeLightbaker.Bake {
    public sealed class DenoisePass : System.IDisposable {
        Material _mat;
        CommandBuffer _cmd;
        public bool Ready => _mat != null;
        /// <summary>
        /// When the shader lookup fails, _mat and _cmd stay null and Ready is false, so each public
        /// method returns early; Dispose's null checks cover this case too.
        /// </summary>
        public DenoisePass() {
            var sh = Shader.Find("Hidden/RuntimeLightbaker/Atrous");
            if (sh == null) { Debug.LogError("[RuntimeLightbaker] Atrous (denoise) shader not found — run Tools ▸ Runtime Lightbaker ▸ Configure Project (Always Included Shaders) so it survives the build. Denoise disabled (bake still works)."); return; }
            _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            _cmd = new CommandBuffer { name = "RLB_Atrous" };
        }
        public void FireflyPrefilter(BakeAtlas atlas, float threshold) {
            if (!Ready || atlas == null) return;
            // The texel-size vector packs the reciprocal and the resolution itself, e.g.
            // resolution 1024 gives (1/1024, 1/1024, 1024, 1024).
            float inv = 1f / atlas.resolution;
            _mat.SetTexture("_RLB_Src", atlas.AccumRead);
            _mat.SetVector("_RLB_AtlasTexelSize", new Vector4(inv, inv, atlas.resolution, atlas.resolution));
            _mat.SetFloat("_RLB_FireflyK", Mathf.Max(1f, threshold)); // firefly threshold, at least 1
            _cmd.Clear();
            _cmd.SetRenderTarget(atlas.AccumWrite); // ping-pong target
            _cmd.DrawProcedural(Matrix4x4.identity, _mat, 2, MeshTopology.Triangles, 3); // fullscreen-triangle draw; vertex pos comes from the pass's shader
            Graphics.ExecuteCommandBuffer(_cmd);
            // The swap makes the filtered texture the next AccumRead; without it later passes
            // would read the unfiltered data.
            atlas.SwapAccum();
        }
        public void Run(BakeAtlas atlas, int passes, float maxWorldDistance, bool matIdEdgeStop = true) {
            // With zero or negative passes the accumulation is left untouched.
            if (!Ready || atlas == null || passes <= 0) return;
            float inv = 1f / atlas.resolution;
            var sz = new Vector4(inv, inv, atlas.resolution, atlas.resolution);
            // Each iteration reads what the previous one wrote, because SwapAccum ends every loop.
            for (int i = 0; i < passes; i++) {
                _mat.SetTexture("_RLB_Src", atlas.AccumRead);
                _mat.SetTexture("_RLB_GBufferPos", atlas.gbufferPos);
                _mat.SetVector("_RLB_AtlasTexelSize", sz);
                _mat.SetFloat("_RLB_AtrousStep", 1 << i);              // 1,2,4,8…
                // The clamp turns a zero or negative distance into 1e-4, so the shader never gets
                // a zero sigma.
                _mat.SetFloat("_RLB_PosSigma", Mathf.Max(1e-4f, maxWorldDistance));
                _mat.SetFloat("_RLB_MatIdEdgeStop", matIdEdgeStop ? 1f : 0f);
                _cmd.Clear();
                _cmd.SetRenderTarget(atlas.AccumWrite); // ping-pong target
                _cmd.DrawProcedural(Matrix4x4.identity, _mat, 0, MeshTopology.Triangles, 3); // fullscreen-triangle draw; vertex pos comes from the pass's shader
                Graphics.ExecuteCommandBuffer(_cmd);
                atlas.SwapAccum();
            }
        }
        // Directional twin: same à-trous schedule on the directional accumulation, shader pass 1.
        public void RunDir(BakeAtlas atlas, int passes, float maxWorldDistance, bool matIdEdgeStop = true) {
            // Also returns when the atlas has no directional accumulation.
            if (!Ready || atlas == null || !atlas.HasDirAccum || passes <= 0) return;
            float inv = 1f / atlas.resolution;
            var sz = new Vector4(inv, inv, atlas.resolution, atlas.resolution);
            for (int i = 0; i < passes; i++) {
                _mat.SetTexture("_RLB_Src", atlas.DirAccumRead);
                _mat.SetTexture("_RLB_GBufferPos", atlas.gbufferPos);
                _mat.SetVector("_RLB_AtlasTexelSize", sz);
                _mat.SetFloat("_RLB_AtrousStep", 1 << i);
                _mat.SetFloat("_RLB_PosSigma", Mathf.Max(1e-4f, maxWorldDistance));
                _mat.SetFloat("_RLB_MatIdEdgeStop", matIdEdgeStop ? 1f : 0f);
                _cmd.Clear();
                _cmd.SetRenderTarget(atlas.DirAccumWrite); // ping-pong target
                _cmd.DrawProcedural(Matrix4x4.identity, _mat, 1, MeshTopology.Triangles, 3); // fullscreen-triangle draw; vertex pos comes from the pass's shader
                Graphics.ExecuteCommandBuffer(_cmd);
                atlas.SwapDirAccum();
            }
        }
        /// <summary>
        /// Nulling both fields makes a second Dispose harmless and leaves Ready false, so later
        /// calls do nothing.
        /// </summary>
        public void Dispose() { if (_cmd != null) { _cmd.Dispose(); _cmd = null; } if (_mat != null) { Object.Destroy(_mat); _mat = null; } }
    }
}
