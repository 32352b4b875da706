/*
 * Stores the bake configuration as a Unity asset edited in the Inspector. Each public field is a
 * serialized setting with a default initializer. Header attributes group the fields, and Range and
 * Min attributes limit the Inspector sliders. The class has no methods, so it only holds values,
 * and their meaning is decided by whatever reads the asset. It declares four nested enums for mode
 * choices, and Unity saves each enum field as its integer value.
 */
using System;
using UnityEngine;

namespace RuntimeLightbaker.Bake
{
    /// <summary>
    /// The user-facing bake knobs. Create via Assets ▸ Create ▸ Runtime Lightbaker ▸ Render Settings.
    /// </summary>
    [CreateAssetMenu(menuName = "Runtime Lightbaker/Render Settings", fileName = "RLBRenderSettings")]
    public sealed class RLBRenderSettings : ScriptableObject
    {
        /// <summary>
        /// The Range and Min attributes in this class only shape Inspector sliders. A script that
        /// assigns a field directly, or a hand-edited asset, can hold values outside those bounds,
        /// so any reader that needs a range must clamp for itself.
        /// </summary>
        [Header("Render Mode")]
        [Tooltip("How the bake runs on the GPU. 'Compute Buffer With HLSL Fallback' (default) dispatches the trace as a compute kernel with the accumulator in a compute buffer — no double-buffer copies, converged texels retire instantly — wherever the device passes a startup self-test, and automatically falls back to the proven fragment/HLSL path everywhere else (WebGL always uses the fallback). 'Pure HLSL' forces the fragment path on every device.")]
        public RenderMode renderMode = RenderMode.ComputeBufferWithHLSLFallback;
        [Tooltip("Testing only: skip the compute self-test gates and force the compute path wherever the API claims compute support. If lightmaps come out black or wrong with this on, the device lied about its support — leave OFF.")]
        public bool computeForceUnverified = false;

        [Header("Pacing")]
        [Tooltip("How the bake decides how much work to do per frame. Closed Loop Target Fps (default) measures the real frame rate and adjusts to hold the Bake Profile's Target FPS. Fixed Tiles Per Frame disables the measurement and always dispatches Fixed Tiles Per Frame — use it to benchmark, or to reproduce a bug.")]
        public PacingMode pacingMode = PacingMode.PerformanceProfileTier;
        /// <summary>
        /// Range(1, 512) bounds the slider, so the Inspector cannot produce zero tiles per frame.
        /// The default of 32 lies inside that range.
        /// </summary>
        [Tooltip("Fixed Tiles Per Frame mode only: how many bake tiles to dispatch each frame, always. Ignored in Closed Loop."), Range(1, 512)]
        public int pacingFixedTiles = 32;
        /// <summary>
        /// Unity saves enum fields as their underlying integers. Because PacingMode has no explicit
        /// values, inserting or reordering members changes what existing assets mean, and new
        /// members belong at the end.
        /// </summary>
        public enum PacingMode { PerformanceProfileTier, FixedTilesPerFrame }

        [Header("LODs")]
        [Tooltip("LOD0 Only = fastest; only the top level gets a lightmap and lower LODs use Light Probes. Bake All LODs = every level gets its own lightmap (bigger, slower).")]
        public LodHandling lodHandling = LodHandling.BakeAllLods;
        /// <summary>
        /// Range(0.1f, 1f) keeps the Inspector slider away from zero. The default of 0.5 is the
        /// "half detail" case named in the tooltip.
        /// </summary>
        [Tooltip("Detail of lower LOD levels vs the top one — lower saves space and time on far-away geometry. 1 = full detail, 0.5 = half. Bake All LODs only."), Range(0.1f, 1f)]
        public float lodTexelMultiplier = 0.5f;
        /// <summary>
        /// The field is an int with float Range bounds, so Unity draws an integer slider from 0 to
        /// 7. The default of 3 selects the fourth level when counting from 0.
        /// </summary>
        [Tooltip("Which LOD level casts the shadows. 0 = sharpest contact shadows but heaviest; higher = a lower-poly, faster occluder with slightly softer shadows. Bake All LODs only."), Range(0f, 7f)]
        public int traceLodLevel = 3;

