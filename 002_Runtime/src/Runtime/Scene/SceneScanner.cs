using System.Collections.Generic;
using RuntimeLightbaker.Bake;
using RuntimeLightbaker.Materials;
using UnityEngine;
using UnityEngine.Rendering;

namespace RuntimeLightbaker.Scene
{
    /// <summary>
    /// Scene discovery + per-renderer eligibility, shared by full scans (<see cref="Scan"/>) and
    /// <see cref="CollectEligible"/>, which memoizes the structural half of eligibility per renderer
    /// in a caller-owned cache and re-checks only the live state (enabled, transparency) per call.
    /// </summary>
    public static class SceneScanner
    {
        public struct Target
        {
            public UnityEngine.Renderer renderer;
            public Mesh mesh;
            public bool castsShadows;

            // LOD handling (see the LOD block in Scan).
            public bool excludeFromTracing;   // baked, but kept out of the trace BVH
            public bool occluderOnly;         // shadow-caster only
            public int lodLevel;              // LOD level of this renderer
            public float scaleInLightmap;     // per-object lightmap resolution scale
        }

        /// <summary>
        /// Walk the subtree at <paramref name="root"/> (or the whole scene when null) and return the
        /// eligible <c>MeshRenderer</c>s: on the <paramref name="cullingMask"/>, enabled (or LOD
        /// members), not excluded by <see cref="BakeFlags"/>, not a lower LOD under
        /// <c>LodHandling.Lod0Only</c>, not transparent, with a mesh, and above the triangle / bounds
        /// floors. Under <c>LodHandling.BakeAllLods</c>, LOD members other than
        /// <paramref name="traceLodLevel"/> are kept but excluded from tracing.
        /// </summary>
        public static List<Target> Scan(Transform root, bool includeInactive = false, int minTraceTriangles = 0,
                                         float minTraceBoundsSize = 0f, LodHandling lodHandling = LodHandling.Lod0Only,
                                         bool silent = false, int cullingMask = -1, int traceLodLevel = 0)
        {
            List<Target> targets = new List<Target>();

            // Built before the loop because the LOD level decides both the enabled check and the
            // LOD filters.
            Dictionary<UnityEngine.Renderer, (int level, int maxLevel)> lodMap = BuildLodMap(root, includeInactive);

            MeshRenderer[] renderers = root != null
                ? root.GetComponentsInChildren<MeshRenderer>(includeInactive)
                : Object.FindObjectsByType<MeshRenderer>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);

            int skippedNoMesh = 0;
            int skippedExcluded = 0;
            int skippedTransparent = 0;
            int skippedSmall = 0;
            int skippedLodLevel = 0;
            int skippedMask = 0;
            int lodProxiesExcluded = 0;

            // occluder-only renderers, collected once per scan
            HashSet<UnityEngine.Renderer> occluderOnly = new HashSet<UnityEngine.Renderer>();
            RLBEmissiveSurface.CollectOccluderOnlyRenderers(occluderOnly);

