/*
 * Registers two scene builders with Host and assembles scene 1 entirely in code. Index 0 makes a
 * single SceneLoader object, and index 1 runs BuildTown with the two flags given here. BuildTown
 * creates each top-level object inactive through Root, wires every component reference (camera,
 * sun, orchestrator, UI parts, profiles), then activates the roots in one final pass. The chunks
 * flag chooses between two layouts. In one, a generator and a chunk spawner sit on the baker
 * object. In the other, a separate Town root is generated up front and a SceneChangeRebaker sits
 * on the baker. The mobile flag only forces the platform UI mode.
 */
using RuntimeLightbaker;
using RuntimeLightbaker.Bake;
using RuntimeLightbaker.Demo;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DemoPlayer
{
    /// <summary>
    /// The demo's two scenes, built in code as the editor scenes would hold them: scene 0 is the
    /// SceneLoader, scene 1 the block town with its baker, sun rig, UI and editing tools.
    /// </summary>
    public static class DemoScenes
    {
        /// <summary>
        /// The lambdas capture chunks and mobile, so scene 1 is built with the values passed here
        /// whenever Host runs its builder.
        /// </summary>
        public static void Register(bool chunks, bool mobile)
        {
            Host.RegisterScene(0, () => new GameObject("SceneLoader").AddComponent<SceneLoader>());
            Host.RegisterScene(1, () => BuildTown(chunks, mobile));
        }

        // Built inactive and woken root by root, so that every component's fields are set before
        // its Awake, as they are in a loaded scene.
        static void BuildTown(bool chunks, bool mobile)
        {
            var camGo = Root("Main Camera");
            camGo.tag = "MainCamera";
            camGo.transform.position = new Vector3(0f, 45f, -80f);
            camGo.transform.rotation = Quaternion.Euler(30f, 0f, 0f);
            camGo.AddComponent<RLBDemoFlyCamera>();
            // No Camera is added directly, so cam is whatever Camera the object holds once
            // RLBDemoFlyCamera is on it, or null if there is none; this value is handed to the
            // scene editor.
            var cam = camGo.GetComponent<Camera>();

            var clayGo = Root("ClayMode");
            clayGo.AddComponent<RLBDemoClayModeToggle>();
            var editorGo = Root("SceneEditor");
            editorGo.AddComponent<RLBDemoRuntimeSceneEditor>().cam = cam;
            var events = Root("EventSystem");
            events.AddComponent<EventSystem>();

            var rig = Root("SunRig").transform;
            rig.rotation = Quaternion.Euler(50f, 30f, 0f);
            var sun = new GameObject("Sun").AddComponent<Light>();
            // Because worldPositionStays is false, the sun keeps an identity local rotation, so
            // its light direction is the rig's rotation of 50° pitch and 30° yaw.
            sun.transform.SetParent(rig, false);
            sun.type = LightType.Directional;
            sun.shadows = LightShadows.Soft;
            // RenderSettings.sun is what Program.Status reads back to report the sun.
            RenderSettings.sun = sun;

            // The three profiles rise in texel density (6, 12 and 16 per unit) and in pass counts.
            // Index 1, Balanced, becomes the orchestrator's starting slot. The same array is given
            // to the switcher below, so its rows and the active slot refer to the same instances.
            var profiles = new[]
            {
                Profile("Fast", 6f, 3, 4, PerformanceProfile.SuperFast, PerformanceProfile.Fast),
                Profile("Balanced", 12f, 6, 12, PerformanceProfile.Fast, PerformanceProfile.MinimalImpact),
                Profile("Quality", 16f, 8, 24, PerformanceProfile.MinimalImpact, PerformanceProfile.Background),
            };

            // In chunk mode this one object carries the generator, the orchestrator and the
            // spawner, and Program.Status counts the TownChunk_ roots on their own.
            var bakerGo = Root(chunks ? "TownStreamer" : "Lightbaker");
            // town is assigned in both branches below, so town.gameObject in the activation list
            // cannot be null.
            RLBDemoBlockTownGenerator town = null;
            if (chunks) town = bakerGo.AddComponent<RLBDemoBlockTownGenerator>();
            var orch = bakerGo.AddComponent<BakeOrchestrator>();
            orch.renderSettings = ScriptableObject.CreateInstance<RLBRenderSettings>();
            orch.sun = sun;
            orch.ActiveProfileSlot = profiles[1];
            if (chunks) bakerGo.AddComponent<RLBDemoBakeTownChunkSpawner>();
            else
            {
                bakerGo.AddComponent<SceneChangeRebaker>();
                town = Root("Town").AddComponent<RLBDemoBlockTownGenerator>();
                // Generate runs while both the Town root and the baker object are still inactive,
                // before any of their Awake calls.
                town.Generate();
            }

            // The tester lives on the rig root, so it wakes with the rig in the final activation
            // pass.
            var tester = rig.gameObject.AddComponent<RLBDemoTester>();
            tester.sun = sun;
            tester.orchestrator = orch;

            var ui = Root("UI").transform;
            var loader = Ui("BakeLoader", ui);
            Ui("Spinner", loader.transform);
            Ui("Ring", loader.transform).AddComponent<Image>();
            var loaderUi = loader.AddComponent<RLBDemoBakeLoaderUI>();
            // Spinner and Ring are fetched back by name with Find, so these strings must match the
            // names given to Ui just above.
            loaderUi.spinner = loader.transform.Find("Spinner") as RectTransform;
            loaderUi.progressRing = loader.transform.Find("Ring").GetComponent<Image>();
            loaderUi.progressLabel = Ui("Percent", loader.transform).AddComponent<TextMeshProUGUI>();
            loaderUi.phaseLabel = Ui("Phase", loader.transform).AddComponent<TextMeshProUGUI>();

            var desktop = Ui("Desktop", ui);
            var menu = Ui("ProfileMenu", desktop.transform);
            // The one ProfileItem row, with an Image, a Button and a TMP Label child under a Rows
            // object, is passed to the switcher as profileItemTemplate.
            var row = Ui("ProfileItem", Ui("Rows", menu.transform).transform);
            row.AddComponent<Image>();
            row.AddComponent<Button>();
            Ui("Label", row.transform).AddComponent<TextMeshProUGUI>();
            var switcher = menu.AddComponent<RLBDemoProfileSwitcher>();
            switcher.profiles = profiles;
            switcher.profileItemTemplate = row;
            switcher.progressiveModeToggle = Ui("Progressive", menu.transform).AddComponent<Toggle>();

            var mobileUi = Ui("Mobile", ui);
            var platform = ui.gameObject.AddComponent<RLBDemoPlatformUI>();
            // Auto is used unless mobile was requested; Status later reports the layout from
            // mobileContainer.activeSelf.
            platform.mode = mobile ? RLBDemoPlatformUI.Mode.Mobile : RLBDemoPlatformUI.Mode.Auto;
            platform.desktopContainer = desktop;
            platform.mobileContainer = mobileUi;
            platform.randomizeSunButton = Ui("RandomizeSun", mobileUi.transform).AddComponent<Button>();
            platform.toggleLightmapsButton = Ui("ToggleLightmaps", mobileUi.transform).AddComponent<Button>();
            platform.toggleClayButton = Ui("ToggleClay", mobileUi.transform).AddComponent<Button>();

            // The roots wake in this order. In chunk mode town.gameObject is bakerGo, so that
            // object wakes before the ui root and its second SetActive(true) does nothing, because
            // the object is already active.
            foreach (var root in new[] { camGo, clayGo, editorGo, events, rig.gameObject, town.gameObject, bakerGo, ui.gameObject })
                root.SetActive(true);
        }

        /// <summary>
        /// Only roots are made inactive. Children created by Ui stay activeSelf, so they wake
        /// together with their root.
        /// </summary>
        static GameObject Root(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// The added RectTransform takes the place of the default Transform. Passing false to
        /// SetParent keeps the fresh local position, rotation and scale instead of preserving world
        /// values.
        /// </summary>
        static GameObject Ui(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>();
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// Each profile is an in-memory ScriptableObject, and its name is what Status prints for
        /// the highlighted row.
        /// </summary>
        static LightbakeProfile Profile(string name, float texelsPerUnit, int baseline, int refinement,
                                        PerformanceProfile baselinePacing, PerformanceProfile refinementPacing)
        {
            var p = ScriptableObject.CreateInstance<LightbakeProfile>();
            p.name = name;
            p.texelsPerUnit = texelsPerUnit;
            p.baselineConvergencePasses = baseline;
            p.refinementConvergencePasses = refinement;
            p.baselineProfile = baselinePacing;
            p.refinementProfile = refinementPacing;
            return p;
        }
    }
}
