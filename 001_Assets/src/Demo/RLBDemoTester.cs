using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using RuntimeLightbaker.Bake;

namespace RuntimeLightbaker.Demo
{
    /// <summary>
    /// Demo spin + diagnostics: press Space to tween the rig to a random aim and
    /// drive the sun/ambient/sky colours + skybox exposure by the resulting pitch.
    /// At rest the colouring is re-applied every frame, so rotating the rig by
    /// other means keeps the look in sync.
    ///
    /// Also (diagnostics only): ToggleShowLightmaps flips the bake's
    /// <c>showLightmaps</c> toggle for an obvious lit/flat comparison; when a
    /// sun is assigned, every spin re-enables it and points
    /// RenderSettings.sun at it, since "Bake Direct Light" switches the sun off
    /// once the runtime bake finishes.
    /// </summary>
    [AddComponentMenu("Runtime Lightbaker/Demo/RLB Tester")]
    public sealed class RLBDemoTester : MonoBehaviour
    {
        [Tooltip("The object to rotate. Leave empty to rotate this object. Point it at your directional sun to drive the sun/sky colouring.")]
        public Transform target;

        [Tooltip("Optional: the baker to toggle lightmaps on. Found automatically in the scene if left empty.")]
        public BakeOrchestrator orchestrator;

        [Tooltip("The directional 'sun' to colour + re-enable. Auto-found from the target (or the scene's first directional light) if empty.")]
        public Light sun;

        [Tooltip("Key that spins the object to a new random angle.")]
        public KeyCode key = KeyCode.Space;

        [Tooltip("Key that flips the baked lightmaps on and off so you can compare before/after.")]
        public KeyCode toggleLightmapsKey = KeyCode.Return;

        [Header("Random target")]
        [Tooltip("Smallest up/down tilt the object can land on, in degrees. Low values give a near-horizon (dusk/dawn) sun.")]
        public float xMin = 10f;
        [Tooltip("Largest up/down tilt the object can land on, in degrees. (Left/right spin is always fully random.)")]
        public float xMax = 170f;

        [Header("Sun & sky colouring")]
        [Tooltip("Colour the sun by its height as it spins (warm/dim at dawn/dusk, " +
                 "bright near-white at midday), drive its intensity + the ambient " +
                 "gradient + the baker's Sky Intensity, AND re-enable the sun each " +
                 "spin (Bake Direct Light turns it off after baking). Unity already " +
                 "tints the VISIBLE skybox by the sun angle. No effect if there is no " +
                 "sun light.")]
        public bool applySunAndSkyColors = true;

        [Header("Intensity by sun height (dawn/dusk → midday)")]
        [Tooltip("Sun (directional light) intensity at midday.")]
        [Min(0f)] public float daySunIntensity = 1.5f;
        [Tooltip("Sun (directional light) intensity at dawn/dusk (low sun).")]
        [Min(0f)] public float duskSunIntensity = 0.35f;
        [Tooltip("Baker Sky Intensity at midday (a strong sun needs less ambient fill).")]
        [Min(0f)] public float daySkyIntensity = 1f;
        [Tooltip("Baker Sky Intensity at dawn/dusk (a weak sun leans on more ambient fill).")]
        [Min(0f)] public float duskSkyIntensity = 0.25f;

        [Header("Colours by sun height (dawn/dusk → midday)")]
        [Tooltip("Sun (directional light) colour at midday — bright, near-white.")]
        [ColorUsage(false)] public Color daySunColor = new Color(1.00f, 0.95f, 0.86f);
        [Tooltip("Sun colour at dawn/dusk (low sun) — warm orange.")]
        [ColorUsage(false)] public Color duskSunColor = new Color(1.00f, 0.42f, 0.16f);

