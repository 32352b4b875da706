using System;
using System.Collections.Generic;
using RuntimeLightbaker.Bake;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuntimeLightbaker.Demo
{
    // Runtime demo control surface: lists the LightbakeProfile quality presets as menu rows and re-bakes
    // the scene with whichever one is chosen. The chosen row shows its highlight outline; Up/Down pick a
    // different one (without wrapping) and trigger a debounced re-bake.
    //
    // SETUP: assign `profiles` in the order the rows should appear on screen, `orchestrator` to the scene's
    // BakeOrchestrator (auto-found if empty) and `profileItemTemplate` to a row with an Image outline on its
    // root and a TMP_Text label inside. Start() hides the template and instantiates one copy per profile
    // under the template's parent.
    //   - `progressiveModeToggle` (optional): ON makes every bake reveal its lightmap progressively (every 1 second),
    //     OFF reveals it only when finished. It re-applies to whichever profile is selected.
    //   - `upKey` / `downKey` (arrow keys by default) move the selection.
    //   - `progressiveKey` (default P) flips the Progressive toggle.
    //   - `rebakeDebounceSeconds` delays the re-bake until the selection has settled; 0 = bake immediately.
    [AddComponentMenu("Runtime Lightbaker/Demo/Profile Switcher")]
    public sealed class RLBDemoProfileSwitcher : MonoBehaviour
    {
        [Header("Input")]
        [Tooltip("Key that moves the highlight up toward the first profile. It stops at the top instead of wrapping around.")]
        public KeyCode upKey = KeyCode.UpArrow;
        [Tooltip("Key that moves the highlight down toward the last profile. It stops at the bottom instead of wrapping around.")]
        public KeyCode downKey = KeyCode.DownArrow;

        // All profiles this item offers, in the order they appear on-screen (index 0 is the TOP row).
        // These are cloned at runtime, so the demo does not modify the source assets.
        [Tooltip("The bake quality presets to offer, listed top to bottom in the order they appear on screen. Each one gets its own menu row.")]
        public LightbakeProfile[] profiles;
        /// <summary>
        /// Same indices as `profiles`. A null source leaves a null entry here.
        /// </summary>
        private LightbakeProfile[] _runtime; // cloned at runtime from the sources above; freed in OnDestroy

        [Tooltip("The baker this menu controls. Picking a profile hands it over and re-bakes the lighting. Leave empty to find it automatically.")]
        public BakeOrchestrator orchestrator;

        [Tooltip("Optional: the demo Tester that owns the sun. Before a profile-switch re-bake, its soft shadows are restored (Bake Direct Light = All disables the sun + clears its shadows after each bake). Auto-found if empty. Demo-only.")]
        public RLBDemoTester tester;

        [Tooltip("The menu row used as a stencil for every profile. It needs a highlight outline on its root and one text label inside; it is hidden during play and copied once per profile.")]
        public GameObject profileItemTemplate;

        [Tooltip("Optional 'progressive preview' toggle. While ON, the active profile reveals the baseline lightmap progressively (every 1 second) instead of only when it finishes; OFF restores When Finished. It's a global state — it re-applies to whichever profile you switch to.")]
        public Toggle progressiveModeToggle;

        [Tooltip("Key that flips the Progressive-preview toggle (and re-bakes so you can see the change). Does nothing if no toggle is assigned.")]
        public KeyCode progressiveKey = KeyCode.P;

        [Tooltip("Wait this long (seconds) after the last profile change before actually re-baking, so holding or spamming the arrow keys triggers only ONE bake once you settle. 0 = bake immediately.")]
        [Range(0f, 2f)]
        public float rebakeDebounceSeconds = 0.25f;

        /// <summary>Index of the highlighted row, or -1 before the first selection.</summary>
        public int SelectedIndex => _selected;

        public LightbakeProfile SelectedProfile
            => _runtime != null && _selected >= 0 && _selected < _runtime.Length
                ? _runtime[_selected]
                : null;

        /// <summary>
        /// -1 until the first Select, which is why the first Select in Start always counts as a
        /// change.
        /// </summary>
        int _selected = -1;
        readonly List<Image> _outlines = new();

        // Unscaled time at which the pending re-bake runs (-1 = none pending).
        float _rebakeDueAt = -1f;

        void Start()
        {
            if (orchestrator == null)
                orchestrator = FindFirstObjectByType<BakeOrchestrator>();
            if (tester == null)
                tester = FindFirstObjectByType<RLBDemoTester>();

            // Clones must exist before Select, because SelectedProfile reads `_runtime`.
            CloneProfiles();

            // Rows must exist before Select, because Select does nothing while `_outlines` is
            // empty.
            BuildItems();
            // IndexOf matches against the source assets, not the clones. The slot only maps to a
            // row if it still holds a serialized profile when Start runs.
            int activeIndex = IndexOf(orchestrator != null ? orchestrator.ActiveProfileSlot : null);
            // Since `_selected` starts at -1, this hands the clone to the orchestrator and applies
            // the progressive mode without queuing a bake.
            Select(activeIndex >= 0 ? activeIndex : 0, rebake: false); // initial on-screen highlight + highlighted profile (never re-bakes)
        }

        void OnEnable()
        {
            // Added in OnEnable and removed in OnDisable, so re-enabling never registers the
            // handler twice.
            if (progressiveModeToggle != null)
                progressiveModeToggle.onValueChanged.AddListener(OnProgressiveModeChanged);
        }
        void OnDisable()
        {
            if (progressiveModeToggle != null)
                progressiveModeToggle.onValueChanged.RemoveListener(OnProgressiveModeChanged);
        }

        // Clone each entry of `profiles` into a runtime instance (hideFlags = DontSave) so runtime changes never touch the source assets.
        void CloneProfiles()
        {
            if (profiles == null)
            {
                _runtime = Array.Empty<LightbakeProfile>();
                return;
            }

            _runtime = new LightbakeProfile[profiles.Length];
            for (int i = 0; i < profiles.Length; i++)
            {
                // A null source gives a null clone. Selecting that row moves the highlight but
                // hands nothing to the orchestrator.
                if (profiles[i] == null) continue;
                var clone = Instantiate(profiles[i]);
                clone.name = profiles[i].name;
                // DontSave keeps the clone out of saving; it is destroyed in OnDestroy instead.
                clone.hideFlags = HideFlags.DontSave;
                _runtime[i] = clone;
            }
        }

        /// <summary>
        /// The slot goes back to the source asset before the clones it may point at are destroyed.
        /// </summary>
        void OnDestroy()
        {
            // Point the orchestrator back at a serialized profile so it never dangles on a destroyed runtime clone.
            if (orchestrator != null && profiles != null && _selected >= 0 && _selected < profiles.Length)
                orchestrator.ActiveProfileSlot = profiles[_selected];

            if (_runtime == null) return;
            for (int i = 0; i < _runtime.Length; i++)
                if (_runtime[i] != null) Destroy(_runtime[i]);
        }

        void Update()
        {
            // With no rows, all input here is ignored, including the progressive key, and so is
            // any pending re-bake.
            if (_outlines.Count == 0) return;

            if (Input.GetKeyDown(upKey))   Select(_selected - 1, rebake: true);
            if (Input.GetKeyDown(downKey)) Select(_selected + 1, rebake: true);

            // Flipping the toggle fires OnProgressiveModeChanged, which re-applies the mode and requests a re-bake.
            if (Input.GetKeyDown(progressiveKey) && progressiveModeToggle != null)
                progressiveModeToggle.isOn = !progressiveModeToggle.isOn;

            // Debounced re-bake once the selection has settled.
            if (_rebakeDueAt >= 0f && Time.unscaledTime >= _rebakeDueAt)
            {
                // Cleared before baking, so one settled request gives exactly one bake.
                _rebakeDueAt = -1f;
                if (orchestrator != null)
                {
                    if (tester != null) tester.RestoreSunShadows(); // demo: restore the sun's soft shadows before the re-bake
                    Debug.Log($"[RLBDemoProfileSwitcher] Re-bake → '{(SelectedProfile != null ? SelectedProfile.name : "null")}'.");
                    orchestrator.BakeAll();
                }
            }
        }

        void OnProgressiveModeChanged(bool on)
        {
            // Only the selected clone is changed here. Other clones pick up the mode when Select
            // applies it.
            ApplyProgressiveMode(SelectedProfile);
            Debug.Log($"[RLBDemoProfileSwitcher] Progressive preview {(on ? "ON (every 1 second)" : "OFF (when finished)")}.");
            RequestRebake();
        }

        void RequestRebake()
        {
            // Each request pushes the due time later. With 0.25 s, presses at 1.0 s and 1.2 s give
            // one bake at 1.45 s.
            _rebakeDueAt = Time.unscaledTime + Mathf.Max(0f, rebakeDebounceSeconds);
        }

        // Sets the profile's baseline reveal mode from the toggle: ON = progressive (every 1 second), OFF = when finished.
        void ApplyProgressiveMode(LightbakeProfile p)
        {
            if (p == null) return;
            bool on = progressiveModeToggle != null && progressiveModeToggle.isOn;
            // Reads the toggle's current state rather than the event argument, so Select and the
            // handler set the same value.
            p.baselineProgressiveMode = on ? ReinjectMode.Every1Second : ReinjectMode.WhenFinished;
        }

        // Instantiates one copy of the template per profile under the template's parent, labels it, and collects
        // its outline Image in profile order (index 0 = top row).
        void BuildItems()
        {
            _outlines.Clear();

            if (profiles == null || profiles.Length == 0)
            {
                Debug.LogWarning("[RLBDemoProfileSwitcher] No profiles assigned — nothing to show.");
                return;
            }
            if (profileItemTemplate == null)
            {
                Debug.LogError("[RLBDemoProfileSwitcher] No ProfileItemTemplate assigned.");
                return;
            }

            // Parent the clones to whatever contains the sample row (i.e. your VerticalLayoutGroup), so it inherits the layout/sizing.
            Transform parent = profileItemTemplate.transform.parent;
            // The template is hidden first. Each copy inherits that inactive state, which is why
            // it is switched back on below.
            profileItemTemplate.SetActive(false);

            for (int i = 0; i < profiles.Length; i++)
            {
                var item = Instantiate(profileItemTemplate, parent);
                item.name = $"ProfileItem {i}";
                item.SetActive(true);

                // Label the profile. Uses TMP only, no UnityEngine.UI.Text.
                var tmp = item.GetComponentInChildren<TMP_Text>(true);
                if (tmp != null)
                {
                    tmp.text = profiles[i] != null ? profiles[i].name : $"(missing profile {i})";
                }
                else
                {
                    Debug.LogWarning($"[RLBDemoProfileSwitcher] ProfileItemTemplate has no TMP label (GetComponentInChildren<TMP_Text>) — row {i} unlabelled.");
                }

                // Rows can also be selected with a mouse click.
                var btn = item.GetComponentInChildren<Button>(true);
                if (btn != null)
                {
                    // A per-iteration copy, so each button's closure selects its own row, not the
                    // last index.
                    int idx = i;
                    btn.onClick.AddListener(() => Select(idx, rebake: true));
                }

                // Indexed like `profiles`. A row without an Image adds null, which the highlight
                // loop in Select skips.
                _outlines.Add(item.GetComponent<Image>()); // outline image on this item/row
            }
        }

        /// <summary>
        /// Highlights the row at `index`, clamped to 0…Count-1 — never wraps.
        /// On a change, hands that profile to the orchestrator's ActiveProfileSlot, applies the progressive mode and,
        /// when `rebake` is true, requests a debounced re-bake.
        /// </summary>
        public void Select(int index, bool rebake)
        {
            if (_outlines.Count == 0) return;

            // For example, with 3 rows, -1 clamps to 0 and 3 clamps to 2.
            index = Mathf.Clamp(index, 0, _outlines.Count - 1);
            if (index == _selected) return; // same as before — arrow-key repeats at top/bottom don't re-bake.

            _selected = index;
            for (int i = 0; i < _outlines.Count; i++)
                if (_outlines[i] != null)
                    _outlines[i].enabled = (i == _selected);

            // Hand the chosen profile to the orchestrator for the next bake.
            LightbakeProfile prof = SelectedProfile;
            // Without an orchestrator or profile, the highlight still moves but nothing is handed
            // over or re-baked.
            if (orchestrator == null || prof == null) return;
            orchestrator.ActiveProfileSlot = prof;
            ApplyProgressiveMode(prof);

            if (rebake)
                RequestRebake();
        }
        /// <summary>Index of a specific profile instance in `profiles` (or -1 if none).</summary>
        int IndexOf(LightbakeProfile p)
        {
            // Reference equality against the serialized assets, not the runtime clones.
            if (p == null || profiles == null) return -1;
            for (int i = 0; i < profiles.Length; i++)
                if (profiles[i] == p) return i;
            return -1;
        }
    }
}
