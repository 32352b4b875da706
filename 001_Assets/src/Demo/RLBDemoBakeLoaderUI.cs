using RuntimeLightbaker.Bake;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RuntimeLightbaker.Demo
{
    /// <summary>
    /// A small spinning "baking lightmaps" indicator for the demo scene. It watches
    /// the scene's <see cref="BakeOrchestrator"/> and just shows progress while it
    /// works — the bake itself isn't changed in any way.
    ///
    /// A heavy bake can keep the main thread busy long enough to look like a freeze.
    /// A spinner gives the user a reason to wait rather than assuming the program hung.
    /// </summary>
    [AddComponentMenu("Runtime Lightbaker/Demo/Bake Loader UI")]
    [RequireComponent(typeof(CanvasGroup))]
    public sealed class RLBDemoBakeLoaderUI : MonoBehaviour
    {
        [Tooltip("The baker to watch. Auto-found in the scene if left empty.")]
        public BakeOrchestrator orchestrator;

        [Header("References")]
        [Tooltip("The circle graphic that spins. Usually a UI Image with a ring or spinner sprite.")]
        public RectTransform spinner;

        [Header("Look & feel")]
        [Tooltip("How fast the circle spins, in degrees per second. Positive spins clockwise.")]
        public float spinDegPerSecond = 220f;

        [Tooltip("The label in the middle that shows the percentage, e.g. \"42%\".")]
        public TMP_Text progressLabel;

        [Tooltip("Optional ring that fills up with progress. Use an Image set to Filled (Radial 360).")]
        public Image progressRing;

        [Tooltip("How quickly the loader fades in and out. Higher is snappier.")]
        [Range(1f, 30f)]
        public float fadeSpeed = 10f;

        [Tooltip("Turn on to hide the loader once the bake finishes or fails.")]
        public bool hideWhenComplete = true;

        [Tooltip("How see-through the loader becomes during the polishing stage, to show " +
                 "the scene is already usable. 0 = invisible, 1 = solid, 0.5 = half-transparent.")]
        [Range(0f, 1f)]
        public float refinementAlpha = 0.5f;

        [Tooltip("Optional label showing which stage the bake is in: \"Baseline\" for the " +
                 "fast first pass, then \"Refinement\" while it polishes.")]
        public TMP_Text phaseLabel;

        [Tooltip("Stage label text shown during the fast first pass.")]
        public string baselineLabel = "Baseline";

        [Tooltip("Stage label text shown while the bake is polishing in the background.")]
        public string refinementLabel = "Refinement";

        private CanvasGroup _cg;
        private bool _sawQueue;
        private int _waveTotal;

        private void Awake()
        {
            _cg = GetComponent<CanvasGroup>();
            _cg.alpha = 0f;
            _cg.blocksRaycasts = false; // no clicks eaten until the loader is shown
            FindOrchestrator();
        }

        private void FindOrchestrator()
        {
            if (orchestrator != null)
            {
                return;
            }
            orchestrator = FindFirstObjectByType<BakeOrchestrator>();
        }

        // We spin and fade off the scene's unscaled clock, so the loader still moves
        // while the world is paused.
        private void Update()
        {
            if (orchestrator == null)
            {
                // Retried every frame, so a baker created after this loader is still picked up.
                FindOrchestrator();
            }

            float dt = Time.unscaledDeltaTime;

            // Gate the whole loader as ONE unit so it stays up across the hand-off between passes.
            bool steadyShown = orchestrator != null && (!hideWhenComplete || !orchestrator.IsDone);
            // Unlike steadyShown, this ignores hideWhenComplete. It drives the queue tracking and
            // the counter, so those reset when a bake ends even if the loader stays up.
            bool shouldShow = orchestrator != null && !orchestrator.IsDone;

            // Track whether the queues rose during THIS bake (_sawQueue). Reset when the bake ends.
            int baselineTotal = orchestrator != null ? orchestrator.PendingBaselineRoots : 0;
            int refineTotal = orchestrator != null ? orchestrator.PendingRefineRoots : 0;
            // Clearing here means the next bake starts a fresh wave instead of reusing the old
            // total.
            if (!shouldShow)
            {
                _sawQueue = false;
                _waveTotal = 0;
            }
            else if (baselineTotal + refineTotal > 0)
            {
                _sawQueue = true;
            }

            // Fixed wave total = roots queued at wave start + the root in progress (it leaves
            // the queue when it finishes, so the +1 keeps the divisor constant).
            if (_sawQueue)
            {
                // Max keeps the divisor from shrinking as the queues drain. For example, 3
                // baseline + 2 refine queued gives 6, and the total stays 6 while roots finish.
                _waveTotal = Mathf.Max(_waveTotal, baselineTotal + refineTotal + 1);
            }

            // Refinement once the baseline pass has reached full progress.
            bool refinementPhase = orchestrator != null && orchestrator.BaselineBakeProgress >= 1f;

            // Progress of the current pass, 0..1.
            float progress = orchestrator == null
                ? 0f
                : Mathf.Clamp01(refinementPhase
                    ? orchestrator.RefinementBakeProgress
                    : orchestrator.BaselineBakeProgress);

            // Dim during refinement so the user knows it's already playable.
            float targetAlpha = !steadyShown ? 0f : (refinementPhase ? refinementAlpha : 1f);
            // Eases toward the target rather than snapping. At fadeSpeed 10 a full 0→1 fade takes
            // 0.1 s of unscaled time.
            _cg.alpha = Mathf.MoveTowards(_cg.alpha, targetAlpha, fadeSpeed * dt);
            // Clicks pass through during refinement, so the scene is usable while the loader is
            // still dimly visible.
            _cg.blocksRaycasts = _cg.alpha > 0.01f && !refinementPhase;

            // Nothing on screen, so skip spinning and label updates.
            if (_cg.alpha <= 0.001f)
            {
                return;
            }

            if (spinner != null)
            {
                // Drive it off the same unscaled clock so it keeps moving even when
                // the game is paused.
                spinner.Rotate(0f, 0f, -spinDegPerSecond * dt);
            }

            if (progressLabel != null)
            {
                // For example, progress 0.424 shows "42%".
                progressLabel.text = Mathf.RoundToInt(Mathf.Clamp01(progress) * 100f) + "%";
            }

            if (progressRing != null)
            {
                progressRing.fillAmount = Mathf.Clamp01(progress);
            }

            if (phaseLabel != null)
            {
                // Once queues were seen, the label switches as soon as the baseline queue is
                // empty. Otherwise it falls back to the progress-based phase.
                bool finalizing = _sawQueue ? baselineTotal == 0 : refinementPhase;

                // "(current/total)" — a steadily-climbing counter. Current = roots done this
                // wave; the root in progress counts as not yet done.
                string counter = "";
                if (_sawQueue && _waveTotal > 0)
                {
                    // The active queue is baseline if any remain, else refine, plus one for the
                    // root in progress while the bake runs. For example, _waveTotal 6 and 2
                    // baseline queued give 6 − 3 = "(3/6)".
                    int roots = (baselineTotal > 0 ? baselineTotal : refineTotal)
                                + (shouldShow ? 1 : 0);
                    // The clamp keeps the counter within 0.._waveTotal when the queue in use
                    // switches from baseline to refine.
                    int current = Mathf.Clamp(_waveTotal - roots, 0, _waveTotal);
                    counter = " (" + current + "/" + _waveTotal + ")";
                }

                phaseLabel.text = (finalizing ? refinementLabel : baselineLabel) + counter;
            }
        }
    }
}