        [Tooltip("Ambient Sky colour (top of the gradient, and the Flat ambient colour) at midday.")]
        [ColorUsage(false)] public Color dayAmbientSkyColor = new Color(0.52f, 0.70f, 1.00f);
        [Tooltip("Ambient Sky colour at dawn/dusk.")]
        [ColorUsage(false)] public Color duskAmbientSkyColor = new Color(0.90f, 0.55f, 0.42f);
        [Tooltip("Ambient Equator colour (horizon band of the gradient) at midday.")]
        [ColorUsage(false)] public Color dayAmbientEquatorColor = new Color(0.52f, 0.56f, 0.58f);
        [Tooltip("Ambient Equator colour at dawn/dusk.")]
        [ColorUsage(false)] public Color duskAmbientEquatorColor = new Color(0.55f, 0.42f, 0.38f);
        [Tooltip("Ambient Ground colour (bottom of the gradient) at midday.")]
        [ColorUsage(false)] public Color dayAmbientGroundColor = new Color(0.24f, 0.24f, 0.25f);
        [Tooltip("Ambient Ground colour at dawn/dusk.")]
        [ColorUsage(false)] public Color duskAmbientGroundColor = new Color(0.16f, 0.13f, 0.12f);

        [Header("Skybox exposure by sun height")]
        [Tooltip("Also drive the SKYBOX material's Exposure by the sun height — darker at dawn/dusk, " +
                 "brighter at midday. Uses a runtime INSTANCE of the skybox material so the shared " +
                 "asset is never modified. Part of the sun/sky colouring above (only runs while " +
                 "Apply Sun And Sky Colors is on).")]
        public bool linkSkyboxExposure = true;
        [Tooltip("Skybox Exposure at midday (brightest). 1.3 is the Procedural skybox default.")]
        [Min(0f)] public float daySkyboxExposure = 1.3f;
        [Tooltip("Skybox Exposure at dawn/dusk (darker).")]
        [Min(0f)] public float duskSkyboxExposure = 0.5f;

        [Header("Startup")]
        [Tooltip("On Play, aim the sun low and apply the deep-dusk look " +
                 "before the first bake, so the scene opens at dusk.")]
        public bool duskAtStartup = true;
        [Tooltip("Sun elevation (degrees above the horizon) for the startup dusk. Lower = deeper dusk.")]
        public float duskElevationDeg = 8f;

        [Header("Tween")]
        [Tooltip("How long the spin takes to finish, in seconds.")]
        [Min(0.01f)] public float duration = 0.6f;
        [Tooltip("Shapes the speed of the spin from start (0) to finish (1). The default eases in and out for a smooth settle.")]
        public AnimationCurve ease = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [Tooltip("Turn on so the spin still plays while the game is paused.")]
        public bool useUnscaledTime;

        Coroutine _tween;

        // Runtime instance of the skybox material with its own Exposure, lerped each
        // spin/frame by the sun height. Created on first use and re-used until
        // OnDisable restores the original.
        Material _skyboxInstance;
        Material _skyboxOriginal;
        bool _wasBaking;

        void Reset() { target = transform; }

        void Awake()
        {
            if (target == null) target = transform;
            // The search includes the target itself and returns the first Light of any type.
            if (sun == null && target != null) sun = target.GetComponentInChildren<Light>();
            if (sun == null) sun = FindDirectionalLight();
            if (orchestrator == null) orchestrator = FindFirstObjectByType<BakeOrchestrator>();
            // Awake runs before any Start, so the rig is aimed and coloured before the first
            // frame.
            if (duskAtStartup) ApplyDuskStartup();
        }

        void ApplyDuskStartup()
        {
            if (sun == null) return;
            sun.enabled = true;
            Transform rig = target != null ? target : transform;
            Vector3 euler = rig.localEulerAngles;
            // Only the X angle is replaced; yaw and roll carry over from the current pose.
            rig.localRotation = Quaternion.Euler(duskElevationDeg, euler.y, euler.z);
            if (RenderSettings.sun != sun) RenderSettings.sun = sun;
            if (applySunAndSkyColors)
            {
                ApplySunSky();
                // Ambient colours were just written, so the environment lighting is refreshed to
                // match before the first bake.
                DynamicGI.UpdateEnvironment();
            }
        }