        [Header("Bake")]
        [Tooltip("What to do with meshes that have no lightmap UVs. Copy UV0 (default) reuses the texture UVs or generates a layout; Ignore skips the mesh; Generate always builds fresh UVs.")]
        public MissingLightmapUVHandling missingLightmapUVHandling = MissingLightmapUVHandling.CopyNonOverlappingUV0;
        /// <summary>
        /// Each LightmapResolution member carries its edge length as its value, so casting to int
        /// gives the sheet size directly. For example, the default Res512 casts to 512.
        /// </summary>
        [Tooltip("Atlas sheet size. Bigger packs more objects per sheet (fewer sheets). NOT the sharpness knob — that's Texels Per Unit. Raise only if big surfaces look blurry.")]
        public LightmapResolution lightmapResolution = LightmapResolution.Res512;
        /// <summary>
        /// This is an integer slider, so any whole number from 16 to 128 is allowed. Nothing here
        /// restricts it to powers of two.
        /// </summary>
        [Tooltip("Resolution of each surface's colour tile used for coloured bounce. Higher = more accurate bounce colour, more memory."), Range(16, 128)]
        public int albedoTileSize = 64;
        /// <summary>
        /// maxAtlases and ignoreVramBudget below are stored separately. Both defaults, 128 and
        /// true, are set here and nowhere else in this class.
        /// </summary>
        [Tooltip("Cap on lightmap sheets. Objects that don't fit are left unlit — raise this if some objects come out dark."), Range(1, 512)]
        public int maxAtlases = 128;
        [Tooltip("Always use the full Max Atlases instead of an automatic memory cap (the cap can leave objects unlit, mostly in browsers). Turn off if a low-memory device crashes mid-bake.")]
        public bool ignoreVramBudget = true;

        [Header("Denoise (à-trous)")]
        [Tooltip("Smooths grainy noise while keeping shadow edges and corners crisp. Off = a rawer, grainier result.")]
        public bool denoise = true;
        /// <summary>
        /// This is an integer slider from 1 to 6. With denoise switched off, the pass count is
        /// still saved and keeps its value.
        /// </summary>
        [Tooltip("How hard the denoise works — a single pass count shared by both ends. Diminishing returns past ~4–5 at typical density (the REACH caps the effective radius). Only the reach lerps baseline→final (on the profile)."), Range(1, 6)]
        public int denoisePasses = 4;
        [Tooltip("Firefly prefilter: before denoising, pull any single-texel radiance spike down to its neighbourhood so a stray bright sample (common in a few-sample runtime bake) is REMOVED rather than smeared into a bloom. Cheap (one pass). On by default.")]
        public bool denoiseFireflyPrefilter = true;
        /// <summary>
        /// The float slider runs from 1 to 8 with a default of 2. Following the tooltip's rule, a
        /// texel whose brightest neighbour is 0.5 may reach 2 × 0.5 = 1.0 before it is clamped.
        /// </summary>
        [Tooltip("How far above its brightest neighbour a texel may be before the firefly prefilter clamps it. 2 (default) = allow 2× the local max; lower = more aggressive (kills more, but can dim genuine tight highlights); higher = gentler. Only used when Firefly Prefilter is on."), Range(1f, 8f)]
        public float denoiseFireflyThreshold = 2f;
        [Tooltip("Also denoise the live preview so it looks clean while still refining. The final result is always denoised either way.")]
        public bool denoiseProgressiveReinject = true;
        /// <summary>
        /// This is a plain bool with no dependency on denoise in this class. Both flags are saved
        /// independently.
        /// </summary>
        [Tooltip("Stop the denoise from ever averaging across a MATERIAL boundary (uses the material id packed in the G-buffer). ON (default) prevents one object's lightmap from bleeding a bright/dark streak onto an adjacent object that shares atlas space (cross-island bleed at the wide denoise steps). Turn OFF only on single-material scenes where the masking is pointless — it frees the edge-stop so shadows on that one material stay a touch sharper.")]
        public bool keepMaterialEdgeStop = true;

