/*
 * A ScriptableObject asset that holds the tuning for one bake: thread bias, direct-light mode,
 * texel density, reflection-probe refresh, directional and emissive modes, UV-jitter
 * anti-aliasing, and a parallel set of bounce, pass, performance-tier, reveal-cadence and denoise
 * settings for each of the two phases. It stores values only, apart from a one-time upgrade step.
 * OnEnable calls MigrateSchema, which turns legacy target-FPS values (loaded through
 * FormerlySerializedAs) into PerformanceProfile tiers. The _pacingSchemaVersion stamp stops that
 * step from running again. The legacy fields use int.MinValue to mean "nothing was stored".
 */
using System;
using RuntimeLightbaker.Threading;
using UnityEngine;

namespace RuntimeLightbaker.Bake
{
    /// <summary>
    /// One named bake tuning: a bundle of every parametric knob of a bake
    /// except the light-source list. Create one with
    /// Assets &gt; Create &gt; Runtime Lightbaker &gt; Bake Profile. The two
    /// bake phases differ via the Baseline and Refinement sections below (each with
    /// its own performance profile + progressive-update cadence).
    /// </summary>
    [CreateAssetMenu(fileName = "LightbakeProfile", menuName = "Runtime Lightbaker/Bake Profile")]
    public class LightbakeProfile : ScriptableObject
    {
        // =====================================================
        // Runtime performance (main thread)
        // =====================================================

        [Header("Runtime performance")]
        [Tooltip("CPU the scene-loading step uses. Efficiency keeps the game smooth; Performance loads faster but costs more CPU.")]
        public BakeThreadBias bias = BakeThreadBias.Efficiency;

        // Set once on the first OnEnable after an upgrade converts the old FPS
        // settings into Performance Profiles. See MigrateSchema below.
        [HideInInspector, SerializeField] int _pacingSchemaVersion;
        /// <summary>
        /// The stamp MigrateSchema writes. A serialized _pacingSchemaVersion below this value, such
        /// as the default 0 on any asset saved before the field existed, makes the next enable run
        /// the migration. Raising it makes every asset run it once more.
        /// </summary>
        const int PacingSchema = 2;

        // =====================================================
        // Shadows
        // =====================================================

        [Header("Shadows")]
        [Tooltip("Which lights get their DIRECT light + hard shadows baked (indirect/bounce is always baked). Per-profile so e.g. a Mobile tier can be fully-baked while a desktop tier keeps the sun realtime.\n\n" +
                 "• All Except Sunlight (default): bake direct+shadows for Point/Spot/Area lights, but keep the directional SUN realtime so it casts live shadows on baked + dynamic objects (via Dynamic Shadows On Baked). Best of both.\n" +
                 "• All: bake direct+shadows for every light incl. the sun — the lightmap is the sole light on baked geometry (realtime sun disabled at the first lightmap reveal, so realtime-shadow cost drops immediately — mobile FPS). Light dynamic objects with Light Probes.\n" +
                 "• Off: bake only bounce/sky — every light stays realtime for direct + shadows (mixed/realtime lighting).")]
        public BakeDirectLightMode bakeDirectLight = BakeDirectLightMode.AllExceptSunlight;

        /// <summary>
        /// Runs when the asset is loaded or created. A new asset has version 0 and both legacy
        /// fields at int.MinValue, so it is only stamped, with no tier change and no log.
        /// </summary>
        void OnEnable()
        {
            MigrateSchema();
        }

