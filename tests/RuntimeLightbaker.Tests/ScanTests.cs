/*
 * Shared test base and scene-scan tests. ScanBase restores the resources root a test may change,
 * and runs SceneIngest to completion on either the thread pool or the coroutine scheduler,
 * checking that the completion callback fires on the calling thread. ScanTests builds small box
 * scenes and checks, through compact string encodings, which renderers Scan and CollectEligible
 * keep. It also covers how bake flags, shadow mode, lightmap scale and LOD settings show up on
 * each target, which eligibility checks are cached and which are live, and what world data ingest
 * produces.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using RuntimeLightbaker.Cache;
using RuntimeLightbaker.Scene;
using RuntimeLightbaker.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Eligibility = System.Collections.Generic.Dictionary<UnityEngine.Renderer, RuntimeLightbaker.Scene.SceneScanner.CachedEligibility>;

namespace RuntimeLightbaker.Tests
{
    public abstract class ScanBase : SceneTest
    {
        /// <summary>
        /// This is read after the SceneTest constructor has reset Host, and written back before the
        /// base disposal resets it again.
        /// </summary>
        readonly string _root = Host.ResourcesRoot;

        public override void Dispose()
        {
            Host.ResourcesRoot = _root;
            base.Dispose();
        }

        protected static GameObject B(string name, Mesh mesh = null) => TestScene.Box(name, Vector3.zero, Vector3.one, null, mesh);
        protected static void Near(Vector3 a, Vector3 b) => Assert.True(Vector3.Distance(a, b) < 1e-4f);

        // WebGL's coroutine scheduler swapped in for the thread pool
        protected static List<ExtractedMesh> Ingest(IReadOnlyList<SceneScanner.Target> targets, bool parallel = true)
        {
            using (var ingest = new SceneIngest())
            {
                if (!parallel)
                {
                    // Swaps the private scheduler by reflection, disposing the replaced one first.
                    var f = typeof(SceneIngest).GetField("_scheduler", BindingFlags.NonPublic | BindingFlags.Instance);
                    ((IBakeJobScheduler)f.GetValue(ingest)).Dispose();
                    f.SetValue(ingest, new CoroutineJobScheduler());
                }
                var results = new List<ExtractedMesh>();
                // doneOn stays -1 until the completion callback records the thread it ran on.
                int main = Thread.CurrentThread.ManagedThreadId, doneOn = -1;
                ingest.Ingest(targets, results, () => doneOn = Thread.CurrentThread.ManagedThreadId);
                var sw = Stopwatch.StartNew();
                // Pump is called with a budget of 4f between 1 ms sleeps, until completion or 20
                // s. results is read only after the callback has run.
                while (doneOn < 0 && sw.ElapsedMilliseconds < 20000) { ingest.Pump(4f); Thread.Sleep(1); }
                Assert.Equal(main, doneOn);
                return results;
            }
        }
    }

    public class ScanTests : ScanBase
    {
        // name:[S casts shadows][X kept out of tracing]lodLevel/scaleInLightmap%
        static string Scan(LodHandling lod = 0, int traceLod = 0) => string.Join(" ", SceneScanner.Scan(null, false, 0, 0f, lod, true, -1, traceLod)
            .OrderBy(t => t.renderer.name).Select(t => $"{t.renderer.name}:{(t.castsShadows ? "S" : "")}{(t.excludeFromTracing ? "X" : "")}{t.lodLevel}/{t.scaleInLightmap * 100}"));

        /// <summary>
        /// A fresh eligibility cache is used when none is passed, so each call judges every
        /// renderer anew unless the caller shares one.
        /// </summary>
        static string[] Collect(Eligibility cache = null, HashSet<Renderer> dedupe = null, LodHandling lod = 0, int minTris = 0, float minSize = 0f, int mask = -1)
        {
            var into = new List<Renderer>();
            SceneScanner.CollectEligible(null, into, cache ?? new Eligibility(), dedupe, minTris, minSize, lod, mask);
            return into.Select(r => r.name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void ScanAppliesBakeFlagsShadowsAndScale()
        {
            B("Plain");
            B("Excluded").AddComponent<BakeFlags>().excludeFromBake = true;
            B("NoShadow").AddComponent<BakeFlags>().excludeFromShadowCasting = true;
            B("NoTrace").AddComponent<BakeFlags>().excludeFromTracing = true;
            B("Off").GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            B("Huge").AddComponent<RendererLightmapOverrides>().scaleInLightmap = 500f;
            B("Half").AddComponent<RendererLightmapOverrides>().scaleInLightmap = 0.5f;

            // Excluded is gone. NoShadow and Off lose S and also gain X, so a renderer that casts
            // no shadow is kept out of tracing too. NoTrace keeps S and gains X. Huge shows that a
            // scale of 500 passes unclamped as 10000.
            Assert.Equal("Half:S0/50 Huge:S0/10000 NoShadow:X0/100 NoTrace:SX0/100 Off:X0/100 Plain:S0/100", Scan());
        }

        [Theory]
        [InlineData("off")]
        [InlineData("layer")]
        [InlineData("noMesh")]
        [InlineData("queue")]
        [InlineData("keyword")]
        [InlineData("surface")]
        [InlineData("mode")]
        [InlineData("slot2")]
        [InlineData("tris")]
        [InlineData("small")]
        public void ScanAndCollectDropIneligibleRenderers(string why)
        {
            B("Keep");
            var x = B("X");
            var r = x.GetComponent<MeshRenderer>();
            var m = r.sharedMaterial;
            // renderQueue 3000 is Unity's transparent queue, which the queue and slot2 cases rely
            // on.
            var glass = new Material(Shader.Find("Standard")) { renderQueue = 3000 };
            switch (why)
            {
                case "off": r.enabled = false; break;
                case "layer": x.layer = 5; break;
                case "noMesh": x.GetComponent<MeshFilter>().sharedMesh = null; break;
                case "queue": r.sharedMaterial = glass; break;
                case "keyword": m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); break;
                case "surface": m.shader = Shader.Find("Universal Render Pipeline/Lit"); m.SetFloat("_Surface", 1f); break;
                case "mode": m.SetFloat("_Mode", 3f); break;
                case "slot2": r.sharedMaterials = new[] { m, glass }; break;
                // 33 indices leave 11 triangles, one under the minimum of 12 passed below.
                case "tris": var mesh = TestScene.CubeMesh(); mesh.triangles = mesh.triangles.Take(33).ToArray(); x.GetComponent<MeshFilter>().sharedMesh = mesh; break;
                // A 0.3 scale puts the box under the minimum size of 1f passed below.
                case "small": x.transform.localScale = Vector3.one * 0.3f; break;
            }
            // Layer 5 is the one bit cleared from the mask, which is what drops the layer case.
            int mask = ~(1 << 5);
            // Scan and CollectEligible take the same thresholds and must reject the same renderer.
            Assert.Equal(new[] { "Keep" }, SceneScanner.Scan(null, false, 12, 1f, 0, true, mask).Select(t => t.renderer.name));
            Assert.Equal(new[] { "Keep" }, Collect(null, null, 0, 12, 1f, mask));
        }

        [Fact]
        public void LodGroupsFollowHandlingAndTraceLevel()
        {
            var g = new GameObject("G");
            var r = new Renderer[3];
            for (int i = 0; i < 3; i++) r[i] = TestScene.Box("L" + i, Vector3.zero, Vector3.one, g.transform).GetComponent<MeshRenderer>();
            r[2].enabled = false; // LOD members bake even when disabled
            // r[1] appears in both LOD 1 and LOD 2. The expectations show it keeps level 1, while
            // L2 gets level 2.
            g.AddComponent<LODGroup>().SetLODs(new[] { new LOD(.6f, new[] { r[0] }), new LOD(.3f, new[] { r[1] }), new LOD(.1f, new[] { r[2], r[1] }) });
            B("Solo");

            // By default only LOD 0 of a group is scanned, alongside the ungrouped Solo at level
            // 0.
            Assert.Equal("L0:S0/100 Solo:S0/100", Scan());
            // With BakeAllLods every member is a target with its level, and only the one at the
            // trace level lacks X. A trace level of 9, past the last LOD, traces L2, the last one.
            Assert.Equal("L0:SX0/100 L1:S1/100 L2:SX2/100 Solo:S0/100", Scan(LodHandling.BakeAllLods, 1));
            Assert.Equal("L0:SX0/100 L1:SX1/100 L2:S2/100 Solo:S0/100", Scan(LodHandling.BakeAllLods, 9));

            // Collect drops lower LODs by default and keeps all of them with BakeAllLods, L2
            // included though it is disabled.
            Assert.Equal(new[] { "L0", "Solo" }, Collect());
            Assert.Equal(new[] { "L0", "L1", "L2", "Solo" }, Collect(null, null, LodHandling.BakeAllLods));
        }

        [Fact]
        public void AWholeSceneScanFindsInactiveRenderersAndLodGroupsWhenAsked()
        {
            B("On");
            B("Off").SetActive(false);
            var g = new GameObject("G");
            var l = new[] { "L0", "L1" }.Select(n => TestScene.Box(n, Vector3.zero, Vector3.one, g.transform).GetComponent<MeshRenderer>()).ToArray();
            g.AddComponent<LODGroup>().SetLODs(new[] { new LOD(.5f, new Renderer[] { l[0] }), new LOD(.1f, new Renderer[] { l[1] }) });
            // Deactivating the group object makes both L0 and L1 inactive in the hierarchy.
            g.SetActive(false);

            // The default scan sees only active objects. With the include-inactive flag set, Off
            // and the inactive group's L0 appear, but L1 still does not, since default LOD
            // handling keeps LOD 0 only.
            Assert.Equal(new[] { "On" }, SceneScanner.Scan(null, false, 0, 0f, 0, true).Select(t => t.renderer.name));
            var all = new[] { "L0", "Off", "On" };
            Assert.Equal(all, SceneScanner.Scan(null, true, 0, 0f, 0, true).Select(t => t.renderer.name).OrderBy(n => n));
            var into = new List<Renderer>();
            // CollectEligible takes the same flag as its last argument and must return the same
            // set.
            SceneScanner.CollectEligible(null, into, new Eligibility(), null, 0, 0f, 0, -1, true);
            Assert.Equal(all, into.Select(r => r.name).OrderBy(n => n));
        }

        [Fact]
        public void CollectCachesStructureChecksLiveState()
        {
            var a = B("A").GetComponent<MeshRenderer>();
            var b = B("B").GetComponent<MeshRenderer>();
            var cache = new Eligibility(); var seen = new HashSet<Renderer>();
            Assert.Equal(new[] { "A", "B" }, Collect(cache, seen));
            // Sharing seen as the dedupe set makes the second pass return nothing for renderers
            // already collected.
            Assert.Empty(Collect(cache, seen));

            a.gameObject.AddComponent<BakeFlags>().excludeFromBake = true;
            // A BakeFlags added after the first pass is not seen while the cached verdict stands.
            Assert.Equal(new[] { "A", "B" }, Collect(cache));
            // Disabling A and giving B a queue-3000 material take effect at once through the same
            // cache, so those states are checked live.
            a.enabled = false;
            b.sharedMaterial = new Material(Shader.Find("Standard")) { renderQueue = 3000 };
            Assert.Empty(Collect(cache));

            a.enabled = true;
            b.sharedMaterial = TestScene.Lit(Color.gray);
            // Only after the cache is cleared does A's excludeFromBake drop it.
            cache.Clear();
            Assert.Equal(new[] { "B" }, Collect(cache));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void IngestBuildsWorldDataOnEitherScheduler(bool parallel)
        {
            var box = TestScene.Box("Box", new Vector3(1, 2, 3), new Vector3(2, 1, 3));
            box.transform.rotation = Quaternion.Euler(0, 30, 10);
            var flipped = TestScene.CubeMesh();
            flipped.triangles = flipped.triangles.Reverse().ToArray();
            B("Flipped", flipped);
            var locked = TestScene.CubeMesh();
            // One unreadable mesh is shared by two renderers. Both are skipped, with a single
            // warning.
            locked.UploadMeshData(true);
            B("Locked1", locked); B("Locked2", locked);

            var res = Ingest(SceneScanner.Scan(null), parallel).ToDictionary(e => e.name);
            Assert.Equal(new[] { "Box", "Flipped" }, res.Keys.OrderBy(k => k));
            Assert.Equal(1, Logged("is not Read/Write enabled"));

            var em = res["Box"];
            var local = box.GetComponent<MeshFilter>().sharedMesh.vertices;
            for (int i = 0; i < local.Length; i++) Near(box.transform.TransformPoint(local[i]), em.worldVerts[i]);
            // A unit cube scaled (2, 1, 3) has area 2·(2·1 + 1·3 + 2·3) = 22, and rotation does
            // not change it.
            Assert.Equal(22f, em.worldSurfaceArea, 3);
            Assert.Equal(12, em.tris.Length);
            var rb = box.GetComponent<MeshRenderer>().bounds;
            // Both the extracted world bounds and the BVH root box must equal the renderer's world
            // bounds.
            foreach (var (lo, hi) in new[] { (em.worldBounds.min, em.worldBounds.max), (em.bvh[0].bbMin, em.bvh[0].bbMax) }) { Near(rb.min, lo); Near(rb.max, hi); }
            // TestScene's cube winds against its normals
            Assert.Equal(-1f, em.meshWindingParity);
            // Reversing the triangle order flips the winding, so the parity becomes 1.
            Assert.Equal(1f, res["Flipped"].meshWindingParity);
        }
    }
}
