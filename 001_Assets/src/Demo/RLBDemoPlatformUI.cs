/*
 * Picks a desktop or mobile layout once in Awake and activates only the matching container. On
 * mobile it also disables the scene editor, deactivates the profile switcher's whole GameObject
 * and hooks the three touch buttons to handlers. Each handler forwards to the tester or the clay
 * toggle, and logs a warning when that target is missing. Changing mode after Awake has no effect,
 * because nothing re-reads it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RuntimeLightbaker.Demo
{
    // Shows EITHER the desktop container OR the mobile container by platform, hides the other. Also
    // disables the runtime scene editor on mobile (its tap/orbit raycasts fight the touch camera) and
    // wires MOBILE BUTTONS to actions.
    [AddComponentMenu("Runtime Lightbaker/Demo/Platform UI")]
    public sealed class RLBDemoPlatformUI : MonoBehaviour
    {
        public enum Mode { Auto, Desktop, Mobile }
        [Tooltip("Auto = Mobile on a mobile platform, else Desktop. Force Desktop/Mobile to preview the other layout in the editor.")]
        public Mode mode = Mode.Auto;

        [Header("Containers (one is shown, the other hidden)")]
        [Tooltip("UI shown on DESKTOP (keyboard + mouse).")]
        public GameObject desktopContainer;
        [Tooltip("UI shown on MOBILE — holds the three touch buttons below.")]
        public GameObject mobileContainer;

        [Header("Disabled on mobile")]
        [Tooltip("The runtime scene editor — its tap/drag object-picking conflicts with the touch camera, so it's turned OFF on mobile. Auto-found if empty.")]
        public RLBDemoRuntimeSceneEditor sceneEditor;
        [Tooltip("The bake-profile switcher menu — HIDDEN on mobile (its on-screen list + arrow-key nav don't fit the touch layout; the Mobile Profile / mobile buttons drive quality there instead). Its whole GameObject is deactivated. Auto-found if empty.")]
        public RLBDemoProfileSwitcher profileSwitcher;

        [Header("Mobile button targets (auto-found if empty)")]
        [Tooltip("Drives the Randomize Sun + Toggle Lightmaps buttons.")]
        public RLBDemoTester tester;
        [Tooltip("Drives the Toggle Clay button.")]
        public RLBDemoClayModeToggle clayToggle;

        [Header("Mobile buttons")]
        public Button randomizeSunButton;
        public Button toggleLightmapsButton;
        public Button toggleClayButton;

        void Awake()
        {
            // A forced mode overrides platform detection: Auto on a desktop build gives false,
            // while Mobile gives true even in the editor.
            bool mobile = mode == Mode.Mobile || (mode == Mode.Auto && Application.isMobilePlatform);

            if (desktopContainer != null) desktopContainer.SetActive(!mobile);
            if (mobileContainer != null)  mobileContainer.SetActive(mobile);

            // Inactive objects are included in this search, so an editor that starts inactive is
            // still found and its enabled flag set either way.
            if (sceneEditor == null) sceneEditor = FindFirstObjectByType<RLBDemoRuntimeSceneEditor>(FindObjectsInactive.Include);
            if (sceneEditor != null) sceneEditor.enabled = !mobile;

            // The profile switcher's list + arrow-key nav don't fit the compact touch UI — hide the whole menu on mobile.
            if (profileSwitcher == null) profileSwitcher = FindFirstObjectByType<RLBDemoProfileSwitcher>(FindObjectsInactive.Include);
            // The switcher is only ever deactivated here; on desktop its active state is left as
            // it is.
            if (profileSwitcher != null && mobile) profileSwitcher.gameObject.SetActive(false);

            if (!mobile) return; // the mobile buttons below are only wired on mobile

            // Unlike the searches above, these skip inactive objects, so an inactive tester or
            // clay toggle stays null.
            if (tester == null)     tester = FindFirstObjectByType<RLBDemoTester>();
            if (clayToggle == null) clayToggle = FindFirstObjectByType<RLBDemoClayModeToggle>();

            // Listeners are added once per Awake and never removed.
            if (randomizeSunButton != null)     randomizeSunButton.onClick.AddListener(RandomizeSun);
            if (toggleLightmapsButton != null)  toggleLightmapsButton.onClick.AddListener(ToggleLightmaps);
            if (toggleClayButton != null)       toggleClayButton.onClick.AddListener(ToggleClay);
        }

        public void RandomizeSun()
        {
            // Outside mobile mode the tester is never auto-found, so calling this without an
            // assigned tester only logs a warning.
            if (tester != null) { tester.RotateToRandom(); return; }
            Debug.LogWarning("[RLBDemoPlatformUI] No RLBDemoTester assigned/found — can't Randomize Sun.");
        }

        public void ToggleLightmaps()
        {
            if (tester != null) { tester.ToggleShowLightmaps(); return; }
            Debug.LogWarning("[RLBDemoPlatformUI] No RLBDemoTester assigned/found — can't Toggle Lightmaps.");
        }

        public void ToggleClay()
        {
            // The clay toggle is auto-found only in mobile mode, so this can warn even when one
            // exists in the scene.
            if (clayToggle != null) { clayToggle.Toggle(); return; }
            Debug.LogWarning("[RLBDemoPlatformUI] No RLBDemoClayModeToggle assigned/found — can't Toggle Clay.");
        }
    }
}
