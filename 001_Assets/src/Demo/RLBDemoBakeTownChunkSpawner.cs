using System.Collections.Generic;
using RuntimeLightbaker.Bake;
using UnityEngine;

namespace RuntimeLightbaker.Demo
{
    /// <summary>
    /// BAKE-ONLY (A/B variant): keep a roaming ring of town chunks around a camera and tell the
    /// <see cref="BakeOrchestrator"/> about each one, so every chunk becomes its own incremental-bake ROOT
    /// (via <see cref="BakeOrchestrator.AddRoot"/>). Chunks that leave view are hidden, not destroyed.
    ///
    /// Paired with <see cref="RLBDemoBlockTownGenerator"/>, which this component drives: the generator
    /// produces ONE town area; this component stamps that same town at each chunk centre, seeded from the
    /// chunk coordinate so a chunk regenerates identically every time.
    ///
    /// Setup:
    /// - Add this component on a GameObject; it requires <see cref="RLBDemoBlockTownGenerator"/> and grabs
    ///   (or warns about) a <see cref="BakeOrchestrator"/>.
    /// - Optionally point <see cref="targetCamera"/> at a camera; otherwise <see cref="Camera.main"/> is used.
    /// - Hit Play: chunks spawn around the camera and bake incrementally.
    /// - Move the camera: chunks behind fall out of <see cref="despawnDistance"/> and are hidden,
    ///   new chunks ahead spawn and bake, chunks coming back into range are shown again.
    ///
    /// Safe to leave in the project: does nothing unless a scene instantiates it.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RLBDemoBlockTownGenerator))]
    public class RLBDemoBakeTownChunkSpawner : MonoBehaviour
    {
        [Header("References (auto-found if left empty)")]
        public Camera targetCamera;
        public RuntimeLightbaker.Bake.BakeOrchestrator orchestrator;
        public RLBDemoBlockTownGenerator generator;

        [Tooltip("Optional: the clay-mode toggle. When clay mode is ON, freshly-spawned chunks are clayed too.")]
        public RLBDemoClayModeToggle clayMode;

        [Header("Streaming")]
        [Tooltip("Chunk size in units (the town area per chunk). The generator's area is forced to match this.")]
        public float chunkSize = 75f;

        [Tooltip("Spawn EVERY chunk whose CENTRE is within this distance of the camera. On startup this fills " +
                 "the whole radius at once — with a small chunkSize that's several chunks. Larger = more chunks " +
                 "alive (heavier bake).")]
        public float spawnDistance = 150f;

        [Tooltip("HIDE a chunk (SetActive false — it stays built + baked, not destroyed) once the camera is " +
                 "farther than this from its centre. MUST be > Spawn Distance (hysteresis) so a chunk near the " +
                 "boundary doesn't show/hide every tick.")]
        public float despawnDistance = 225f;

        [Tooltip("How often (seconds) to re-evaluate which chunks should exist.")]
        public float checkInterval = 0.25f;

        [Tooltip("Base seed; each chunk mixes in its grid coordinate, so a chunk always regenerates identically.")]
        public int seedBase = 12345;

        [Tooltip("Bake each chunk as its own root (the point of the test). Off = spawn geometry only, no baking.")]
        public bool bakeChunks = true;

        private readonly Dictionary<Vector2Int, Transform> _chunks = new Dictionary<Vector2Int, Transform>();
        private float _timer;
        private bool _warned;

        private void Awake()
        {
            if (generator == null)
            {
                generator = GetComponent<RLBDemoBlockTownGenerator>();
            }

            if (orchestrator == null)
            {
                // Only this GameObject is searched, not the whole scene. Without a baker here,
                // chunks are spawned unbaked.
                orchestrator = GetComponent<BakeOrchestrator>();
            }

            if (targetCamera == null)
            {
                targetCamera = Camera.main;
            }

            if (clayMode == null)
            {
                clayMode = FindFirstObjectByType<RLBDemoClayModeToggle>();
            }

            // We drive chunk baking; the orchestrator's own startup bake would fight it.
            if (orchestrator != null)
            {
                orchestrator.bakeOnStart = false;
                // An existing priority camera is left as is; only an empty one gets ours.
                if (orchestrator.priorityCamera == null)
                {
                    orchestrator.priorityCamera = targetCamera;
                }
            }

            // The generator builds ONE town; turn its own build off and force its area to
            // our chunk size so a chunk's footprint matches its streaming radius.
            if (generator != null)
            {
                // These must be set in Awake, before Start's first Evaluate calls Populate.
                // areaSize is copied once, so changing chunkSize later does not resize the
                // generator.
                generator.generateOnStart = false;
                generator.drawFarEdgeRoads = false; // per-chunk roads would leak past the chunk edge
                generator.areaSize = chunkSize;
            }
        }

        private void Start()
        {
            Evaluate();
        }

