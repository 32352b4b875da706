using UnityEngine;
using UnityEngine.Rendering;

namespace RuntimeLightbaker.Demo
{
    /// <summary>
    /// Demo-only helper that resolves the right lit shader for the ACTIVE render pipeline, for
    /// runtime-created materials. Lets a demo scene work on both the Built-in and URP projects
    /// without scene-authored material swaps.
    /// </summary>
    public static class RLBDemoShaderUtil
    {
        /// <summary>The demo's emissive shader (RuntimeLightbaker/DemoEmissive). Must be in
        /// Always Included Shaders for builds; logs one error if it is missing.</summary>
        public static Shader GetEmissiveGlowShader()
        {
            var sh = Shader.Find("RuntimeLightbaker/DemoEmissive");
            // Uses its own latch, separate from the lit-shader one, so each missing shader gets
            // one error per session.
            if (sh == null && !s_warnedGlow)
            {
                s_warnedGlow = true;
                Debug.LogError("[RLBDemo] Emissive glow shader 'RuntimeLightbaker/DemoEmissive' not found — " +
                               "run Tools ▸ Runtime Lightbaker ▸ 'Configure Project For Runtime Lightmaps' so it's added to " +
                               "Always Included Shaders, then rebuild. Without it, runtime-generated lit windows / headlights won't glow in a build.");
            }
            // Returns null when the shader is missing. Callers must handle that case.
            return sh;
        }

        static bool s_warnedGlow;

        /// <summary>
        /// The lit shader appropriate for the active pipeline:
        ///   Built-in → "Standard"
        ///   URP      → "Universal Render Pipeline/Lit"
        ///   HDRP     → "HDRP/Lit"
        ///
        /// <paramref name="preferred"/> lets the caller override. If null, the demo picks the
        /// pipeline-appropriate lit shader.
        /// </summary>
        public static Shader GetLitShader(Shader preferred = null)
        {
            // A caller-supplied shader skips both the lookup and the warning.
            if (preferred != null) return preferred;

            string shaderName = LitShaderNameForActivePipeline();
            var sh = Shader.Find(shaderName);
            // The latch is static and shared across shader names. After one missing lit shader is
            // reported, later misses stay silent for the session.
            if (sh == null && !s_warned)
            {
                s_warned = true;
                Debug.LogError($"[RLBDemo] Lit shader '{shaderName}' not found for the active " +
                               "render pipeline — run Tools ▸ Runtime Lightbaker ▸ 'Configure Project For Demo Scenes' " +
                               "so it's added to Always Included Shaders, then rebuild. Without it, " +
                               "runtime-generated demo objects render pink in a build.");
            }
            return sh;
        }

        /// <summary>Name of the lit shader for the active render pipeline.</summary>
        public static string LitShaderNameForActivePipeline()
        {
            var rp = GraphicsSettings.currentRenderPipeline;
            // A null pipeline asset means the Built-in pipeline.
            if (rp == null) return "Standard";
            // Matching by type name avoids needing a reference to the HDRP assembly. Any other
            // non-null pipeline asset is treated as URP.
            if (rp.GetType().Name == "HDRenderPipelineAsset") return "HDRP/Lit";
            return "Universal Render Pipeline/Lit";
        }

        // One-shot warning latch → ONE Console error per missing shader per session.
        static bool s_warned;
    }
}
