using RuntimeLightbaker.Accel;
using UnityEngine;

namespace RuntimeLightbaker.Cache
{
    /// <summary>
    /// Everything about a MESH's bake that does not depend on which renderer instance uses it:
    /// local-space geometry and the local-space acceleration structure. Renderer-dependent data
    /// (transform, materials, lightmap scale, bounds, cast-shadow flags) is NOT cached — it is read
    /// fresh from the renderer at runtime and combined via <see cref="CachedMeshHydrator"/>.
    /// </summary>
    public sealed class CachedMesh
    {
        public Vector3[] localVerts;
        public Vector3[] localNormals;      // optional
        public Vector2[] uv0;
        public bool hasUV2;
        public Vector2 uv2Min, uv2Max;
        /// <summary>
        /// a, b and c index localVerts; submesh selects the material slot.
        /// </summary>
        public (int a, int b, int c, int submesh)[] tris;
        /// <summary>
        /// Shared by every renderer using this mesh. Consumers clone it before refitting, so it
        /// must stay in local space.
        /// </summary>
        public Bvh.Node[] blasLocal;        // mesh-local BVH
        public int blasMaxDepth;
    }
}