            foreach (MeshRenderer renderer in renderers)
            {
                if (renderer == null)
                {
                    continue;
                }

                // Layers run 0..31; the default mask of -1 passes every layer.
                if ((cullingMask & (1 << renderer.gameObject.layer)) == 0)
                {
                    skippedMask++;
                    continue;
                }

                int lodLevel;
                (int level, int maxLevel) lodInfo;
                lodLevel = lodMap.TryGetValue(renderer, out lodInfo) ? lodInfo.level : -1;
                bool isLod = lodLevel >= 0;

                // LOD members are kept even when disabled; all other renderers must be enabled.
                if (!isLod && !renderer.enabled)
                    continue;

                BakeFlags flags;
                renderer.TryGetComponent<BakeFlags>(out flags);
                if (flags != null && flags.excludeFromBake)
                {
                    skippedExcluded++;
                    continue;
                }
                if (isLod && lodLevel > 0 && lodHandling == LodHandling.Lod0Only)
                {
                    skippedLodLevel++;
                    continue;
                }

                if (MaterialReader.RendererHasTransparentMaterial(renderer))
                {
                    skippedTransparent++;
                    continue;
                }

                MeshFilter filter;
                Mesh mesh = renderer.TryGetComponent<MeshFilter>(out filter) ? filter.sharedMesh : null;
                if (mesh == null)
                    { skippedNoMesh++; continue; }

                // Auto-cull tiny renderers below the triangle-count / bounds-size floors.
                if (minTraceTriangles > 0)
                {
                    // Index counts are summed as long, then divided by 3, which assumes triangle
                    // topology: 300 indices count as 100 triangles.
                    long triCount = 0;
                    for (int s = 0; s < mesh.subMeshCount; ++s)
                        triCount += mesh.GetIndexCount(s);
                    if (triCount / 3 < minTraceTriangles)
                        { skippedSmall++; continue; }
                }
                if (minTraceBoundsSize > 0f)
                {
                    // Example: a 1×1×1 box has a diagonal of about 1.73, so a minTraceBoundsSize
                    // of 2 culls it. Bounds are world-space, so scale counts.
                    float diag = renderer.bounds.size.magnitude;   // bounds diagonal length
                    if (diag < minTraceBoundsSize)
                        { skippedSmall++; continue; }
                }

                // Only the LOD level picked for tracing stays in the trace BVH; the other levels
                // are still baked. traceLodLevel is clamped per group: with three levels (maxLevel
                // 2), traceLodLevel 5 traces LOD2 and makes LOD0 and LOD1 proxies. lodInfo is read
                // only when isLod is true, which means the lookup succeeded.
                bool isLodProxy = isLod && lodHandling == LodHandling.BakeAllLods && lodLevel != Mathf.Clamp(traceLodLevel, 0, lodInfo.maxLevel);
                if (isLodProxy)
                    lodProxiesExcluded++;
                // per-object lightmap scale, clamped to [0.01, 100]
                float scaleMul = renderer.TryGetComponent<RendererLightmapOverrides>(out RendererLightmapOverrides overrides)
                    ? overrides.scaleInLightmap : 1f;
                // Example: 0 becomes 0.01 and 500 becomes 100.
                scaleMul = Mathf.Clamp(scaleMul, 0.01f, 100f);

                bool castsNoShadows = (flags != null && flags.excludeFromShadowCasting)
                    || renderer.shadowCastingMode == ShadowCastingMode.Off;

                // A renderer that casts no shadows is also kept out of tracing, whatever its
                // BakeFlags say.
                targets.Add(new Target
                {
                    renderer = renderer,
                    mesh = mesh,
                    castsShadows = !castsNoShadows,
                    excludeFromTracing = (flags != null && flags.excludeFromTracing) || isLodProxy || castsNoShadows,
                    occluderOnly = occluderOnly.Contains(renderer),
                    lodLevel = isLod ? lodLevel : 0,
                    scaleInLightmap = scaleMul,
                });
            }

            if (!silent) RlbLog.Trace($"[RuntimeLightbaker] Scan: {targets.Count} targets " +
                      $"(skipped {skippedExcluded} excluded-from-bake, " +
                      $"{skippedTransparent} transparent, {skippedNoMesh} without a mesh" +
                      (skippedSmall > 0 ? $", {skippedSmall} auto-culled below the trace floor" : "") +
                      (skippedLodLevel > 0 ? $", {skippedLodLevel} lower-LOD (LOD0-only)" : "") +
                      (lodProxiesExcluded > 0 ? $", {lodProxiesExcluded} lower-LOD baked but kept out of the trace BVH (LOD proxy)" : "") +
                      (skippedMask > 0 ? $", {skippedMask} off the culling mask" : "") + ").");

            return targets;
        }

        /// <summary>Cached structural-eligibility entry for <see cref="CollectEligible"/>.</summary>
        public struct CachedEligibility
        {
            /// <summary>Culling mask, BakeFlags exclusion, LOD policy, mesh presence and
            /// triangle-count/bounds-size floors all pass.</summary>
            public bool structuralOk;

            /// <summary>Whether the renderer is a member of a LODGroup.</summary>
            public bool isLod;
        }

        /// <summary>
        /// Adds the renderers under <paramref name="root"/> (null = whole scene) that are eligible per
        /// <see cref="Scan"/>'s filters to <paramref name="into"/>. Structural eligibility is read from
        /// <paramref name="cache"/> or classified and stored on a miss (the LOD map is built only when
        /// some renderer misses); enabled state and transparency are checked live.
        /// <paramref name="dedupe"/>, when given, keeps a renderer from being added twice.
        /// </summary>
        public static void CollectEligible(Transform root, List<UnityEngine.Renderer> into,
                                    Dictionary<UnityEngine.Renderer, CachedEligibility> cache,
                                    HashSet<UnityEngine.Renderer> dedupe,
                                    int minTraceTriangles, float minTraceBoundsSize,
                                    LodHandling lodHandling, int cullingMask,
                                    bool includeInactive = false)
        {
            MeshRenderer[] renderers = root != null
                ? root.GetComponentsInChildren<MeshRenderer>(includeInactive)
                : Object.FindObjectsByType<MeshRenderer>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);

            // lodMap stays null only when every renderer hits the cache, and then
            // ClassifyStructural is never called.
            Dictionary<UnityEngine.Renderer, (int level, int maxLevel)> lodMap = null;
            // the LOD map is only needed when at least one renderer misses the cache
            for (int i = 0; i < renderers.Length; ++i)
            {
                if (renderers[i] != null && !cache.ContainsKey(renderers[i]))
                {
                    lodMap = BuildLodMap(root, includeInactive);
                    break;
                }
            }

