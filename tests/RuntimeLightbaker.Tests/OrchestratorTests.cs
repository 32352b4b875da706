/*
 * Drives BakeOrchestrator frame by frame and checks the outcome. It checks which renderers get
 * lightmap pages and where their charts land, and the order queued roots bake in. It also checks
 * how selective bakes keep other pages and the queue intact, and how progress and frame budgets
 * follow the profile. The rest covers rebakes on scene changes, showLightmaps, the missing-UV2
 * modes and early reveal. Each test builds boxes, creates a baker from Profile and Baker, then
 * waits on IsDone or a result callback. Some tests read private orchestrator state through
 * reflection or check log text, so those tests depend on those names and messages.
 */
using System.Collections.Generic;
using System.Linq;
using RuntimeLightbaker.Bake;
using UnityEngine;
using Xunit;

namespace RuntimeLightbaker.Tests
{
    public class OrchestratorTests : SceneTest
    {
        /// <summary>
        /// Low pass counts keep each bake short. A refinement of 0 skips the refinement pass, as
        /// the profile test shows.
        /// </summary>
        static LightbakeProfile Profile(int baseline = 2, int refinement = 2)
        {
            var p = ScriptableObject.CreateInstance<LightbakeProfile>();
            p.baselineConvergencePasses = baseline;
            p.refinementConvergencePasses = refinement;
            return p;
        }

        static BakeOrchestrator Baker(LightbakeProfile profile, bool bakeOnStart = false, RLBRenderSettings settings = null)
        {
            var orch = new GameObject("Baker").AddComponent<BakeOrchestrator>();
            orch.bakeOnStart = bakeOnStart;
            orch.ActiveProfileSlot = profile;
            orch.renderSettings = settings;
            return orch;
        }

        static Renderer R(GameObject go) => go.GetComponent<MeshRenderer>();

        // The UV2 bounds of the renderer's mesh, mapped by its lightmap scale/offset into the page.
        static Rect PageRect(Renderer r)
        {
            var uv2 = r.GetComponent<MeshFilter>().sharedMesh.uv2;
            Vector2 lo = uv2.Aggregate(Vector2.Min), hi = uv2.Aggregate(Vector2.Max);
            Vector4 so = r.lightmapScaleOffset;
            // Scale is in xy and offset in zw, so a UV2 coordinate u maps to u·x + z on the page.
            return Rect.MinMaxRect(lo.x * so.x + so.z, lo.y * so.y + so.w, hi.x * so.x + so.z, hi.y * so.y + so.w);
        }

        [Fact]
        public void BakeOnStartGivesEveryEligibleRendererItsChartOnAPage()
        {
            var boxes = new[]
            {
                TestScene.Box("Ground", Vector3.zero, new Vector3(10, 0.2f, 10)),
                TestScene.Box("A", new Vector3(0, 1, 0), Vector3.one),
                TestScene.Box("B", new Vector3(2, 1, 1), new Vector3(1, 2, 1)),
            };
            var excluded = TestScene.Box("Excluded", new Vector3(-2, 1, 0), Vector3.one);
            // The BakeFlags exclusion should leave this renderer unlightmapped.
            excluded.AddComponent<BakeFlags>().excludeFromBake = true;
            TestScene.Sun(new Vector3(50, 30, 0));
            var orch = Baker(Profile(), bakeOnStart: true);

            // Time.frameCount > 1 waits past the first frame so a bake started on Start has begun
            // before IsDone is trusted.
            FramesUntil(() => Time.frameCount > 1 && orch.IsDone);

            Assert.Single(LightmapSettings.lightmaps);
            Assert.NotNull(LightmapSettings.lightmaps[0].lightmapColor);
            Assert.NotNull(LightmapSettings.lightmaps[0].lightmapDir);
            Assert.Equal(-1, R(excluded).lightmapIndex);
            var rects = boxes.Select(b => PageRect(R(b))).ToArray();
            foreach (var b in boxes) Assert.Equal(0, R(b).lightmapIndex);
            // Each chart must be non-empty and fall inside the page.
            foreach (var rect in rects)
                Assert.True(rect.xMin >= 0 && rect.yMin >= 0 && rect.xMax <= 1 && rect.yMax <= 1 && rect.width > 0, rect.ToString());
            for (int i = 0; i < rects.Length; i++)
                for (int j = i + 1; j < rects.Length; j++)
                    Assert.False(rects[i].Overlaps(rects[j]), $"{boxes[i].name} overlaps {boxes[j].name}");
        }

