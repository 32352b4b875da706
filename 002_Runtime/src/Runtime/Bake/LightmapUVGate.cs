using UnityEngine;

namespace RuntimeLightbaker.Bake
{
    /// <summary>
    /// Decides whether a mesh's UV0 satisfies the lightmapper's input contract: all UVs inside the
    /// 0..1 square, a non-degenerate covered area, no mirrored islands and no overlapping islands.
    /// A mesh that fails must get generated lightmap UVs instead of baking from its UV0.
    /// </summary>
    public static class LightmapUVGate
    {
        // Total covered UV area above the unit square (plus slack) means islands overlap.
        const float OverlapAreaCeiling = 1.05f;     // > signed 1.0 + fp/codec slack

        /// <summary>
        /// The 1e-4 slack keeps UVs that sit on the square's border, or a rounding step outside it,
        /// from failing; a value such as 1.0002 still fails.
        /// </summary>
        const float MinCoveredArea = 0.0001f;       // ≈0: the mesh maps nothing UV0 can name

        // Share of triangles with the minority winding from which UV0 counts as mirrored.
        const float MirrorFraction = 0.05f;

        /// <summary>
        /// Whether the mesh may bake from its UV0 at all.
        /// </summary>
        /// <param name="reason">first failed criterion, for the trace (null when usable).</param>
        public static bool IsUV0UsableAsLightmap(Vector2[] uv0, (int, int, int, int)[] tris, out string reason)
        {
            reason = null;
            if (uv0 == null || uv0.Length == 0)
            {
                reason = "mesh has no UV0 channel";
                return false;
            }
            if (tris == null || tris.Length == 0)
            {
                reason = "mesh has no triangles";
                return false;
            }
            for (int v = 0; v < uv0.Length; v++)
            {
                var t = uv0[v];
                if (t.x < -1e-4f || t.x > 1f + 1e-4f || t.y < -1e-4f || t.y > 1f + 1e-4f)
                {
                    reason = $"UV0 leaves [0,1] (tiling or atlased texture UVs) — e.g. vertex {v} = ({t.x:F2}, {t.y:F2})";
                    return false;
                }
            }
            double area = 0;
            int ccw = 0, cw = 0;
            for (int i = 0; i < tris.Length; i++)
            {
                var tri = tris[i];
                // Triangles indexing past the UV array are skipped, so they add neither area nor a
                // winding vote.
                if (tri.Item1 >= uv0.Length || tri.Item2 >= uv0.Length || tri.Item3 >= uv0.Length) continue;
                Vector2 a = uv0[tri.Item1], b = uv0[tri.Item2], c = uv0[tri.Item3];
                float signedArea = 0.5f * ((b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y));
                float t = Mathf.Abs(signedArea);
                // Zero-area triangles have no winding; skipping them keeps slivers from voting
                // either way.
                if (t < 1e-9f) continue;
                area += t;
                if (signedArea > 0) ccw++; else cw++;
            }
            if (area < MinCoveredArea)
            {
                reason = "UV0 is collapsed / unmapped (covers ~no area)";
                return false;
            }
            int minority = Mathf.Min(ccw, cw);
            // Example: 100 counted triangles with 5 clockwise fail (5 ≥ 0.05 × 100); with 4 they
            // pass. This runs before the overlap test, so a mirrored mesh reports mirroring even
            // when its area also exceeds the ceiling.
            if (minority > 0 && minority >= MirrorFraction * (ccw + cw))
            {
                reason = $"UV0 is mirrored ({ccw} vs {cw} triangle windings) → mirrored islands overlap";
                return false;
            }
            if (area > OverlapAreaCeiling)
            {
                reason = $"UV0 islands overlap (covered area {area:F2} exceeds the 1.0 unit square)";
                return false;
            }
            return true;
        }
    }
}
