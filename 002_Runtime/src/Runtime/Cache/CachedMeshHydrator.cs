using System.Collections;
using RuntimeLightbaker.Accel;
using RuntimeLightbaker.Scene;
using UnityEngine;

namespace RuntimeLightbaker.Cache
{
    /// <summary>
    /// Turns one <see cref="CachedMesh"/> (read from the asset cache) into an
    /// <see cref="ExtractedMesh"/> for the CURRENT renderer — the cheap, frame-sliced half of the
    /// cache path. Deliberately the same object shape the live extractor produces, so everything
    /// downstream of extraction (atlas packing, GPU upload, tracer) is unchanged and cannot tell a
    /// cached bake from a live one.
    /// </summary>
    public static class CachedMeshHydrator
    {
        /// <summary>
        /// The per-renderer identity plus the renderer-independent baked data. World-space facts
        /// are computed in <see cref="RefitJob"/>, every load.
        /// </summary>
        public static ExtractedMesh Build(SceneScanner.Target target, CachedMesh c)
        {
            // The array fields are shared by reference with the cached entry, so nothing
            // downstream may write into them.
            var em = new ExtractedMesh
            {
                name = target.renderer.name,
                castsShadows = target.castsShadows,
                excludeFromTracing = target.excludeFromTracing,
                occluderOnly = target.occluderOnly,
                lodLevel = target.lodLevel,
                scaleInLightmap = target.scaleInLightmap,
                renderer = target.renderer,
                mesh = target.mesh,
                submeshMaterials = target.renderer.sharedMaterials,
                m2w = target.renderer.transform.localToWorldMatrix,

                // Renderer-INDEPENDENT baked data, straight from disk.
                localVerts = c.localVerts,
                localNormals = c.localNormals,
                uv0 = c.uv0,
                hasUV2 = c.hasUV2,
                uv2Min = c.uv2Min,
                uv2Max = c.uv2Max,
                tris = c.tris,
                wasCached = true,
                cachedBlasLocal = c.blasLocal,
            };
            // The inverse-transpose keeps normals perpendicular to surfaces under non-uniform
            // scale.
            em.normalMatrix = em.m2w.inverse.transpose;
            em.bvhMaxDepth = c.blasMaxDepth;   // depth of the cached local tree; recomputed by RefitJob
            return em;
        }

        /// <summary>
        /// The frame-sliced half: world-space verts/normals (chunked so a cached rebuild cannot
        /// hitch), then a REFIT of the cached local BLAS into world space. The refit is an AABB
        /// propagation, not a construction.
        /// </summary>
        public static IEnumerator RefitJob(ExtractedMesh em)
        {
            // Must be a power of two for the mask tests below. Yields come at indices 0, 16384,
            // 32768 and so on.
            const int ChunkVerts = 16384;
            int vn = em.localVerts.Length;
            Matrix4x4 m = em.m2w;

            em.worldVerts = new Vector3[vn];
            for (int i = 0; i < vn; i++)
            {
                em.worldVerts[i] = m.MultiplyPoint3x4(em.localVerts[i]);
                if ((i & (ChunkVerts - 1)) == 0) yield return null;
            }

            // Normals are only transformed when their count matches the vertices. Otherwise
            // worldNormals is left unset.
            if (em.localNormals != null && em.localNormals.Length == vn)
            {
                Matrix4x4 nm = em.normalMatrix;
                em.worldNormals = new Vector3[vn];
                for (int i = 0; i < vn; i++)
                {
                    em.worldNormals[i] = Vector3.Normalize(nm.MultiplyVector(em.localNormals[i]));
                    if ((i & (ChunkVerts - 1)) == 0) yield return null;
                }
            }

            // The per-instance facts the bake reads off an ExtractedMesh: world surface area and
            // the mesh winding parity.
            var tris = em.tris;
            double area = 0;
            Vector3[] wv = em.worldVerts, lv = em.localVerts, ln = em.localNormals;
            bool haveNormals = ln != null && ln.Length == vn;
            // Per triangle, compares the local geometric normal against the summed vertex normals.
            // A net negative vote marks flipped winding; a tie counts as +1.
            long windingVote = 0;   // sign of sum(ng_local . (n_l0+n_l1+n_l2))
            for (int i = 0; i < tris.Length; i++)
            {
                var t = tris[i];
                // Measured in world space so transform scale is included. This is the area
                // AtlasPacker sizes charts from.
                area += 0.5 * Vector3.Cross(wv[t.Item2] - wv[t.Item1], wv[t.Item3] - wv[t.Item1]).magnitude;
                if (haveNormals)
                {
                    float evid = Vector3.Dot(
                        Vector3.Cross(lv[t.Item2] - lv[t.Item1], lv[t.Item3] - lv[t.Item1]),
                        ln[t.Item1] + ln[t.Item2] + ln[t.Item3]);
                    if (evid > 0) windingVote++; else if (evid < 0) windingVote--;
                }
                // The triangle loop reuses the vertex chunk size for its yield cadence.
                if ((i & (ChunkVerts - 1)) == 0) yield return null;
            }
            em.worldSurfaceArea = (float)area;
            em.meshWindingParity = windingVote < 0 ? -1f : 1f;

            // Refit the cached tree into WORLD space. Clone first: the cached instance is shared by
            // every renderer of this mesh and must stay local for the next one.
            var bvh = (Bvh.Node[])em.cachedBlasLocal.Clone();
            Bvh.Refit(bvh, em.worldVerts, tris);
            em.bvh = bvh;
            em.bvhMaxDepth = Bvh.MaxDepth(bvh);
            // An empty tree leaves worldBounds untouched.
            if (bvh.Length > 0)
            {
                var b = new Bounds();
                b.SetMinMax(bvh[0].bbMin, bvh[0].bbMax);
                em.worldBounds = b;
            }

            // Local-space data has no further use for this instance. Drop it now rather than carrying
            // every mesh's baked facts through the whole bake.
            em.localVerts = null;
            em.localNormals = null;
            em.cachedBlasLocal = null;
        }
    }
}