        [Fact]
        public void QueuedRootsBakeTheirBaselinesNearestFirstThenRefine()
        {
            var cam = new GameObject("Cam").AddComponent<Camera>();
            // Roots sit at x 40, 5 and 20 from a camera at the origin, so the nearest-first order
            // is 5, 20, 40.
            var roots = new[] { 40f, 5f, 20f }.Select(x =>
            {
                var root = new GameObject("Root" + x).transform;
                TestScene.Box("Box" + x, new Vector3(x, 0, 0), Vector3.one, root);
                return root;
            }).ToArray();
            var orch = Baker(Profile());
            orch.priorityCamera = cam;
            foreach (var root in roots) orch.AddRoot(root, true);
            // Adding a root twice must not queue it twice.
            orch.AddRoot(roots[0], true);

            var litOrder = new List<Transform>();
            int maxRefine = 0;
            Frames(1);
            // After one frame, one root is already baking, which leaves two waiting.
            Assert.Equal(2, orch.PendingBaselineRoots);
            Assert.False(orch.CanRebakeNow);
            FramesUntil(() =>
            {
                maxRefine = Mathf.Max(maxRefine, orch.PendingRefineRoots);
                foreach (var root in roots)
                    if (!litOrder.Contains(root) && root.GetComponentInChildren<MeshRenderer>().lightmapIndex >= 0) litOrder.Add(root);
                return orch.IsDone;
            });

            Assert.Equal(new[] { roots[1], roots[2], roots[0] }, litOrder);
            // Each finished baseline queues its root for refinement, and up to two wait at once.
            Assert.Equal(2, maxRefine);
            Assert.Equal(3, orch.Roots.Count);
            Assert.Equal(3, LightmapSettings.lightmaps.Length);
            // Each root gets its own page.
            Assert.Equal(3, roots.Select(r => r.GetComponentInChildren<MeshRenderer>().lightmapIndex).Distinct().Count());
        }

        static Transform Root(string name, float x)
        {
            var root = new GameObject(name).transform;
            TestScene.Box("Box" + name, new Vector3(x, 0, 0), Vector3.one, root);
            return root;
        }

        static int Index(Transform root) => root.GetChild(0).GetComponent<MeshRenderer>().lightmapIndex;

        [Fact]
        public void ProgressReadsZeroWhileABaselineWaitsToStart()
        {
            TestScene.Box("A", Vector3.zero, Vector3.one);
            var orch = Baker(Profile());
            Assert.True(orch.BakeAll());
            Assert.False(orch.IsDone);
            // Right after BakeAll nothing has started yet, so both progress values read 0 rather
            // than a stale value.
            Assert.Equal((0f, 0f), (orch.BaselineBakeProgress, orch.RefinementBakeProgress));
            FramesUntil(() => orch.IsDone);
            Assert.Equal((1f, 1f), (orch.BaselineBakeProgress, orch.RefinementBakeProgress));
        }

        [Fact]
        public void ARootHiddenWhileQueuedIsLeftOutThenBakesOnceShown()
        {
            var orch = Baker(Profile());
            orch.priorityCamera = new GameObject("Cam").AddComponent<Camera>();
            Transform near = Root("Near", 5), far = Root("Far", 30), gone = Root("Gone", 40);
            foreach (var root in new[] { near, far, gone }) orch.AddRoot(root, true);
            Frames(1);
            far.gameObject.SetActive(false);
            gone.gameObject.SetActive(false);
            // Near is already baking, and the two hidden roots are left out of the waiting count.
            Assert.Equal(0, orch.PendingBaselineRoots);
            FramesUntil(() => orch.IsDone);
            Assert.Equal((0, -1), (Index(near), Index(far)));

            // The destroyed root is gone for good. The reshown root must be picked up on the next
            // frame, which is why IsDone turns false.
            Object.DestroyImmediate(gone.gameObject);
            far.gameObject.SetActive(true);
            Frames(1);
            Assert.False(orch.IsDone);
            FramesUntil(() => orch.IsDone);
            // Near holds page 0, so the late root gets a later index.
            Assert.True(Index(far) > 0);
        }

