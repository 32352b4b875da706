using System.Collections.Generic;
using UnityEngine;

namespace RuntimeLightbaker.Materials
{
    /// <summary>
    /// Read albedo + tint from a Material, tolerant of SRP naming. Targets
    /// the URP/HDRP/Lit conventions (`_BaseMap`/`_BaseColor`) with built-in
    /// fallbacks (`_MainTex`/`_Color`) so the same bake works under URP, HDRP and
    /// the Built-in pipeline. Per-call property probing is fine at bake
    /// scale (bakes run once, on demand).
    /// </summary>
    public static class MaterialReader
    {
        public static readonly string[] DefaultTexNames = {
            "_BaseMap", "_MainTex", "_BaseColorMap", "_BaseColorTexture", "_AlbedoMap", "_Albedo" };
        public static readonly string[] DefaultTintNames = {
            "_BaseColor", "_Color", "_BaseColorFactor", "_TintColor", "_Tint" };

        /// <summary>Caches derived transparency per material. Disable ONLY
        /// if you mutate `_Surface` at runtime.</summary>
        public static bool UseTransparencyCache = true;
        /// <summary>
        /// Static, so answers outlive a single bake. Call ClearTransparencyCache after changing a
        /// material's surface settings.
        /// </summary>
        static readonly Dictionary<Material, bool> s_transparentCache = new Dictionary<Material, bool>();
        /// <summary>
        /// Shared scratch list, so RendererHasTransparentMaterial is not re-entrant and must stay
        /// on one thread.
        /// </summary>
        static readonly List<Material> s_matScratch = new List<Material>();

        public static void ClearTransparencyCache() => s_transparentCache.Clear();

        /// <summary>Transparency predicate. Checks the
        /// `_SURFACE_TYPE_TRANSPARENT` keyword, then `_Surface >= 0.5`,
        /// then `_Mode >= 2`, then render queue (> 2500 = transparent).
        /// All answers cached per-Material when <see cref="UseTransparencyCache"/>.</summary>
        public static bool IsTransparent(Material m)
        {
            if (m == null) return false;
            if (UseTransparencyCache && s_transparentCache.TryGetValue(m, out bool cached)) return cached;
            bool answer = ClassifyTransparent(m);
            if (UseTransparencyCache) s_transparentCache[m] = answer;
            return answer;
        }

        static bool ClassifyTransparent(Material m)
        {
            // Checked in this order: the URP keyword, then `_Surface` (1 = transparent), then
            // `_Mode`, where 0 and 1 count as opaque.
            if (m.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT")) return true;
            if (m.HasProperty("_Surface") && m.GetFloat("_Surface") >= 0.5f) return true;
            if (m.HasProperty("_Mode") && m.GetFloat("_Mode") >= 2f) return true;
            int q = m.renderQueue;
            // A negative queue means "use the shader's queue", so the shader is asked instead.
            if (q < 0 && m.shader != null) q = m.shader.renderQueue;
            // Queues above 2500 are treated as transparent.
            return q > 2500;
        }

        /// <summary>True iff any material slot on `r` is transparent.</summary>
        public static bool RendererHasTransparentMaterial(Renderer r)
        {
            if (r == null) return false;
            r.GetSharedMaterials(s_matScratch);
            for (int i = 0; i < s_matScratch.Count; i++)
                if (IsTransparent(s_matScratch[i])) return true;
            return false;
        }

        public struct MatInfo
        {
            public Texture  albedoTex;
            public Color    tint;
            public Vector4  albedoST;   // (scale.x, scale.y, off.x, off.y)
        }

        public static MatInfo Read(Material m, string[] tintNames = null, string[] texNames = null)
        {
            if (tintNames == null || tintNames.Length == 0) tintNames = DefaultTintNames;
            if (texNames  == null || texNames.Length  == 0) texNames  = DefaultTexNames;

            // With no material or no match, the result is a white tint, no texture and an identity
            // scale/offset.
            var info = new MatInfo { tint = Color.white, albedoST = new Vector4(1f, 1f, 0f, 0f) };
            if (m == null) return info;

            for (int i = 0; i < tintNames.Length; i++)
            {
                string p = tintNames[i];
                if (string.IsNullOrEmpty(p)) continue;
                // Array order is priority. The first name that exists wins, even if its colour is
                // black.
                if (m.HasProperty(p)) { info.tint = m.GetColor(p); break; }
            }

            for (int i = 0; i < texNames.Length; i++)
            {
                string p = texNames[i];
                if (string.IsNullOrEmpty(p)) continue;
                if (!m.HasProperty(p)) continue;
                Texture t = m.GetTexture(p);
                // A property that exists but has no texture does not stop the search, so a later
                // name can still supply one.
                if (t == null) continue;
                info.albedoTex = t;
                Vector2 sc = m.GetTextureScale(p);
                Vector2 of = m.GetTextureOffset(p);
                // Scale and offset come from the same property as the chosen texture, so they
                // always belong together.
                info.albedoST = new Vector4(sc.x, sc.y, of.x, of.y);
                break;
            }
            return info;
        }
    }
}