        [Header("Area lights & Emissive surfaces")]
        [Tooltip("How many glowing-surface light samples the bake includes. A long strip uses several samples along its length (see Emitter Max Samples); each is one light. Lower on weak hardware / WebGL. Extras are skipped."), Range(0, 512)]
        public int maxEmissiveSurfaces = 256;
        /// <summary>
        /// This float slider runs from 0.5 to 8, with a default of 2.0, one sample per two aspect
        /// units in the tooltip's terms. The next field caps the resulting count.
        /// </summary>
        [Tooltip("Adaptive Strip emissive shadows only: how many shadow samples to spread along a long surface (per unit of length-vs-width). Higher = smoother strip shadow but more bake cost. 1 sample per ~this-many aspect units. Ignored by One Center Point / Off."), Range(0.5f, 8f)]
        public float emitterSamplesPerAspect = 2.0f;
        /// <summary>
        /// This is an integer slider from 1 to 16 with a default of 4. It limits the count that
        /// emitterSamplesPerAspect would otherwise derive.
        /// </summary>
        [Tooltip("Adaptive Strip emissive shadows only: hard cap on shadow samples per surface, so a very long tube stays affordable (× lit sides = shadow rays). Higher = smoother long strips but more bake cost. Ignored by One Center Point / Off."), Range(1, 16)]
        public int emitterMaxSamplesPerEmitter = 4;
        [Tooltip("Light emissive surfaces from BOTH faces (a neon tube lights both sides). Off = front face only (cheaper, back face stays dark).")]
        public bool emitterTwoSided = true;

        [Header("Optimization")]
        [Tooltip("Skip meshes with fewer triangles than this — they get no lightmap (fall back to probes/ambient). Raise (50–200) to drop tiny detail meshes and speed up busy scenes.")]
        public int minTraceTriangles = 1;
        /// <summary>
        /// This field is also unbounded in the Inspector. The tooltip names 0 as the value that
        /// bakes everything, and the default is 0.5.
        /// </summary>
        [Tooltip("Skip objects smaller than this (metres) — the biggest saving in prop-heavy scenes. They fall back to probes/ambient. 0 = bake everything.")]
        public float minTraceBoundsSize = 0.5f;
        [Tooltip("Smallest lightmap patch every object gets. Low = tightest packing; higher = crisper small objects but more atlas space."), Range(2, 16)]
        public int minChartTexels = 4;
        [Tooltip("Cache each material's transparent/opaque classification (indexed by the shared material) so the scan and the auto-rebaker don't re-test the same materials thousands of times per tick — a big saving in scenes with many renderers. Leave ON. Turn OFF only if you change a material's blend mode at runtime and need it picked up instantly (the cache otherwise refreshes at the start of each bake).")]
        public bool cacheMaterialTransparency = true;
        [Tooltip("How many lights the bake includes (sun counts as one). Each extra light adds bake time; lights past this are skipped. Lower for faster bakes / weak hardware."), Range(1, 512)]
        public int maxLights = 256;
        /// <summary>
        /// Min(0f) clamps only in the Inspector, so script-assigned negatives can still occur. The
        /// tooltip gives 0 as the off value.
        /// </summary>
        [Tooltip("Skip a light's shadow work where its contribution is tiny — big speedup in scenes with many lights, trading away very faint detail. 0 = off."), Min(0f)]
        public float lightCullThreshold = 0.01f;
        [Tooltip("How far light and colour bleed between surfaces (metres). Shorter = cheaper. Set to roughly your room/scene size.")]
        public float gatherMaxDistance = 15f;
        /// <summary>
        /// Min(0f) applies here, but nothing in this class keeps gatherMinDistance below
        /// gatherMaxDistance. The defaults, 0.25 and 15, satisfy that ordering.
        /// </summary>
        [Tooltip("Treat a gather bounce as OCCLUDED (dark) if it hits geometry CLOSER than this (metres). Cancels the point-blank bounce where two meshes touch / a thin object's edge picks up the lit other side (back-lit door edges, a wall corner). TRADEOFF: a hard near-field AO — darkens ALL tight contacts/crevices. Measured from the ray origin (lifted a tiny fixed amount off the surface). 0 = off."), Min(0f)]
        public float gatherMinDistance = 0.25f;
        /// <summary>
        /// Unity combines attributes from separate lines on the same field, so this slider runs
        /// from 0 to 0.2 with a default of 0.02.
        /// </summary>
        [Tooltip("Stop re-tracing texels once they settle — the biggest bake-time saving. Higher = faster but risks faint leftover noise; 0 = off (slowest, cleanest).")]
        [Range(0f, 0.2f)]
        public float convergenceFreezeEps = 0.02f;
        /// <summary>
        /// This is an integer slider from 2 to 64 with a default of 8, which pairs with the freeze
        /// threshold above.
        /// </summary>
        [Tooltip("How settled a texel must be before it can freeze (above). Higher = safer/cleaner, slightly less speedup.")]
        [Range(2, 64)]
        public int convergenceFreezeMinSamples = 8;