        // -------------------------------------------------------------
        // Migration of the old Target FPS settings: a profile that had set an
        // FPS gets the Performance Profile tier closest to it.
        //
        // OnEnable fires on every load, so the schema guard is what keeps this
        // idempotent: stamp the schema, then migrate.
        // -------------------------------------------------------------
        void MigrateSchema()
        {
            // Once an asset is stamped at 2, later loads return here, so tiers the user picks
            // after the upgrade are never overwritten.
            if (_pacingSchemaVersion >= PacingSchema) return;

            // Used only to decide whether to log below; it does not affect the stamping.
            bool changed = false;
            // int.MinValue is the field initializer, so it means no old baselineTargetFps was
            // deserialized. Any other value, even 0 or a negative one, counts as a stored FPS and
            // is converted.
            if (_legacyBaselineFps != int.MinValue)
            {
                // Replaces whatever baselineProfile held, including a value set on the asset
                // before the upgrade.
                baselineProfile = TierForLegacyFps(_legacyBaselineFps);
                changed = true;
            }
            if (_legacyRefinementFps != int.MinValue)
            {
                refinementProfile = TierForLegacyFps(_legacyRefinementFps);
                changed = true;
            }
            // The stamp is written whether or not anything was converted, so an asset with no
            // legacy data still passes the guard from then on.
            _pacingSchemaVersion = PacingSchema;
            // Resetting both legacy fields to the sentinel means a rerun, for example after
            // PacingSchema is raised, finds nothing to convert and cannot apply an old FPS a
            // second time.
            _legacyBaselineFps = _legacyRefinementFps = int.MinValue;

            // Only assets that really carried a legacy FPS produce this message; new or
            // already-clean assets stay silent.
            if (changed)
                Debug.Log($"[RuntimeLightbaker] Bake Profile '{name}': Target FPS was migrated back to Performance Profile " +
                          $"tiers (baseline -> {baselineProfile}, refinement -> {refinementProfile}). Each tier now does a " +
                          "FIXED amount of work per frame, so a heavy scene can no longer starve the bake. Re-check these two settings once. [RLBPACE]");
        }

        // The tier whose fixed per-frame load lands nearest a legacy target FPS.
        static PerformanceProfile TierForLegacyFps(int fps)
        {
            // Only exact values match. For example, 60 gives MinimalImpact, 120 gives Background,
            // and 50 matches no case and gives Fast.
            switch (fps)
            {
                case 15:  return PerformanceProfile.LoadingScreen;
                case 30:  return PerformanceProfile.SuperFast;
                case 45:  return PerformanceProfile.Fast;
                case 60:  return PerformanceProfile.MinimalImpact;
                // 90, 120 and 999 fall through together to the gentlest tier.
                case 90:
                case 120:
                case 999:
                          return PerformanceProfile.Background;
                // The fallback covers every value not listed, 0 and negatives included. It is the
                // same tier as the baselineProfile default.
                default:  return PerformanceProfile.Fast;
            }
        }

        // =====================================================
        // Quality (main thread)
        // =====================================================

        [Header("Quality")]
        [Tooltip("Lightmap sharpness — texels per metre. Higher = crisper shadows/detail but slower and more atlas space; lower = faster, fits more objects.")]
        [Range(0.5f, 64f)]
        public float texelsPerUnit = 12f;

        /// <summary>
        /// The default refreshes probes twice, once after each phase. This asset only stores the
        /// choice.
        /// </summary>
        [Tooltip("When Reflection Probes re-render to pick up the bake. Disabled = never; After Full Bake = once at the end; After Baseline And Refinement = an early + a final refresh.")]
        public ReflectionProbeRefresh reflectionProbeRefresh = ReflectionProbeRefresh.AfterBaselineAndRefinement;

        // =====================================================
        // Baseline bake (the fast first phase)
        // =====================================================

        [Header("Baseline bake")]
        [Tooltip("Light bounces (GI) during the fast BASELINE phase. 1 (default) = direct + a single bounce — cheapest, for a quick usable result; the refinement phase adds the rest.")]
        [Range(0, 4)]
        public int baselineMaxBounces = 1;

        /// <summary>
        /// The minimum of 1 keeps the Inspector from turning the baseline off. Refinement below
        /// allows 0. Range limits only the Inspector, not values set from script.
        /// </summary>
        [Tooltip("Passes in the quick first phase for a usable result fast. Keep low (~6) — refinement polishes it afterwards.")]
        [Range(1, 64)]
        public int baselineConvergencePasses = 6;

