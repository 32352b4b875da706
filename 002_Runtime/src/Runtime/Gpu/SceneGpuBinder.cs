using UnityEngine;
using Object = UnityEngine.Object;

namespace RuntimeLightbaker.Gpu
{
    /// <summary>
    /// Publishes the packed scene arrays of a SceneGpuData either as shader
    /// globals or as bindings on the kernels of a compute shader.
    /// </summary>
    public static class SceneGpuBinder
    {
        // 1x1 placeholder bound to compute kernels when an array is missing.
        static Texture2DArray s_fallbackArray;

        /// <summary>
        /// Bind the packed arrays with their addressing params, the light
        /// count, the rough albedo array and the dynamic-root values as
        /// shader globals.
        /// </summary>
        public static void BindGlobals(SceneGpuData d)
        {
            if (d == null) return;
            // A missing array returns early, leaving whatever texture and param were bound under
            // that name before.
            Bind("_RLB_Verts", "_RLB_VertsParam", d.verts);
            Bind("_RLB_Normals", "_RLB_NormalsParam", d.normals);
            Bind("_RLB_UV0", "_RLB_UV0Param", d.uv0);
            Bind("_RLB_Tris", "_RLB_TrisParam", d.tris);
            Bind("_RLB_BVH", "_RLB_BVHParam", d.bvh);
            Bind("_RLB_MatTable", "_RLB_MatTableParam", d.matTable);
            Bind("_RLB_LightTable", "_RLB_LightTableParam", d.lightTable);
            Shader.SetGlobalFloat("_RLB_LightCount", d.lightCount);
            // Rough albedo is optional; bound only when it was built.
            if (d.albedo != null && d.albedo.array != null)
                Shader.SetGlobalTexture("_RLB_RoughAlbedo", d.albedo.array);
            // Dynamic subtree root (-1 = no dynamic objects); the flag
            // tells shaders whether to trace the dynamic part.
            Shader.SetGlobalFloat("_RLB_DynRoot", d.dynRoot);
            Shader.SetGlobalFloat("_RLB_TraceDynamic", d.dynRoot >= 0 ? 1f : 0f);
        }

        /// <summary>Counterpart of <see cref="BindGlobals"/>: clears the bound textures,
        /// the light count and the dynamic-trace flag so a consumer that disposes its pack also unbinds it.</summary>
        public static void UnbindGlobals()
        {
            // _RLB_DynRoot and the *Param vectors are left as they are; only the dynamic-trace
            // flag is reset.
            Shader.SetGlobalTexture("_RLB_Verts", null);
            Shader.SetGlobalTexture("_RLB_Normals", null);
            Shader.SetGlobalTexture("_RLB_UV0", null);
            Shader.SetGlobalTexture("_RLB_Tris", null);
            Shader.SetGlobalTexture("_RLB_BVH", null);
            Shader.SetGlobalTexture("_RLB_MatTable", null);
            Shader.SetGlobalTexture("_RLB_LightTable", null);
            Shader.SetGlobalTexture("_RLB_RoughAlbedo", null);
            Shader.SetGlobalFloat("_RLB_LightCount", 0f);
            Shader.SetGlobalFloat("_RLB_TraceDynamic", 0f);
        }

        static void Bind(string texName, string paramName, DataTextureArray a)
        {
            if (a == null || a.texture == null) return;
            // Param = (packWidth, rowsPerShard, texelCount) for linear-index addressing.
            Shader.SetGlobalTexture(texName, a.texture);
            Shader.SetGlobalVector(paramName, new Vector4(a.packWidth, a.rowsPerShard, a.texelCount, 0f));
        }

        static Texture2DArray FallbackArray()
        {
            // Unity's == also reports a destroyed texture as null, so the fallback is rebuilt if
            // it was destroyed.
            if (s_fallbackArray == null)
            {
                // 1x1 fallback keeps the kernel TEXTURE2D_ARRAY dispatch valid.
                s_fallbackArray = new Texture2DArray(1, 1, 1, TextureFormat.RGBAFloat, mipChain: false, linear: true)
                {
                    name = "RLB_ComputeFallbackArray",
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp
                };
                s_fallbackArray.SetPixelData(new[] { Vector4.zero }, 0, 0);
                s_fallbackArray.Apply(false, false);
            }
            return s_fallbackArray;
        }

        /// <summary>
        /// Bind the scene data to each listed kernel of a compute shader;
        /// missing arrays get a 1x1 fallback.
        /// </summary>
        public static void BindToCompute(SceneGpuData d, ComputeShader cs, params int[] kernels)
        {
            // Unlike BindGlobals, every texture slot of every listed kernel is always set, with
            // the fallback for missing data, so no kernel keeps a texture from an earlier bind. An
            // empty kernel list sets only the floats and vectors.
            if (d == null || cs == null || kernels == null) return;
            BindCompute(cs, kernels, "_RLB_Verts", "_RLB_VertsParam", d.verts);
            BindCompute(cs, kernels, "_RLB_Normals", "_RLB_NormalsParam", d.normals);
            BindCompute(cs, kernels, "_RLB_UV0", "_RLB_UV0Param", d.uv0);
            BindCompute(cs, kernels, "_RLB_Tris", "_RLB_TrisParam", d.tris);
            BindCompute(cs, kernels, "_RLB_BVH", "_RLB_BVHParam", d.bvh);
            BindCompute(cs, kernels, "_RLB_MatTable", "_RLB_MatTableParam", d.matTable);
            BindCompute(cs, kernels, "_RLB_LightTable", "_RLB_LightTableParam", d.lightTable);
            // SetFloat and SetVector apply to the whole shader, so they are set once; textures are
            // set per kernel.
            cs.SetFloat("_RLB_LightCount", d.lightCount);
            var albedoTex = d.albedo != null && d.albedo.array != null ? d.albedo.array : FallbackArray();
            for (int i = 0; i < kernels.Length; i++)
                cs.SetTexture(kernels[i], "_RLB_RoughAlbedo", albedoTex);
            // Same root contract as Globals for compute consumers.
            cs.SetFloat("_RLB_DynRoot", d.dynRoot);
            cs.SetFloat("_RLB_TraceDynamic", d.dynRoot >= 0 ? 1f : 0f);
        }

        static void BindCompute(ComputeShader cs, int[] kernels, string texName, string paramName, DataTextureArray a)
        {
            var tex = a != null && a.texture != null ? a.texture : FallbackArray();
            for (int i = 0; i < kernels.Length; i++) cs.SetTexture(kernels[i], texName, tex);
            // (1, 1, 1) describes the fallback: one texel wide, one row per shard, one texel in
            // total.
            cs.SetVector(paramName,
                a != null && a.texture != null
                    ? new Vector4(a.packWidth, a.rowsPerShard, a.texelCount, 0f)
                    : new Vector4(1f, 1f, 1f, 0f));
        }
    }
}