        void Update()
        {
            if (Input.GetKeyDown(key)) RotateToRandom();

            if (Input.GetKeyDown(toggleLightmapsKey)) ToggleShowLightmaps();

            if (applySunAndSkyColors && sun != null)
            {
                // Keep the sun, ambient and skybox colouring in sync with the sun
                // height. At rest this pass runs every frame; mid-spin, the tween
                // coroutine drives it instead.
                if (_tween == null) ApplySunSky();

                // Refresh the environment lighting once when a bake starts.
                bool baking = orchestrator != null && !orchestrator.IsDone;
                // This is edge-triggered: the environment refreshes only on the frame IsDone turns
                // false, not on every frame of the bake. It is tracked only while colouring is on
                // and a sun exists.
                if (baking && !_wasBaking) DynamicGI.UpdateEnvironment();
                _wasBaking = baking;
            }
        }

        /// <summary>Toggle the orchestrator's showLightmaps flag — same effect as
        /// clicking the showLightmaps checkbox in the Inspector. Called by the key
        /// binding in Update.</summary>
        public void ToggleShowLightmaps()
        {
            if (orchestrator == null)
                orchestrator = FindFirstObjectByType<BakeOrchestrator>();
            if (orchestrator == null)
            {
                Debug.LogWarning("[RLBDemoTester] No BakeOrchestrator in the scene — can't toggle showLightmaps.");
                return;
            }
            orchestrator.showLightmaps = !orchestrator.showLightmaps;
            Debug.Log($"[RLBDemoTester] showLightmaps = {orchestrator.showLightmaps}");
        }

        public void RotateToRandom()
        {
            if (target == null) target = transform;
            // The sun is re-enabled before the spin starts, so the colouring applies to a lit sun.
            RestoreSunShadows();
            float randX = Random.Range(xMin, xMax);
            float randY = Random.Range(0f, 360f);
            // Only pitch and yaw are randomised; the rig's current roll is kept.
            float z = target.localEulerAngles.z;
            Quaternion rot = Quaternion.Euler(randX, randY, z);
            // The new tween starts from the current mid-spin rotation, so pressing the key again
            // redirects the spin without a jump.
            if (_tween != null) StopCoroutine(_tween);
            _tween = StartCoroutine(TweenTo(rot));
        }

        /// <summary>Enable the directional sun with soft shadows and make it
        /// RenderSettings.sun — "Bake Direct Light" turns the sun off after baking,
        /// and every spin calls this so the sun stays lit. No-op without a sun.</summary>
        public void RestoreSunShadows()
        {
            if (sun == null) return;
            sun.enabled = true;
            // Soft shadows are forced on each spin, replacing whatever shadow mode the light had.
            sun.shadows = LightShadows.Soft;
            if (RenderSettings.sun != sun) RenderSettings.sun = sun;
        }

        IEnumerator TweenTo(Quaternion goal)
        {
            Quaternion start = target.localRotation;
            float t = 0f;
            // This floor prevents a divide by zero if duration is set below the Inspector minimum
            // from code.
            float dur = Mathf.Max(0.0001f, duration);
            while (t < 1f)
            {
                t += (useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime) / dur;
                // t can pass 1 on the last frame (e.g. 0.97 + 0.05 = 1.02), so it is clamped
                // before the curve is sampled.
                target.localRotation = Quaternion.Slerp(start, goal, ease.Evaluate(Mathf.Clamp01(t)));
                if (applySunAndSkyColors) ApplySunSky();
                yield return null;
            }
            // This snaps to the exact goal, even if the ease curve does not end at 1.
            target.localRotation = goal;
            if (applySunAndSkyColors)
            {
                ApplySunSky();
                // The ambient colours have changed, so environment lighting is refreshed once the
                // spin settles rather than on every tween frame.
                DynamicGI.UpdateEnvironment();
            }
            // Clearing this hands per-frame colouring back to Update.
            _tween = null;
        }

