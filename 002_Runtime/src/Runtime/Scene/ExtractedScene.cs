using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using RuntimeLightbaker.Accel;
using RuntimeLightbaker.Bake;
using RuntimeLightbaker.Cache;
using RuntimeLightbaker.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace RuntimeLightbaker.Scene
{
    /// <summary>
    /// Per-object CPU intermediate: world-space verts, flattened tris with raw submesh indices, and a
    /// per-object BVH over them, plus the local-space snapshot they were built from (released by
    /// <see cref="FreeTraceGeometry"/> once no longer needed).
    /// </summary>
    public sealed class ExtractedMesh
    {
        public string name;
        public bool castsShadows;

        // ---- this object's lightmap texel scale (1.0 = unchanged; >1 = more texels) ----
        public float scaleInLightmap = 1f;

        // ---- LOD handling (set at ingest) ----
        public bool excludeFromTracing;   // baked, but kept out of the trace geometry
        public bool occluderOnly;         // shadow-caster only
        public int lodLevel;              // LOD level of this renderer (0 = base)

        // ---- flattened world-space mesh ----
        public Vector3[] worldVerts;
        public Vector3[] worldNormals;          // null if the mesh has no normals
        public (int a, int b, int c, int subMesh)[] tris;

        // ---- per-object BVH built on the ingest workers ----
        public Bvh.Node[] bvh;
        public int bvhMaxDepth;

        public Bounds worldBounds;           // == bvh root bbMin/bbMax
        public Material[] submeshMaterials;
        public int[] submeshGlobalMatId;     // index into the merged material list

        /// <summary>Majority winding of the triangles relative to the authored vertex normals:
        /// -1 when more triangles disagree than agree, otherwise +1.</summary>
        public float meshWindingParity = 1f;

        public UnityEngine.Renderer renderer;   // source renderer

        public Mesh mesh;

        // ---- UV2 lightmap coords ----
        public bool hasUV2;
        public Vector2 uv2Min, uv2Max;

        // ---- world surface area (summed by the worker while it walks every triangle) ----
        public float worldSurfaceArea;

        public Vector2[] uv0;

        // ---- local-space snapshot ----
        internal Vector3[] localVerts;
        internal Vector3[] localNormals;
        internal Matrix4x4 m2w, normalMatrix;
        internal List<(int a, int b, int c, int subMesh)> trisList;
        internal bool wasCached;
        internal Bvh.Node[] cachedBlasLocal;

        /// <summary>
        /// Release the per-mesh geometry (world/local verts and normals, triangles, BVH, uv0 and
        /// cached local BLAS) once it is no longer needed.
        /// </summary>
        public void FreeTraceGeometry()
        {
            worldVerts = null;
            worldNormals = null;
            tris = null;
            bvh = null;
            uv0 = null;
            localVerts = null;
            localNormals = null;
            trisList = null;
            // Also leaves the readback memo untouched; arrays shared through it stay alive until
            // ClearLocalMemo.
            cachedBlasLocal = null;
        }
    }

    /// <summary>
    /// Acquires one <see cref="UnityEngine.Renderer"/>'s mesh on the CPU (<see cref="AcquireOnMainThread"/>,
    /// main thread) and builds world-space verts/triangles + per-object BVH on a worker
    /// (<see cref="BuildJob"/>). Mesh-only readbacks are memoized per <see cref="UnityEngine.Mesh"/>
    /// so renderers sharing a mesh read it back once.
    /// </summary>
    public static class MeshExtraction
    {
        /// <summary>
        /// Main thread: returns the persistent-cache entry if one exists; otherwise snapshots the
        /// local verts, normals, uv0, UV2 bounds and triangle list for the worker job
        /// (<see cref="BuildJob"/>). Returns null if the mesh is missing or unreadable.
        /// </summary>
        public static ExtractedMesh AcquireOnMainThread(SceneScanner.Target target)
        {
            Mesh mesh = target.mesh;
            if (mesh == null)
            {
                return null;
            }

            // A persistent-cache hit skips the readback memo entirely and is later refit rather
            // than rebuilt (see AcquireAndSchedule).
            if (MeshCacheReader.TryGet(mesh, out CachedMesh cached))
            {
                return CachedMeshHydrator.Build(target, cached);
            }

            LocalMeshData local = GetOrReadLocalMesh(mesh, target.renderer);
            if (local == null)
            {
                return null;
            }

            ExtractedMesh em = new ExtractedMesh
            {
                name = target.renderer.name,
                castsShadows = target.castsShadows,
                excludeFromTracing = target.excludeFromTracing,
                occluderOnly = target.occluderOnly,
                lodLevel = target.lodLevel,
                scaleInLightmap = target.scaleInLightmap,
                localVerts = local.verts,
                localNormals = local.normals,
                uv0 = local.uv0,
                m2w = target.renderer.transform.localToWorldMatrix,
                submeshMaterials = target.renderer.sharedMaterials,
                renderer = target.renderer,
                mesh = mesh,
                hasUV2 = local.hasUV2,
                uv2Min = local.uv2Min,
                uv2Max = local.uv2Max,
            };
            em.normalMatrix = em.m2w.inverse.transpose;
            // This list is the memoized template, shared by every extract of the same mesh.
            // BuildJob copies it before use, so it must never be modified through this reference.
            em.trisList = local.trisTemplate;

            return em;
        }

        /// <summary>Forget all memoized mesh readbacks (readable and unreadable).</summary>
        public static void ClearLocalMemo()
        {
            s_localMemo.Clear();
            s_unreadableMemo.Clear();
        }

        /// <summary>Memo of the renderer-invariant, mesh-only readbacks: readable meshes map to their
        /// <see cref="LocalMeshData"/>; unreadable meshes are remembered so their warning fires once
        /// per mesh. Cleared by <see cref="ClearLocalMemo"/>.</summary>
        private static readonly Dictionary<Mesh, LocalMeshData> s_localMemo = new Dictionary<Mesh, LocalMeshData>();
        private static readonly HashSet<Mesh> s_unreadableMemo = new HashSet<Mesh>();

        private sealed class LocalMeshData
        {
            public Vector3[] verts;
            public Vector3[] normals;
            public bool hasUV2;
            public Vector2 uv2Min, uv2Max;
            public Vector2[] uv0;
            public List<(int a, int b, int c, int subMesh)> trisTemplate;
        }

        /// <summary>Main-thread readback with memoization. Returns null only for an unreadable mesh
        /// (warned about once per mesh).</summary>
        private static LocalMeshData GetOrReadLocalMesh(Mesh mesh, UnityEngine.Renderer rendererForWarning)
        {
            if (s_localMemo.TryGetValue(mesh, out LocalMeshData cached))
                return cached;
            // Unreadable meshes are remembered so the warning below logs once per mesh, not once
            // per renderer.
            if (s_unreadableMemo.Contains(mesh))
                return null;

            if (!mesh.isReadable)
            {
                s_unreadableMemo.Add(mesh);
                Debug.LogWarning($"[RuntimeLightbaker] Skipping '{(rendererForWarning != null ? rendererForWarning.name : "?")}' — mesh '{mesh.name}' is not Read/Write enabled, so its geometry can't be extracted on the CPU. Enable Read/Write in the model import settings. (Click to select.)", rendererForWarning != null ? rendererForWarning.gameObject : null);
                return null;
            }

            LocalMeshData md = new LocalMeshData
            {
                verts = mesh.vertices,
                normals = mesh.normals,
                uv0    = mesh.uv,
                hasUV2 = mesh.HasVertexAttribute(VertexAttribute.TexCoord1),
                uv2Min = Vector2.zero,
                uv2Max = Vector2.one,
            };

            if (md.hasUV2)
            {
                Vector2[] uv2All = mesh.uv2;
                float absMax = 0f;
                Vector2 uv2Min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
                Vector2 uv2Max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
                for (int i = 0; i < uv2All.Length; i++)
                {
                    absMax = Mathf.Max(absMax, Mathf.Max(Mathf.Abs(uv2All[i].x), Mathf.Abs(uv2All[i].y)));
                    uv2Min = Vector2.Min(uv2Min, uv2All[i]);
                    uv2Max = Vector2.Max(uv2Max, uv2All[i]);
                }
                // With no UV2 entries the running min/max would still be ±infinity, so the
                // defaults are kept.
                if (uv2All.Length > 0)
                {
                    md.uv2Min = uv2Min;
                    md.uv2Max = uv2Max;
                }
                // Warns when any UV2 coordinate lies more than 8 units from the origin.
                if (absMax > 8f)
                {
                    Debug.LogWarning($"[RuntimeLightbaker] Mesh '{mesh.name}' UV2 spans a very large range " +
                                     $"(max |uv2|={absMax:F1}); the packer remaps the used extent, but extreme " +
                                     "ranges hurt texel-density uniformity.");
                }
            }

            int sm = mesh.subMeshCount;
            // Summed as long so several large submesh index counts cannot overflow before the
            // division. For example, 3 submeshes of 900 indices give capacity 901.
            long triCount = 0;
            for (int s = 0; s < sm; ++s)
                triCount += mesh.GetIndexCount(s);

            List<(int a, int b, int c, int subMesh)> trisTemplate = new List<(int, int, int, int)>((int)(triCount / 3 + 1));
            for (int s = 0; s < sm; ++s)
            {
                int[] idx = mesh.GetTriangles(s);
                for (int f = 0; f + 2 < idx.Length; f += 3)
                    trisTemplate.Add((idx[f], idx[f + 1], idx[f + 2], s));
            }
            md.trisTemplate = trisTemplate;

            // Verts, normals, uv0 and the triangle template are shared by every later extract of
            // this mesh until ClearLocalMemo runs.
            s_localMemo[mesh] = md;
            return md;
        }

        /// <summary>Worker: flatten the local triangle soup into world space and build the per-object BVH.</summary>
        public static IEnumerator BuildJob(ExtractedMesh em)
        {
            int vn = em.localVerts.Length;
            Matrix4x4 m = em.m2w;

            em.worldVerts = new Vector3[vn];
            // 1 << 14 = 16384. The mask test yields whenever the index is a multiple of 16384,
            // including index 0. So 40000 vertices yield at 0, 16384 and 32768.
            const int yieldStride = 1 << 14;
            for (int v = 0; v < vn; ++v)
            {
                em.worldVerts[v] = m.MultiplyPoint3x4(em.localVerts[v]);
                if ((v & (yieldStride - 1)) == 0)
                    yield return null;
            }
            // Normals are used only when there is one per vertex; otherwise worldNormals stays
            // null.
            if (em.localNormals != null && em.localNormals.Length == vn)
            {
                Matrix4x4 nm = em.normalMatrix;
                em.worldNormals = new Vector3[vn];
                for (int v = 0; v < vn; ++v)
                {
                    // The inverse-transpose does not preserve length, hence the normalize.
                    em.worldNormals[v] = Vector3.Normalize(nm.MultiplyVector(em.localNormals[v]));
                    if ((v & (yieldStride - 1)) == 0)
                        yield return null;
                }
            }

            // Copy of the shared memo template, so the build never touches the list other extracts
            // of the same mesh read.
            List<(int a, int b, int c, int subMesh)> tris = new List<(int, int, int, int)>(em.trisList);
            double area = 0;
            Vector3[] wv = em.worldVerts;
            Vector3[] lv = em.localVerts;
            Vector3[] ln = em.localNormals;
            bool haveNormals = ln != null && ln.Length == vn;
            long windingVote = 0;
            if (tris != null)
            for (int t = 0; t < tris.Count; ++t)
            {
                var tri = tris[t];
                // The cross-product magnitude is the parallelogram area, so half of it is the
                // triangle area. For example, legs of 1 and 1 give 0.5. Summed in double to limit
                // rounding over many triangles.
                area += 0.5 * Vector3.Cross(wv[tri.a] - wv[tri.b], wv[tri.c] - wv[tri.a]).magnitude;
                if (haveNormals)
                {
                    // The vote is taken in local space, so a mirroring transform in m2w does not
                    // flip the parity. A triangle whose dot product is exactly 0 votes neither
                    // way, and an overall tie yields +1.
                    Vector3 geo = Vector3.Cross(lv[tri.b] - lv[tri.a], lv[tri.c] - lv[tri.a]);
                    float agree = Vector3.Dot(geo, ln[tri.a] + ln[tri.b] + ln[tri.c]);
                    if (agree > 0f) windingVote++;
                    else if (agree < 0f) windingVote--;
                }
                if ((t & (yieldStride - 1)) == 0)
                    yield return null;
            }
            em.worldSurfaceArea = (float)area;
            em.meshWindingParity = windingVote < 0 ? -1f : 1f;

            Bvh.Node[] result = null;
            IEnumerator build = Bvh.BuildChunked(em.worldVerts, tris, r => result = r);
            while (build.MoveNext())
                yield return null;

            em.bvh = result;
            em.bvhMaxDepth = Bvh.MaxDepth(result);
            em.tris = tris.ToArray();   // the BVH leaves store indices as ranges into this exact list
            if (result != null)
                // a degenerate mesh can produce an empty node array
                if (result.Length != 0) { Bounds b = new Bounds(); b.SetMinMax(result[0].bbMin, result[0].bbMax); em.worldBounds = b; }

            // release the local-space snapshot now that world verts/normals are built
            em.localVerts = null;
            em.localNormals = null;
            em.trisList = null;
        }
    }

    /// <summary>
    /// Coordinator for CPU-side scene ingestion: acquires meshes on the main thread
    /// (<see cref="MeshExtraction.AcquireOnMainThread"/>) within a per-call time budget and submits
    /// the world-space build + BVH work (or the cache-hit refit) to an <see cref="IBakeJobScheduler"/>.
    /// </summary>
    public sealed class SceneIngest : System.IDisposable
    {
        private readonly IBakeJobScheduler _scheduler;

        private IReadOnlyList<SceneScanner.Target> _targets;
        private List<ExtractedMesh> _results;
        private System.Action _onAllComplete;

        private int _acquireCursor;
        private int _remaining;

        public SceneIngest(RuntimeLightbaker.Threading.BakeThreadBias bias = RuntimeLightbaker.Threading.BakeThreadBias.Efficiency)
        {
            _scheduler = BakeSchedulers.Create(bias);
        }

        /// <summary>Name of the scheduler backend in use.</summary>
        public string BackendName => _scheduler.BackendName;

        /// <summary>True iff the scheduler runs jobs on a worker thread.</summary>
        public bool IsParallel => _scheduler.IsParallel;

        /// <summary>Jobs scheduled but not yet pumped to completion.</summary>
        public int Pending => _scheduler.PendingJobs;

        /// <summary>The underlying scheduler.</summary>
        public IBakeJobScheduler Scheduler => _scheduler;

        /// <summary>
        /// Start building extracts for <paramref name="targets"/> into <paramref name="results"/>.
        /// <paramref name="onAllComplete"/> fires once every target has been processed (immediately
        /// when there are none).
        /// </summary>
        public void Ingest(IReadOnlyList<SceneScanner.Target> targets, List<ExtractedMesh> results,
                           System.Action onAllComplete)
        {
            _targets = targets;
            _results = results;
            _onAllComplete = onAllComplete;
            _acquireCursor = 0;
            // Every target decrements this exactly once, either when acquisition returns null or
            // when its job completes. onAllComplete fires when it reaches zero. Jobs still running
            // from an earlier ingest would decrement the new count, so start a new ingest only
            // after onAllComplete.
            _remaining = targets?.Count ?? 0;

            if (_remaining == 0)
            {
                _targets = null;
                onAllComplete?.Invoke();
            }
        }

        /// <summary>
        /// Acquire remaining targets on the main thread until <paramref name="frameBudgetMs"/> is
        /// spent (at least one per call), then spend what's left of the budget (minimum 0.5 ms)
        /// pumping scheduled worker jobs.
        /// </summary>
        public void Pump(float frameBudgetMs)
        {
            var sw = Stopwatch.StartNew();

            if (_targets != null && _acquireCursor < _targets.Count)
            {
                do
                {
                    AcquireAndSchedule(_targets[_acquireCursor]);
                    _acquireCursor++;
                    // budget is checked after each item, so every call acquires at least one target
                }
                while (_acquireCursor < _targets.Count && sw.Elapsed.TotalMilliseconds <= frameBudgetMs);

                // Clearing _targets stops acquisition; scheduled jobs keep being pumped on later
                // calls.
                if (_acquireCursor >= _targets.Count)
                    _targets = null;
            }

            double remainingMs = frameBudgetMs - sw.Elapsed.TotalMilliseconds;
            // A 0.5 ms floor keeps jobs progressing even when acquisition overran the budget. For
            // example, a 2 ms budget with 3 ms spent acquiring still pumps for 0.5 ms.
            _scheduler.Pump(remainingMs > 0.5 ? (float)remainingMs : 0.5f);
        }

        private void AcquireAndSchedule(SceneScanner.Target target)
        {
            ExtractedMesh em = MeshExtraction.AcquireOnMainThread(target);
            if (em == null)
            {
                // A missing or unreadable mesh counts as processed, so completion is not held up
                // by it.
                if (--_remaining == 0)
                    _onAllComplete?.Invoke();
                return;
            }

            // a cache-hit mesh runs a refit job; a miss builds the BVH in world space.
            System.Collections.IEnumerator job = em.wasCached ? CachedMeshHydrator.RefitJob(em) : MeshExtraction.BuildJob(em);
            _scheduler.Schedule(job, () =>
            {
                // Results are appended in job completion order, not target order.
                _results.Add(em);
                if (--_remaining == 0)
                    _onAllComplete?.Invoke();
            });
        }

        public void Dispose()
        {
            _scheduler.Dispose();
        }
    }
}
