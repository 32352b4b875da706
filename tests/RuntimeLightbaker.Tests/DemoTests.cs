/*
 * Exercises the demo components built around the runtime lightbaker: additive scene loading, the
 * seeded block-town generator and its chunk streamer, the bake loader overlay, the sun tester, the
 * profile switcher, the platform UI, clay mode and the pipeline-dependent shader lookup. Tests
 * assemble small scenes from helper factories, often on an inactive GameObject so that fields are
 * set before the components start. They then drive the scene with simulated keys and frame steps
 * and check scene state, component fields and how often a message was logged. Bakes are kept short
 * by lowering convergence passes and texel density on the orchestrator's profile.
 */
using System.Collections.Generic;
using System.Linq;
using RuntimeLightbaker.Bake;
using RuntimeLightbaker.Demo;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;

namespace RuntimeLightbaker.Tests
{
    public class DemoTests : SceneTest
    {


        /// <summary>
        /// Holds a key for exactly one frame and then releases it, so each press is seen once.
        /// </summary>
        static void Press(KeyCode key)
        {
            Host.PressKey(key);
            Frames(1);
            Host.SetKey(key, false);
        }

        /// <summary>
        /// Creates a named child under parent, keeping its local transform, and adds the component.
        /// Used for UI elements and for the sun light.
        /// </summary>
        static T Ui<T>(string name, Transform parent) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Returns an inactive object, so components added to it do not run Awake or OnEnable until
        /// the test has set their fields and activated it.
        /// </summary>
        static GameObject Asleep(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// An orchestrator that does not bake on start, with a fresh profile whose baseline and
        /// refinement pass counts default to 4 each.
        /// </summary>
        static BakeOrchestrator Baker(int baseline = 4, int refinement = 4)
        {
            var orch = new GameObject("Baker").AddComponent<BakeOrchestrator>();
            orch.bakeOnStart = false;
            orch.ActiveProfileSlot = ScriptableObject.CreateInstance<LightbakeProfile>();
            orch.ActiveProfileSlot.baselineConvergencePasses = baseline;
            orch.ActiveProfileSlot.refinementConvergencePasses = refinement;
            return orch;
        }

        static Renderer R(GameObject go) => go.GetComponent<MeshRenderer>();
        /// <summary>
        /// Compares with Color's == operator, which tolerates tiny float differences, and prints
        /// both colours on failure.
        /// </summary>
        static void Near(Color e, Color a) => Assert.True(e == a, $"{e} != {a}");

        // ---- D1, D2 ----
        [Fact]
        public void SceneLoaderLoadsTheTownSceneAdditivelyAndItsTownBakesOnce()
        {
            // An object already in the scene must survive the additive load, and so must the
            // loader itself.
            var kept = new GameObject("Scene0Object");
            DemoPlayer.DemoScenes.Register(false, false);
            var loader = new GameObject("SceneLoader").AddComponent<SceneLoader>();
            // Nothing has been generated before the first frame.
            Assert.Equal(0, Logged("block town"));

            Frames(1);

            // One frame loads the town scene, and its generator logs the 100×100 town exactly
            // once.
            Assert.Equal(1, Logged("Generated a 100×100 block town"));
            Assert.True(kept != null && loader != null);
            var orch = Object.FindFirstObjectByType<BakeOrchestrator>();
            var balanced = orch.ActiveProfileSlot; // the baker has not started: a coarse, quick baseline keeps the test short
            balanced.texelsPerUnit = 1f;
            balanced.baselineConvergencePasses = 1;
            balanced.baselineProfile = PerformanceProfile.SuperFast;
            // Waits for the baseline to finish, then 60 more frames. A single bake must not be
            // followed by a triggered or full re-bake.
            FramesUntil(() => Logged("Baseline pacing summary") > 0);
            Frames(60);
            Assert.Equal(0, Logged("TRIGGER"));
            Assert.Equal(0, Logged("full BakeAll"));
        }

        // ---- D2 ----
        static RLBDemoBlockTownGenerator Town(int seed)
        {
            // A 40×40 town of 2×2 cells with the given seed.
            var gen = new GameObject("Town").AddComponent<RLBDemoBlockTownGenerator>();
            gen.areaSize = 40f;
            gen.cells = 2;
            gen.seed = seed;
            return gen;
        }

        /// <summary>
        /// Fingerprints every descendant, skipping the root itself, by parent name, name, local
        /// position and local scale. Two towns therefore compare equal only when laid out
        /// identically.
        /// </summary>
        static string[] Layout(Transform root) => root.GetComponentsInChildren<Transform>(true).Skip(1)
            .Select(t => $"{t.parent.name}/{t.name} {t.localPosition.x} {t.localPosition.y} {t.localPosition.z} {t.localScale.x} {t.localScale.y} {t.localScale.z}")
            .ToArray();

        /// <summary>
        /// Counts direct children named Road whose z scale is 40, meaning roads that run the full
        /// 40-unit length along z.
        /// </summary>
        static int ZRoads(Transform root) => root.Cast<Transform>().Count(t => t.name == "Road" && t.localScale.z == 40f);

        [Fact]
        public void GenerateBuildsTheTownUnderItsRootAndPopulateFillsAGivenParent()
        {
            var gen = Town(7);
            gen.Generate();

            var root = gen.transform.Find("GeneratedTown");
            // The log line reports GeneratedTown's child count together with the seed.
            Assert.Equal(1, Logged($"{root.childCount} objects, seed 7"));
            var renderers = root.GetComponentsInChildren<MeshRenderer>();
            foreach (var part in new[] { "Road", "Grass", "Sidewalk", "Wall", "Roof", "Window", "Body" })
                Assert.Contains(renderers, r => r.name == part);
            // Fewer distinct materials than a quarter of the renderer count shows that materials
            // are shared between parts.
            Assert.True(renderers.Select(r => r.sharedMaterial).Distinct().Count() < renderers.Length / 4);
            // Two cells along x give three full-length z roads: both edges and the one between the
            // cells.
            Assert.Equal(3, ZRoads(root));
            var props = root.GetComponentsInChildren<RLBDemoSelectable>();
            Assert.Contains(props, p => p.name == "Building");
            // Each selectable prop's collider, grown by 0.01 to absorb float error, must contain
            // the bounds of every renderer beneath it.
            foreach (var prop in props)
            {
                var box = prop.GetComponent<BoxCollider>().bounds;
                box.Expand(0.01f);
                foreach (var r in prop.GetComponentsInChildren<MeshRenderer>())
                    Assert.True(box.Contains(r.bounds.min) && box.Contains(r.bounds.max), $"{prop.name}/{r.name} sticks out of its collider");
            }

            var chunk = new GameObject("Chunk").transform;
            chunk.position = new Vector3(100f, 0f, 0f);
            gen.drawFarEdgeRoads = false;
            // Populating a chunk at x=100 without far-edge roads yields one z road fewer. All
            // renderer centres lie past x=75, so parts are placed relative to the chunk rather
            // than the world origin.
            gen.Populate(chunk, 7);
            Assert.Equal(2, ZRoads(chunk));
            Assert.True(chunk.GetComponentsInChildren<MeshRenderer>().All(r => r.bounds.center.x > 75f));
        }

        [Fact]
        public void TheSameSeedBuildsTheSameTownAndAnotherSeedAnother()
        {
            var a = Town(7);
            a.Generate();
            var holder = new GameObject("Holder").transform;
            holder.position = new Vector3(500f, 0f, 30f);
            // A generator with a different seed of its own populates Holder using seed 7. The
            // argument, not the field, must decide the layout, and Holder's offset must not change
            // local positions.
            Town(1).Populate(holder, 7);
            var c = Town(8);
            c.Generate();

            var layout = Layout(a.transform.Find("GeneratedTown"));
            // Paths differ only in the parent name, so that name is swapped before comparing.
            Assert.Equal(layout.Select(s => s.Replace("GeneratedTown/", "Holder/")), Layout(holder));
            Assert.NotEqual(layout, Layout(c.transform.Find("GeneratedTown")));
        }

        [Fact]
        public void ClearRemovesTheTownAndGenerateReplacesIt()
        {
            var gen = Town(7);
            gen.Generate();
            var first = gen.transform.Find("GeneratedTown");
            // Regenerating removes the first GeneratedTown, which is gone once a frame has passed,
            // and leaves exactly one child.
            gen.Generate();
            Frames(1);
            Assert.True(first == null);
            Assert.Equal(1, gen.transform.childCount);

            // Clear leaves the generator with no children after a frame.
            gen.Clear();
            Frames(1);
            Assert.Equal(0, gen.transform.childCount);
        }

        // ---- D3 ----
        static (RLBDemoBakeTownChunkSpawner, BakeOrchestrator, Camera) Streamer(bool bake)
        {
            var cam = new GameObject("Cam") { tag = "MainCamera" }.AddComponent<Camera>();
            var go = Asleep("Streamer");
            var gen = go.AddComponent<RLBDemoBlockTownGenerator>();
            gen.cells = 2;
            gen.treesPerLot = gen.bushesPerLot = 0;
            gen.spawnCars = false;
            var orch = go.AddComponent<BakeOrchestrator>();
            var sp = go.AddComponent<RLBDemoBakeTownChunkSpawner>();
            sp.chunkSize = 20f;
            sp.spawnDistance = 25f;
            sp.despawnDistance = 45f;
            sp.checkInterval = 0f;
            sp.bakeChunks = bake;
            go.SetActive(true);
            return (sp, orch, cam);
        }

        /// <summary>
        /// Maps each TownChunk_ object, active or inactive, by the x_z key that follows the
        /// 10-character prefix.
        /// </summary>
        static Dictionary<string, GameObject> Chunks() => Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .Where(t => t.name.StartsWith("TownChunk_")).ToDictionary(t => t.name.Substring(10), t => t.gameObject);

        /// <summary>
        /// A chunk counts as lit once any renderer under it has a lightmap assigned.
        /// </summary>
        static bool Lit(GameObject chunk) => chunk.GetComponentsInChildren<MeshRenderer>(true).Any(r => r.lightmapIndex >= 0);

        /// <summary>
        /// Holds a key for the given number of frames; used to fly the camera.
        /// </summary>
        static void Hold(KeyCode key, int frames)
        {
            Host.SetKey(key, true);
            Frames(frames);
            Host.SetKey(key, false);
        }

        [Fact]
        public void ChunksSpawnAroundTheCameraAsRootsHideFarAwayAndShowAgainToBake()
        {
            var (sp, orch, cam) = Streamer(true);
            cam.gameObject.AddComponent<RLBDemoFlyCamera>();
            // One baseline pass, no refinement and 1 texel per unit keep each chunk bake short.
            var quick = orch.ActiveProfileSlot = ScriptableObject.CreateInstance<LightbakeProfile>();
            quick.texelsPerUnit = 1f;
            quick.baselineConvergencePasses = 1;
            quick.refinementConvergencePasses = 0;
            Frames(1);

            var chunks = Chunks();
            // With the camera at the origin and a spawn distance of 25, the centre chunk and its
            // four edge neighbours (20 away) spawn. The diagonal chunks, about 28.3 away, do not.
            Assert.Equal(new[] { "-1_0", "0_-1", "0_0", "0_1", "1_0" }, chunks.Keys.OrderBy(k => k));
            Assert.Equal(new Vector3(20f, 0f, 0f), chunks["1_0"].transform.position);
            // The spawner sizes the generator's area to one chunk.
            Assert.Equal(20f, sp.generator.areaSize);
            Assert.True(chunks["0_0"].GetComponentsInChildren<MeshRenderer>().Length > 10);
            // Every spawned chunk is registered as a bake root, and the spawner takes over bake
            // start and the priority camera.
            Assert.Equal(chunks.Values.Select(g => g.transform).OrderBy(t => t.name), orch.Roots.OrderBy(t => t.name));
            Assert.False(orch.bakeOnStart);
            Assert.Same(cam, orch.priorityCamera);
            Assert.False(orch.IsDone);

            Hold(KeyCode.D, 342); // 57 m to the right: the far chunk hides before its turn, and the bake ends without it
            Assert.False(chunks["-1_0"].activeSelf);
            Assert.True(Chunks()["3_0"].activeSelf);
            // Chunks spawned along the way join the roots, and hidden chunks stay registered, so
            // the root count tracks the chunk count.
            Assert.Equal(Chunks().Count, orch.Roots.Count);
            FramesUntil(() => orch.IsDone);
            // The chunk hidden before its turn is never lit.
            Assert.False(Lit(chunks["-1_0"]));

            // Flying back shows -1_0 again and hides 3_0, and the resumed bake then lights -1_0.
            Hold(KeyCode.A, 342);
            Assert.True(chunks["-1_0"].activeSelf);
            Assert.False(Chunks()["3_0"].activeSelf);
            Assert.Equal(Chunks().Count, orch.Roots.Count);
            FramesUntil(() => orch.IsDone);
            Assert.True(Lit(chunks["-1_0"]));
        }

        [Fact]
        public void AChunkBetweenSpawnAndDespawnDistanceKeepsItsState()
        {
            var (_, orch, cam) = Streamer(false);
            Frames(1);
            var chunks = Chunks();

            // At x=57, chunk 1_0 (at x=20) is 37 away, while chunk 0_0 is 57 away, past the
            // despawn distance of 45.
            cam.transform.position = new Vector3(57f, 0f, 0f);
            Frames(1);
            Assert.True(chunks["1_0"].activeSelf); // 37 away: past spawn, within despawn
            Assert.False(chunks["0_0"].activeSelf);

            // Moving to x=30 is inside the despawn range but outside the spawn range, so the
            // hidden 0_0 stays hidden. Only reaching x=20, within 25, shows it again.
            cam.transform.position = new Vector3(30f, 0f, 0f);
            Frames(1);
            Assert.False(chunks["0_0"].activeSelf); // 30 away: not yet within spawn
            cam.transform.position = new Vector3(20f, 0f, 0f);
            Frames(1);
            Assert.True(chunks["0_0"].activeSelf);
            // With bakeChunks off, no chunk becomes a bake root.
            Assert.Empty(orch.Roots);
        }

        // ---- D4 ----
        static RLBDemoBakeLoaderUI Loader()
        {
            // Wires the overlay's spinner, ring and labels, with a fast fade speed of 30.
            var ui = new GameObject("Loader").AddComponent<RLBDemoBakeLoaderUI>();
            ui.spinner = Ui<RectTransform>("Spinner", ui.transform);
            ui.progressRing = Ui<Image>("Ring", ui.transform);
            ui.progressLabel = Ui<TextMeshProUGUI>("Percent", ui.transform);
            ui.phaseLabel = Ui<TextMeshProUGUI>("Phase", ui.transform);
            ui.fadeSpeed = 30f;
            return ui;
        }

        /// <summary>
        /// Samples every frame until the bake is done and the overlay has faded to zero. It records
        /// alpha and whether refinement is running, and checks label and ring against the current
        /// phase's progress while the overlay is visible. It also collects each new phase label in
        /// order.
        /// </summary>
        static List<string> Watch(BakeOrchestrator orch, RLBDemoBakeLoaderUI ui, List<(float, bool)> alphas)
        {
            var cg = ui.GetComponent<CanvasGroup>();
            var phases = new List<string>();
            FramesUntil(() =>
            {
                alphas.Add((cg.alpha, !orch.IsDone && orch.BaselineBakeProgress >= 1f));
                if (cg.alpha > 0.001f)
                {
                    // The overlay shows baseline progress until the baseline reaches 1, then
                    // refinement progress. For example, 0.456 shows as "46%" with a ring fill of
                    // 0.456.
                    float p = orch.BaselineBakeProgress >= 1f ? orch.RefinementBakeProgress : orch.BaselineBakeProgress;
                    Assert.Equal(Mathf.RoundToInt(p * 100f) + "%", ui.progressLabel.text);
                    Assert.Equal(p, ui.progressRing.fillAmount, 4);
                }
                if (phases.LastOrDefault() != ui.phaseLabel.text) phases.Add(ui.phaseLabel.text);
                // The frame-count guard keeps the wait from ending on the very first frame.
                return Time.frameCount > 1 && orch.IsDone && cg.alpha == 0f;
            });
            return phases;
        }

        [Fact]
        public void TheLoaderFadesInFollowsTheBakeAndFadesOut()
        {
            TestScene.Box("Ground", Vector3.zero, new Vector3(8f, 0.2f, 8f));
            TestScene.Box("A", Vector3.up, Vector3.one);
            var orch = Baker(8, 8);
            orch.bakeOnStart = true;
            var ui = Loader();
            Assert.Equal(0f, ui.GetComponent<CanvasGroup>().alpha);

            var alphas = new List<(float alpha, bool refining)>();
            var phases = Watch(orch, ui, alphas);

            // Phases run empty, Baseline, Refinement. The overlay peaks at full alpha and, while
            // refining, sits exactly at refinementAlpha.
            Assert.Equal(new[] { "", "Baseline", "Refinement" }, phases);
            Assert.Equal(1f, alphas.Max(a => a.alpha));
            Assert.Contains(alphas, a => a.refining);
            Assert.All(alphas.Where(a => a.refining), a => Assert.Equal(ui.refinementAlpha, a.alpha));
            Assert.Equal("100%", ui.progressLabel.text);
            // After the bake the spinner has turned, and the overlay does not block raycasts.
            Assert.NotEqual(0f, ui.spinner.localEulerAngles.z);
            Assert.False(ui.GetComponent<CanvasGroup>().blocksRaycasts);
        }

        [Fact]
        public void TheWaveCounterCountsTheQueuedRoots()
        {
            var orch = Baker(2, 2);
            var roots = Enumerable.Range(0, 3).Select(i => TestScene.Box("Root" + i, new Vector3(3f * i, 0f, 0f), Vector3.one).transform).ToArray();
            var ui = Loader();
            // Three queued roots make each phase label carry a counter out of 3.
            foreach (var root in roots) orch.AddRoot(root, true);

            var phases = Watch(orch, ui, new List<(float, bool)>());

            Assert.Equal(new[] { "", "Baseline (0/3)", "Baseline (1/3)", "Refinement (0/3)", "Refinement (1/3)", "Refinement (2/3)" }, phases);
        }

        // ---- D5 ----
        static (RLBDemoTester, Light, BakeOrchestrator) SunRig()
        {
            // Puts a directional sun under a rig pitched 50° and yawed 30°, then activates the rig
            // so the tester starts with the sun already in place.
            var orch = Baker();
            var rig = Asleep("SunRig");
            rig.transform.rotation = Quaternion.Euler(50f, 30f, 0f);
            var sun = Ui<Light>("Sun", rig.transform);
            sun.type = LightType.Directional;
            var tester = rig.AddComponent<RLBDemoTester>();
            rig.SetActive(true);
            return (tester, sun, orch);
        }

        [Fact]
        public void TesterStartsAtDuskSpinsTheSunOnSpaceAndTogglesLightmapsOnReturn()
        {
            var skybox = RenderSettings.skybox;
            var (t, sun, orch) = SunRig();
            // On start the tester resets the rig to dusk: 8° pitch, keeping the 30° yaw. It
            // registers the sun as RenderSettings.sun and applies the dusk colours, intensities
            // and skybox exposure.
            Assert.Equal(8f, t.transform.localEulerAngles.x, 3);
            Assert.Equal(30f, t.transform.localEulerAngles.y, 3);
            Assert.Same(sun, RenderSettings.sun);
            Near(t.duskSunColor, sun.color);
            Assert.Equal(t.duskSunIntensity, sun.intensity, 4);
            Near(t.duskAmbientSkyColor, RenderSettings.ambientSkyColor);
            Assert.Equal(t.duskSkyIntensity, orch.skyIntensity, 4);
            Assert.Equal(t.duskSkyboxExposure, RenderSettings.skybox.GetFloat("_Exposure"), 4);

            // Pointing the rig straight down gives full day values after one frame.
            t.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
            Frames(1);
            Near(t.daySunColor, sun.color);
            Assert.Equal(t.daySunIntensity, sun.intensity, 4);
            Near(t.dayAmbientSkyColor, RenderSettings.ambientSkyColor);
            Assert.Equal(t.daySkyIntensity, orch.skyIntensity, 4);
            Assert.Equal(t.daySkyboxExposure, RenderSettings.skybox.GetFloat("_Exposure"), 4);
            // The material that was the skybox before the tester ran still reads 1.3.
            Assert.Equal(1.3f, skybox.GetFloat("_Exposure"));

            // Space starts a sun move even while the sun is disabled. After 40 frames the rig has
            // turned, the sun is on with soft shadows and its elevation is at least 10°.
            sun.enabled = false;
            var before = t.transform.rotation;
            Press(KeyCode.Space);
            Frames(40);
            Assert.True(Quaternion.Angle(before, t.transform.rotation) > 0.1f);
            float pitch = -sun.transform.forward.y;
            Assert.True(pitch >= Mathf.Sin(10f * Mathf.Deg2Rad) - 1e-4f, pitch.ToString());
            // Blend weight is the pitch mapped from 0.3..0.8 onto 0..1 and smoothed. For example,
            // pitch 0.55 gives 0.5, placing intensity and ambient halfway between dusk and day.
            float day = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.8f, pitch));
            Assert.Equal(Mathf.Lerp(t.duskSunIntensity, t.daySunIntensity, day), sun.intensity, 4);
            Near(Color.Lerp(t.duskAmbientSkyColor, t.dayAmbientSkyColor, day), RenderSettings.ambientSkyColor);
            Assert.True(sun.enabled);
            Assert.Equal(LightShadows.Soft, sun.shadows);

