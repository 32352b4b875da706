/*
 * Plain data record tying a mesh to an atlas index and rect id, with its two texel rectangles and
 * a scale-offset vector.
 */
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
