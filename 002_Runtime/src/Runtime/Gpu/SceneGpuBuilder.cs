/*
 * Builds the GPU-side scene for ray tracing. Materials from the extracted meshes are deduplicated
 * into one tint/albedo table. Mesh geometry is merged into world-space vertex, normal, UV and
 * triangle arrays with a BVH, either built over the merged triangles or spliced from per-mesh BLAS
 * with a fallback, and everything is packed into RGBAFloat data textures held by SceneGpuData.
 * Build does the material work at once, runs the merge as a scheduled enumerator job, and uploads
 * in the completion callback. SetDynamicObjects can later append dynamic objects as a second BVH
 * root after the static one, but only if Build kept the static CPU arrays; otherwise those arrays
 * and lookup tables are freed after upload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RuntimeLightbaker.Accel;
using RuntimeLightbaker.Materials;
using RuntimeLightbaker.Scene;
using RuntimeLightbaker.Threading;
using UnityEngine;

namespace RuntimeLightbaker.Gpu
{
    public static class SceneGpuBuilder
    {
        /// <summary>
        /// Added, not ORed, to a triangle's material id when its mesh casts no shadows; for
        /// example, material 5 becomes 5 + 2097152 = 2097157. The value travels in a float texel,
        /// which holds integers exactly up to 2^24.
        /// </summary>
        private const int OccluderFlag = 1 << 21;

        /// <summary>
        /// Works in two phases. On the caller it deduplicates materials, reads their tints and
        /// albedo textures and builds the material table. The mesh merge and BVH build then go to
        /// the scheduler as an enumerator job, whose completion callback uploads the textures,
        /// optionally frees CPU copies and invokes onComplete with the filled SceneGpuData.
        /// </summary>
        public static void Build(IReadOnlyList<ExtractedMesh> meshes, IBakeJobScheduler scheduler,
                                 int albedoTileSize, Action<SceneGpuData> onComplete,
                                 bool keepStaticCpu = false, string[] tintNames = null,
                                 string[] albedoTexNames = null, bool useTlas = false)
        {
            // Materials are deduplicated by reference: mats holds each distinct material once in
            // first-seen order, and matIndex maps it to that position, which becomes its global
            // material id.
            var mats = new List<Material>();
            var matIndex = new Dictionary<Material, int>();
            var emMatMap = new int[meshes.Count][];
            for (int m = 0; m < meshes.Count; m++)
            {
                var subs = meshes[m].submeshMaterials ?? Array.Empty<Material>();
                // Every mesh gets at least one slot, so a mesh with no materials still has a map,
                // and null materials map to -1. Example: submeshes [A, null, A] with A new and
                // mats empty give [0, -1, 0].
                int[] map = new int[Mathf.Max(1, subs.Length)];
                for (int s = 0; s < map.Length; s++)
                {
                    Material mat = s < subs.Length ? subs[s] : null;
                    if (mat == null) { map[s] = -1; continue; }
                    if (!matIndex.TryGetValue(mat, out int gi))
                    { gi = mats.Count; mats.Add(mat); matIndex[mat] = gi; }
                    map[s] = gi;
                }
                emMatMap[m] = map; // submesh index → global material index
                // The same map is written back onto the mesh, so each ExtractedMesh carries its
                // own submesh-to-global translation.
                meshes[m].submeshGlobalMatId = map;
            }

            var infos = new MaterialReader.MatInfo[mats.Count];
            var unique = new List<Texture>();
            var seen = new HashSet<Texture>();
            for (int i = 0; i < mats.Count; i++)
            {
                var inf = MaterialReader.Read(mats[i], tintNames, albedoTexNames);
                infos[i] = inf;
                // HashSet.Add returns false for a texture already seen, so each albedo texture
                // enters the list once, in first-use order.
                if (inf.albedoTex != null && seen.Add(inf.albedoTex)) unique.Add(inf.albedoTex);
            }

            // Packs the distinct albedo textures into one array at albedoTileSize; SliceOf maps a
            // texture back to its slice below.
            var albedo = RoughAlbedoArray.Build(unique, albedoTileSize);
            // Two Vector4 rows per material: row 2i is (tint r, g, b, albedo slice or -1 for
            // none), and row 2i+1 is the albedo scale/offset read by MaterialReader.
            var matTable = new Vector4[mats.Count * 2];
            // In a linear-colour-space project the tint is converted with Color.linear; the flag
            // is stored on data so dynamic materials appended later are converted the same way.
            bool matLinear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            for (int i = 0; i < mats.Count; i++)
            {
                Color tint = matLinear ? infos[i].tint.linear : infos[i].tint;
                int slice = infos[i].albedoTex != null ? albedo.SliceOf(infos[i].albedoTex) : -1;
                matTable[i * 2] = new Vector4(tint.r, tint.g, tint.b, slice);
                matTable[i * 2 + 1] = infos[i].albedoST;
            }

            var data = new SceneGpuData
            {
                albedo = albedo,
                materialTable = matTable,
                keepCpu = keepStaticCpu,
            };
            // Data-texture material table. Static + dynamic both resolve against this one table.
            data.matTable = DataTextureArray.Build("RLB_MatTable", matTable, TextureFormat.RGBAFloat, DataTextureArray.DefaultPackWidth);
            // matIndex, matTableList and the name arrays let ResolveDynMat append unseen dynamic
            // materials to this same table; FreeStaticCpu drops the first two when static CPU data
            // is not kept.
            data.matIndex = matIndex;
            data.matTableList = new List<Vector4>(matTable);
            data.matTintNames = tintNames;
            data.matTexNames = albedoTexNames;
            data.matLinear = matLinear;

            // Totals only meshes that will be merged, for the log line below; excluded meshes are
            // skipped here as in the merge jobs.
            long merVerts = 0, merTris = 0;
            for (int i = 0; i < meshes.Count; i++)
            {
                if (meshes[i].excludeFromTracing) continue; /* proxies are not merged */
                if (meshes[i].worldVerts != null) merVerts += meshes[i].worldVerts.Length;
                if (meshes[i].tris != null) merTris += meshes[i].tris.Length;
            }
            RlbLog.Trace($"[RuntimeLightbaker] Merging {meshes.Count} objects ({merVerts:N0} verts, {merTris:N0} tris) + building the " +
                "scene BVH on a worker thread. Large scenes grind here for several seconds with NO intermediate log — the next line is " +
                "either 'Scene BVH built …' or a '[BakeWorkerPool] job failed' error.");
            // Times the scheduled job from scheduling until the completion callback runs.
            var mergeSw = System.Diagnostics.Stopwatch.StartNew();
            // MergeTlasJob splices each mesh's own BVH under one root, while MergeJob builds one
            // BVH over the merged triangles. The lambda is the completion callback and reads
            // everything the job wrote into data.
            scheduler.Schedule(useTlas ? MergeTlasJob(meshes, emMatMap, data) : MergeJob(meshes, emMatMap, data), () =>
            {
                mergeSw.Stop();
                string scheme = useTlas
                    ? (data.tlasFellBack ? "TLAS → merged fallback (tree too deep for the " + Bvh.SHADER_BVH_STACK + " stack)" : "TLAS over per-object BLAS")
                    : "merged build";
                // Warns when the deepest path meets or exceeds the shader's fixed traversal stack
                // size.
                string depthWarn = data.bvhMaxDepth >= Bvh.SHADER_BVH_STACK
                    ? $"  ⚠ EXCEEDS the shader's {Bvh.SHADER_BVH_STACK}-deep traversal stack → expect missing/corrupt traces; split the scene or reduce geometry."
                    : "";
                RlbLog.Trace($"[RuntimeLightbaker] Scene BVH ({scheme}): {data.bvhNodeCount:N0} nodes, depth {data.bvhMaxDepth}/" +
                    $"{Bvh.SHADER_BVH_STACK}, {data.triCount:N0} tris — {mergeSw.Elapsed.TotalSeconds:F1}s. Uploading GPU arrays…{depthWarn}");
                /* Trace-root expectation in the log: the root node at index 0, which the shader reads first. */
                if (data.bvhNodes != null && data.bvhNodes.Length > 0)
                {
                    var root = data.bvhNodes[0];
                    RlbLog.Trace("[RuntimeLightbaker] Scene BVH ROOT (CPU — the value the shader SHOULD read at index 0): " +
                        $"bbMin=({root.bbMin.x:F2},{root.bbMin.y:F2},{root.bbMin.z:F2}) bbMax=({root.bbMax.x:F2},{root.bbMax.y:F2},{root.bbMax.z:F2}) " +
                        $"leftFirst={root.leftFirst} primCount={root.primCount}. Verts {data.vertCount:N0}, tris {data.triCount:N0}, BVH-texels {(data.bvhNodeCount * 2):N0} " +
                        "— indices ≫ 2048, so if WebGL misses while Editor hits, FP precision in the shader's RLB_Addr is a prime suspect. [RLBTRACE]");
                }
                // dyn is null here. When the job packed texels (keepStaticCpu false) they are
                // uploaded directly; otherwise texels are packed from the retained global arrays.
                BuildCombinedAndUpload(data, null);
                // Must come after the upload, because BuildCombinedAndUpload reads the global
                // arrays and bvhNodes.
                if (!keepStaticCpu) FreeStaticCpu(data);
                onComplete?.Invoke(data);
            });
        }

        /// <summary>Rebuilds the combined on-GPU scene = the resident static scene + the given
        /// dynamic objects (merged CPU-side into one vertex/tri set with a second BVH root), then re-uploads.
        /// <paramref name="dynamics"/> null/empty restores the static-only scene.
        /// Requires <see cref="Build"/> to have run with keepStaticCpu:true. The previous GPU arrays
        /// are disposed on rebuild.</summary>
        public static void SetDynamicObjects(SceneGpuData data, IList<DynamicObject> dynamics)
        {
            if (data == null) return;
            if (!data.keepCpu)
            {
                Debug.LogError("[RuntimeLightbaker] SetDynamicObjects requires SceneGpuBuilder.Build(..., keepStaticCpu:true). " +
                               "Static CPU geometry was freed; cannot re-merge the dynamic set.");
                return;
            }
            // ResolveDynMat sets this when a dynamic object uses a material Build never saw. The
            // material texture is then rebuilt once, before the geometry upload, instead of once
            // per new material.
            bool matGrew = false;
            var dyn = BuildDynBlock(data, dynamics, ref matGrew);
            if (matGrew) RebuildMatTable(data);
            BuildCombinedAndUpload(data, dyn);
            // Re-binds the scene globals only.
            SceneGpuBinder.BindGlobals(data);
        }

        /// <summary>
        /// Holds the CPU geometry of all dynamic objects as one block. Its tris index its own verts
        /// from 0, and its nodes index its own tris and nodes; BuildCombinedAndUpload rebases both
        /// onto the static arrays.
        /// </summary>
        private sealed class DynBlock
        {
            public Vector3[] verts, normals;
            public Vector2[] uv0;
            public (int, int, int, int)[] tris;
            public Bvh.Node[] nodes;
        }

        /// Builds the merged CPU block for the dynamics. Single object → its own BLAS
        /// is the block (zero copy). Several → verts/normals/uv/tris concatenated + one fresh BVH.
        private static DynBlock BuildDynBlock(SceneGpuData data, IList<DynamicObject> dynamics, ref bool matGrew)
        {
            if (dynamics == null || dynamics.Count == 0) return null; // static-only — no second root

            if (dynamics.Count == 1)
            {
                var d = dynamics[0];
                // A single object without world vertices or a world-space BLAS yields no dynamic
                // root at all.
                if (d.blasWorld == null || d.worldVerts == null) return null;
                // Only the triangles are copied, so their fourth element can change: it arrives as
                // a submesh index and leaves as a global material id plus the optional occluder
                // flag.
                var fixedTris = new (int, int, int, int)[d.tris.Length];
                for (int t = 0; t < d.tris.Length; t++)
                {
                    var (a, b, c, sm) = d.tris[t];
                    int mat = ResolveDynMat(data, d, sm, ref matGrew);
                    if (!d.castsShadows) mat += OccluderFlag;
                    fixedTris[t] = (a, b, c, mat);
                }
                // Vertex, normal, UV and node arrays are the object's own arrays, not copies, so
                // its BLAS still indexes these tris in their original order.
                return new DynBlock { verts = d.worldVerts, normals = d.worldNormals, uv0 = d.uv0, tris = fixedTris, nodes = d.blasWorld };
            }

            // Sizes the concatenated arrays; objects with null vertices add nothing here and are
            // skipped below.
            long vTot = 0, tTot = 0;
            for (int i = 0; i < dynamics.Count; i++)
            {
                if (dynamics[i].worldVerts != null) vTot += dynamics[i].worldVerts.Length;
                if (dynamics[i].tris != null) tTot += dynamics[i].tris.Length;
            }
            var verts = new Vector3[vTot];
            var normals = new Vector3[vTot];
            var uv0 = new Vector2[vTot];
            var tris = new List<(int, int, int, int)>((int)tTot);
            // vb is the running vertex base, so each object's triangle indices shift by the
            // vertices placed before it. Example: with objects of 10 and 8 vertices, a
            // second-object triangle (0,1,2) becomes (10,11,12).
            int vb = 0;
            for (int i = 0; i < dynamics.Count; i++)
            {
                var d = dynamics[i];
                if (d.worldVerts == null) continue;
                int n = d.worldVerts.Length;
                Array.Copy(d.worldVerts, 0, verts, vb, n);
                // Normals are copied only when there is one per vertex; otherwise every vertex of
                // that object gets up as its normal.
                if (d.worldNormals != null && d.worldNormals.Length == n)
                    Array.Copy(d.worldNormals, 0, normals, vb, n);
                else
                    for (int k = 0; k < n; k++) normals[vb + k] = Vector3.up;
                CopyUV0(d.uv0, uv0, vb, n);
                if (d.tris != null)
                {
                    for (int t = 0; t < d.tris.Length; t++)
                    {
                        var (a, b, c, sm) = d.tris[t];
                        int mat = ResolveDynMat(data, d, sm, ref matGrew);
                        if (!d.castsShadows) mat += OccluderFlag;
                        tris.Add((a + vb, b + vb, c + vb, mat));
                    }
                }
                vb += n;
            }
            // The per-object BLAS are not reused on this path; one fresh BVH is built over the
            // concatenated triangles.
            var nodes = Bvh.Build(verts, tris);
            return new DynBlock { verts = verts, normals = normals, uv0 = uv0, tris = tris.ToArray(), nodes = nodes };
        }

        private static void CopyUV0(Vector2[] src, Vector2[] dst, int at, int count)
        {
            // Copies only when the source covers every vertex; otherwise the destination range
            // keeps its default zero UVs.
            if (src != null && src.Length >= count) Array.Copy(src, 0, dst, at, count);
        }

        /// Dynamic material lookup against the SAME table Build produced. Unknown materials
        /// are appended (slice -1 = tint-only) and the list is flagged so the caller rebuilds
        /// the GPU matTable texture.
        private static int ResolveDynMat(SceneGpuData data, DynamicObject d, int submesh, ref bool matGrew)
        {
            // Without the lookup tables, which FreeStaticCpu sets to null, every dynamic triangle
            // resolves to -1, meaning no material.
            if (data.matIndex == null || data.matTableList == null) return -1;
            // A negative or out-of-range submesh index, or a missing material array, also resolves
            // to no material.
            Material mat = d.submeshMaterials != null && submesh >= 0 && submesh < d.submeshMaterials.Length
                ? d.submeshMaterials[submesh] : null;
            if (mat == null) return -1;
            if (data.matIndex.TryGetValue(mat, out int gi)) return gi;
            // Each material has two rows, so the next id is the row count halved: with 3 materials
            // (6 rows) the new one is id 3, stored in rows 6 and 7.
            gi = data.matTableList.Count / 2;
            data.matIndex[mat] = gi;
            var inf = MaterialReader.Read(mat, data.matTintNames, data.matTexNames);
            Color tint = data.matLinear ? inf.tint.linear : inf.tint;
            // The albedo array is not rebuilt here, so an appended material has slice -1 and an
            // identity scale/offset row of (1,1,0,0).
            data.matTableList.Add(new Vector4(tint.r, tint.g, tint.b, -1f));
            data.matTableList.Add(new Vector4(1f, 1f, 0f, 0f));
            matGrew = true;
            return gi;
        }

        private static void RebuildMatTable(SceneGpuData data)
        {
            // materialTable is refreshed from the grown list, and the old texture is disposed
            // before its replacement is built.
            data.materialTable = data.matTableList.ToArray();
            data.matTable?.Dispose();
            data.matTable = DataTextureArray.Build("RLB_MatTable", data.materialTable, TextureFormat.RGBAFloat, DataTextureArray.DefaultPackWidth);
        }

        /// Concatenates the static globals with the dynamic block into the 5 texel arrays + a
        /// combined BVH (static root first, dynamic root after it) and re-uploads the GPU textures.
        /// dyn==null restores the static-only BVH. Any previously uploaded array is disposed.
        private static void BuildCombinedAndUpload(SceneGpuData data, DynBlock dyn)
        {
            // The cached-texel shortcut covers only static-only rebuilds; any dynamic block forces
            // a full re-pack from the retained global arrays.
            if (dyn == null && data.vertsTexels != null)
            {
                UploadStaticTexels(data); // static-only rebuild: texels cached, no re-pack
                return;
            }
            // Reads globalVerts, globalTris and bvhNodes, so this path works only while static CPU
            // data is still held.
            int sVerts = data.globalVerts.Length;
            int sTris = data.globalTris.Count;
            int sNodes = data.bvhNodes.Length;
            int dVerts = dyn?.verts?.Length ?? 0, dTris = dyn?.tris?.Length ?? 0, dNodes = dyn?.nodes?.Length ?? 0;

            // Every data texture is RGBAFloat, so each element is padded to a Vector4. The static
            // part fills the front and the dynamic part starts at index sVerts.
            var verts = new Vector4[sVerts + dVerts];
            for (int i = 0; i < sVerts; i++)
            {
                var v = data.globalVerts[i];
                verts[i] = new Vector4(v.x, v.y, v.z, 0f);
            }
            for (int i = 0; i < dVerts; i++)
            {
                var v = dyn.verts[i];
                verts[sVerts + i] = new Vector4(v.x, v.y, v.z, 0f);
            }
            // Each previous texture is disposed just before its replacement is built, so repeated
            // rebuilds do not pile up textures.
            data.verts?.Dispose();
            data.verts = DataTextureArray.Build("RLB_Verts", verts, TextureFormat.RGBAFloat, DataTextureArray.DefaultPackWidth);

            var normals = new Vector4[sVerts + dVerts];
            for (int i = 0; i < sVerts; i++)
            {
                var n = data.globalNormals[i];
                normals[i] = new Vector4(n.x, n.y, n.z, 0f);
            }
            for (int i = 0; i < dVerts; i++)
            {
                // Missing or short dynamic normals fall back to up for each vertex.
                var n = dyn.normals != null && i < dyn.normals.Length ? dyn.normals[i] : Vector3.up;
                normals[sVerts + i] = new Vector4(n.x, n.y, n.z, 0f);
            }
            data.normals?.Dispose();
            data.normals = DataTextureArray.Build("RLB_Normals", normals, TextureFormat.RGBAFloat, DataTextureArray.DefaultPackWidth);

            var uv0 = new Vector4[sVerts + dVerts];
            for (int i = 0; i < sVerts; i++)
            {
                // Static and dynamic UVs fall back to zero where the source is missing or too
                // short.
                var u = data.globalUV0 != null && i < data.globalUV0.Length ? data.globalUV0[i] : Vector2.zero;
                uv0[i] = new Vector4(u.x, u.y, 0f, 0f);
            }
            for (int i = 0; i < dVerts; i++)
            {
                var u = dyn.uv0 != null && i < dyn.uv0.Length ? dyn.uv0[i] : Vector2.zero;
                uv0[sVerts + i] = new Vector4(u.x, u.y, 0f, 0f);
            }
            data.uv0?.Dispose();
            data.uv0 = DataTextureArray.Build("RLB_UV0", uv0, TextureFormat.RGBAFloat, DataTextureArray.DefaultPackWidth);

            // The material id, including any occluder flag, is stored in the w component of each
            // triangle texel.
            var tris = new Vector4[sTris + dTris];
            for (int i = 0; i < sTris; i++)
            {
                var (a, b, c, mat) = data.globalTris[i];
                tris[i] = new Vector4(a, b, c, mat);
            }
            for (int i = 0; i < dTris; i++)
            {
                var (a, b, c, mat) = dyn.tris[i]; // offset by the static vert count so dyn tris
                tris[sTris + i] = new Vector4(a + sVerts, b + sVerts, c + sVerts, mat); // index dyn verts
            }
            data.tris?.Dispose();
            data.tris = DataTextureArray.Build("RLB_Tris", tris, TextureFormat.RGBAFloat, DataTextureArray.DefaultPackWidth);

            var nodes = new Bvh.Node[sNodes + dNodes];
            // Static nodes are copied unchanged, so the static root stays at index 0 and its
            // indices still point into the static block.
            Array.Copy(data.bvhNodes, 0, nodes, 0, sNodes);
            // Rebasing example: with 100 static nodes and 500 static tris, a dynamic interior node
            // with leftFirst 1 becomes 101, and a dynamic leaf with leftFirst 3 becomes 503.
            for (int i = 0; i < dNodes; i++)
            {
                var n = dyn.nodes[i];
                if (n.primCount == 0) n.leftFirst += sNodes;   // interior child pair, rebased past static
                else n.leftFirst += sTris;                     // leaf triIdx base → dyn tris block
                nodes[sNodes + i] = n;
            }
            var texels = Bvh.EncodeToTexels(nodes);
            data.bvh?.Dispose();
            data.bvh = DataTextureArray.Build("RLB_BVH", texels, TextureFormat.RGBAFloat, DataTextureArray.DefaultPackWidth);

            data.vertCount = sVerts + dVerts;
            data.triCount = sTris + dTris;
            data.bvhNodeCount = sNodes + dNodes;
            // dynRoot is the index of the dynamic tree's root in the combined node array (sNodes),
            // or -1 when there is no dynamic tree.
            data.dynRoot = dNodes > 0 ? sNodes : -1;
            /* Depth the shader will actually traverse: the combined BVH is TWO separately-built trees
             * (static root at 0, dynamic root at sNodes), checked against the fixed stack of 48. */
            int staticDepth = Bvh.MaxDepth(data.bvhNodes);
            int dynDepth = dyn?.nodes != null ? Bvh.MaxDepth(dyn.nodes) : 0;
            data.bvhMaxDepth = Mathf.Max(staticDepth, dynDepth);
            // The +1 leaves room for the extra root: with a stack of 48, a depth of 47 already
            // reports the error.
            if (data.bvhMaxDepth + 1 >= Bvh.SHADER_BVH_STACK)
            {
                Debug.LogError($"[RuntimeLightbaker] Combined BVH depth {data.bvhMaxDepth} + dynamic root ≥ shader " +
                               $"stack {Bvh.SHADER_BVH_STACK}: two-root traversal would OVERFLOW the shader's fixed stack (GPU TDR/UB " +
                               $"on ANGLE — pushes are unconditional). Reduce dynamic mesh complexity, or raise " +
                               $"RLB_BVH_STACK (shader) + SHADER_BVH_STACK (C#) together.");
            }
        }

        /// Synchronous static-only GPU upload from the cached packed texels.
        private static void UploadStaticTexels(SceneGpuData data)
        {
            // Uploads the texels PackStaticTexels produced inside the merge job, so no per-element
            // packing happens on this call.
            data.verts?.Dispose();
            data.verts = DataTextureArray.Build("RLB_Verts", data.vertsTexels, TextureFormat.RGBAFloat, DataTextureArray.DefaultPackWidth);
            data.normals?.Dispose();
            data.normals = DataTextureArray.Build("RLB_Normals", data.normalsTexels, TextureFormat.RGBAFloat, DataTextureArray.DefaultPackWidth);
            data.uv0?.Dispose();
            data.uv0 = DataTextureArray.Build("RLB_UV0", data.uv0Texels, TextureFormat.RGBAFloat, DataTextureArray.DefaultPackWidth);
            data.tris?.Dispose();
            data.tris = DataTextureArray.Build("RLB_Tris", data.trisTexels, TextureFormat.RGBAFloat, DataTextureArray.DefaultPackWidth);
            data.bvh?.Dispose();
            data.bvh = DataTextureArray.Build("RLB_BVH", data.bvhTexels, TextureFormat.RGBAFloat, DataTextureArray.DefaultPackWidth);
            // Static-only upload, so no dynamic root exists.
            data.dynRoot = -1;
            // The cached texels are dropped after upload, so a later static-only rebuild repacks
            // from the global arrays instead of reusing them.
            data.vertsTexels = data.normalsTexels = data.uv0Texels = data.trisTexels = data.bvhTexels = null;
            if (data.bvhMaxDepth + 1 >= Bvh.SHADER_BVH_STACK) /* depth was cached when the BVH was built */
                Debug.LogError($"[RuntimeLightbaker] Combined BVH depth {data.bvhMaxDepth} ≥ shader stack {Bvh.SHADER_BVH_STACK}: " +
                               $"traversal would OVERFLOW (GPU TDR/UB on ANGLE). Reduce geometry, or raise " +
                               $"RLB_BVH_STACK (shader) + SHADER_BVH_STACK (C#).");
        }

        /// Static-only packing into texel arrays, spread over several steps (one array per step).
        private static System.Collections.IEnumerator PackStaticTexels(SceneGpuData data)
        {
            // Runs only from the merge jobs, and only when static CPU data will not be kept. Each
            // yield returns control to the enclosing job, which yields in turn, so one array is
            // converted per step.
            int SV = data.globalVerts.Length, ST = data.globalTris.Count;
            var verts = new Vector4[SV];
            for (int i = 0; i < SV; i++) { var v = data.globalVerts[i]; verts[i] = new Vector4(v.x, v.y, v.z, 0f); }
            data.vertsTexels = verts; yield return null;
            var normals = new Vector4[SV];
            for (int i = 0; i < SV; i++) { var n = data.globalNormals[i]; normals[i] = new Vector4(n.x, n.y, n.z, 0f); }
            data.normalsTexels = normals; yield return null;
            var uv0 = new Vector4[SV];
            for (int i = 0; i < SV; i++) { var u = data.globalUV0 != null && i < data.globalUV0.Length ? data.globalUV0[i] : Vector2.zero; uv0[i] = new Vector4(u.x, u.y, 0f, 0f); }
            data.uv0Texels = uv0; yield return null;
            var tris = new Vector4[ST];
            for (int i = 0; i < ST; i++) { var (a, b, c, mat) = data.globalTris[i]; tris[i] = new Vector4(a, b, c, mat); }
            data.trisTexels = tris; yield return null;
            data.bvhTexels = Bvh.EncodeToTexels(data.bvhNodes); yield return null;
        }

        /// Frees the static CPU source arrays once everything static is on the GPU.
        private static void FreeStaticCpu(SceneGpuData data)
        {
            // Only references are dropped; the uploaded textures held by data stay alive.
            data.globalVerts = null;
            data.globalNormals = null;
            data.globalUV0 = null;
            data.globalTris = null;
            data.bvhNodes = null;
            data.matIndex = null;       // dynamic-resolution table: only the tint / tex names kept
            data.matTableList = null;
            data.vertsTexels = data.normalsTexels = data.uv0Texels = data.trisTexels = data.bvhTexels = null;
        }

        private static IEnumerator MergeJob(IReadOnlyList<ExtractedMesh> meshes, int[][] emMatMap, SceneGpuData data)
        {
            // First pass totals vertices and triangles, so the merged arrays and triangle list are
            // allocated once and never resized during the merge.
            long totVerts = 0, totTris = 0;
            for (int m = 0; m < meshes.Count; m++)
            {
                var em = meshes[m];
                if (em.worldVerts != null) totVerts += em.worldVerts.Length;
                if (em.tris != null) totTris += em.tris.Length;
            }
            var gv = new Vector3[totVerts];
            var gn = new Vector3[totVerts];
            var guv = new Vector2[totVerts];
            var gt = new List<(int, int, int, int)>((int)totTris);
            int vbase = 0;

            // Each mesh's vertices are appended at vbase and its triangle indices shifted by
            // vbase, so every triangle indexes the one merged vertex array.
            for (int m = 0; m < meshes.Count; m++)
            {
                var em = meshes[m];
                if (em.worldVerts == null || em.excludeFromTracing) continue; /* proxies: not merged or traced */
                int n = em.worldVerts.Length;
                Array.Copy(em.worldVerts, 0, gv, vbase, n);
                if (em.worldNormals != null && em.worldNormals.Length == n)
                    Array.Copy(em.worldNormals, 0, gn, vbase, n);
                else
                    for (int k = 0; k < n; k++) gn[vbase + k] = Vector3.up;
                CopyUV0(em.uv0, guv, vbase, n);

                var map = emMatMap[m];
                var emTris = em.tris;
                if (emTris != null)
                {
                    for (int t = 0; t < emTris.Length; t++)
                    {
                        var (a, b, c, sm) = emTris[t];
                        // Translates the submesh index to a global material id through this mesh's
                        // map; an index outside the map gives -1.
                        int mat = map != null && sm >= 0 && sm < map.Length ? map[sm] : -1;
                        // occluder shadow-only flag (bit 21)
                        if (!em.castsShadows) mat += OccluderFlag;
                        gt.Add((a + vbase, b + vbase, c + vbase, mat));
                    }
                }

                vbase += n;
                // Yields once per mesh so the scheduler can spread the merge over several steps.
                yield return null;
            }

            data.globalVerts = gv;
            data.globalNormals = gn;
            data.globalUV0 = guv;
            data.globalTris = gt;
            // Counts are set as soon as the merged scene exists, before the BVH build below.
            data.vertCount = gv.Length;
            data.triCount = gt.Count;

            Bvh.Node[] nodes = null;
            // BuildChunked is stepped to completion here, yielding between chunks; the result
            // arrives through the callback, and a null result is handled below.
            var build = Bvh.BuildChunked(gv, gt, r => nodes = r);
            while (build.MoveNext())
            {
                yield return null;
            }
            data.bvhNodes = nodes;
            data.bvhNodeCount = nodes != null ? nodes.Length : 0;
            data.bvhMaxDepth = Bvh.MaxDepth(nodes);

            // When CPU data will be freed, texels are packed inside the job so the completion
            // callback only uploads. The global vertex and triangle arrays are dropped at once,
            // while bvhNodes survives until FreeStaticCpu.
            if (!data.keepCpu)
            {
                var packS = PackStaticTexels(data); // pack once here, so the first upload uses ready texels
                while (packS.MoveNext()) { yield return null; }
                data.globalVerts = null; data.globalNormals = null; data.globalUV0 = null; data.globalTris = null;
            }

            if (nodes != null && nodes.Length > 0)
            {
                // The scene's world bounds are taken from the root node's box.
                var b = new Bounds();
                b.SetMinMax(nodes[0].bbMin, nodes[0].bbMax);
                data.worldBounds = b;
            }
        }

        /// <summary>
        /// Two-level merge: the flat merged vertex/tri lists as in MergeJob, plus each mesh's own BLAS
        /// spliced under one combined root. Falls back to the merged monolithic build when the
        /// combined tree is too deep for the shader's traversal stack.
        /// </summary>
        private static IEnumerator MergeTlasJob(
            IReadOnlyList<ExtractedMesh> meshes, int[][] emMatMap, SceneGpuData data)
        {
            // Counts only traced meshes with vertices; blasCount sizes the BLAS and triangle-base
            // lists.
            long totVerts = 0, totTris = 0;
            int blasCount = 0;
            for (int m = 0; m < meshes.Count; m++)
            {
                var em = meshes[m];
                if (em.worldVerts == null || em.excludeFromTracing) continue; /* proxies are not traced */
                totVerts += em.worldVerts.Length;
                if (em.tris != null) totTris += em.tris.Length;
                blasCount++;
            }

            var gv = new Vector3[totVerts];
            var gn = new Vector3[totVerts];
            var guv = new Vector2[totVerts];
            var gt = new List<(int, int, int, int)>((int)totTris);
            var blasList = new List<Bvh.Node[]>(blasCount);
            var triBaseList = new List<int>(blasCount);
            int vbase = 0;

            for (int m = 0; m < meshes.Count; m++)
            {
                var em = meshes[m];
                if (em.worldVerts == null || em.excludeFromTracing) continue; /* proxies are not traced */
                int n = em.worldVerts.Length;
                Array.Copy(em.worldVerts, 0, gv, vbase, n);
                if (em.worldNormals != null && em.worldNormals.Length == n)
                    Array.Copy(em.worldNormals, 0, gn, vbase, n);
                else
                    for (int k = 0; k < n; k++) gn[vbase + k] = Vector3.up;
                CopyUV0(em.uv0, guv, vbase, n);

                // Index in the flat list where this mesh's triangles start; the splice uses it as
                // this BLAS's triangle base.
                int newTri = gt.Count;
                /* Keep the flat tri list intact, resolving sm against THIS mesh's own map. */
                var map = emMatMap[m];
                var emTris = em.tris;
                if (emTris != null)
                {
                    for (int t = 0; t < emTris.Length; t++)
                    {
                        var (a, b, c, sm) = emTris[t];
                        int mat = map != null && sm >= 0 && sm < map.Length ? map[sm] : -1;
                        // occluder shadow-only flag (bit 21)
                        if (!em.castsShadows) mat += OccluderFlag;
                        gt.Add((a + vbase, b + vbase, c + vbase, mat));
                    }
                }

                // A mesh joins the top level only when it has a non-empty BLAS and triangles; its
                // triangles stay in the flat list either way.
                if (em.bvh != null && em.bvh.Length > 0 && emTris != null)
                {
                    blasList.Add(em.bvh);
                    triBaseList.Add(newTri);
                }
                vbase += n;
                yield return null;
            }

            data.globalVerts = gv;
            data.globalNormals = gn;
            data.globalUV0 = guv;
            data.globalTris = gt;
            // See MergeJob: counts are set once the merged scene exists.
            data.vertCount = gv.Length;
            data.triCount = gt.Count;

            /* Fold every object BLAS under one root. Falls back to the merged
             * monolith if the composite won't fit the 48-deep stack. */
            var combined = BvhTlas.BuildAndSplice(blasList, triBaseList);
            int combinedDepth = combined != null ? Bvh.MaxDepth(combined) : 0;
            data.tlasFellBack = false;
            // Uses the same +1 margin for a dynamic root as the check in BuildCombinedAndUpload.
            if (combinedDepth + 1 >= Bvh.SHADER_BVH_STACK)
            {
                // Fall back to the merged build so correctness never depends on the
                // TLAS splicing path surviving an input.
                Bvh.Node[] merged = null;
                var build = Bvh.BuildChunked(gv, gt, r => merged = r);
                while (build.MoveNext()) { yield return null; }
                combined = merged;
                combinedDepth = merged != null ? Bvh.MaxDepth(merged) : 0;
                // The Build log reads this to report which scheme produced the tree.
                data.tlasFellBack = true;
            }

            Bvh.Node[] nodes = combined;
            data.bvhNodes = nodes;
            data.bvhNodeCount = nodes != null ? nodes.Length : 0;
            data.bvhMaxDepth = combinedDepth;

            // Same packing and early release of the global arrays as in MergeJob.
            if (!data.keepCpu)
            {
                var packT = PackStaticTexels(data);
                while (packT.MoveNext()) { yield return null; }
                data.globalVerts = null; data.globalNormals = null; data.globalUV0 = null; data.globalTris = null;
            }

            if (nodes != null && nodes.Length > 0)
            {
                var b = new Bounds();
                b.SetMinMax(nodes[0].bbMin, nodes[0].bbMax);
                data.worldBounds = b;
            }
        }
    }
}