            // Return toggles showLightmaps and logs the new value.
            Press(KeyCode.Return);
            Assert.False(orch.showLightmaps);
            Assert.Equal(1, Logged("showLightmaps = False"));
            Press(KeyCode.Return);
            Assert.True(orch.showLightmaps);
        }

        // ---- D6 ----
        static LightbakeProfile Named(string name)
        {
            var p = ScriptableObject.CreateInstance<LightbakeProfile>();
            p.name = name;
            return p;
        }

        /// <summary>
        /// Builds a switcher over Fast, Balanced and Quality with Balanced active, a row template
        /// under Rows and a progressive-mode toggle. Everything sits on an inactive object, and one
        /// frame is run afterwards so the rows exist.
        /// </summary>
        static (RLBDemoProfileSwitcher, BakeOrchestrator, Transform) Menu()
        {
            TestScene.Box("A", Vector3.zero, Vector3.one);
            var orch = Baker();
            var profiles = new[] { Named("Fast"), Named("Balanced"), Named("Quality") };
            orch.ActiveProfileSlot = profiles[1];
            var menu = Asleep("Menu");
            var rows = new GameObject("Rows").transform;
            rows.SetParent(menu.transform, false);
            var row = Ui<Image>("ProfileItem", rows).gameObject;
            row.AddComponent<Button>();
            Ui<TextMeshProUGUI>("Label", row.transform);
            var sw = menu.AddComponent<RLBDemoProfileSwitcher>();
            sw.profiles = profiles;
            sw.profileItemTemplate = row;
            sw.progressiveModeToggle = Ui<Toggle>("Progressive", menu.transform);
            menu.SetActive(true);
            Frames(1);
            return (sw, orch, rows);
        }

