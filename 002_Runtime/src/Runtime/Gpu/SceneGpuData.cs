/*
 * Holds one uploaded scene's GPU data texture arrays and its albedo array. Alongside them it keeps
 * the CPU-side copies, texel staging arrays and material lookup state used while building those
 * textures. ResidentBytes sums the texture arrays' memory, and Dispose releases them.
 */
using System.Collections.Generic;
using RuntimeLightbaker.Accel;
using UnityEngine;

namespace RuntimeLightbaker.Gpu
{
    public sealed class SceneGpuData : System.IDisposable
    {
        public DataTextureArray verts, normals, uv0, tris, bvh, matTable, lightTable;
        public int lightCount;
        public RoughAlbedoArray albedo;
        public Vector4[] materialTable;
        public int vertCount, triCount, bvhNodeCount, bvhMaxDepth;
        public Bounds worldBounds;

        // Set when the scene-TLAS build fell back.
        public bool tlasFellBack;

        // CPU-side copies of the uploaded scene.
        internal Vector3[] globalVerts;
        internal Vector3[] globalNormals;
        internal Vector2[] globalUV0;
        internal List<(int, int, int, int)> globalTris;
        internal Bvh.Node[] bvhNodes;
        internal bool keepCpu;

        internal Vector4[] vertsTexels, normalsTexels, uv0Texels, trisTexels, bvhTexels;
        internal Dictionary<Material, int> matIndex;
        internal bool matLinear;
        internal List<Vector4> matTableList;

        /// <summary>
        /// Adds up the ResidentBytes of the seven DataTextureArray fields and skips any that are
        /// null, so it reads 0 once Dispose has run.
        /// </summary>
        public long ResidentBytes
        {
            get
            {
                long total = 0;
                if (verts != null) total += verts.ResidentBytes;
                if (normals != null) total += normals.ResidentBytes;
                if (uv0 != null) total += uv0.ResidentBytes;
                if (tris != null) total += tris.ResidentBytes;
                if (bvh != null) total += bvh.ResidentBytes;
                if (matTable != null) total += matTable.ResidentBytes;
                if (lightTable != null) total += lightTable.ResidentBytes;
                return total;
            }
        }

        /// <summary>The material-texel names.</summary>
        internal string[] matTintNames, matTexNames;

        /// <summary>
        /// Index of this instance's DYN-prefix root node, or <c>-1</c> when there is none.
        /// </summary>
        public int dynRoot = -1;

        public void Dispose()
        {
            // The null-conditional calls make a second Dispose harmless, and nulling the fields
            // keeps disposed arrays from being reached again. The CPU arrays and materialTable are
            // left untouched.
            verts?.Dispose(); normals?.Dispose(); uv0?.Dispose(); tris?.Dispose(); bvh?.Dispose(); matTable?.Dispose(); lightTable?.Dispose(); albedo?.Dispose();
            verts = normals = uv0 = tris = bvh = matTable = lightTable = null;
            albedo = null;
        }
    }
}
