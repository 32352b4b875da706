/*
 * Tests for the atlas packer. One case feeds it charts from a real scene scan and ingest, then
 * checks the placed rectangles and that each chart's scaleOffset maps its UV2 range onto its inner
 * rectangle. The other builds jobs by hand to check row wrapping, opening a second atlas, the size
 * floor, duplicate renderers, and what is dropped and logged when the atlas limit is reached.
 */
using System.Collections.Generic;
using System.Linq;
using RuntimeLightbaker.Bake;
using RuntimeLightbaker.Scene;
using UnityEngine;
using Xunit;

namespace RuntimeLightbaker.Tests
{
    public class ScanAtlasTests : ScanBase
    {
        [Fact]
        public void PacksIngestedChartsAndMapsUv2IntoTheInnerRect()
        {
            B("Small");
            TestScene.Box("Big", Vector3.one * 5, Vector3.one * 2f);
            var p = AtlasPacker.Pack(Ingest(SceneScanner.Scan(null)), 64, 4f, 1f, 1, 2, 1, out int count).ToDictionary(x => x.mesh.name);
            Assert.Equal(1, count);
            // ceil(sqrt(area) * 4): 24 -> 20, 6 -> 10; 2-texel gutters
            Assert.Equal((new RectInt(0, 0, 24, 24), new RectInt(2, 2, 20, 20)), (p["Big"].rectTexels, p["Big"].innerTexels));
            // Small follows Big in the same row, at x = 24, where Big's outer rect ends.
            Assert.Equal((new RectInt(24, 0, 14, 14), new RectInt(26, 2, 10, 10)), (p["Small"].rectTexels, p["Small"].innerTexels));
            foreach (var a in p.Values)
            {
                Vector4 so = a.scaleOffset; RectInt r = a.innerTexels;
                // Map applies scale, then offset, to a UV2 coordinate and multiplies by the
                // 64-texel atlas size to get texels. The corners of the mesh's UV2 range must land
                // on the inner rect's corners within 1e-3.
                Vector2 Map(Vector2 uv) => new Vector2(uv.x * so.x + so.z, uv.y * so.y + so.w) * 64f;
                Assert.True((Map(a.mesh.uv2Min) - new Vector2(r.xMin, r.yMin)).magnitude < 1e-3f);
                Assert.True((Map(a.mesh.uv2Max) - new Vector2(r.xMax, r.yMax)).magnitude < 1e-3f);
            }
        }

        [Fact]
        public void PackerWrapsRowsOpensAtlasesDropsOverflowAndDuplicates()
        {
            // Both "A" jobs use this one renderer, so the packer treats the second as a duplicate.
            var shared = new GameObject("R").AddComponent<MeshRenderer>();
            ExtractedMesh M(string n, float area, int lod = 0, float scale = 1f, Renderer r = null)
                => new ExtractedMesh { name = n, worldSurfaceArea = area, lodLevel = lod, scaleInLightmap = scale, renderer = r };
            var jobs = new List<ExtractedMesh> { M("Z", 0f), M("D", 400f, 0, 0.45f), M("H", 1e4f), M("A", 144f, 0, 1f, shared), M("C", 121f), M("E", 400f, 1), M("A", 144f, 0, 1f, shared) };

            // The expected sizes trace as inner side = ceil(sqrt(area) × scale), halved for LOD 1,
            // raised to at least 4, plus one texel each side: A 144 → 12 → 14, C 121 → 11 → 13, E
            // 400 → 10 → 12, D 400 × 0.45 → 9 → 11, Z 0 → 4 → 6. H would need 100, so it gets all
            // of atlas 0.
            var p = AtlasPacker.Pack(jobs, 32, 1f, 0.5f, 4, 1, 2, out int count);
            Assert.Equal(2, count);
            // name, atlas index, rect id
            Assert.Equal("H00 A10 C11 E12 D13 Z14", string.Join(" ", p.Select(x => x.mesh.name + x.atlasIndex + x.rectId)));
            // Row 0 of atlas 1 holds A and C (14 + 13 = 27). E would overrun 32, so it starts a
            // new row at y = 14, the tallest height in row 0.
            Assert.Equal(new[] { new RectInt(0, 0, 32, 32), new RectInt(0, 0, 14, 14), new RectInt(14, 0, 13, 13),
                new RectInt(0, 14, 12, 12), new RectInt(12, 14, 11, 11), new RectInt(23, 14, 6, 6) }, p.Select(x => x.rectTexels));
            Assert.Equal(1, Logged("1 DUPLICATE renderer chart(s) skipped"));

            // With a limit of one atlas only H is placed, and the five other distinct charts are
            // reported in one log line.
            Assert.Equal("H", AtlasPacker.Pack(jobs, 32, 1f, 0.5f, 4, 1, 1, out count).Single().mesh.name);
            Assert.Equal(1, count);
            Assert.Equal(1, Logged("5 renderer(s) did not fit in 1 atlas(es) of 32px"));
        }
    }
}