        [Fact]
        public void ProfileRowsSelectTheProfileAndRebakeAfterTheDebounce()
        {
            var (sw, orch, rows) = Menu();

            // Rows holds the hidden template plus one clone per profile, in order. Only the active
            // profile's highlight image is enabled.
            Assert.Equal(4, rows.childCount);
            Assert.False(sw.profileItemTemplate.activeSelf);
            var items = Enumerable.Range(1, 3).Select(rows.GetChild).ToArray();
            Assert.Equal(new[] { "Fast", "Balanced", "Quality" }, items.Select(i => i.GetComponentInChildren<TextMeshProUGUI>().text));
            Assert.Equal(new[] { false, true, false }, items.Select(i => i.GetComponent<Image>().enabled));
            Assert.Equal(1, sw.SelectedIndex);
            Assert.Equal("Balanced", orch.ActiveProfileSlot.name);
            // The orchestrator starts with a separate instance named Balanced, not the switcher's
            // own asset.
            Assert.NotSame(sw.profiles[1], orch.ActiveProfileSlot);

            Press(KeyCode.DownArrow);
            Assert.Equal(2, sw.SelectedIndex);
            // After a switch, the orchestrator's slot is the same object as SelectedProfile.
            Assert.Same(sw.SelectedProfile, orch.ActiveProfileSlot);
            Assert.Equal(new[] { false, false, true }, items.Select(i => i.GetComponent<Image>().enabled));
            // The re-bake is debounced: none after 12 frames, and one for Quality within 4 more.
            Frames(12);
            Assert.Equal(0, Logged("Re-bake"));
            Assert.True(orch.IsDone);
            Frames(4);
            Assert.Equal(1, Logged("Re-bake → 'Quality'"));
            Assert.False(orch.IsDone);

            // Clicking the Fast row selects it at once; its baseline mode starts as WhenFinished.
            items[0].GetComponent<Button>().onClick.Invoke();
            Assert.Equal("Fast", orch.ActiveProfileSlot.name);
            Assert.Equal(ReinjectMode.WhenFinished, orch.ActiveProfileSlot.baselineProgressiveMode);
            var source = sw.profiles[0].baselineProgressiveMode;
            // P turns the toggle on and switches the active profile to Every1Second reinjection,
            // leaving the Fast asset in profiles unchanged. The change also schedules a re-bake.
            Press(KeyCode.P);
            Assert.True(sw.progressiveModeToggle.isOn);
            Assert.Equal(ReinjectMode.Every1Second, orch.ActiveProfileSlot.baselineProgressiveMode);
            Assert.Equal(source, sw.profiles[0].baselineProgressiveMode);
            Frames(20);
            Assert.Equal(1, Logged("Re-bake → 'Fast'"));
            // Pressing P again returns to WhenFinished.
            Press(KeyCode.P);
            Assert.Equal(ReinjectMode.WhenFinished, orch.ActiveProfileSlot.baselineProgressiveMode);
        }

