using System.Collections;
using System.Collections.Generic;
using RuntimeLightbaker.Accel;
using UnityEngine;

namespace RuntimeLightbaker.Scene
{
    /// <summary>
    /// A moving, non-baked scene object tracked for ray tracing. Its local geometry is snapshotted
    /// once on the main thread (<see cref="AcquireOnMainThread"/>), a LOCAL-space BVH is built on a
    /// worker (<see cref="BuildBlasJob"/>), and whenever its pose changes the world-space vertices,
    /// normals and BVH bounds are refitted in place (<see cref="RefitToWorld"/>).
    /// </summary>
    public sealed class DynamicObject
    {
        public string name;
        public bool castsShadows = true;

        // ---- local-space snapshot (source mesh order, raw submesh indices) ----
        public Vector3[] localVerts;
        public Vector3[] localNormals;          // null if the normal count doesn't match the vertex count
        public Vector2[] uv0;
        public (int a, int b, int c, int subMesh)[] tris;   // source mesh order, raw submesh (no material remap)
        public Bvh.Node[] blasLocal;                         // BVH'd in LOCAL space

        // ---- current pose (world-space products, refreshed whenever the pose changed) ----
        public Matrix4x4 m2w;                    // local→world matrix of the current pose
        public Matrix4x4 normalMatrix;           // inverse-transpose of m2w
        public Vector3[] worldVerts;
        public Vector3[] worldNormals;           // null if localNormals was null
        public Bvh.Node[] blasWorld;             // copy of blasLocal, refit to the current pose
        public Bounds worldBounds;
        public int blasMaxDepth;

        public Material[] submeshMaterials;

        private List<(int a, int b, int c, int subMesh)> _trisList;

        /// <summary>
        /// Main thread, ONE renderer/mesh: snapshot localVerts (+normals, +UVs) and build the triangle
        /// list. The BLAS build starts from that list when <see cref="BuildBlasJob"/> runs.
        /// Returns null if the mesh is missing or not readable (caller skips the object).
        /// </summary>
        public static DynamicObject AcquireOnMainThread(SceneScanner.Target target)
        {
            Mesh mesh = target.mesh;
            if (mesh == null) return null;
            if (!mesh.isReadable)
            {
                Debug.LogError($"[RuntimeLightbaker] Dynamic mesh '{mesh.name}' on '{target.renderer.name}' " +
                               "is not Read/Write enabled — cannot extract geometry on the CPU. Enable Read/Write in the import settings.");
                return null;
            }

            Vector3[] verts = mesh.vertices;
            Vector3[] normals = mesh.normals;
            DynamicObject dyn = new DynamicObject
            {
                name         = target.renderer.name,
                castsShadows = target.castsShadows,
                localVerts   = verts,
                localNormals = normals != null && normals.Length == mesh.vertexCount ? normals : null,
                uv0          = mesh.uv,
                submeshMaterials = target.renderer.sharedMaterials,
                m2w          = target.renderer.transform.localToWorldMatrix,
            };
            // Normals take the inverse-transpose of m2w so they stay perpendicular to the surface
            // under non-uniform scale. With scale (2,1,1) a 45° face normal (1,1,0) becomes
            // (0.5,1,0), not (2,1,0).
            dyn.normalMatrix = dyn.m2w.inverse.transpose;

            List<(int a, int b, int c, int subMesh)> trisList =
                new List<(int, int, int, int)>(mesh.triangles.Length / 3 + 1);
            for (int s = 0; s < mesh.subMeshCount; ++s)
            {
                int[] idx = mesh.GetTriangles(s);
                // Walks whole triples only; trailing indices that don't form a full triangle are
                // ignored.
                for (int f = 0; f + 2 < idx.Length; f += 3)
                    trisList.Add((idx[f], idx[f + 1], idx[f + 2], s));
            }
            dyn._trisList = trisList;
            return dyn;
        }

        /// <summary>Worker: BVH the local triangle list into the LOCAL BLAS, then fill the world
        /// stream via <see cref="RefitToWorld"/> at the acquired pose.</summary>
        public IEnumerator BuildBlasJob()
        {
            Bvh.Node[] result = null;
            IEnumerator build = Bvh.BuildChunked(localVerts, _trisList, r => result = r);
            while (build.MoveNext())
                yield return null;

            blasLocal = result;
            blasMaxDepth = Bvh.MaxDepth(result);
            // Must be assigned before RefitToWorld below, which refits using tris. It is taken
            // from the same list after the build, so it holds whatever order the build left there.
            tris = _trisList.ToArray();
            // After this a second BuildBlasJob call has no triangle list to build from, so the job
            // runs once per object.
            _trisList = null;            // release the build input

            // Fill the initial world stream at the acquired pose so a non-moving dynamic
            // object still works.
            RefitToWorld(m2w);
        }

        /// <summary>
        /// Recomputes world verts/normals from <paramref name="mat"/>, copies the local BLAS and
        /// refits its bounds in place (leaf order preserved), then updates <see cref="worldBounds"/>
        /// from the root node.
        /// </summary>
        public void RefitToWorld(Matrix4x4 mat)
        {
            m2w = mat;
            normalMatrix = mat.inverse.transpose;

            int n = localVerts.Length;
            // Reallocated only when the vertex count changes; otherwise filled in place, so
            // holders of this array see the new pose.
            if (worldVerts == null || worldVerts.Length != n)
                worldVerts = new Vector3[n];
            for (int v = 0; v < n; ++v)
                worldVerts[v] = mat.MultiplyPoint3x4(localVerts[v]);

            if (localNormals != null)
            {
                if (worldNormals == null || worldNormals.Length != n)
                    worldNormals = new Vector3[n];
                for (int v = 0; v < n; ++v)
                    worldNormals[v] = Vector3.Normalize(normalMatrix.MultiplyVector(localNormals[v]));
            }
            else
                worldNormals = null;

            // Each refit starts from the local nodes, so nothing from the previous pose carries
            // over. The array is reused when its length matches, avoiding an allocation per pose
            // change. This requires blasLocal, i.e. BuildBlasJob must have run first.
            if (blasWorld == null || blasWorld.Length != blasLocal.Length)
                blasWorld = (Bvh.Node[])blasLocal.Clone();
            else
                System.Array.Copy(blasLocal, blasWorld, blasLocal.Length);

            Bvh.Refit(blasWorld, worldVerts, tris);
            // An empty BLAS leaves worldBounds at its previous value.
            if (blasWorld.Length != 0)
            { Bounds b = new Bounds(); b.SetMinMax(blasWorld[0].bbMin, blasWorld[0].bbMax); worldBounds = b; }
        }
    }
}