        [Fact]
        public void RootBakesKeepOtherRootsSelectivePagesAndBakeSelectedKeepsTheQueue()
        {
            var orch = Baker(Profile());
            orch.priorityCamera = new GameObject("Cam").AddComponent<Camera>();
            Transform a = Root("A", 5), b = Root("B", 30);
            // Passing false registers a root without baking it. Only the BakeSelected call that
            // follows starts work.
            orch.AddRoot(a, false);
            orch.AddRoot(b, false);
            Assert.True(orch.BakeSelected(new[] { b.GetChild(0).gameObject }));
            FramesUntil(() => orch.IsDone);
            int selective = Index(b);
            Assert.Equal(0, selective);

            orch.AddRoot(a, true);
            FramesUntil(() => orch.IsDone);
            // A's bake adds page 1 and leaves B's selective page where it was.
            Assert.Equal((selective, 1), (Index(b), Index(a)));

            // a selective bake interrupts A's bake: A goes back into the queue, B stays in it
            Texture2D page = LightmapSettings.lightmaps[selective].lightmapColor;
            orch.AddRoot(b, true);
            orch.AddRoot(a, true);
            Frames(1);
            Assert.True(orch.BakeSelected(new[] { a.GetChild(0).gameObject }));
            Assert.Equal(2, orch.PendingBaselineRoots);
            FramesUntil(() => orch.IsDone);
            Assert.Equal(0, Logged("Error"));
            // B is rebaked after the interruption, so its page is a new texture.
            Assert.NotSame(page, LightmapSettings.lightmaps[Index(b)].lightmapColor);
            Assert.True(Index(a) >= 0 && Index(b) >= 0 && Index(a) != Index(b));
        }

        // The scheduler's per-frame budget has no getter: read it off the bake in progress.
        static float FrameBudgetMs(BakeOrchestrator orch)
        {
            // This reads private fields named _current and _profile and a field named scheduler.
            // Renaming any of them breaks this helper. It needs a bake in progress, because
            // _current is read without a null check.
            const System.Reflection.BindingFlags F = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            object bake = typeof(BakeOrchestrator).GetField("_current", F).GetValue(orch);
            object scheduler = bake.GetType().GetField("scheduler").GetValue(bake);
            return ((BakeProfile)typeof(ProgressiveBakeScheduler).GetField("_profile", F).GetValue(scheduler)).maxFrameMs;
        }

        [Fact]
        public void TheRefinementBakesOnItsOwnTiersFrameBudget()
        {
            TestScene.Box("A", Vector3.zero, Vector3.one);
            var profile = Profile();
            profile.baselineProfile = PerformanceProfile.LoadingScreen;
            profile.refinementProfile = PerformanceProfile.Background;
            var orch = Baker(profile, bakeOnStart: true);
            // Progress above 0 ensures the baseline scheduler exists before its budget is read.
            FramesUntil(() => !orch.IsDone && orch.BaselineBakeProgress > 0f);
            // The LoadingScreen tier allows 66 ms a frame, and the Background tier used by
            // refinement allows 3 ms.
            Assert.Equal(66f, FrameBudgetMs(orch));
            // The pacing summary is logged once the baseline ends, which is when the refinement
            // scheduler takes over.
            FramesUntil(() => Logged("Baseline pacing summary") == 1);
            Assert.False(orch.IsDone);
            Assert.Equal(3f, FrameBudgetMs(orch));
        }