        [Fact]
        public void SelectionClampsWithoutRebakingAndQuickChangesBakeOnce()
        {
            var (sw, orch, _) = Menu();

            // Up from Balanced reaches Fast and re-bakes once. A second Up is clamped at index 0
            // and starts no bake.
            Press(KeyCode.UpArrow);
            Frames(20);
            Assert.Equal(1, Logged("Re-bake"));
            Press(KeyCode.UpArrow);
            Frames(20);
            Assert.Equal(0, sw.SelectedIndex);
            Assert.Equal(1, Logged("Re-bake"));

            // Three quick Downs end on Quality (index 2, clamped), and the debounce folds them
            // into a single re-bake.
            Press(KeyCode.DownArrow);
            Press(KeyCode.DownArrow);
            Press(KeyCode.DownArrow);
            Frames(20);
            Assert.Equal(2, sw.SelectedIndex);
            Assert.Equal(2, Logged("Re-bake"));
            Assert.Equal(1, Logged("Re-bake → 'Quality'"));
            // Down past the last row changes nothing and schedules no bake.
            Press(KeyCode.DownArrow);
            Frames(20);
            Assert.Equal(2, Logged("Re-bake"));
        }

        // ---- D7 ----
        [Theory]
        [InlineData(RLBDemoPlatformUI.Mode.Auto, false)]
        [InlineData(RLBDemoPlatformUI.Mode.Mobile, true)]
        public void PlatformUiShowsOneLayoutAndWiresTheMobileButtons(RLBDemoPlatformUI.Mode mode, bool mobile)
        {
            // Auto resolves to the desktop layout here. Mobile shows only the mobile container,
            // disables the scene editor and hides the profile menu.
            var (tester, _, orch) = SunRig();
            var clay = new GameObject("Clay").AddComponent<RLBDemoClayModeToggle>();
            var editor = new GameObject("Editor").AddComponent<RLBDemoRuntimeSceneEditor>();
            var menu = new GameObject("Menu").AddComponent<RLBDemoProfileSwitcher>();
            var ui = Asleep("UI");
            var p = ui.AddComponent<RLBDemoPlatformUI>();
            p.mode = mode;
            p.desktopContainer = Ui<RectTransform>("Desktop", ui.transform).gameObject;
            p.mobileContainer = Ui<RectTransform>("Mobile", ui.transform).gameObject;
            p.randomizeSunButton = Ui<Button>("RandomizeSun", p.mobileContainer.transform);
            p.toggleLightmapsButton = Ui<Button>("ToggleLightmaps", p.mobileContainer.transform);
            p.toggleClayButton = Ui<Button>("ToggleClay", p.mobileContainer.transform);
            ui.SetActive(true);

            Assert.Equal(!mobile, p.desktopContainer.activeSelf);
            Assert.Equal(mobile, p.mobileContainer.activeSelf);
            Assert.Equal(!mobile, editor.enabled);
            Assert.Equal(!mobile, menu.gameObject.activeSelf);

            // The three mobile buttons randomize the sun, toggle lightmaps and toggle clay, but
            // their effects are expected only in Mobile mode.
            var before = tester.transform.rotation;
            p.randomizeSunButton.onClick.Invoke();
            p.toggleLightmapsButton.onClick.Invoke();
            p.toggleClayButton.onClick.Invoke();
            Frames(40);
            Assert.Equal(mobile, Quaternion.Angle(before, tester.transform.rotation) > 0.1f);
            Assert.Equal(!mobile, orch.showLightmaps);
            Assert.Equal(mobile, clay.IsOn);
        }

