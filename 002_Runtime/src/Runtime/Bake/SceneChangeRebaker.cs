/*
 * Watches the scene and starts a new bake through a BakeOrchestrator once the scene has stayed
 * still for a cooldown after a change. OnEnable records a baseline: the eligible renderers, their
 * transform hashes and the light sums. Update then runs three stages on their own timers: a
 * heavier rescan for renderers entering or leaving the bake set plus a light-count check, a cheap
 * poll of transform and light hashes, and the trigger. Every detected change sets _pending and
 * moves _lastChangeTime forward, so continued edits keep pushing the bake back. While only moves
 * are pending, _transformOnlyChange stays true and a selective bake of the moved renderers and
 * their neighbours is possible. Any other change, or reaching maxSelectiveBeforeFull, forces a
 * full bake.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RuntimeLightbaker.Bake
{
    [AddComponentMenu("Runtime Lightbaker/RLB Scene Change Auto-Rebaker")]
    public sealed class SceneChangeRebaker : MonoBehaviour
    {
        [Header("Re-bake on…")]
        [Tooltip("Re-bake when the sun changes — its rotation, colour, intensity, or on/off state.")]
        public bool directionalLightChange = true;
        [Tooltip("Re-bake when any light changes — moved, recoloured, brightness, range, cone, turned on/off, or added/removed.")]
        public bool anyLightChanges = true;
        [Tooltip("Re-bake when a bakeable object is created or destroyed.")]
        public bool hierarchyChange = true;
        [Tooltip("Re-bake when a bakeable object is turned on or off (without being created or destroyed).")]
        public bool gameObjectToggled = true;
        [Tooltip("Re-bake when a bakeable object is moved, rotated, or scaled. (The camera, dynamic props and particles are ignored.)")]
        public bool objectsTransformed = true;

        [Header("Selective (smart) re-bake")]
        [Tooltip("When only objects moved, re-bake just those objects and their neighbours instead of the whole scene — much faster. Turn off to always re-bake everything.")]
        public bool useSelectiveRebake = true;
        [Tooltip("How far (metres) around a moved object to also re-bake its neighbours, so they pick up its new bounce and drop the old. Raise toward Gather Range if stale glow lingers; lower for speed.")]
        [Range(0f, 50f)] public float neighborPadding = 5f;
        [Tooltip("After this many quick partial re-bakes in a row, do one full re-bake to tidy up the lightmaps and reclaim space partial bakes leave behind.")]
        [Range(1, 100)] public int maxSelectiveBeforeFull = 12;

        [Header("Timing")]
        [Tooltip("How long (seconds) the scene must sit still after a change before the re-bake starts. Raise it to wait longer after you stop editing.")]
        [Range(0.05f, 5f)] public float rebakeCooldown = 0.5f;
        [Tooltip("How often (seconds) to check for moved objects and changed lights. This check is cheap.")]
        [Range(0.02f, 1f)] public float pollInterval = 0.15f;
        [Tooltip("How often (seconds) to re-scan for added or removed objects. This is the heavier check — raise it if it costs too much performance.")]
        [Range(0.1f, 2f)] public float eligibleRescanInterval = 0.5f;
        [Tooltip("Master on/off switch for automatic re-baking.")]
        public bool autoRebake = true;
        [Tooltip("The baker to re-trigger. Leave empty to use the one on this object, or the first one found in the scene.")]
        public BakeOrchestrator orchestrator;
        [Tooltip("How often (seconds) to fully RE-CLASSIFY the eligibility cache. 0 = never (fastest — each renderer is classified once, then reused). Raise it only if you change an object's LAYER, MESH, BakeFlags, or SCALE (across the size floor) at RUNTIME and want the auto-rebaker to notice — those per-object structural changes are otherwise picked up only at the next bake. Moving, toggling, adding/removing objects and light changes are always detected regardless of this.")]
        [Range(0f, 30f)] public float eligibleCacheRefreshSeconds;

        [Header("Diagnostics")]
        [Tooltip("Print to the console which object or light triggered each re-bake, to track down unexpected re-bakes. Turn off once you're done diagnosing.")]
        public bool logChangeSource = true;

        /// <summary>
        /// Filled by RefreshLights, inactive objects included; every reader skips lights that are
        /// null, disabled or inactive in the hierarchy.
        /// </summary>
        private UnityEngine.Light[] _lights;
        /// <summary>
        /// The current bake set, rebuilt from scratch on each RescanEligible; the transform poll,
        /// the neighbour search and the bounds snapshot all walk this list.
        /// </summary>
        private readonly List<Renderer> _eligible = new List<Renderer>();
        /// <summary>
        /// Cached per-renderer classification passed to SceneScanner.CollectEligible; cleared when
        /// the orchestrator's scan settings change or on the refresh timer, and pruned of destroyed
        /// renderers after each rescan.
        /// </summary>
        private readonly Dictionary<Renderer, RuntimeLightbaker.Scene.SceneScanner.CachedEligibility> _eligCache
            = new Dictionary<Renderer, RuntimeLightbaker.Scene.SceneScanner.CachedEligibility>();
        private readonly HashSet<Renderer> _dedupeScratch = new HashSet<Renderer>();
        /// <summary>
        /// Last transform hash per eligible renderer. The poll reports a move only against an
        /// existing entry, and RescanEligible seeds an entry for each newly seen renderer.
        /// </summary>
        private readonly Dictionary<Renderer, long> _xformPrev = new Dictionary<Renderer, long>();
        /// <summary>
        /// World bounds of each renderer when the last bake started, or when it was first seen, so
        /// a selective bake can also refresh neighbours around a moved object's old position.
        /// </summary>
        private readonly Dictionary<Renderer, Bounds> _bakedBounds = new Dictionary<Renderer, Bounds>();
        /// <summary>
        /// Moves collected since the last started bake; cleared only when a bake starts, so moves
        /// seen while the orchestrator cannot bake carry over.
        /// </summary>
        private readonly HashSet<Renderer> _movedRenderers = new HashSet<Renderer>();
        private readonly HashSet<Renderer> _seen = new HashSet<Renderer>();
        /// <summary>
        /// The previous rescan's set, which the next rescan is diffed against.
        /// </summary>
        private readonly HashSet<Renderer> _knownActive = new HashSet<Renderer>();
        /// <summary>
        /// Renderers that left the set but still exist, so a later reappearance counts as a
        /// toggle-on and not as an addition.
        /// </summary>
        private readonly HashSet<Renderer> _inactiveSeen = new HashSet<Renderer>();
        private readonly List<Renderer> _toRemove = new List<Renderer>();
        private RLBAreaLight[] _areaSurrogates;
        /// <summary>
        /// Any hierarchy, toggle or light change clears this and so forces the next bake to be
        /// full; it is reset to true only when a bake actually starts.
        /// </summary>
        private bool _transformOnlyChange = true;
        /// <summary>
        /// Sums of per-light hashes, one for directional lights only and one for all lights plus
        /// area surrogates, so a single comparison per poll covers every light.
        /// </summary>
        private long _dirLightSum, _anyLightSum;
        /// <summary>
        /// Per-light hashes read only by LogLightChanges to name the light that changed; rebuilt
        /// each poll only while logChangeSource is on.
        /// </summary>
        private readonly Dictionary<Light, long> _lightHashPrev = new Dictionary<Light, long>();
        /// <summary>
        /// Lights plus area surrogates found by the last RefreshLights; both searches include
        /// inactive objects.
        /// </summary>
        private int _lightCount;
        private int _selectiveBakesSinceFull;
        private float _lastChangeTime, _lastPollTime, _lastScanTime;
        /// <summary>
        /// When the orchestrator's version differs, the light baselines are re-snapshotted instead
        /// of compared, so whatever bumped the version does not itself trigger a rebake.
        /// </summary>
        private int _lastMutationVersion;
        /// <summary>
        /// Fingerprint of the orchestrator's scan settings from the last rescan; seeded with
        /// int.MinValue before any scan has run.
        /// </summary>
        private int _lastScanCfg = int.MinValue;
        /// <summary>
        /// Starts at 0, so with a refresh period set, the first rescan that happens at least that
        /// many seconds after startup clears the cache.
        /// </summary>
        private float _lastEligCacheClear;
        /// <summary>
        /// _pending marks a change that is waiting out the cooldown. _primed is set at the end of
        /// OnEnable, so the baseline rescan there logs no triggers.
        /// </summary>
        private bool _pending, _primed;

        /// <summary>
        /// Looks for an orchestrator on this object first, then anywhere in the scene, and then
        /// records the baseline that later polls compare against.
        /// </summary>
        private void OnEnable()
        {
            if (orchestrator == null) orchestrator = GetComponent<BakeOrchestrator>();
            if (orchestrator == null) orchestrator = Object.FindFirstObjectByType<BakeOrchestrator>();
            if (orchestrator == null)
                Debug.LogWarning("[RuntimeLightbaker] SceneChangeRebaker: no BakeOrchestrator found — assign one in the inspector. Auto-rebake inactive.");
            // The change flags are discarded because everything found here is new, not a change.
            RescanEligible(out _, out _);
            SnapshotLights();
            _lastMutationVersion = orchestrator != null ? orchestrator.SceneMutationVersion : 0;
            float now = Time.realtimeSinceStartup;
            // All timers start now, so the first rescan, the first poll and any cooldown are
            // measured from the moment of enabling.
            _lastChangeTime = _lastPollTime = _lastScanTime = now;
            _pending = false;
            _transformOnlyChange = true;
            _primed = true;
        }

        private void Update()
        {
            // Nothing runs without an orchestrator or before OnEnable has recorded its baseline.
            if (!autoRebake || orchestrator == null || !_primed) return;
            float now = Time.realtimeSinceStartup;

            int mver = orchestrator.SceneMutationVersion;
            if (mver != _lastMutationVersion)
            {
                SnapshotLights();
                _lastMutationVersion = mver;
            }

            // Heavier stage, at most once per eligibleRescanInterval.
            if (now - _lastScanTime >= eligibleRescanInterval)
            {
                _lastScanTime = now;
                bool hierarchyChanged, toggleChanged;
                RescanEligible(out hierarchyChanged, out toggleChanged);
                // A kind of change counts only when its option is on; either kind also rules out a
                // selective bake.
                if ((hierarchyChange && hierarchyChanged) || (gameObjectToggled && toggleChanged))
                {
                    _lastChangeTime = now;
                    _pending = true;
                    _transformOnlyChange = false;
                }
                // The count covers both searches, e.g. 3 lights before and 4 after a Light is
                // created sets lightCountChanged when either light option is on.
                int lcBefore = _lightCount;
                RefreshLights();
                bool lightCountChanged = (directionalLightChange || anyLightChanges) && (_lightCount != lcBefore);
                if (lightCountChanged && logChangeSource)
                    Debug.Log($"[RuntimeLightbaker] SceneChangeRebaker TRIGGER: bake-relevant light COUNT changed {lcBefore}->{_lightCount} (a Light was added/removed/enabled/disabled). -> full rebake.");
                if (lightCountChanged)
                {
                    _lastChangeTime = now;
                    _pending = true;
                    _transformOnlyChange = false;
                }
            }

            // Cheap stage, at most once per pollInterval.
            if (now - _lastPollTime >= pollInterval)
            {
                _lastPollTime = now;
                if (objectsTransformed)
                {
                    for (int i = 0; i < _eligible.Count; i++)
                    {
                        Renderer r = _eligible[i];
                        if (r == null) continue;
                        long h = XformHash(r.transform);
                        // A renderer without a stored hash only records one below; it is never
                        // reported as moved on that poll.
                        if (_xformPrev.TryGetValue(r, out long old) && h != old)
                        {
                            // Moves leave _transformOnlyChange as it is, so a window that contains
                            // only moves can still bake selectively.
                            _movedRenderers.Add(r);
                            _lastChangeTime = now;
                            _pending = true;
                            if (logChangeSource)
                                Debug.Log($"[RuntimeLightbaker] SceneChangeRebaker TRIGGER: transform moved on '{HierarchyPath(r.transform)}' (xformHash {old}->{h}). -> {(useSelectiveRebake ? "selective" : "full")} rebake.", r);
                        }
                        // Stored on every poll, so a renderer that keeps moving keeps resetting
                        // _lastChangeTime and the bake waits until it stops.
                        _xformPrev[r] = h;
                    }
                }
                if (directionalLightChange || anyLightChanges)
                {
                    LightSums(out long dir, out long any);
                    // Each sum is checked only under its own option. The directional sum is part
                    // of the all-lights sum, so with anyLightChanges on, a sun change is caught
                    // either way.
                    bool lightChanged = (directionalLightChange && dir != _dirLightSum) || (anyLightChanges && any != _anyLightSum);
                    // Logging runs before the hashes are rebuilt below, so it compares against the
                    // previous poll's values.
                    if (lightChanged && logChangeSource)
                        LogLightChanges();
                    if (lightChanged)
                    {
                        _lastChangeTime = now;
                        _pending = true;
                        _transformOnlyChange = false;
                    }
                    _dirLightSum = dir;
                    _anyLightSum = any;
                    if (logChangeSource) RebuildLightHashes();
                }
            }

            // Fires when the orchestrator can bake and no change has been seen for rebakeCooldown
            // seconds; e.g. with 0.5 s, a last change seen at a poll at 10.3 s allows a bake no
            // sooner than 10.8 s.
            if (_pending && orchestrator.CanRebakeNow && now - _lastChangeTime >= rebakeCooldown)
            {
                // Destroyed renderers are dropped first, so both the count test and the selection
                // use only live ones.
                _movedRenderers.RemoveWhere(r => r == null);
                bool started;
                // With maxSelectiveBeforeFull 12, the counter allows values 0 to 11, so twelve
                // selective bakes run and the thirteenth moves-only settle becomes a full BakeAll.
                if (useSelectiveRebake && _transformOnlyChange && _movedRenderers.Count > 0
                    && _selectiveBakesSinceFull < maxSelectiveBeforeFull)
                {
                    GameObject[] objs = BuildSelectionWithNeighbours();
                    Debug.Log($"[RuntimeLightbaker] SceneChangeRebaker: {_movedRenderers.Count} moved object(s) settled → "
                              + $"BakeSelected ({objs.Length} incl. neighbours) [{_selectiveBakesSinceFull + 1}/{maxSelectiveBeforeFull} before a full bake].");
                    started = orchestrator.BakeSelected(objs, null);
                    if (started) _selectiveBakesSinceFull++;
                }
                else
                {
                    Debug.Log("[RuntimeLightbaker] SceneChangeRebaker: scene settled → full BakeAll.");
                    started = orchestrator.BakeAll(null);
                    if (started) _selectiveBakesSinceFull = 0;
                }
                // If the orchestrator refuses to start, nothing retries until another change sets
                // _pending again; the collected moves and a pending full-bake requirement carry
                // over to that attempt.
                _pending = false;
                if (started)
                {
                    _movedRenderers.Clear();
                    _transformOnlyChange = true;
                    // Bounds captured as the bake starts become the old positions that the next
                    // selective bake pads around.
                    SnapshotBakedBounds();
                }
            }
        }

        /// <summary>
        /// Adds every eligible renderer near each moved renderer's current bounds or its bounds at
        /// the last bake, then returns the distinct GameObjects, so several renderers on one object
        /// yield one entry.
        /// </summary>
        private GameObject[] BuildSelectionWithNeighbours()
        {
            var result = new HashSet<Renderer>(_movedRenderers);
            foreach (Renderer r in _movedRenderers)
            {
                if (r == null) continue;
                AddNeighbours(r.bounds, result);
                if (_bakedBounds.TryGetValue(r, out Bounds old)) AddNeighbours(old, result);
            }
            var objs = new HashSet<GameObject>();
            foreach (Renderer r in result)
                if (r != null) objs.Add(r.gameObject);
            var array = new GameObject[objs.Count];
            objs.CopyTo(array);
            return array;
        }

        /// <summary>
        /// Bounds is a struct, so b is a copy and the caller's bounds stay unchanged. Expand grows
        /// the total size, so adding twice the padding widens each side by neighborPadding; e.g.
        /// padding 5 turns a 2 m box into a 12 m box.
        /// </summary>
        private void AddNeighbours(Bounds b, HashSet<Renderer> result)
        {
            b.Expand(neighborPadding * 2f);
            for (int i = 0; i < _eligible.Count; i++)
            {
                Renderer other = _eligible[i];
                if (other == null || result.Contains(other)) continue;
                if (b.Intersects(other.bounds)) result.Add(other);
            }
        }

        /// <summary>
        /// Records the current bounds of every live eligible renderer, overwriting older entries.
        /// </summary>
        private void SnapshotBakedBounds()
        {
            for (int i = 0; i < _eligible.Count; i++)
            {
                Renderer r = _eligible[i];
                if (r != null) _bakedBounds[r] = r.bounds;
            }
        }

        /// <summary>
        /// Rebuilds _eligible from the orchestrator's roots and diffs it against the previous scan
        /// to report additions, destructions and toggles. It also drops cache entries for renderers
        /// that have left.
        /// </summary>
        private void RescanEligible(out bool hierarchyChanged, out bool toggleChanged)
        {
            _eligible.Clear();
            if (orchestrator != null)
            {
                RuntimeLightbaker.Materials.MaterialReader.UseTransparencyCache = orchestrator.cacheMaterialTransparency;
                // Folds the scan settings into one int; when it differs, cached results computed
                // under the old settings are discarded.
                int cfg = orchestrator.minTraceTriangles * 397 ^ orchestrator.minTraceBoundsSize.GetHashCode()
                        ^ ((int)orchestrator.lodHandling << 3) ^ (orchestrator.cullingMask.value << 7);
                if (cfg != _lastScanCfg) { _eligCache.Clear(); _lastScanCfg = cfg; }
                if (eligibleCacheRefreshSeconds > 0f && Time.realtimeSinceStartup - _lastEligCacheClear >= eligibleCacheRefreshSeconds)
                {
                    _eligCache.Clear();
                    _lastEligCacheClear = Time.realtimeSinceStartup;
                }
                _dedupeScratch.Clear();
                var orchRoots = orchestrator.Roots;
                bool anyRootScope = false;
                // Null root entries are skipped; when none is set, CollectEligible is called once
                // with a null root instead.
                for (int i = 0; i < orchRoots.Count; i++) if (orchRoots[i] != null) { anyRootScope = true; break; }
                if (!anyRootScope)
                    RuntimeLightbaker.Scene.SceneScanner.CollectEligible(null, _eligible, _eligCache, _dedupeScratch,
                        orchestrator.minTraceTriangles, orchestrator.minTraceBoundsSize, orchestrator.lodHandling, orchestrator.cullingMask, false);
                else
                    for (int i = 0; i < orchRoots.Count; i++)
                        if (orchRoots[i] != null)
                            RuntimeLightbaker.Scene.SceneScanner.CollectEligible(orchRoots[i], _eligible, _eligCache, _dedupeScratch, orchestrator.minTraceTriangles,
                                orchestrator.minTraceBoundsSize, orchestrator.lodHandling, orchestrator.cullingMask, false);
            }

            _seen.Clear();
            for (int i = 0; i < _eligible.Count; i++)
            {
                Renderer r = _eligible[i];
                if (r == null) continue;
                _seen.Add(r);
                // A newly seen renderer gets its transform and bounds baseline here, so its first
                // poll does not report a move.
                if (!_xformPrev.ContainsKey(r))
                {
                    _xformPrev[r] = XformHash(r.transform);
                    _bakedBounds[r] = r.bounds;
                }
            }
            hierarchyChanged = false;
            toggleChanged = false;
            // A renderer present now but missing from the last scan is a toggle-on if it is found
            // in _inactiveSeen; otherwise it is treated as newly added.
            foreach (Renderer r in _seen)
            {
                if (_knownActive.Contains(r)) continue;
                if (_inactiveSeen.Remove(r))
                {
                    toggleChanged = true;
                    if (_primed && logChangeSource && gameObjectToggled)
                        Debug.Log($"[RuntimeLightbaker] SceneChangeRebaker TRIGGER: '{HierarchyPath(r.transform)}' toggled ON (re-entered the bake set). -> full rebake.", r);
                }
                else
                {
                    hierarchyChanged = true;
                    if (_primed && logChangeSource && hierarchyChange)
                        Debug.Log($"[RuntimeLightbaker] SceneChangeRebaker TRIGGER: bake-eligible renderer ADDED or DESTROYED ('{(r == null ? "<destroyed>" : HierarchyPath(r.transform))}'). -> full rebake.", r);
                }
            }
            // A renderer from the last scan that is missing now is parked in _inactiveSeen while
            // it still exists. It counts as destroyed when Unity's null check reports it gone.
            foreach (Renderer r in _knownActive)
            {
                if (_seen.Contains(r)) continue;
                if (r != null)
                {
                    _inactiveSeen.Add(r);
                    toggleChanged = true;
                    if (_primed && logChangeSource && gameObjectToggled)
                        Debug.Log($"[RuntimeLightbaker] SceneChangeRebaker TRIGGER: '{HierarchyPath(r.transform)}' toggled OFF (left the bake set). -> full rebake.", r);
                }
                else
                {
                    hierarchyChanged = true;
                    if (_primed && logChangeSource && hierarchyChange)
                        Debug.Log($"[RuntimeLightbaker] SceneChangeRebaker TRIGGER: bake-eligible renderer ADDED or DESTROYED ('{(r == null ? "<destroyed>" : HierarchyPath(r.transform))}'). -> full rebake.", r);
                }
            }
            // The current set becomes the baseline for the next diff.
            _knownActive.Clear();
            foreach (Renderer r in _seen) _knownActive.Add(r);

            // Renderers that left the set lose their hash and bounds, so if they return they get a
            // fresh baseline instead of a false move.
            _toRemove.Clear();
            foreach (KeyValuePair<Renderer, long> kv in _xformPrev)
                if (!_seen.Contains(kv.Key)) _toRemove.Add(kv.Key);
            for (int i = 0; i < _toRemove.Count; i++) { _xformPrev.Remove(_toRemove[i]); _bakedBounds.Remove(_toRemove[i]); }

            _toRemove.Clear();
            // Keys are gathered into _toRemove first because a collection cannot be changed while
            // it is being enumerated.
            foreach (Renderer r in _inactiveSeen)
                if (r == null) _toRemove.Add(r);
            for (int i = 0; i < _toRemove.Count; i++) _inactiveSeen.Remove(_toRemove[i]);
            _toRemove.Clear();
            foreach (KeyValuePair<Renderer, RuntimeLightbaker.Scene.SceneScanner.CachedEligibility> kv in _eligCache)
                if (kv.Key == null) _toRemove.Add(kv.Key);
            for (int i = 0; i < _toRemove.Count; i++) _eligCache.Remove(_toRemove[i]);
        }

        /// <summary>
        /// Because inactive objects are included, _lightCount changes only when lights are created
        /// or destroyed; enabling or disabling one shows up in the sums from LightSums.
        /// </summary>
        private void RefreshLights()
        {
            _lights = Object.FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            _areaSurrogates = Object.FindObjectsByType<RLBAreaLight>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            _lightCount = _lights.Length + (_areaSurrogates != null ? _areaSurrogates.Length : 0);
        }

        private void SnapshotLights()
        {
            RefreshLights();
            LightSums(out _dirLightSum, out _anyLightSum);
            RebuildLightHashes();
        }

        /// <summary>
        /// Reduces position, rotation and lossy scale to one weighted sum, quantised to 1/64 steps;
        /// e.g. position (1,0,0), identity rotation and unit scale give 1 + 4·7 + 6·13 = 107, times
        /// 64 = 6848.
        /// </summary>
        private static long XformHash(Transform t)
        {
            var p = t.position; var r = t.rotation; var s = t.lossyScale;
            double h = p.x + p.y * 2d + p.z * 3d
                     + (r.x + r.y * 2d + r.z * 3d + r.w * 4d) * 7
                     + (s.x + s.y * 2d + s.z * 3d) * 13;
            return (long)(h * 64.0);
        }

        /// <summary>
        /// Adds one quantised weighted term per enabled, active light to anyLight, and directional
        /// lights also to dirLight. Area surrogates use a fixed 39 in place of the type term and
        /// add only to anyLight. Both sums are zero before _lights is filled.
        /// </summary>
        private void LightSums(out long dirLight, out long anyLight)
        {
            dirLight = 0;
            anyLight = 0;
            if (_lights == null) return;
            for (int i = 0; i < _lights.Length; i++)
            {
                Light l = _lights[i];
                if (l == null || !l.enabled || !l.gameObject.activeInHierarchy) continue;
                var pos = l.transform.position;
                var fwd = l.transform.forward;
                var c = l.color;
                double h = (int)l.type * 13.0 + l.intensity * 17.0 + (c.r + c.g * 2 + c.b * 3) * 19.0
                           + l.range * 23.0 + l.spotAngle * 29.0 + l.innerSpotAngle * 31.0
                           + (pos.x + pos.y * 2 + pos.z * 3) * 37.0
                           + (fwd.x + fwd.y * 2 + fwd.z * 3) * 41.0
                           + l.bounceIntensity * 43.0
                           + (l.useColorTemperature ? l.colorTemperature : 0.0) * 0.01;
                long lh = (long)(h * 64.0);
                anyLight += lh;
                if (l.type == UnityEngine.LightType.Directional) dirLight += lh;
            }
            if (_areaSurrogates != null)
                for (int i = 0; i < _areaSurrogates.Length; i++)
                {
                    RLBAreaLight a = _areaSurrogates[i];
                    if (a == null || !a.enabled || !a.gameObject.activeInHierarchy) continue;
                    var pos = a.transform.position;
                    var fwd = a.transform.forward;
                    var c = a.color;
                    double h = 39.0 + a.intensity * 17.0 + (c.r + c.g * 2 + c.b * 3) * 19.0
                               + a.range * 23.0 + (a.areaSize.x + a.areaSize.y) * 29.0
                               + (pos.x + pos.y * 2 + pos.z * 3) * 37.0
                               + (fwd.x + fwd.y * 2 + fwd.z * 3) * 41.0
                               + a.bounceIntensity * 43.0
                               + (a.useColorTemperature ? a.colorTemperature : 0.0) * 0.01;
                    anyLight += (long)(h * 64.0);
                }
        }

        /// <summary>
        /// Uses the same formula as a light's term in LightSums, so per-light values can point to
        /// the light whose term changed.
        /// </summary>
        private static long LightHash(Light l)
        {
            var pos = l.transform.position;
            var fwd = l.transform.forward;
            var c = l.color;
            double h = (int)l.type * 13.0 + l.intensity * 17.0 + (c.r + c.g * 2 + c.b * 3) * 19.0
                       + l.range * 23.0 + l.spotAngle * 29.0 + l.innerSpotAngle * 31.0
                       + (pos.x + pos.y * 2 + pos.z * 3) * 37.0
                       + (fwd.x + fwd.y * 2 + fwd.z * 3) * 41.0
                       + l.bounceIntensity * 43.0
                       + (l.useColorTemperature ? l.colorTemperature : 0.0) * 0.01;
            return (long)(h * 64.0);
        }

        /// <summary>
        /// Only enabled, active lights are recorded, so a missing entry later means the light was
        /// added or switched on.
        /// </summary>
        private void RebuildLightHashes()
        {
            _lightHashPrev.Clear();
            if (_lights == null) return;
            for (int i = 0; i < _lights.Length; i++)
            {
                Light l = _lights[i];
                if (l == null || !l.enabled || !l.gameObject.activeInHierarchy) continue;
                _lightHashPrev[l] = LightHash(l);
            }
        }

        /// <summary>
        /// Reports recorded lights that are now null, disabled or inactive as off, recorded lights
        /// whose hash moved as changed, and enabled lights with no entry as added.
        /// </summary>
        private void LogLightChanges()
        {
            foreach (KeyValuePair<Light, long> kv in _lightHashPrev)
            {
                Light l = kv.Key;
                if (l == null || !l.enabled || !l.gameObject.activeInHierarchy)
                {
                    Debug.Log($"[RuntimeLightbaker] SceneChangeRebaker TRIGGER: light '{(l == null ? "<destroyed>" : HierarchyPath(l.transform))}' turned OFF or removed. -> full rebake.", l);
                    continue;
                }
                if (LightHash(l) != kv.Value)
                    Debug.Log($"[RuntimeLightbaker] SceneChangeRebaker TRIGGER: light '{HierarchyPath(l.transform)}' property changed (intensity/colour/rotation/range/cone/temperature/bounce). -> full rebake.", l);
            }
            if (_lights == null) return;
            for (int i = 0; i < _lights.Length; i++)
            {
                Light l = _lights[i];
                if (l == null || !l.enabled || !l.gameObject.activeInHierarchy) continue;
                if (!_lightHashPrev.ContainsKey(l))
                    Debug.Log($"[RuntimeLightbaker] SceneChangeRebaker TRIGGER: light '{HierarchyPath(l.transform)}' turned ON or added. -> full rebake.", l);
            }
        }

        /// <summary>
        /// Builds a 'Root/Child/Leaf' path by prepending each parent's name; used only in log
        /// messages.
        /// </summary>
        private static string HierarchyPath(Transform t)
        {
            if (t == null) return "<null>";
            var sb = new StringBuilder(t.name);
            for (Transform p = t.parent; p != null; p = p.parent)
                sb.Insert(0, p.name + "/");
            return sb.ToString();
        }
    }
}