        /// <summary>
        /// Fast is both this default and the fallback tier TierForLegacyFps uses for an unmatched
        /// FPS.
        /// </summary>
        [Tooltip("How hard the fast FIRST phase pushes. Each tier does a FIXED amount of work per frame, so the baseline lands in a predictable time on any scene. Loading Screen is fastest and tanks the frame rate; Background is the gentlest.")]
        public PerformanceProfile baselineProfile = PerformanceProfile.Fast;

        /// <summary>
        /// By default the baseline appears once at its end, while refinement reveals every 4
        /// seconds. The two phases have separate cadences.
        /// </summary>
        [Tooltip("How the first-phase result appears. When Finished (default) pops it in at the end; Every 1/2/4 Seconds reveals it as it converges.")]
        public ReinjectMode baselineProgressiveMode = ReinjectMode.WhenFinished;

        /// <summary>
        /// Min(0.01) keeps the distance positive in the Inspector. Nothing here makes it at least
        /// finalDenoiseMaxDistance; the defaults go from 1.5 to 0.5.
        /// </summary>
        [Tooltip("Denoise reach in metres at the BASELINE reveal — WIDE to smooth the coarse result. Lerps down to Refinement's Final Denoise Max Distance as the lightmap converges. (Pass count is on the BakeOrchestrator, shared by both ends.)")]
        [Min(0.01f)]
        public float baselineDenoiseMaxDistance = 1.5f;

        // =====================================================
        // Refinement bake (the polish phase)
        // =====================================================

        [Header("Refinement bake")]
        [Tooltip("Light bounces (GI) during the REFINEMENT phase — the final quality. 2 (default) fills shadowed corners; higher = brighter enclosed areas but slower. Should be >= Baseline Max Bounces.")]
        [Range(0, 4)]
        public int refinementMaxBounces = 2;

        /// <summary>
        /// Unlike baselineConvergencePasses, 0 is in range here, so refinement can be left out from
        /// the Inspector.
        /// </summary>
        [Tooltip("Extra background passes after the baseline to clean up noise and seams. 0 = skip refinement (faster, grainier).")]
        [Range(0, 64)]
        public int refinementConvergencePasses = 12;

        /// <summary>
        /// The default MinimalImpact is also the tier a legacy 60 FPS migrates to.
        /// </summary>
        [Tooltip("How hard the slower REFINEMENT phase pushes while the game runs. This phase lasts minutes, so it is the one worth keeping gentle — Minimal Impact or Background barely dent the frame rate.")]
        public PerformanceProfile refinementProfile = PerformanceProfile.MinimalImpact;

        /// <summary>
        /// Separate from baselineProgressiveMode, so each phase can reveal at its own rate.
        /// </summary>
        [Tooltip("How often the background polish is shown. Every 4 Seconds (default) is a good balance; When Finished shows only the final clean result.")]
        public ReinjectMode refinementProgressiveMode = ReinjectMode.Every4Seconds;

        /// <summary>
        /// Min(0.01) stops a zero or negative distance from being set in the Inspector. The two
        /// distances are stored with no check on their order.
        /// </summary>
        [Tooltip("Denoise reach in metres at the END of refinement — SHARP so converged detail isn't over-blurred. The denoise lerps from Baseline Denoise Max Distance down to this across the refinement passes.")]
        [Min(0.01f)]
        public float finalDenoiseMaxDistance = 0.5f;

        // ----- legacy -----

        [HideInInspector, SerializeField, UnityEngine.Serialization.FormerlySerializedAs("baselineTargetFps")]
        int _legacyBaselineFps = int.MinValue;
        /// <summary>
        /// FormerlySerializedAs lets assets saved with the old refinementTargetFps field
        /// deserialize into this one, and HideInInspector keeps it out of the UI. Its value is read
        /// only by MigrateSchema.
        /// </summary>
        [HideInInspector, SerializeField, UnityEngine.Serialization.FormerlySerializedAs("refinementTargetFps")]
        int _legacyRefinementFps = int.MinValue;