        // ---- D8 ----
        [Fact]
        public void ClayModeSwapsEveryRenderersMaterialsForClayAndBack()
        {
            var a = TestScene.Box("A", Vector3.zero, Vector3.one);
            var b = TestScene.Box("B", Vector3.right, Vector3.one);
            // B has two material slots and Hidden is inactive, to check that slot counts are kept
            // and that inactive renderers are included.
            R(b).sharedMaterials = new[] { TestScene.Lit(Color.red), TestScene.Lit(Color.blue) };
            var hidden = TestScene.Box("Hidden", Vector3.left, Vector3.one);
            hidden.SetActive(false);
            var boxes = new[] { a, b, hidden };
            // The original material arrays are captured now for the restore check.
            var originals = boxes.Select(g => R(g).sharedMaterials).ToArray();
            var clay = new GameObject("Clay").AddComponent<RLBDemoClayModeToggle>();

            // C turns clay on. Every renderer gets one shared matte RLB_Clay material (_Glossiness
            // 0) in clayColor, in every slot.
            Press(KeyCode.C);
            Assert.True(clay.IsOn);
            var m = R(a).sharedMaterial;
            Assert.Equal("RLB_Clay", m.name);
            Near(clay.clayColor, m.GetColor("_Color"));
            Assert.Equal(0f, m.GetFloat("_Glossiness"));
            Assert.Equal(new[] { m, m }, R(b).sharedMaterials);
            Assert.Equal(new[] { m }, R(hidden).sharedMaterials);

            // A renderer created after the toggle keeps its own material until ApplyClayTo swaps
            // it.
            var late = TestScene.Box("Late", Vector3.up, Vector3.one);
            var own = R(late).sharedMaterial;
            Assert.NotSame(m, own);
            clay.ApplyClayTo(late);
            Assert.Same(m, R(late).sharedMaterial);

            // Turning clay off restores each original material array, including the late box's own
            // material.
            Press(KeyCode.C);
            Assert.False(clay.IsOn);
            for (int i = 0; i < boxes.Length; i++) Assert.Equal(originals[i], R(boxes[i]).sharedMaterials);
            Assert.Same(own, R(late).sharedMaterial);
        }

