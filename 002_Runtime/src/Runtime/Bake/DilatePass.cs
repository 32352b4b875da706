using UnityEngine;
using UnityEngine.Rendering;
namespace RuntimeLightbaker.Bake {
    public sealed class DilatePass : System.IDisposable {
        Material _mat, _seamMat; CommandBuffer _cmd;
        public bool Ready => _mat != null;
        public DilatePass() {
            var sh = Shader.Find("Hidden/RuntimeLightbaker/Dilate");
            if (sh == null) { Debug.LogError("[RuntimeLightbaker] Dilate shader not found — run Tools ▸ Runtime Lightbaker ▸ Configure Project (Always Included Shaders) so it survives the build. Dilation disabled."); return; }
            _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            _cmd = new CommandBuffer { name = "RLB_Dilate" };
            var seamSh = Shader.Find("Hidden/RuntimeLightbaker/SeamFill"); // optional companion; seam smoothing is quietly off if missing
            if (seamSh != null) _seamMat = new Material(seamSh) { hideFlags = HideFlags.HideAndDontSave };
        }
        public void Run(BakeAtlas atlas, int paddingTexels) {
            if (!Ready || atlas == null) return;
            float inv = 1f / atlas.resolution;
            var sz = new Vector4(inv, inv, atlas.resolution, atlas.resolution);
            int iters = Mathf.Max(0, paddingTexels); // one dilation step per padding texel
            for (int i = 0; i < iters; i++) {
                _mat.SetTexture("_RLB_DilateSrc", atlas.AccumRead);
                _mat.SetVector("_RLB_AtlasTexelSize", sz);
                _cmd.Clear();
                _cmd.SetRenderTarget(atlas.AccumWrite); // ping-pong target
                _cmd.DrawProcedural(Matrix4x4.identity, _mat, 0, MeshTopology.Triangles, 3); // fullscreen-triangle draw; vertex pos comes from the pass's shader
                Graphics.ExecuteCommandBuffer(_cmd);
                atlas.SwapAccum();
            }
        }
        // Directional twin pass — shader pass 1 dilates the directional accumulation.
        public void RunDir(BakeAtlas atlas, int paddingTexels) {
            if (!Ready || atlas == null || !atlas.HasDirAccum) return;
            float inv = 1f / atlas.resolution;
            var sz = new Vector4(inv, inv, atlas.resolution, atlas.resolution);
            int iters = Mathf.Max(0, paddingTexels); // same count as the scalar dilation above
            for (int i = 0; i < iters; i++) {
                _mat.SetTexture("_RLB_DilateSrc", atlas.DirAccumRead);
                _mat.SetVector("_RLB_AtlasTexelSize", sz);
                _cmd.Clear();
                _cmd.SetRenderTarget(atlas.DirAccumWrite); // ping-pong target
                _cmd.DrawProcedural(Matrix4x4.identity, _mat, 1, MeshTopology.Triangles, 3); // fullscreen-triangle draw; vertex pos comes from the pass's shader
                Graphics.ExecuteCommandBuffer(_cmd);
                atlas.SwapDirAccum();
            }
        }
        // Seam smoothing with Hidden/RuntimeLightbaker/SeamFill, using the same ping-pong model as the dilation.
        public void SmoothSeams(BakeAtlas atlas, int iterations) {
            if (_seamMat == null || atlas == null) return; // no companion shader → seam smoothing quietly off
            float inv = 1f / atlas.resolution;
            var sz = new Vector4(inv, inv, atlas.resolution, atlas.resolution);
            int iters = Mathf.Max(0, iterations);
            for (int i = 0; i < iters; i++) {
                _seamMat.SetTexture("_RLB_SeamSrc", atlas.AccumRead);
                _seamMat.SetVector("_RLB_AtlasTexelSize", sz);
                _cmd.Clear();
                _cmd.SetRenderTarget(atlas.AccumWrite); // ping-pong target
                _cmd.DrawProcedural(Matrix4x4.identity, _seamMat, 0, MeshTopology.Triangles, 3); // fullscreen-triangle draw; vertex pos comes from the pass's shader
                Graphics.ExecuteCommandBuffer(_cmd);
                atlas.SwapAccum();
            }
        }
        public void Dispose() { if (_cmd != null) { _cmd.Dispose(); _cmd = null; } if (_mat != null) { Object.Destroy(_mat); _mat = null; } if (_seamMat != null) { Object.Destroy(_seamMat); _seamMat = null; } }
    }
}
