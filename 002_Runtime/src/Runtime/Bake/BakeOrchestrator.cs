using System;
using System.Collections;
using System.Collections.Generic;
using RuntimeLightbaker.Cache;
using RuntimeLightbaker.Gpu;
using RuntimeLightbaker.Materials;
using RuntimeLightbaker.Scene;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RuntimeLightbaker.Bake
{
    /// <summary>
    /// Runs the bake pipeline: scan, ingest, GPU scene, atlases, the progressive baseline and
    /// refinement passes, and the publish (denoise, dilate, encode, inject). One bake runs at a time;
    /// registered roots queue their baselines nearest-first, then their refinements.
    /// </summary>
    [AddComponentMenu("Runtime Lightbaker/RLB Bake Orchestrator")]
    [DisallowMultipleComponent]
    public sealed class BakeOrchestrator : MonoBehaviour
    {
        [Tooltip("Bake the whole scene (or every registered root) on Start.")]
        public bool bakeOnStart = true;
        [Tooltip("Queued roots bake nearest to this camera first. Empty = the main camera.")]
        public Camera priorityCamera;
        [Tooltip("Show the baked lightmaps on the baked renderers.")]
        public bool showLightmaps = true;
        [Tooltip("Sky light multiplier; takes effect at the next bake.")]
        public float skyIntensity = 1f;
        [Tooltip("Only renderers on these layers are baked.")]
        public LayerMask cullingMask = -1;
        [Tooltip("The bake knobs. Empty = defaults.")]
        public RLBRenderSettings renderSettings;
        [Tooltip("The sun. Empty = RenderSettings.sun, else the first directional light.")]
        public Light sun;
        [Tooltip("The bake profile. Empty = defaults; takes effect at the next bake.")]
        [SerializeField] private LightbakeProfile activeProfile;

        public LightbakeProfile ActiveProfileSlot { get { return activeProfile; } set { activeProfile = value; } }

        public int minTraceTriangles => Settings.minTraceTriangles;
        public float minTraceBoundsSize => Settings.minTraceBoundsSize;
        public LodHandling lodHandling => Settings.lodHandling;
        public bool cacheMaterialTransparency => Settings.cacheMaterialTransparency;

        public IReadOnlyList<Transform> Roots => _roots;
        /// <summary>
        /// Hidden roots don't count, because Waiting is false while their root is inactive.
        /// </summary>
        public bool IsDone => _current == null && !BaselineWaiting && _refineQueue.Count == 0;
        public bool CanRebakeNow => _current == null || _current.baselineDone;
        public float BaselineBakeProgress => _current == null ? (BaselineWaiting ? 0f : 1f)
            : _current.baselineDone ? 1f : _current.BaselineProgress;
        public float RefinementBakeProgress => _current == null ? (BaselineWaiting ? 0f : 1f)
            : _current.baselineDone ? _current.RefinementProgress : 0f;
        /// <summary>
        /// Counts only active root requests. Whole-scene and selection requests are excluded by the
        /// root != null filter.
        /// </summary>
        public int PendingBaselineRoots => _baselineQueue.FindAll(r => r.root != null && Waiting(r)).Count;
        public int PendingRefineRoots => _refineQueue.FindAll(b => b.request.root != null).Count;
        public int SceneMutationVersion { get; private set; }

        /// <summary>
        /// The four diagonal corners. Refinement pass k uses tap k % 4 scaled by uvJitterTexels, so
        /// k = 5 gives (-1, 1).
        /// </summary>
        private static readonly Vector2[] JitterTaps = { new Vector2(1f, 1f), new Vector2(-1f, 1f), new Vector2(1f, -1f), new Vector2(-1f, -1f) };

        private readonly List<Transform> _roots = new List<Transform>();
        private readonly List<Transform> _hidden = new List<Transform>();
        private readonly List<Request> _baselineQueue = new List<Request>();
        private readonly List<Bake> _refineQueue = new List<Bake>();
        private readonly List<ExtractedMesh> _jobs = new List<ExtractedMesh>();
        private readonly List<Page> _pages = new List<Page>();
        private readonly Dictionary<Renderer, Vector4> _linked = new Dictionary<Renderer, Vector4>();
        private Bake _current;
        private RLBRenderSettings _defaultSettings;
        private LightbakeProfile _defaultProfile;
        private bool _initialized, _capable, _shown = true, _sunOffByBake;
        private ComputeShader _computeShader;
        private TexelBakePass _fragmentPass;
        private GBufferRasterizer _raster;
        private DenoisePass _denoise;
        private DilatePass _dilate;

        /// <summary>
        /// When none is assigned, a default instance is created once and reused.
        /// </summary>
        private RLBRenderSettings Settings => renderSettings != null ? renderSettings
            : _defaultSettings != null ? _defaultSettings : (_defaultSettings = ScriptableObject.CreateInstance<RLBRenderSettings>());
        private LightbakeProfile Profile => activeProfile != null ? activeProfile
            : _defaultProfile != null ? _defaultProfile : (_defaultProfile = ScriptableObject.CreateInstance<LightbakeProfile>());

        /// <summary>
        /// Shared by every request from one BakeAll. onComplete fires once, when remaining reaches
        /// 0.
        /// </summary>
        private sealed class Wave
        {
            public Action<BakeResult> onComplete;
            public int remaining, lightmapCount;
            public bool passBRan;
            public float startTime;
        }

        private sealed class Request
        {
            public Transform root;
            public HashSet<Transform> selection;
            public bool wholeScene;
            public Wave wave;
        }

        private sealed class Page
        {
            public int index;
            public object owner;
            public Texture2D color, dir;
            public readonly List<Renderer> renderers = new List<Renderer>();
        }

        private sealed class Bake
        {
            public Request request;
            public IEnumerator run;
            public bool baselineDone, passBRan, published;
            public int basePasses, refinePasses;
            public ProgressiveBakeScheduler scheduler;
            public BakePacer pacer;
            public SceneIngest ingest;
            public SceneGpuData gpu;
            public ITexelBakePass pass;
            public LightmapEncoder encoder;
            public List<BakeAtlas> atlases = new List<BakeAtlas>();
            public List<AtlasPlacement>[] perAtlas;
            public Page[] pages;
            public RenderTexture[] shared;
            public float nextPublish;

            public float BaselineProgress => scheduler == null ? 0f : Mathf.Clamp01(scheduler.CompletedPasses / Mathf.Max(1, basePasses));
            public float RefinementProgress => scheduler == null || refinePasses == 0 ? 1f
                : Mathf.Clamp01((scheduler.CompletedPasses - basePasses) / refinePasses);
        }

        private void Start()
        {
            if (bakeOnStart) BakeAll();
        }

        public void AddRoot(Transform root, bool bake)
        {
            if (root == null) return;
            if (!_roots.Contains(root)) _roots.Add(root);
            // A bake flag of false only registers the root. The root is not queued again while it
            // is the current bake or already in the baseline queue.
            if (!bake || (_current != null && _current.request.root == root)) return;
            for (int i = 0; i < _baselineQueue.Count; i++)
                if (_baselineQueue[i].root == root) return;
            if (!EnsureInitialized()) return;
            _baselineQueue.Add(new Request { root = root, wave = new Wave { remaining = 1, startTime = Time.realtimeSinceStartup } });
        }

        public bool BakeAll(Action<BakeResult> onComplete = null)
        {
            if (!EnsureInitialized()) return false;
            // Drops every queued and running bake, including roots queued by AddRoot. Their waves
            // never complete.
            CancelAll();
            var wave = new Wave { onComplete = onComplete, startTime = Time.realtimeSinceStartup };
            _roots.RemoveAll(r => r == null);
            if (_roots.Count == 0)
                _baselineQueue.Add(new Request { wholeScene = true, wave = wave });
            else
                foreach (Transform root in _roots)
                    if (root.gameObject.activeInHierarchy)
                        _baselineQueue.Add(new Request { root = root, wave = wave });
            wave.remaining = _baselineQueue.Count;
            // With nothing to bake, the callback fires at once with an empty result and false is
            // returned.
            if (wave.remaining == 0) onComplete?.Invoke(new BakeResult());
            return wave.remaining > 0;
        }

        public bool BakeSelected(GameObject[] objects, Action<BakeResult> onComplete = null)
        {
            if (objects == null || objects.Length == 0 || !EnsureInitialized()) return false;
            var selection = new HashSet<Transform>();
            foreach (GameObject go in objects)
                if (go != null) selection.Add(go.transform);
            if (selection.Count == 0) return false;
            // Pre-empts the running bake. Only a root request is re-queued, and it restarts from
            // the scan. The refine queue is left untouched.
            if (_current != null)
            {
                Release(_current);
                if (_current.request.root != null) _baselineQueue.Add(_current.request);
                _current = null;
            }
            _baselineQueue.Add(new Request
            {
                selection = selection,
                wave = new Wave { onComplete = onComplete, remaining = 1, startTime = Time.realtimeSinceStartup },
            });
            return true;
        }

        private bool EnsureInitialized()
        {
            // Runs once. A failed capability test leaves the orchestrator permanently unable to
            // bake.
            if (_initialized) return _capable;
            _initialized = true;
            RlbLog.Verbose = Settings.verboseLogging;
            if (!CapabilitySelfTest.Run().meetsMinimum)
            {
                Debug.LogError("[RuntimeLightbaker] BakeOrchestrator: this device can't run the runtime bake — no bake will start.", this);
                return _capable = false;
            }
            LightmapSetup.LogVariantGuidance();
            HdrpBakedGiGuard.WarnIfBakedGiWillBeDiscarded();
            if (Settings.renderMode == RLBRenderSettings.RenderMode.ComputeBufferWithHLSLFallback)
            {
                ComputeGateResult gate = ComputeCapabilityGate.Run(Settings.computeForceUnverified);
                // Without a usable compute shader, the fragment TexelBakePass is used.
                _computeShader = gate.usable ? gate.shader : null;
            }
            _raster = new GBufferRasterizer();
            _denoise = new DenoisePass();
            _dilate = new DilatePass();
            if (_computeShader == null) _fragmentPass = new TexelBakePass();
            return _capable = true;
        }

        private void Update()
        {
            for (int i = _hidden.Count - 1; i >= 0; i--)
                if (_hidden[i] == null || _hidden[i].gameObject.activeInHierarchy)
                {
                    Transform root = _hidden[i];
                    _hidden.RemoveAt(i);
                    AddRoot(root, true);
                }
            if (_current == null) StartNext();
            if (_current != null)
            {
                Bake b = _current;
                if (!b.run.MoveNext())
                    Finish(b);
                else if (b.run.Current == (object)b && _baselineQueue.Count > 0)
                {
                    _refineQueue.Add(b);
                    _current = null;
                }
                // Starts the next bake in the same frame.
                if (_current == null) StartNext();
            }
            if (showLightmaps != _shown) ApplyShowLightmaps();
        }

        private void StartNext()
        {
            // Baselines always go before refinements.
            while (_baselineQueue.Count > 0)
            {
                Request next = NearestQueued();
                _baselineQueue.Remove(next);
                if (!Waiting(next))
                {
                    // An inactive root completes its wave with 0 lightmaps and is remembered, so
                    // Update re-queues it once it becomes active.
                    CompleteWave(next.wave, 0, false);
                    if (next.root != null && !_hidden.Contains(next.root)) _hidden.Add(next.root);
                    continue;
                }
                _current = new Bake { request = next };
                _current.run = Run(_current);
                return;
            }
            if (_refineQueue.Count > 0)
            {
                _current = _refineQueue[0];
                _refineQueue.RemoveAt(0);
                // Another bake may have replaced the scene bindings since this one was parked.
                BindScene(_current);
                _current.pacer.NoteResume();
            }
        }

        // A root request waits while its root is active; a hidden one is passed over and remembered.
        private static bool Waiting(Request r) => r.root == null ? r.wholeScene || r.selection != null : r.root.gameObject.activeInHierarchy;
        private bool BaselineWaiting => _baselineQueue.Exists(Waiting);

        private Request NearestQueued()
        {
            Camera cam = priorityCamera != null ? priorityCamera : Camera.main;
            Request best = _baselineQueue[0];
            // With no camera the order is first-in first-out.
            if (cam == null) return best;
            float bestD = float.MaxValue;
            foreach (Request r in _baselineQueue)
            {
                // Whole-scene and selection requests get distance 0, so they win over any root.
                // Ties keep the earlier request because the comparison is strict.
                float d = r.root != null ? (r.root.position - cam.transform.position).sqrMagnitude : 0f;
                if (d < bestD) { bestD = d; best = r; }
            }
            return best;
        }

        private IEnumerator Run(Bake b)
        {
            RLBRenderSettings rs = Settings;
            LightbakeProfile profile = Profile;
            RlbLog.Verbose = rs.verboseLogging;
            bool compute = _computeShader != null;

            // Scan.
            MaterialReader.UseTransparencyCache = rs.cacheMaterialTransparency;
            MaterialReader.ClearTransparencyCache();
            MeshCacheReader.Initialize(rs.useMeshCache);
            List<SceneScanner.Target> targets = SceneScanner.Scan(b.request.root, false, rs.minTraceTriangles, rs.minTraceBoundsSize,
                rs.lodHandling, false, cullingMask.value, rs.traceLodLevel);

            // Ingest.
            _jobs.Clear();
            b.ingest = new SceneIngest(profile.bias);
            bool ingested = false;
            b.ingest.Ingest(targets, _jobs, () => ingested = true);
            float budget = BakeProfile.IngestBudgetMsFor(profile.baselineProfile);
            // The pump result is checked before yielding, so a finished ingest does not cost an
            // extra frame.
            while (!ingested) { b.ingest.Pump(budget); if (!ingested) yield return null; }
            List<ExtractedMesh> charts = ChartsToBake(b.request, rs.missingLightmapUVHandling);

            // The scene for the GPU, with its light table.
            SceneGpuBuilder.Build(_jobs, b.ingest.Scheduler, rs.albedoTileSize, d => b.gpu = d, false,
                rs.colorProperties, rs.albedoTexProperties, rs.useTlas);
            while (b.gpu == null) { b.ingest.Scheduler.Pump(budget); if (b.gpu == null) yield return null; }
            Light sunLight = ResolveSun();
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            RLBEmissiveSurface[] emitters = RLBEmissiveSurface.GatherEmitters();
            foreach (RLBEmissiveSurface e in emitters)
                if (e != null && e.ObbStale()) e.RecomputeObb();
            // Fallback sun direction, used when no sun is resolved.
            Vector4[] table = LightResolver.Build(sunLight, new Vector3(0.3f, -1f, 0.4f).normalized, Color.white, profile.bakeDirectLight,
                Object.FindObjectsByType<Light>(FindObjectsSortMode.None), linear, null,
                RLBAreaLight.GatherSurrogates(), rs.maxLights, BakeCalibration.AreaLightGain,
                emitters, BakeCalibration.EmissiveSurfacesGain, rs.maxEmissiveSurfaces, rs.emitterSamplesPerAspect,
                rs.emitterMaxSamplesPerEmitter, rs.emitterTwoSided, profile.emissiveShadowMode, out int lightCount);
            b.gpu.lightTable = DataTextureArray.Build("RLB_LightTable", table, TextureFormat.RGBAFloat);
            b.gpu.lightCount = lightCount;
            b.pass = compute ? new ComputeTexelBakePass(_computeShader, b.gpu) : (ITexelBakePass)_fragmentPass;
            BindScene(b);

            // Atlases and their G-buffers.
            int res = (int)rs.lightmapResolution;
            List<AtlasPlacement> placements = AtlasPacker.Pack(charts, res, profile.texelsPerUnit, rs.lodTexelMultiplier,
                rs.minChartTexels, BakeProfile.PaddingTexels, rs.maxAtlases, out int atlasCount);
            bool dirAccum = profile.directionalLightMode == DirectionalLightMode.DominantLightDirection;
            b.pass.SetDirectional(dirAccum);
            b.perAtlas = new List<AtlasPlacement>[atlasCount];
            b.pages = new Page[atlasCount];
            for (int i = 0; i < atlasCount; i++)
            {
                b.atlases.Add(new BakeAtlas(res, i, dirAccum, compute));
                b.perAtlas[i] = new List<AtlasPlacement>();
            }
            // The packer's atlasIndex must lie in [0, atlasCount).
            foreach (AtlasPlacement p in placements) b.perAtlas[p.atlasIndex].Add(p);
            for (int i = 0; i < atlasCount; i++) _raster.RasterizeAll(b.perAtlas[i], b.atlases[i]);
            b.encoder = new LightmapEncoder(rs.gpuLightmapCopy, rs.gpuLightmapCopyForceWebGL, rs.matchLightmapEncoding, rs.lightmapEncoding)
            {
                DirMode = profile.directionalLightMode,
            };

            // Baseline, then refinement.
            b.basePasses = profile.baselineConvergencePasses;
            b.refinePasses = profile.refinementConvergencePasses;
            BakeShadeParams baseShade = Shade(rs, profile.baselineMaxBounces, lightCount, false, profile);
            BakeShadeParams refineShade = Shade(rs, profile.refinementMaxBounces, lightCount, true, profile);
            BakeProfile bp = BakeProfile.FromPerformanceProfile(profile.baselineProfile, refineShade, compute);
            // The scheduler converges only after both phases, so the total is the sum of the two
            // pass counts.
            bp.convergencePasses = b.basePasses + b.refinePasses;
            var pacer = b.pacer = new BakePacer(rs) { ComputePath = compute };
            pacer.Arm(profile.baselineProfile, 0);
            b.scheduler = new ProgressiveBakeScheduler(b.atlases, placements, b.pass, bp, baseShade, b.basePasses, pacer, profile.baselineProfile);
            b.scheduler.OnEnterRefinementPass = k =>
            {
                // Runs at the first refinement pass. It publishes the baseline as a phase end,
                // switches the frame budget to the refinement profile, and resets sample counts.
                if (k == 0)
                {
                    Publish(b, profile, rs, true, 0f);
                    RefreshProbes(profile, false);
                    b.baselineDone = b.passBRan = true;
                    pacer.LogPhaseSummary("Baseline");
                    b.scheduler.RetargetFps(profile.refinementProfile, 1, "refinement");
                    BakeProfile rbp = BakeProfile.FromPerformanceProfile(profile.refinementProfile, refineShade, compute);
                    b.scheduler.SetFrameBudget(rbp.tilesPerFrame, rbp.maxFrameMs);
                    foreach (BakeAtlas a in b.atlases) b.pass.ResetSampleCounts(a);
                }
                if (profile.uvJitterSupersample)
                {
                    pacer.NotePoisonFrame();
                    for (int i = 0; i < b.atlases.Count; i++)
                        _raster.RasterizeAll(b.perAtlas[i], b.atlases[i], JitterTaps[k % JitterTaps.Length] * profile.uvJitterTexels);
                }
            };
            // The ReinjectMode value is used as the interval in seconds between progressive
            // publishes.
            b.nextPublish = Time.realtimeSinceStartup + (int)profile.baselineProgressiveMode;
            while (!b.scheduler.Converged)
            {
                bool wasBaseline = !b.baselineDone;
                b.scheduler.Pump();
                bool baselineEnded = wasBaseline && b.baselineDone;
                ReinjectMode mode = b.baselineDone ? profile.refinementProgressiveMode : profile.baselineProgressiveMode;
                // The baseline publish already ran in OnEnterRefinementPass, so this only
                // reschedules the next one.
                if (baselineEnded)
                    b.nextPublish = Time.realtimeSinceStartup + (int)mode;
                else if (mode != ReinjectMode.WhenFinished && Time.realtimeSinceStartup >= b.nextPublish && !b.scheduler.Converged)
                {
                    b.nextPublish = Time.realtimeSinceStartup + (int)mode;
                    Publish(b, profile, rs, false, b.baselineDone ? b.RefinementProgress : 0f);
                }
                // The bake yields itself at the end of its baseline so that queued roots can take over.
                yield return baselineEnded ? (object)b : null;
            }
            Publish(b, profile, rs, true, 1f);
            RefreshProbes(profile, true);
            // The label stays "Baseline" when the loop ended without ever entering refinement.
            pacer.LogPhaseSummary(b.baselineDone ? "Refinement" : "Baseline");
        }

        private List<ExtractedMesh> ChartsToBake(Request request, MissingLightmapUVHandling uvHandling)
        {
            var charts = new List<ExtractedMesh>(_jobs.Count);
            bool warnedGenerate = false;
            foreach (ExtractedMesh em in _jobs)
            {
                // Occluder-only meshes and renderers outside the selection still go into the GPU
                // scene, but they get no chart.
                if (em == null || em.renderer == null || em.occluderOnly || !InSelection(request, em.renderer.transform)) continue;
                if (!em.hasUV2)
                {
                    if (uvHandling == MissingLightmapUVHandling.IgnoreBake) continue;
                    if (uvHandling == MissingLightmapUVHandling.GenerateAsync && !warnedGenerate)
                    {
                        warnedGenerate = true;
                        Debug.LogWarning("[RuntimeLightbaker] Missing Lightmap UV = Generate async: no UV generator is available at runtime — copying non-overlapping UV0 instead.");
                    }
                    // GenerateAsync and the other non-ignore modes all fall back to copying UV0,
                    // if UV0 passes the gate.
                    if (!LightmapUVGate.IsUV0UsableAsLightmap(em.uv0, em.tris, out string reason))
                    {
                        Debug.LogWarning($"[RuntimeLightbaker] '{em.name}' has no UV2 and its UV0 can't stand in: {reason}. Skipped.", em.renderer);
                        continue;
                    }
                    em.mesh.uv2 = em.uv0;
                    em.hasUV2 = true;
                    // The bounds start at ±infinity so the first UV sets both the minimum and the
                    // maximum.
                    em.uv2Min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
                    em.uv2Max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
                    foreach (Vector2 uv in em.uv0) { em.uv2Min = Vector2.Min(em.uv2Min, uv); em.uv2Max = Vector2.Max(em.uv2Max, uv); }
                }
                charts.Add(em);
            }
            return charts;
        }

        private static bool InSelection(Request request, Transform t)
        {
            if (request.selection == null) return true;
            // Walks up the hierarchy, so a selected parent includes all of its descendants. A null
            // selection includes everything.
            for (; t != null; t = t.parent)
                if (request.selection.Contains(t)) return true;
            return false;
        }

        private BakeShadeParams Shade(RLBRenderSettings rs, int bounces, int lightCount, bool refinement, LightbakeProfile profile)
        {
            BakeShadeParams p = BakeShadeParams.Default;
            p.maxBounces = bounces;
            p.gatherRange = rs.gatherMaxDistance;
            p.gatherMinDist = rs.gatherMinDistance;
            p.lightCullThreshold = rs.lightCullThreshold;
            // Refinement with UV jitter uses a freeze threshold of 0; every other case uses the
            // settings value.
            p.freezeEps = refinement && profile.uvJitterSupersample ? 0f : rs.convergenceFreezeEps;
            p.freezeMinSamples = rs.convergenceFreezeMinSamples;
            p.bakeDebug = (float)rs.gatherDebug;
            p.lightCount = lightCount;
            Color sky = RenderSettings.ambientSkyColor;
            // The ambient colour is converted to linear under the linear colour space, to match
            // the light table.
            p.skyColor = QualitySettings.activeColorSpace == ColorSpace.Linear ? sky.linear : sky;
            p.skyIntensity = skyIntensity * BakeCalibration.SkyGain;
            return p;
        }

        private void BindScene(Bake b)
        {
            // Does nothing before the GPU scene is built. A parked bake rebinds through here when
            // it resumes.
            if (b.gpu == null) return;
            if (b.pass is ComputeTexelBakePass c) c.BindScene(b.gpu);
            else SceneGpuBinder.BindGlobals(b.gpu);
        }

        private Light ResolveSun()
        {
            if (sun != null) return sun;
            if (RenderSettings.sun != null) return RenderSettings.sun;
            foreach (Light l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l.type == LightType.Directional) return l;
            return null;
        }

        private void Publish(Bake b, LightbakeProfile profile, RLBRenderSettings rs, bool phaseEnd, float refineT)
        {
            b.pacer.NotePoisonFrame();
            // Only the bake's first publish frees older pages, so its later publishes update its
            // own pages in place.
            if (!b.published) FreePages(b.request);
            Light sunLight = ResolveSun();
            Vector3 sunDir = sunLight != null ? sunLight.transform.forward : Vector3.down;
            // Denoise reach moves from the baseline distance toward the final distance. For
            // example, 2 and 8 at refineT 0.5 give 5.
            float reach = Mathf.Lerp(profile.baselineDenoiseMaxDistance, profile.finalDenoiseMaxDistance, refineT);
            for (int i = 0; i < b.atlases.Count; i++)
            {
                BakeAtlas atlas = b.atlases[i];
                if (atlas.computeAccum) ResolveShared(b, atlas);
                if (rs.denoiseFireflyPrefilter) _denoise.FireflyPrefilter(atlas, rs.denoiseFireflyThreshold);
                // Between phase ends, denoising runs only if progressive reinject is enabled.
                // Dilation runs on every publish.
                if (rs.denoise && (phaseEnd || rs.denoiseProgressiveReinject))
                {
                    _denoise.Run(atlas, rs.denoisePasses, reach, rs.keepMaterialEdgeStop);
                    _denoise.RunDir(atlas, rs.denoisePasses, reach, rs.keepMaterialEdgeStop);
                }
                _dilate.Run(atlas, BakeProfile.PaddingTexels);
                _dilate.RunDir(atlas, BakeProfile.PaddingTexels);
                float exposure = BakeCalibration.ExposureNormalization;
                Page page = b.pages[i];
                if (page == null)
                {
                    // If encoding fails, the page stays null and is tried again at the next
                    // publish.
                    if (!b.encoder.Encode(atlas, exposure, out Texture2D color, out Texture2D dir)) continue;
                    if (dir != null) b.encoder.ResolveDirInto(atlas, dir, sunDir, false);
                    var renderers = new Renderer[b.perAtlas[i].Count];
                    var offsets = new Vector4[renderers.Length];
                    for (int j = 0; j < renderers.Length; j++)
                    {
                        renderers[j] = b.perAtlas[i][j].mesh.renderer;
                        offsets[j] = b.perAtlas[i][j].scaleOffset;
                    }
                    page = b.pages[i] = new Page { color = color, dir = dir, owner = Owner(b.request) };
                    // Null renderers go to the injector, but they are not tracked for freeing or
                    // toggling.
                    page.index = LightmapInjector.InjectAndLink(color, dir, renderers, offsets);
                    _pages.Add(page);
                    for (int j = 0; j < renderers.Length; j++)
                    {
                        if (renderers[j] == null) continue;
                        page.renderers.Add(renderers[j]);
                        _linked[renderers[j]] = offsets[j];
                    }
                }
                else
                {
                    b.encoder.EncodeInto(atlas, page.color, exposure, false);
                    if (page.dir != null) b.encoder.ResolveDirInto(atlas, page.dir, sunDir, false);
                }
                atlas.dirtySincePublish = false;
            }
            // Reveal changes the sun only on the bake's first publish.
            if (!b.published) Reveal(profile, sunLight);
            b.published = true;
            // Newly linked renderers are hidden again while lightmaps are switched off.
            if (!showLightmaps) ApplyShowLightmaps();
        }

        private void ResolveShared(Bake b, BakeAtlas atlas)
        {
            var cs = (ComputeTexelBakePass)b.pass;
            if (b.shared == null) b.shared = new RenderTexture[b.atlases.Count * 4];
            // Four RTs per atlas: slots s and s+1 are the accum pair, s+2 and s+3 the dir pair.
            // For example, atlas 2 uses slots 8 to 11.
            int s = atlas.atlasIndex * 4;
            // Created on the first publish. The dir slots are created even when the atlas has no
            // dir state.
            if (b.shared[s] == null)
            {
                for (int k = 0; k < 4; k++)
                    b.shared[s + k] = BakeRtFactory.Create(atlas.resolution, atlas.resolution, RenderTextureFormat.ARGBHalf, "RLB_PublishAccum", false, 0, true);
                atlas.AttachSharedAccum(b.shared[s], b.shared[s + 1]);
                if (atlas.dirAccumState != null) atlas.AttachSharedDirAccum(b.shared[s + 2], b.shared[s + 3]);
            }
            // Copies the compute buffer into AccumRead so denoise, dilate and encode can read an
            // RT.
            cs.ResolveAccum(atlas.accumState, atlas.AccumRead, atlas.resolution);
            if (atlas.dirAccumState != null) cs.ResolveAccum(atlas.dirAccumState, atlas.DirAccumRead, atlas.resolution);
        }

        /// <summary>
        /// A selection request owns its pages through the Request itself, so each selection bake
        /// owns a distinct set.
        /// </summary>
        private static object Owner(Request r) => r.wholeScene ? null : r.root != null ? (object)r.root : r;

        // A bake's first publish frees the slots of the bakes before it: all of them for the whole
        // scene, the root's own and the selective ones whose renderers all lie under it for a root,
        // the selective ones whose renderers all lie in it for a selection.
        private void FreePages(Request request)
        {
            // The getter returns a copy, so changes take effect only when it is assigned back
            // below.
            LightmapData[] maps = LightmapSettings.lightmaps;
            for (int i = _pages.Count - 1; i >= 0; i--)
            {
                Page page = _pages[i];
                if (!request.wholeScene && page.owner != Owner(request)
                    && !(page.owner is Request && page.renderers.TrueForAll(r => r == null
                        || (request.root != null ? r.transform.IsChildOf(request.root) : InSelection(request, r.transform))))) continue;
                _pages.RemoveAt(i);
                if (maps != null && page.index >= 0 && page.index < maps.Length && maps[page.index] != null)
                {
                    // The slot stays in place with its textures nulled, so other pages keep valid
                    // indices.
                    maps[page.index].lightmapColor = null;
                    maps[page.index].lightmapDir = null;
                }
                foreach (Renderer r in page.renderers)
                    if (r != null && r.lightmapIndex == page.index) { r.lightmapIndex = -1; _linked.Remove(r); }
                if (page.color != null) Destroy(page.color);
                if (page.dir != null) Destroy(page.dir);
            }
            LightmapSettings.lightmaps = maps;
        }

        private void Reveal(LightbakeProfile profile, Light sunLight)
        {
            if (sunLight == null) return;
            // With All, the sun's direct light is in the lightmap, so the sun is switched off. The
            // flag lets a later bake switch it back on.
            if (profile.bakeDirectLight == BakeDirectLightMode.All)
            {
                if (!sunLight.enabled) return;
                sunLight.enabled = false;
                _sunOffByBake = true;
                SceneMutationVersion++;
                return;
            }
            if (!profile.dynamicShadowsOnBaked) return;
            // The sun is re-enabled only if a bake switched it off. A sun the user disabled stays
            // off.
            if (_sunOffByBake && !sunLight.enabled)
            {
                sunLight.enabled = true;
                SceneMutationVersion++;
            }
            _sunOffByBake = false;
            if (sunLight.shadows == LightShadows.None)
            {
                sunLight.shadows = LightShadows.Soft;
                SceneMutationVersion++;
            }
        }

        private static void RefreshProbes(LightbakeProfile profile, bool end)
        {
            // With Disabled there is never a refresh. After the baseline, only
            // AfterBaselineAndRefinement refreshes; at the end, every other mode does.
            if (profile.reflectionProbeRefresh == ReflectionProbeRefresh.Disabled
                || (!end && profile.reflectionProbeRefresh != ReflectionProbeRefresh.AfterBaselineAndRefinement)) return;
            foreach (ReflectionProbe probe in Object.FindObjectsByType<ReflectionProbe>(FindObjectsSortMode.None))
                probe.RenderProbe();
        }

        private void ApplyShowLightmaps()
        {
            _shown = showLightmaps;
            foreach (Page page in _pages)
                foreach (Renderer r in page.renderers)
                {
                    if (r == null || !_linked.TryGetValue(r, out Vector4 so)) continue;
                    r.lightmapIndex = _shown ? page.index : -1;
                    // The stored offset is reapplied in case the renderer's value was changed in
                    // the meantime.
                    r.lightmapScaleOffset = so;
                }
        }

        private void Finish(Bake b)
        {
            _current = null;
            int count = 0;
            // Counts the pages that were actually injected. Atlases whose encode failed add
            // nothing.
            foreach (Page p in b.pages ?? new Page[0]) if (p != null) count++;
            Release(b);
            MeshCacheReader.Release();
            CompleteWave(b.request.wave, count, b.passBRan);
        }

        private void CompleteWave(Wave wave, int lightmaps, bool passBRan)
        {
            wave.lightmapCount += lightmaps;
            wave.passBRan |= passBRan;
            // The result is reported only once the wave's last request finishes.
            if (--wave.remaining > 0) return;
            wave.onComplete?.Invoke(new BakeResult
            {
                lightmapCount = wave.lightmapCount,
                elapsedSeconds = Time.realtimeSinceStartup - wave.startTime,
                passBRan = wave.passBRan,
            });
        }

        private void Release(Bake b)
        {
            foreach (BakeAtlas a in b.atlases) a.Dispose();
            b.atlases.Clear();
            // The shared publish RTs are freed here, because Dispose detaches them from the
            // atlases first.
            if (b.shared != null)
                foreach (RenderTexture rt in b.shared)
                    if (rt != null) { rt.Release(); Object.DestroyImmediate(rt); }
            if (b.pass is ComputeTexelBakePass c) c.Dispose();
            b.encoder?.Dispose();
            if (b.gpu != null) { b.gpu.Dispose(); SceneGpuBinder.UnbindGlobals(); }
            b.ingest?.Dispose();
        }

        private void CancelAll()
        {
            if (_current != null) Release(_current);
            foreach (Bake b in _refineQueue) Release(b);
            _current = null;
            _refineQueue.Clear();
            _baselineQueue.Clear();
        }

        private void OnDestroy()
        {
            CancelAll();
            _fragmentPass?.Dispose();
            _raster?.Dispose();
            _denoise?.Dispose();
            _dilate?.Dispose();
        }
    }
}