        [Fact]
        public void BakeSelectedLeavesTheOtherRenderersLightmapsAloneAndReplacesItsOwn()
        {
            var ground = TestScene.Box("Ground", Vector3.zero, new Vector3(10, 0.2f, 10));
            var a = TestScene.Box("A", new Vector3(0, 1, 0), Vector3.one);
            var b = TestScene.Box("B", new Vector3(3, 1, 0), Vector3.one);
            var orch = Baker(Profile(), bakeOnStart: true);
            FramesUntil(() => Time.frameCount > 1 && orch.IsDone);
            // Index and scale/offset are recorded for the renderers outside the selection, to show
            // the selective bake leaves them untouched.
            var before = new[] { ground, b }.Select(g => (R(g).lightmapIndex, R(g).lightmapScaleOffset)).ToArray();

            BakeResult? result = null;
            Assert.True(orch.BakeSelected(new[] { a }, r => result = r));
            FramesUntil(() => result.HasValue);

            Assert.Equal(before, new[] { ground, b }.Select(g => (R(g).lightmapIndex, R(g).lightmapScaleOffset)).ToArray());
            Assert.Equal(2, LightmapSettings.lightmaps.Length);
            Assert.Equal(1, R(a).lightmapIndex);
            Assert.Equal(1, result.Value.lightmapCount);

            // the same selection again replaces its own page in the same slot
            Texture2D first = LightmapSettings.lightmaps[1].lightmapColor;
            result = null;
            Assert.True(orch.BakeSelected(new[] { a }, r => result = r));
            FramesUntil(() => result.HasValue);
            Assert.Equal(2, LightmapSettings.lightmaps.Length);
            // Unity's == reports a destroyed object as null, so the replaced page texture was
            // destroyed instead of leaked.
            Assert.True(first == null);
            Assert.Equal(1, R(a).lightmapIndex);
            Assert.Equal(before, new[] { ground, b }.Select(g => (R(g).lightmapIndex, R(g).lightmapScaleOffset)).ToArray());
        }

        [Fact]
        public void SceneChangeRebakerRebakesOnMovesAndLightChangesButNotOnTheBakersOwnSunChange()
        {
            TestScene.Box("Ground", Vector3.zero, new Vector3(10, 0.2f, 10));
            var a = TestScene.Box("A", new Vector3(0, 1, 0), Vector3.one);
            var sun = TestScene.Sun(new Vector3(50, 30, 0));
            var profile = Profile();
            profile.bakeDirectLight = BakeDirectLightMode.All;
            var orch = Baker(profile, bakeOnStart: true);
            // The rebaker sits on the same GameObject as the orchestrator.
            orch.gameObject.AddComponent<SceneChangeRebaker>();

            FramesUntil(() => Time.frameCount > 1 && orch.IsDone);
            // With direct light baked, the baker turns off the sun. Ninety quiet frames show that
            // this change of its own triggers no rebake.
            Frames(90);
            Assert.False(sun.enabled);
            Assert.True(orch.IsDone);
            Assert.Equal(0, Logged("TRIGGER"));

            // A moved renderer triggers only a selective bake, never a full one.
            a.transform.position += Vector3.right;
            FramesUntil(() => Logged("BakeSelected") > 0);
            FramesUntil(() => orch.IsDone);
            Assert.Equal(0, Logged("full BakeAll"));

            var lamp = new GameObject("Lamp").AddComponent<Light>();
            lamp.type = LightType.Point;
            Frames(5);
            // Adding the lamp and then changing its intensity must lead to a full BakeAll.
            lamp.intensity = 3f;
            FramesUntil(() => Logged("full BakeAll") > 0);
        }

        [Fact]
        public void ShowLightmapsOffUnlinksAndOnRestores()
        {
            var a = TestScene.Box("A", Vector3.zero, Vector3.one);
            var orch = Baker(Profile(), bakeOnStart: true);
            FramesUntil(() => Time.frameCount > 1 && orch.IsDone);
            Vector4 so = R(a).lightmapScaleOffset;

            orch.showLightmaps = false;
            Frames(1);
            // Turning lightmaps off clears the index. Turning them back on restores both index and
            // scale/offset, so the orchestrator must keep them while they are unlinked.
            Assert.Equal(-1, R(a).lightmapIndex);
            orch.showLightmaps = true;
            Frames(1);
            Assert.Equal(0, R(a).lightmapIndex);
            Assert.Equal(so, R(a).lightmapScaleOffset);
        }