        /// <summary>Drive the sun colour, intensity, ambient gradient, the baker's Sky
        /// Intensity and the skybox exposure from the sun's height, by lerping
        /// between the dusk and day presets — smoothstep over downward pitch 0.3 (dusk) to
        /// 0.8 (day). Runs every frame at rest and during the tween.</summary>
        void ApplySunSky()
        {
            if (sun == null) return;
            // forward.y is negative when the light aims downward, so pitch is the sine of the
            // elevation. A sun 30° up gives 0.5, which maps to InverseLerp 0.4 and SmoothStep a ≈
            // 0.35. Below about 17.5° elevation (pitch 0.3) it stays full dusk, and above about
            // 53° (pitch 0.8) full day. A sun aiming upward gives a negative pitch, which clamps
            // to dusk.
            float pitch = -sun.transform.forward.y;                                   // 0 = level, 1 = straight down
            float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.8f, pitch)); // 0 = dusk, 1 = day
            sun.color = Color.Lerp(duskSunColor, daySunColor, a);
            sun.intensity = Mathf.Lerp(duskSunIntensity, daySunIntensity, a);
            RenderSettings.ambientSkyColor = Color.Lerp(duskAmbientSkyColor, dayAmbientSkyColor, a);
            RenderSettings.ambientEquatorColor = Color.Lerp(duskAmbientEquatorColor, dayAmbientEquatorColor, a);
            RenderSettings.ambientGroundColor = Color.Lerp(duskAmbientGroundColor, dayAmbientGroundColor, a);
            // The orchestrator's Sky Intensity is overwritten on every call, so any Inspector
            // value is replaced while colouring runs.
            if (orchestrator != null) orchestrator.skyIntensity = Mathf.Lerp(duskSkyIntensity, daySkyIntensity, a);
            if (linkSkyboxExposure)
            {
                EnsureSkyboxInstance();
                if (_skyboxInstance != null)
                    _skyboxInstance.SetFloat("_Exposure", Mathf.Lerp(duskSkyboxExposure, daySkyboxExposure, a));
            }
        }

        /// <summary>Lazily clone the active skybox material, so the exposure we drive
        /// writes to the instance — never the shared sky asset. Called from the
        /// per-frame path, so it must not reset a working instance: it re-creates only
        /// if RenderSettings.skybox was swapped out. Skyboxes without an Exposure
        /// property are left alone.</summary>
        void EnsureSkyboxInstance()
        {
            var current = RenderSettings.skybox;
            // This is the per-frame fast path. While our instance is still the active skybox, it
            // is kept with its current exposure.
            if (_skyboxInstance != null && RenderSettings.skybox == _skyboxInstance) return;
            // A null skybox or one without _Exposure gets no instance, so its exposure is simply
            // not driven.
            if (current == null || !current.HasProperty("_Exposure")) return;
            // Reaching here with an instance means RenderSettings.skybox was swapped. The stale
            // clone is dropped, and the new skybox becomes the original to restore.
            if (_skyboxInstance != null) Destroy(_skyboxInstance);
            _skyboxOriginal = current;
            _skyboxInstance = new Material(current) { name = current.name + " (RLBDemoTester instance)" };
            RenderSettings.skybox = _skyboxInstance;
        }

        void RestoreSkybox()
        {
            if (_skyboxInstance == null) return;
            // The original goes back only if our clone is still active, so a skybox assigned by
            // something else is left in place.
            if (RenderSettings.skybox == _skyboxInstance) RenderSettings.skybox = _skyboxOriginal;
            // Destroy is deferred and only allowed in play mode; outside it, DestroyImmediate is
            // required.
            if (Application.isPlaying) Destroy(_skyboxInstance);
            else DestroyImmediate(_skyboxInstance);
            _skyboxInstance = null;
            _skyboxOriginal = null;
        }

        void OnDisable() { RestoreSkybox(); }

        /// <summary>First directional light in the scene — the fallback sun when none is assigned on
        /// this script or under the target.</summary>
        static Light FindDirectionalLight()
        {
            // With sort mode None the order is unspecified, so with several directional lights
            // which one is returned is not defined.
            var lights = FindObjectsByType<Light>(FindObjectsSortMode.None);
            for (int i = 0; i < lights.Length; i++)
                if (lights[i] != null && lights[i].type == LightType.Directional) return lights[i];
            return null;
        }
    }
}