        private void Update()
        {
            // Scaled time: while timeScale is 0 no chunks are shown, hidden or spawned.
            _timer += Time.deltaTime;
            if (_timer < checkInterval)
            {
                return;
            }
            // Resetting to zero drops any overshoot, so checks come at least checkInterval apart.
            _timer = 0f;
            Evaluate();
        }

        private void Evaluate()
        {
            if (targetCamera == null)
            {
                targetCamera = Camera.main;
                if (targetCamera == null)
                {
                    return;
                }
            }

            if (generator == null)
            {
                return;
            }

            if (bakeChunks && orchestrator == null && !_warned)
            {
                Debug.LogWarning("[RLBDemoBakeTownChunkSpawner] No BakeOrchestrator found — spawning geometry only " +
                                 "(no baking). Add a BakeOrchestrator to this GameObject to test AddRoot/RemoveRoot.", this);
                _warned = true;
            }

            Vector3 cam = targetCamera.transform.position;

            // 1) Hide any chunk that's drifted past the despawn radius (kept above the spawn radius).
            float despawnLimit = Mathf.Max(despawnDistance, spawnDistance + 1f);
            foreach (KeyValuePair<Vector2Int, Transform> kv in _chunks)
            {
                Transform t = kv.Value;
                // Skips chunks destroyed elsewhere and ones already hidden.
                if (t == null || !t.gameObject.activeSelf)
                {
                    continue;
                }

                if (PlanarDist(cam, ChunkCentre(kv.Key)) > despawnLimit)
                {
                    t.gameObject.SetActive(false); // hide, don't destroy — keeps its bake
                }
            }

            // 2) Spawn every chunk whose centre is within the spawn radius (brings back hidden ones).
            int range = Mathf.CeilToInt(spawnDistance / Mathf.Max(1f, chunkSize)) + 1;
            // Centres sit at multiples of chunkSize, so rounding finds the nearest centre. For
            // example, x 100 with size 75 gives 1.33, so column 1.
            int cx = Mathf.RoundToInt(cam.x / chunkSize);
            int cz = Mathf.RoundToInt(cam.z / chunkSize);

            for (int dx = -range; dx <= range; dx++)
            {
                for (int dz = -range; dz <= range; dz++)
                {
                    Vector2Int key = new Vector2Int(cx + dx, cz + dz);
                    if (PlanarDist(cam, ChunkCentre(key)) > spawnDistance)
                    {
                        continue;
                    }

                    if (_chunks.TryGetValue(key, out Transform existing))
                    {
                        // A known chunk is only re-enabled. It is not re-added as a root and keeps
                        // its bake.
                        Show(existing);
                    }
                    else
                    {
                        Spawn(key);
                    }
                }
            }
        }

        private void Spawn(Vector2Int key)
        {
            GameObject go = new GameObject($"TownChunk_{key.x}_{key.y}");
            go.transform.position = ChunkCentre(key);

            // The same key always yields the same seed, so a chunk rebuilds identically.
            generator.Populate(go.transform, MixSeed(seedBase, key));

            // Clay-mode awareness: a freshly-built chunk would render with its own colors even while the
            // global clay toggle is on. Clay it now so it matches the rest of the scene.
            if (clayMode != null)
            {
                clayMode.ApplyClayTo(go);
            }

            // Registered before AddRoot, so later Evaluate passes never spawn this key twice.
            _chunks[key] = go.transform;

            if (bakeChunks && orchestrator != null)
            {
                orchestrator.AddRoot(go.transform, true);
            }
        }

        private void Show(Transform t)
        {
            if (t == null || t.gameObject.activeSelf)
            {
                return;
            }

            t.gameObject.SetActive(true);

            // Clay-mode awareness: a chunk that was hidden, not destroyed, may carry materials that no longer
            // match the current toggle state. Refresh its materials to match.
            if (clayMode != null)
            {
                clayMode.ApplyClayTo(t.gameObject);
            }
        }

        private Vector3 ChunkCentre(Vector2Int k)
        {
            // Centres lie on y = 0. Only X/Z distance is compared, so camera height never affects
            // streaming.
            return new Vector3(k.x * chunkSize, 0f, k.y * chunkSize);
        }

        private static float PlanarDist(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        private static int MixSeed(int b, Vector2Int k)
        {
            // Overflow wraps instead of throwing. * binds tighter than ^, so each step is
            // (h*397)^k. For example, seed 12345 and key (1,0) give (12345*397 ^ 1)*397 =
            // 1945682708.
            unchecked
            {
                int h = b;
                h = h * 397 ^ k.x;
                h = h * 397 ^ k.y;
                return h;
            }
        }

        private void OnDrawGizmosSelected()
        {
            Camera cam = targetCamera != null ? targetCamera : Camera.main;
            if (cam == null)
            {
                return;
            }

            Vector3 c = cam.transform.position;
            c.y = 0f;
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(c, spawnDistance);
            Gizmos.color = Color.red;
            // Shows the configured despawnDistance, not the raised limit Evaluate may use.
            Gizmos.DrawWireSphere(c, despawnDistance);
        }
    }
}
