using System.Runtime.CompilerServices;
using RuntimeLightbaker.Accel;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;
using Bvh = RuntimeLightbaker.Accel.Bvh;

namespace RuntimeLightbaker.Bake
{
    public struct AtlasPlacement
    {
        public int                               atlasIndex;
        public int                               rectId;
        public UnityEngine.RectInt               rectTexels;
        public UnityEngine.RectInt               innerTexels;
        public UnityEngine.Vector4               scaleOffset;
        public RuntimeLightbaker.Scene.ExtractedMesh mesh;
    }
}