        // ---- D11 ----
        class UrpAsset : RenderPipelineAsset { }
        /// <summary>
        /// Empty pipeline assets: the lookup is expected to yield URP for UrpAsset and HDRP for
        /// HDRenderPipelineAsset.
        /// </summary>
        class HDRenderPipelineAsset : RenderPipelineAsset { }

        [Fact]
        public void LitShaderFollowsTheActiveRenderPipeline()
        {
            // With no pipeline set, the lit shader is Standard, and an explicitly given shader is
            // returned as-is.
            Assert.Equal("Standard", RLBDemoShaderUtil.GetLitShader().name);
            Assert.Equal("RuntimeLightbaker/DemoEmissive", RLBDemoShaderUtil.GetEmissiveGlowShader().name);
            var toon = Shader.Find("Custom/Toon");
            Assert.Same(toon, RLBDemoShaderUtil.GetLitShader(toon));

            // With a URP default pipeline, clay also switches to URP property names: _BaseColor
            // and _Smoothness.
            GraphicsSettings.defaultRenderPipeline = ScriptableObject.CreateInstance<UrpAsset>();
            Assert.Equal("Universal Render Pipeline/Lit", RLBDemoShaderUtil.GetLitShader().name);
            var box = TestScene.Box("A", Vector3.zero, Vector3.one);
            var clay = new GameObject("Clay").AddComponent<RLBDemoClayModeToggle>();
            clay.Toggle();
            Assert.Equal("Universal Render Pipeline/Lit", R(box).sharedMaterial.shader.name);
            Near(clay.clayColor, R(box).sharedMaterial.GetColor("_BaseColor"));
            Assert.Equal(0f, R(box).sharedMaterial.GetFloat("_Smoothness"));

            // With both set, the quality-level pipeline wins over the default one and gives
            // HDRP/Lit.
            QualitySettings.renderPipeline = ScriptableObject.CreateInstance<HDRenderPipelineAsset>();
            Assert.Equal("HDRP/Lit", RLBDemoShaderUtil.GetLitShader().name);
        }
    }
}