        /// <summary>
        /// Unity serializes string arrays as ordered lists, so the order entered here is kept in
        /// the asset. These defaults fill only newly created assets.
        /// </summary>
        [Header("Material scanning")]
        [Tooltip("Material colour properties to read for the bounce tint (first match wins). Add your shader's colour property if bounced colour looks wrong.")]
        public string[] colorProperties = { "_BaseColor", "_Color", "_BaseColorFactor", "_TintColor", "_Tint" };
        /// <summary>
        /// This list is ordered and serialized the same way as colorProperties. It uses its own
        /// default list of property names.
        /// </summary>
        [Tooltip("Material albedo-texture properties to read (reserved for textured bounce; tint-only for now).")]
        public string[] albedoTexProperties = { "_BaseMap", "_MainTex", "_BaseColorMap", "_BaseColorTexture", "_AlbedoMap", "_Albedo" };

        [Header("Misc")]
        [Tooltip("Speeds up scene loading and removes the need for Read/Write on meshes. Build it via Tools ▸ Runtime Lightbaker ▸ Rebuild Mesh Cache.")]
        public bool useMeshCache = true;
        [Tooltip("Big speedup for loading large scenes. Leave on; turn off only to compare against the older method.")]
        public bool useTlas = true;
        [Tooltip("Faster lightmap updates during the bake where the device supports it. Leave on; turn off if updates look wrong on a platform.")]
        public bool gpuLightmapCopy = true;
        [Tooltip("Browser-only experiment — force the fast update path anyway. Leave off; if lightmaps come out black, this device can't do it.")]
        public bool gpuLightmapCopyForceWebGL = false;
        /// <summary>
        /// LightmapEncodingMode is declared outside this class. The field defaults to AutoDetect.
        /// </summary>
        [Tooltip("Leave on AutoDetect. Only force one if the look is off: FullHDR if the bake is too DARK, RGBM if too BRIGHT.")]
        public LightmapEncodingMode lightmapEncoding = LightmapEncodingMode.AutoDetect;
        [Tooltip("Makes the bake look the same on every Lightmap Encoding preset without changing that setting (changing it re-encodes ALL lightmaps — hours). Leave on.")]
        public bool matchLightmapEncoding = true;

        /// <summary>
        /// These fields hold only bool and enum switches. They have no Range limits because they
        /// take no numeric input.
        /// </summary>
        [Header("Debug")]
        [Tooltip("Show the baked lightmaps on-screen to inspect them. A black tile = that lightmap is empty.")]
        public bool showLightmapUIOverlay = false;
        /// <summary>
        /// This field defaults to Off, whose stored value is 0.
        /// </summary>
        [Tooltip("Diagnostic — leave Off. Classify First Ray colour-codes sky visibility (green = open sky, blue = blocked) to spot light leaks into interiors.")]
        public GatherDebug gatherDebug = GatherDebug.Off;
        [Tooltip("Print detailed timing to the console to see where a slow bake spends its setup. Off keeps the console quiet.")]
        public bool verboseLogging = false;

        [Header("Editor")]
        [Tooltip("Editor-only: makes Play mode preview the runtime bake like a real build. Leave on; turn off only to keep a scene's own editor-baked lighting.")]
        public bool editorPlayModeLightmapFix = true;

        /// <summary>
        /// The explicit values mean saved assets store 0 or 4. Renumbering these members would
        /// change existing assets, but adding a member with a new value would not.
        /// </summary>
        public enum GatherDebug { Off = 0, ClassifyFirstRay = 4 }
        /// <summary>
        /// The values double at each step from 256 to 4096, so each member's integer is its own
        /// edge length.
        /// </summary>
        public enum LightmapResolution { Res256 = 256, Res512 = 512, Res1024 = 1024, Res2048 = 2048, Res4096 = 4096 }
        /// <summary>
        /// There are no explicit values, so ComputeBufferWithHLSLFallback is 0. That makes it both
        /// the enum type's default and the field initializer's value.
        /// </summary>
        public enum RenderMode { ComputeBufferWithHLSLFallback, PureHLSL }
    }
}
