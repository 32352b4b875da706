/*
 * Tests the GPU scene data built from scanned transforms. The packed vertex, triangle, BVH and
 * material textures are checked, along with the texture-array layout, the shader globals the
 * binder sets, the merging of dynamic objects into a kept static build, and the probe material's
 * per-fetch parameters. Every build goes through the Gpu helper, which pumps ingest and then the
 * build scheduler until their callbacks fire. Packed data is read back slice by slice through
 * Texels, and LeavesHoldTheirTris cross-checks the node, triangle and vertex textures against each
 * other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RuntimeLightbaker.Gpu;
using RuntimeLightbaker.Scene;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace RuntimeLightbaker.Tests
{
    public class LightGpuSceneTests : SceneTest
    {

        /// <summary>
        /// A Vector3 argument widens to a Vector4 with w = 0, so bounds checks compare only xyz.
        /// The failure message prints both values.
        /// </summary>
        static void Eq(Vector4 e, Vector4 a) => Assert.True((e - a).magnitude < 1e-3f, e + " != " + a);

        // Scan, ingest, build as BakeOrchestrator does.
        static SceneGpuData Gpu(Transform root, bool keep = false, bool tlas = false)
        {
            // Ingest fills this list; Build later reads it, so the first Spin must finish before
            // Build is called.
            var meshes = new List<ExtractedMesh>();
            bool done = false; SceneGpuData d = null;
            using (var ing = new SceneIngest())
            {
                ing.Ingest(SceneScanner.Scan(root), meshes, () => done = true);
                Spin(() => done, () => ing.Pump(5f));
                // The build runs on the ingest's scheduler, which is why the second Spin pumps
                // ing.Scheduler rather than ing.
                SceneGpuBuilder.Build(meshes, ing.Scheduler, 16, x => d = x, keep, null, null, tlas);
                Spin(() => d != null, () => ing.Scheduler.Pump(5f));
            }
            return d;
        }

        static void Spin(Func<bool> ok, Action pump)
        {
            // Polls against a 20-second wall-clock deadline and sleeps 1 ms each round. If the
            // deadline passes, the final assert fails the test instead of hanging it.
            var end = DateTime.Now.AddSeconds(20);
            while (!ok() && DateTime.Now < end) { pump(); System.Threading.Thread.Sleep(1); }
            Assert.True(ok());
        }

        static DynamicObject Dyn(GameObject go)
        {
            // Uses the first scanned entry of the object and drains the BLAS job enumerator
            // synchronously, so the returned object is ready to refit.
            var d = DynamicObject.AcquireOnMainThread(SceneScanner.Scan(go.transform)[0]);
            var job = d.BuildBlasJob();
            while (job.MoveNext()) { }
            return d;
        }

        // A non-readable array is read through a copy, as in Unity.
        static Color[] Texels(DataTextureArray a)
        {
            var all = new List<Color>();
            for (int s = 0; s < a.sliceCount; s++)
            {
                // Each slice is packWidth by rowsPerShard texels. Appending slice after slice
                // makes the flat index equal the texel index: with 4096 rows of width 1, texel
                // 4999 is slice 1, row 903.
                var t = new Texture2D(a.packWidth, a.rowsPerShard, a.format, false, true);
                Graphics.CopyTexture(a.texture, s, t, 0);
                all.AddRange(t.GetPixels());
            }
            return all.ToArray();
        }

        // Each BVH leaf bounds its triangles.
        static void LeavesHoldTheirTris(SceneGpuData d)
        {
            // Each node takes two texels. Texel 2i holds the min corner and its first triangle in
            // a; texel 2i+1 holds the max corner and its triangle count in a. A count above zero
            // marks a leaf. Each triangle texel holds vertex indices in rgb.
            Color[] n = Texels(d.bvh), t = Texels(d.tris), v = Texels(d.verts);
            int leaves = 0;
            for (int i = 0; i < d.bvhNodeCount; i++)
            {
                if (n[2 * i + 1].a <= 0) continue;
                leaves++;
                var b = new Bounds();
                b.SetMinMax((Vector4)n[2 * i], (Vector4)n[2 * i + 1]);
                // The 1e-3 margin absorbs float rounding for vertices that lie exactly on a face.
                b.Expand(1e-3f);
                for (int k = (int)n[2 * i].a; k < n[2 * i].a + n[2 * i + 1].a; k++)
                    Assert.All(new[] { t[k].r, t[k].g, t[k].b }, vi => Assert.True(b.Contains((Vector4)v[(int)vi])));
            }
            // Guards against passing vacuously when no node is read as a leaf.
            Assert.True(leaves > 0);
        }

        static Transform Statics()
        {
            var root = new GameObject("Static").transform;
            // The ground spans y -0.1..0.1 and box A spans 0.5..1.5, so a vertex's height tells
            // which box it came from.
            TestScene.Box("Ground", Vector3.zero, new Vector3(10, 0.2f, 10), root);
            TestScene.Box("A", new Vector3(0, 1, 0), Vector3.one, root);
            return root;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BuildPacksTheScannedScene(bool tlas)
        {
            var d = Gpu(Statics(), tlas: tlas);
            // Two boxes of 24 vertices and 12 triangles give 48 and 24. A dynRoot of -1 means no
            // dynamic part, and neither tlas setting should fall back.
            Assert.Equal((48, 24, false, -1), (d.vertCount, d.triCount, d.tlasFellBack, d.dynRoot));
            Eq(new Vector3(-5, -0.1f, -5), d.worldBounds.min);
            Eq(new Vector3(5, 1.5f, 5), d.worldBounds.max);
            // The BVH texture holds exactly two texels per node.
            Assert.Equal((48, d.bvhNodeCount * 2), (d.verts.texelCount, d.bvh.texelCount));
            Assert.Equal(4, d.materialTable.Length);
            var g = Color.gray.linear;
            Eq(new Vector4(g.r, g.g, g.b, -1), d.materialTable[0]);
            var v = Texels(d.verts);
            // The triangle's alpha is its material index. Each of the two indices must map to
            // vertices that all lie above y 0.3 or all lie below it, meaning one index per box.
            var byMat = Texels(d.tris).Take(24).GroupBy(t => t.a).ToList();
            Assert.Equal(new[] { 0f, 1f }, byMat.Select(m => m.Key).OrderBy(k => k));
            Assert.All(byMat, m => Assert.Single(m.SelectMany(t => new[] { t.r, t.g, t.b }).Select(i => v[(int)i].g > 0.3f).Distinct()));
            LeavesHoldTheirTris(d);
        }

        [Fact]
        public void DataTextureArrayPacksRowsAndSlices()
        {
            // 5000 float texels at width 1 need two 4096-row slices. ResidentBytes counts full
            // slices: 4096 × 2 texels × 16 bytes. Five half texels at width 2 need 3 rows, 2 × 3 ×
            // 8 = 48 bytes.
            var v = Enumerable.Range(0, 5000).Select(i => new Vector4(i, -i, 0, 1)).ToArray();
            var a = DataTextureArray.Build("T", v, TextureFormat.RGBAFloat, 1);
            Assert.Equal((1, 4096, 2, 5000, 4096L * 2 * 16), (a.packWidth, a.rowsPerShard, a.sliceCount, a.texelCount, a.ResidentBytes));
            Assert.Equal(4999f, Texels(a)[4999].r);
            var h = DataTextureArray.Build("H", v.Take(5).ToArray(), TextureFormat.RGBAHalf, 2);
            Assert.Equal((2, 3, 1, 48L), (h.packWidth, h.rowsPerShard, h.sliceCount, h.ResidentBytes));
            Eq(new Vector4(3, -3, 0, 1), Texels(h)[3]);
            // With null data, the requested width of 1 << 20 comes back as 4096.
            Assert.Equal(4096, DataTextureArray.Build("E", null, TextureFormat.RGBAFloat, 1 << 20).packWidth);
        }

        [Fact]
        public void BinderBindsAndUnbindsGlobals()
        {
            var d = Gpu(Statics());
            // lightCount is set by hand because this build has no light table. That is also why
            // _RLB_LightTable stays unbound.
            d.lightCount = 3;
            SceneGpuBinder.BindGlobals(d);
            Assert.Same(d.verts.texture, Shader.GetGlobalTexture("_RLB_Verts"));
            // The BVH parameter vector packs width, rows per slice and texel count, which is what
            // a shader needs to turn a flat index into a texel address.
            Eq(new Vector4(d.bvh.packWidth, d.bvh.rowsPerShard, d.bvh.texelCount, 0), Shader.GetGlobalVector("_RLB_BVHParam"));
            Assert.Null(Shader.GetGlobalTexture("_RLB_LightTable"));
            Assert.Equal((3f, -1f, 0f), (Shader.GetGlobalFloat("_RLB_LightCount"), Shader.GetGlobalFloat("_RLB_DynRoot"), Shader.GetGlobalFloat("_RLB_TraceDynamic")));
            SceneGpuBinder.UnbindGlobals();
            Assert.Null(Shader.GetGlobalTexture("_RLB_Verts"));
        }

        [Fact]
        public void DynamicObjectJoinsTheTraceAtItsMovedPose()
        {
            var mover = TestScene.Box("Mover", new Vector3(0, 3, 0), Vector3.one);
            // keep: true keeps the static CPU data that SetDynamicObjects merges into. The mover
            // sits outside the Static root, so the build leaves it out.
            var d = Gpu(Statics(), keep: true);
            int sNodes = d.bvhNodeCount;
            var dyn = Dyn(mover);
            Eq(new Vector3(0, 3, 0), dyn.worldBounds.center);
            // After the move to (3, 3, 0), the unit box's refit world bounds start at (2.5, 2.5,
            // -0.5).
            mover.transform.position = new Vector3(3, 3, 0);
            dyn.RefitToWorld(mover.transform.localToWorldMatrix);
            Eq(new Vector3(2.5f, 2.5f, -0.5f), dyn.blasWorld[0].bbMin);

            SceneGpuBuilder.SetDynamicObjects(d, new[] { dyn });
            // The merge appends the mover after the statics: 48 + 24 vertices and 24 + 12
            // triangles. dynRoot equals the old node count, so the dynamic root's min texel is 2 *
            // sNodes.
            Assert.Equal((72, 36, sNodes), (d.vertCount, d.triCount, d.dynRoot));
            Assert.Equal((1f, (float)sNodes), (Shader.GetGlobalFloat("_RLB_TraceDynamic"), Shader.GetGlobalFloat("_RLB_DynRoot")));
            Eq(new Vector3(2.5f, 2.5f, -0.5f), (Vector3)(Vector4)Texels(d.bvh)[2 * sNodes]);
            Assert.Equal(6, d.matTable.texelCount); // the mover's material joins the table
            LeavesHoldTheirTris(d);

            // Passing null drops the dynamic part and restores the static counts and the globals.
            SceneGpuBuilder.SetDynamicObjects(d, null);
            Assert.Equal((48, -1, 0f), (d.vertCount, d.dynRoot, Shader.GetGlobalFloat("_RLB_TraceDynamic")));
        }

        [Fact]
        public void SeveralDynamicsMergeAndNonCastersAreFlagged()
        {
            var a = TestScene.Box("A", new Vector3(-2, 3, 0), Vector3.one);
            var b = TestScene.Box("B", new Vector3(2, 3, 0), Vector3.one);
            b.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            var d = Gpu(Statics(), keep: true);
            int sNodes = d.bvhNodeCount;
            SceneGpuBuilder.SetDynamicObjects(d, new[] { Dyn(a), Dyn(b) });
            // Two dynamic boxes add 48 vertices and 24 triangles. Their triangles occupy indices
            // 24..47, and a non-caster is marked by an alpha of at least 2^21.
            Assert.Equal((96, 48, sNodes), (d.vertCount, d.triCount, d.dynRoot));
            var v = Texels(d.verts);
            var flagged = Texels(d.tris).Skip(24).Take(24).Where(t => t.a >= 1 << 21).ToList();
            Assert.Equal(12, flagged.Count);
            // B spans x 1.5..2.5, so a first vertex with x above 1 separates its triangles from
            // A's.
            Assert.All(flagged, t => Assert.True(v[(int)t.r].r > 1f)); // only B's triangles
            LeavesHoldTheirTris(d);
        }

        [Fact]
        public void DynamicPathsRejectFreedOrUnreadableInput()
        {
            var d = Gpu(Statics());
            var mover = TestScene.Box("Mover", Vector3.up * 3, Vector3.one);
            // This build was made without keep, so the call logs once about keepStaticCpu:true and
            // leaves the scene data unchanged.
            SceneGpuBuilder.SetDynamicObjects(d, new DynamicObject[0]);
            Assert.Equal(1, Logged("keepStaticCpu:true"));
            Assert.Equal((48, -1), (d.vertCount, d.dynRoot));
            // UploadMeshData(true) drops the CPU copy of the mesh, so acquisition returns null and
            // logs that the mesh is not Read/Write enabled.
            mover.GetComponent<MeshFilter>().sharedMesh.UploadMeshData(true);
            Assert.Null(DynamicObject.AcquireOnMainThread(SceneScanner.Scan(mover.transform)[0]));
            Assert.NotEqual(0, Logged("is not Read/Write enabled"));
        }

        [Fact]
        public void ProbeRequestsEachFetchFromItsShader()
        {
            SceneGpuBinder.BindGlobals(Gpu(Statics()));
            // The probe renders into its own target. Setting a distinct active texture first lets
            // the final assert check that the previous one is restored.
            var prev = new RenderTexture(4, 4, 0);
            RenderTexture.active = prev;
            var p = new SceneGpuProbe();
            Assert.True(p.Ready);
            // Single also asserts that exactly one material uses the probe shader.
            var mat = UnityEngine.Object.FindObjectsByType<Material>(FindObjectsSortMode.None).Single(m => m.shader.name == "Hidden/RuntimeLightbaker/DataProbe");
            p.FetchTriangle(5);
            // Triangle fetches use mode 2, node texel fetches mode 4 and closest-hit traces mode
            // 5. Each call overwrites the index or ray parameters on the shared material.
            Assert.Equal((2f, 5f), (mat.GetFloat("_ProbeMode"), mat.GetFloat("_ProbeIndex")));
            p.FetchNodeTexel(7, 1);
            Assert.Equal((4f, 7f), (mat.GetFloat("_ProbeMode"), mat.GetFloat("_ProbeIndex")));
            p.TraceClosest(Vector3.up * 5, Vector3.down, 100f);
            Assert.Equal((5f, 100f), (mat.GetFloat("_ProbeMode"), mat.GetFloat("_ProbeRayMaxT")));
            Assert.Same(prev, RenderTexture.active);
            p.Dispose();
            Assert.False(p.Ready);
        }
    }
}
