/*
 * Lays out square lightmap charts for extracted meshes in one or more square atlases of atlasRes
 * texels. A chart's side comes from the square root of the mesh's world surface area times the
 * texel density, plus a gutter border. Charts are placed largest first in left-to-right rows. A
 * new row starts when the current one is full, and a new atlas starts when the rows reach the top.
 * Each placement also gets a scale-offset that maps the mesh's UV2 bounds into its inner
 * rectangle.
 */
using System.Collections.Generic;
using RuntimeLightbaker.Scene;
using UnityEngine;

namespace RuntimeLightbaker.Bake
{
    public static class AtlasPacker
    {
        public static List<AtlasPlacement> Pack(IReadOnlyList<ExtractedMesh> jobs, int atlasRes, float texelsPerUnit,
            float lodTexelMultiplier, int minInner, int gutterTexels, int maxAtlases, out int atlasCount)
        {
            var results = new List<AtlasPlacement>(jobs?.Count ?? 0);
            atlasCount = 0;
            if (jobs == null || jobs.Count == 0) return results;

            minInner = Mathf.Max(1, minInner);
            // This is the largest inner side that still fits with its gutters. If minInner is
            // bigger, minInner wins, and the rect is later cut back to atlasRes.
            int maxInner = Mathf.Max(minInner, atlasRes - 2 * gutterTexels);
            float lodMult = Mathf.Clamp(lodTexelMultiplier, 0.01f, 1f);

            var order = new List<int>(jobs.Count);
            for (int i = 0; i < jobs.Count; i++) order.Add(i);
            // Sorts indices by descending inner side, so big charts open each row. Sides are
            // recomputed on every comparison, and jobs itself is not reordered.
            order.Sort((a, b) => InnerSide(jobs[b], texelsPerUnit, lodMult, minInner, maxInner)
                                 .CompareTo(InnerSide(jobs[a], texelsPerUnit, lodMult, minInner, maxInner)));

            int currentAtlas = 0, nextRectId = 0;
            // cursorX is the next free column in the current row, rowHeight is the tallest chart
            // in that row, and rowsCommitted is the bottom edge of that row.
            int cursorX = 0, rowHeight = 0, rowsCommitted = 0;
            int overflowSkipped = 0;
            // A renderer can appear TWICE in the packer input (a double-add). Each copy would get its own
            // atlas chart and so be baked TWICE — stacked charts give a "z-fighting" artifact. Track packed
            // renderers and skip repeats.
            var packedRenderers = new HashSet<Renderer>();
            int duplicateSkipped = 0;

            foreach (int idx in order)
            {
                var em = jobs[idx];
                if (em == null) continue;
                // Only a non-null renderer that was already packed is skipped, so entries without
                // a renderer are never deduplicated.
                if (em.renderer != null && !packedRenderers.Add(em.renderer)) { duplicateSkipped++; continue; }
                int innerSide = InnerSide(em, texelsPerUnit, lodMult, minInner, maxInner);
                // Example: area 4, texelsPerUnit 10, LOD 0 and scale 1 give an inner side of 20.
                // With a gutter of 2 the rect side is 24.
                int rectSide = Mathf.Min(innerSide + 2 * gutterTexels, atlasRes);

                // A chart that would overrun the right edge starts a new row above the tallest
                // chart of the previous row.
                if (cursorX + rectSide > atlasRes) { cursorX = 0; rowsCommitted += rowHeight; rowHeight = 0; }
                if (rowsCommitted + rectSide > atlasRes)
                {
                    currentAtlas++; nextRectId = 0; cursorX = 0; rowsCommitted = 0; rowHeight = 0;
                }
                // currentAtlas only ever grows, so once it passes maxAtlases every later chart is
                // skipped too.
                if (currentAtlas >= maxAtlases) { overflowSkipped++; continue; }

                var rect = new RectInt(cursorX, rowsCommitted, rectSide, rectSide);
                // The inner rect is the rect inset by the gutter on every side, so a rect clamped
                // to atlasRes shrinks it.
                var inner = new RectInt(cursorX + gutterTexels, rowsCommitted + gutterTexels, rectSide - 2 * gutterTexels, rectSide - 2 * gutterTexels);

                results.Add(new AtlasPlacement
                {
                    atlasIndex = currentAtlas,
                    rectId = nextRectId++,
                    rectTexels = rect,
                    innerTexels = inner,
                    scaleOffset = ScaleOffsetFor(em, inner, atlasRes),
                    mesh = em,
                });

                cursorX += rectSide;
                rowHeight = Mathf.Max(rowHeight, rectSide);
                // atlasCount ends up as the highest atlas index used plus one.
                if (currentAtlas + 1 > atlasCount) atlasCount = currentAtlas + 1;
            }
            if (overflowSkipped > 0)
                Debug.LogWarning(
                    $"[RuntimeLightbaker] AtlasPacker: {overflowSkipped} renderer(s) did not fit in {maxAtlases} " +
                    $"atlas(es) of {atlasRes}px — raise Max Atlases, lower Texels Per Unit, or raise the atlas resolution.");
            if (duplicateSkipped > 0)
                Debug.LogWarning(
                    $"[RuntimeLightbaker] AtlasPacker: {duplicateSkipped} DUPLICATE renderer chart(s) skipped — the same " +
                    "renderer was in the packer input more than once (a double-add). Packed each once to avoid a doubled/" +
                    "'z-fighting' bake. If this recurs, a bake re-entry is appending to the job list without clearing it " +
                    "(see BakeOrchestrator._jobs.Clear()).");
            return results;
        }

        static int InnerSide(ExtractedMesh em, float texelsPerUnit, float lodMult, int minInner, int maxInner)
        {
            float lodF = em.lodLevel > 0 ? lodMult : 1f;
            float scale = Mathf.Max(0.01f, texelsPerUnit) * lodF * Mathf.Max(0.01f, em.scaleInLightmap);
            // A negative area counts as 0, which yields minInner.
            return Mathf.Clamp(Mathf.CeilToInt(Mathf.Sqrt(Mathf.Max(0f, em.worldSurfaceArea)) * scale), minInner, maxInner);
        }

        static Vector4 ScaleOffsetFor(ExtractedMesh em, RectInt inner, int atlasRes)
        {
            float invRes = 1f / atlasRes;
            Vector2 m0 = em.uv2Min;
            Vector2 m1 = em.uv2Max;
            // The floor on the span keeps a flat UV2 range from dividing by zero.
            float spanU = Mathf.Max(1e-5f, m1.x - m0.x);
            float spanV = Mathf.Max(1e-5f, m1.y - m0.y);
            float scaleX = inner.width * invRes / spanU;
            float scaleY = inner.height * invRes / spanV;
            // uv2 * scale + offset sends uv2Min to the inner rect's near corner and uv2Max to its
            // far corner, both in atlas-normalized units. For example, atlasRes 1024 with inner x
            // 2 and width 20 and a UV range of 0..1 gives scaleX 20/1024 and offsetX 2/1024.
            float offsetX = inner.x * invRes - m0.x * scaleX;
            float offsetY = inner.y * invRes - m0.y * scaleY;
            return new Vector4(scaleX, scaleY, offsetX, offsetY);
        }
    }
}
