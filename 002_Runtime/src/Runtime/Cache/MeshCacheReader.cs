using System;
using System.Collections.Generic;
using UnityEngine;

namespace RuntimeLightbaker.Cache
{
    /// <summary>
    /// Process-wide static memo, keyed by mesh fingerprint. It persists across bakes until Release.
    /// </summary>
    public static class MeshCacheReader
    {
        static bool _available;
        static bool _logged;
        static Dictionary<ulong, CachedMesh> _memo;
        /// <summary>
        /// Caches the fingerprint per Mesh so it is computed once per mesh object.
        /// </summary>
        static Dictionary<Mesh, ulong> _fpByMesh;

        /// <summary>
        /// True once <see cref="Initialize"/> has run AND the user has enabled the cache. Callers
        /// may also just use <see cref="TryGet"/> directly and treat the first-call Resources.Load
        /// as the implicit "available" check — both paths converge on the same memoization.
        /// </summary>
        public static bool Available => _available;

        /// <summary>
        /// Flip the cache on/off for this bake. On (<paramref name="enabled"/> true) the very first
        /// <see cref="TryGet"/> per unique mesh attempts a Resources.Load against the well-known
        /// path. Off, every mesh takes the runtime-parse fallback. The memo Dictionary is set up
        /// eagerly so a subsequent per-mesh call never allocates on the hot path.
        /// </summary>
        public static void Initialize(bool enabled)
        {
            if (_memo == null) _memo = new Dictionary<ulong, CachedMesh>();
            if (_fpByMesh == null) _fpByMesh = new Dictionary<Mesh, ulong>();
            _available = enabled;
            // Logs once per process, and only when the cache is turned on.
            if (!_logged && enabled)
            {
                _logged = true;
                RlbLog.Trace("[RuntimeLightbaker] Mesh cache: ENABLED (Resources) — cached meshes skip the runtime geometry read + per-object BVH build on ALL platforms (incl. WebGL/Android); a miss falls back to runtime parse.");
            }
        }

        /// <summary>
        /// Look up the cached bake for this mesh. First call per unique mesh (when the cache is
        /// available) goes through <see cref="Resources.Load{T}(string)"/> at the well-known path;
        /// the result — including a definitive miss — is memoized so subsequent calls are O(1).
        /// Returns false on a cache miss, a version mismatch, or a corrupt file: the caller falls
        /// back to runtime parsing and the bake still succeeds.
        /// </summary>
        public static bool TryGet(Mesh mesh, out CachedMesh data)
        {
            data = null;
            // Before Initialize(true) this returns here, so the still-null dictionaries are never
            // touched.
            if (!_available || mesh == null) return false;

            if (!_fpByMesh.TryGetValue(mesh, out var fp))
            {
                fp = MeshCacheFormat.Fingerprint(mesh);
                _fpByMesh[mesh] = fp;
            }

            // A memoized null is a known miss and returns false without another load.
            if (_memo.TryGetValue(fp, out data)) return data != null;

            CachedMesh loaded = null;
            var ta = Resources.Load<TextAsset>(MeshCacheFormat.ResourceLoadPath(fp));
            if (ta != null)
            {
                try { loaded = MeshCacheFormat.Deserialize(ta.bytes, mesh.vertexCount); }
                catch (Exception e)
                {
                    Debug.LogWarning("[RuntimeLightbaker] Mesh cache read failed for '" + mesh.name + "': " + e.Message + ". Parsing at runtime.");
                    loaded = null;
                }
                // The text asset is unloaded once its bytes are read; only the deserialized result
                // is kept.
                Resources.UnloadAsset(ta);
            }
            // A throwing file is memoized as a miss too, so its warning appears once per
            // fingerprint.
            _memo[fp] = loaded;   // memoize hit AND miss — never re-attempt Resources.Load for this mesh
            data = loaded;
            return loaded != null;
        }

        /// <summary>Drop the memo tables — call at bake reset so a scene change does not leak stale entries.</summary>
        public static void Release()
        {
            // Leaves the enabled flag as it is; only the lookups are forgotten.
            _memo?.Clear();
            _fpByMesh?.Clear();
        }
    }
}