        [Fact]
        public void TheActiveProfileAndSettingsReachTheNextBake()
        {
            TestScene.Box("A", Vector3.zero, Vector3.one);
            var orch = Baker(Profile(refinement: 0));
            BakeResult? result = null;
            Assert.True(orch.BakeAll(r => result = r));
            FramesUntil(() => result.HasValue);
            // With refinement 0, the second pass does not run, and without settings the
            // closed-loop pacing stays on.
            Assert.False(result.Value.passBRan);
            Assert.Equal(0, Logged("Closed-loop pacing DISABLED"));

            var settings = ScriptableObject.CreateInstance<RLBRenderSettings>();
            settings.pacingMode = RLBRenderSettings.PacingMode.FixedTilesPerFrame;
            // The new settings and profile are swapped in between bakes, and the next BakeAll must
            // use both.
            orch.renderSettings = settings;
            orch.ActiveProfileSlot = Profile(refinement: 1);
            result = null;
            orch.BakeAll(r => result = r);
            FramesUntil(() => result.HasValue);
            Assert.True(result.Value.passBRan);
            Assert.Equal(1, result.Value.lightmapCount);
            Assert.Equal(1, Logged("Closed-loop pacing DISABLED"));
        }

        // A quad whose UV0 is a clean non-overlapping layout, and a cube whose six faces all share UV0.
        static Mesh Quad()
        {
            var m = new Mesh
            {
                vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 0, 1), new Vector3(0, 0, 1) },
                normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up },
                uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) },
            };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            m.RecalculateBounds();
            return m;
        }

        [Theory]
        [InlineData(MissingLightmapUVHandling.IgnoreBake)]
        [InlineData(MissingLightmapUVHandling.CopyNonOverlappingUV0)]
        [InlineData(MissingLightmapUVHandling.GenerateAsync)]
        public void MeshesWithoutUV2FollowTheMissingUVHandling(MissingLightmapUVHandling mode)
        {
            var quad = TestScene.Box("Quad", Vector3.zero, new Vector3(2, 1, 2), null, Quad());
            // The cube's six faces share UV0, so its UV0 can't be used as a lightmap layout.
            var cube = TestScene.Box("Cube", new Vector3(3, 0, 0), Vector3.one, null, TestScene.CubeMesh(uv2: false));
            var settings = ScriptableObject.CreateInstance<RLBRenderSettings>();
            settings.missingLightmapUVHandling = mode;
            var orch = Baker(Profile(), true, settings);
            FramesUntil(() => Time.frameCount > 1 && orch.IsDone);

            bool copies = mode != MissingLightmapUVHandling.IgnoreBake;
            // IgnoreBake leaves the quad unlit. Both other modes copy its four UV0 coordinates
            // into UV2 and give it page 0, GenerateAsync included. In those modes the cube is
            // skipped with a log line.
            Assert.Equal(copies ? 0 : -1, R(quad).lightmapIndex);
            Assert.Equal(copies, quad.GetComponent<MeshFilter>().sharedMesh.uv2.Length == 4);
            Assert.Equal(-1, R(cube).lightmapIndex);
            Assert.Equal(copies, Logged("'Cube' has no UV2 and its UV0 can't stand in") > 0);
            // Only GenerateAsync logs that no UV generator is present.
            Assert.Equal(mode == MissingLightmapUVHandling.GenerateAsync, Logged("no UV generator") > 0);
        }

        [Theory]
        [InlineData(ReinjectMode.Every1Second, true)]
        [InlineData(ReinjectMode.WhenFinished, false)]
        public void TheBaselineRevealsPerItsProgressiveMode(ReinjectMode mode, bool revealedEarly)
        {
            var a = TestScene.Box("A", Vector3.zero, new Vector3(20, 1, 20));
            // Forty baseline passes at one tile per frame on a 20 × 20 box keep the baseline
            // running long enough to watch for an early reveal.
            var profile = Profile(baseline: 40, refinement: 0);
            profile.baselineProgressiveMode = mode;
            var settings = ScriptableObject.CreateInstance<RLBRenderSettings>();
            settings.pacingMode = RLBRenderSettings.PacingMode.FixedTilesPerFrame;
            settings.pacingFixedTiles = 1;
            var orch = Baker(profile, true, settings);

            bool early = false;
            FramesUntil(() =>
            {
                // Records whether the box was linked to a page while the baseline was still below
                // full progress.
                early |= R(a).lightmapIndex >= 0 && orch.BaselineBakeProgress < 1f && !orch.IsDone;
                return Time.frameCount > 1 && orch.IsDone;
            });
            Assert.Equal(revealedEarly, early);
            Assert.Equal(0, R(a).lightmapIndex);
        }
    }
}