            for (int i = 0; i < renderers.Length; ++i)
            {
                MeshRenderer r = renderers[i];
                if (r == null)
                    continue;

                CachedEligibility entry;
                // The cache key is the renderer alone. The mask, LOD policy and floors passed on a
                // miss are frozen into the entry, and nothing here evicts it. Reuse a cache only
                // with the same arguments, and drop an entry when its layer, BakeFlags, mesh, LOD
                // membership or world bounds change.
                if (!cache.TryGetValue(r, out entry))
                {
                    entry = ClassifyStructural(r, lodMap, cullingMask, lodHandling, minTraceTriangles, minTraceBoundsSize);
                    cache[r] = entry;
                }

                if (!entry.structuralOk)
                    continue;
                if (!entry.isLod && !r.enabled)
                    continue;
                // transparency stays a live check: materials can change without a structural event
                if (MaterialReader.RendererHasTransparentMaterial(r))
                    continue;
                // dedupe is filled before into, so a renderer stays unique across several calls
                // that share the same set.
                if (dedupe != null && !dedupe.Add(r))
                    continue;
                // Only the renderer is collected. The shadow, LOD-proxy and lightmap-scale data
                // that Scan attaches are not computed here.
                into.Add(r);
            }
        }

        /// <summary>Structural half of the eligibility predicate (everything except enabled state
        /// and transparency).</summary>
        private static CachedEligibility ClassifyStructural(MeshRenderer r, Dictionary<UnityEngine.Renderer, (int level, int maxLevel)> lodMap,
                                                            int cullingMask, LodHandling lodHandling,
                                                            int minTraceTriangles, float minTraceBoundsSize)
        {
            CachedEligibility result = new CachedEligibility { structuralOk = false, isLod = false };
            if (r == null)
                return result;
            if ((cullingMask & (1 << r.gameObject.layer)) == 0)
                return result;

            (int level, int maxLevel) lodInfo;
            // Without a map every renderer counts as non-LOD, so CollectEligible then requires it
            // to be enabled.
            int lodLevel = lodMap != null && lodMap.TryGetValue(r, out lodInfo) ? lodInfo.level : -1;
            result.isLod = lodLevel >= 0;

            BakeFlags flags;
            if (r.TryGetComponent<BakeFlags>(out flags) && flags.excludeFromBake)
                return result;
            if (result.isLod && lodLevel > 0 && lodHandling == LodHandling.Lod0Only)
                return result;

            MeshFilter filter;
            Mesh mesh = r.TryGetComponent<MeshFilter>(out filter) ? filter.sharedMesh : null;
            if (mesh == null)
                return result;

            if (minTraceTriangles > 0)
            {
                long triCount = 0;
                for (int s = 0; s < mesh.subMeshCount; ++s)
                    triCount += mesh.GetIndexCount(s);
                if (triCount / 3 < minTraceTriangles)
                    return result;
            }
            if (minTraceBoundsSize > 0f)
            {
                if (r.bounds.size.magnitude < minTraceBoundsSize)
                    return result;
            }

            result.structuralOk = true;
            return result;
        }

        /// <summary>Builds the renderer→(level, maxLevel) LOD membership map; a renderer listed in
        /// several levels is assigned its lowest one.</summary>
        private static Dictionary<UnityEngine.Renderer, (int level, int maxLevel)> BuildLodMap(Transform root, bool includeInactive)
        {
            Dictionary<UnityEngine.Renderer, (int level, int maxLevel)> lodMap = new Dictionary<UnityEngine.Renderer, (int level, int maxLevel)>();
            LODGroup[] groups = root != null
                ? root.GetComponentsInChildren<LODGroup>(includeInactive)
                : Object.FindObjectsByType<LODGroup>(includeInactive ? FindObjectsInactive.Include : FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (LODGroup group in groups)
            {
                if (group == null)
                    continue;
                LOD[] lods = group.GetLODs();
                // maxLevel is per group. A group with no LODs gives -1 but adds no members.
                int maxLevel = lods.Length - 1;
                for (int i = 0; i < lods.Length; ++i)
                {
                    UnityEngine.Renderer[] members = lods[i].renderers;
                    if (members == null)
                        continue;
                    for (int m = 0; m < members.Length; ++m)
                    {
                        UnityEngine.Renderer r = members[m];
                        if (r == null)
                            continue;
                        // The lowest level wins: a renderer in LOD1 and LOD2 maps to 1. On a tie
                        // across groups the first group found keeps it, and
                        // FindObjectsSortMode.None gives no fixed order.
                        if (!lodMap.TryGetValue(r, out _) || i < lodMap[r].level)
                            lodMap[r] = (level: i, maxLevel: maxLevel);
                    }
                }
            }
            return lodMap;
        }
    }
}