        // =====================================================
        // Directional lightmaps (how baked light DIRECTION is stored)
        // =====================================================

        [Header("Directional")]
        [Tooltip("How baked lightmaps store light DIRECTION (so normal-mapped surfaces respond to the bake).\n\n" +
                 "• Dominant Light Direction (default): true per-texel dominant direction from the full GI bake — highest quality; no-dominant texels fall back to the surface normal. Costs a little extra bake memory + shading; verify a WebGL build on-device.\n" +
                 "• Sun Dir: one direction toward the sun — cheap, WebGL-safe; correct under the sun only.\n" +
                 "• Surface Normal: direction = each texel's normal — cheap head-on normal-map response, no GI direction.\n" +
                 "• Off: no direction map (color-only) — saves ~33% lightmap memory; no normal-map response.")]
        public DirectionalLightMode directionalLightMode = DirectionalLightMode.DominantLightDirection;

        /// <summary>
        /// This flag and bakeDirectLight are independent fields. The asset does not reconcile them
        /// when bakeDirectLight is All.
        /// </summary>
        [Tooltip("After baking, switch the sun to realtime so it casts moving shadows on baked + dynamic objects. Off if your sun is already realtime. Ignored when Bake Direct Light is All.")]
        public bool dynamicShadowsOnBaked = true;

        /// <summary>
        /// The default OneCenterPoint is the cheaper of the two modes that still bake emissive
        /// light.
        /// </summary>
        [Tooltip("How glowing (emissive) surfaces bake. One Center Point (default) = each emitter lights the scene and casts one hard shadow per face — fast and WebGL-safe. Adaptive Strip = several shadow samples along the emitter's long axis for a soft, length-aware shadow (slower; count adaptive, capped by Emitter Max Samples Per Emitter); lights equally bright. Off = emissive surfaces contribute no baked light at all — fastest (disables the whole emissive-surface bake; their material may still glow visually).")]
        public EmissiveShadowMode emissiveShadowMode = EmissiveShadowMode.OneCenterPoint;

        // =====================================================
        // Anti-aliasing (lightmap edge supersampling)
        // =====================================================

        [Header("Anti-aliasing")]
        [Tooltip("UV-jitter SUPERSAMPLING: anti-aliases jagged lightmap edges (e.g. a bright rim against dark sky). The baseline bakes un-jittered (center); refinement re-rasters the G-buffer at a cycle of sub-texel offsets so the per-texel running mean averages them — free in memory, no extra passes. Cost: it disables the convergence-freeze during refinement (so every jitter tap lands), which roughly doubles refinement trace work — only while this is ON. ON by default. ⚠\uFE0F Any coverage supersampling samples edge texels slightly toward gaps, so on a thin back-lit wall/door it can mildly increase through-gap bleed — turn it OFF on such a scene's profile (or trim that scene's Indirect Light Multiplier). Use a MULTIPLE of 4 refinement passes (>= 4) for a balanced 4-tap — a non-multiple leaves a small net sub-texel shift. Verify a WebGL build on-device after enabling.")]
        public bool uvJitterSupersample = true;

        /// <summary>
        /// The Range caps the jitter at half a texel, so the 0.5 default is already the strongest
        /// setting the Inspector allows.
        /// </summary>
        [Tooltip("Sub-texel jitter magnitude in TEXELS. 0.5 (default) = strongest edge softening; 0.25 = a subtler 2×-density rotated grid. Higher = softer edges but more toward-gap bleed at thin walls; lower = subtler AA. Needs UV Jitter Supersample on.")]
        [Range(0f, 0.5f)]
        public float uvJitterTexels = 0.5f;
    }
}
