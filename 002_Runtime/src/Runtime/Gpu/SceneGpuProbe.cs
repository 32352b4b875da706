/*
 * Reads single values back from the scene's GPU data and runs one-off ray queries. It does this by
 * blitting a probe shader into a 1x1 float render texture and reading that pixel on the CPU. Each
 * public call sets _ProbeMode and its inputs on the shared material, then Run renders and reads
 * back synchronously. Calls are therefore sequential, and each one waits on the GPU. The mode
 * numbers must match the shader's.
 */
using UnityEngine;

namespace RuntimeLightbaker.Gpu
{
    public sealed class SceneGpuProbe : System.IDisposable
    {
        private Material _mat;
        private RenderTexture _rt;
        private Texture2D _readback;

        /// <summary>
        /// False when the shader was not found. The fetch and trace methods then have no material
        /// to use, so check this first.
        /// </summary>
        public bool Ready => _mat != null;

        public SceneGpuProbe()
        {
            Shader sh = Shader.Find("Hidden/RuntimeLightbaker/DataProbe");
            if (sh == null)
            {
                Debug.LogError("[RuntimeLightbaker] DataProbe shader not found. In a WebGL/mobile build it must be registered in Graphics Settings ▸ Always Included Shaders.");
                return;
            }
            _mat = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            // A float, non-sRGB target with point filtering, so the shader's output comes back as
            // raw numbers rather than colors.
            var desc = new RenderTextureDescriptor(1, 1, RenderTextureFormat.ARGBFloat, 0) { sRGB = false };
            _rt = new RenderTexture(desc) { filterMode = FilterMode.Point };
            _rt.Create();
            _readback = new Texture2D(1, 1, TextureFormat.RGBAFloat, false, true);
        }

        private Vector4 Run()
        {
            // ReadPixels reads from the active render texture, so the active target is switched to
            // _rt and restored in finally even if a read throws.
            var prev = RenderTexture.active;
            try
            {
                Graphics.Blit(Texture2D.whiteTexture, _rt, _mat);
                RenderTexture.active = _rt;
                _readback.ReadPixels(new Rect(0, 0, 1, 1), 0, 0, false);
                _readback.Apply(false);
                Color c = _readback.GetPixel(0, 0);
                return new Vector4(c.r, c.g, c.b, c.a);
            }
            finally { RenderTexture.active = prev; }
        }

        public Vector3 FetchVertex(int i)   { Set(0, i); var v = Run(); return new Vector3(v.x, v.y, v.z); }
        public Vector3 FetchNormal(int i)   { Set(1, i); var v = Run(); return new Vector3(v.x, v.y, v.z); }
        public Vector4 FetchTriangle(int i) { Set(2, i); return Run(); }
        /// <summary>
        /// Texel 0 of a node uses mode 3, and any other texel value uses mode 4.
        /// </summary>
        public Vector4 FetchNodeTexel(int node, int texel) { Set(texel == 0 ? 3 : 4, node); return Run(); }

        public (bool hit, float t, int prim) TraceClosest(Vector3 ro, Vector3 rd, float maxT)
        {
            // The shader packs the result as x = hit distance, y = primitive index (rounded back
            // from float) and w > 0.5 = hit.
            SetRay(5, ro, rd, maxT); var v = Run(); return (v.w > 0.5f, v.x, Mathf.RoundToInt(v.y));
        }

        public bool TraceShadow(Vector3 ro, Vector3 rd, float maxT)
        {
            SetRay(6, ro, rd, maxT); return Run().x > 0.5f;
        }

        public (bool hit, Color rgb) ShadeRay(Vector3 ro, Vector3 rd, float maxT,
            Vector3 sunDir, Color sunColor, Color skyColor, Color albedo)
        {
            _mat.SetVector("_RLB_SunDir", (Vector4)sunDir.normalized);
            _mat.SetColor("_RLB_SunColor", sunColor);
            _mat.SetColor("_RLB_SkyColor", skyColor);
            _mat.SetColor("_RLB_Albedo", albedo);
            SetRay(7, ro, rd, maxT);
            var v = Run();
            return (v.w > 0.5f, new Color(v.x, v.y, v.z, 1f));
        }

        public (bool hit, float occ) AO(Vector3 ro, Vector3 rd, float maxT, float radius, int samples)
        {
            _mat.SetFloat("_RLB_AORadius", radius);
            _mat.SetFloat("_RLB_AOSamples", samples);
            SetRay(8, ro, rd, maxT);
            var v = Run();
            return (v.w > 0.5f, v.x);
        }

        /// <summary>
        /// The index is passed to the shader as a float uniform.
        /// </summary>
        private void Set(int mode, int index) { _mat.SetFloat("_ProbeMode", mode); _mat.SetFloat("_ProbeIndex", index); }

        private void SetRay(int mode, Vector3 ro, Vector3 rd, float maxT)
        {
            _mat.SetFloat("_ProbeMode", mode);
            _mat.SetVector("_ProbeRayOrigin", ro);
            _mat.SetVector("_ProbeRayDir", rd);
            _mat.SetFloat("_ProbeRayMaxT", maxT);
        }

        public void Dispose()
        {
            // Release frees the GPU memory before the object itself is destroyed. The fields are
            // then nulled, so a repeated Dispose skips them.
            if (_rt != null) { _rt.Release(); Object.Destroy(_rt); _rt = null; }
            if (_readback != null) { Object.Destroy(_readback); _readback = null; }
            if (_mat != null) { Object.Destroy(_mat); _mat = null; }
        }
    }
}
