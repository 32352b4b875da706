// Stand-in for the Unity engine: LODGroup and LOD (plain state).
namespace UnityEngine
{
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        LOD[] _lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])_lods.Clone();

        public void SetLODs(LOD[] lods)
        {
            _lods = lods != null ? (LOD[])lods.Clone() : new LOD[0];
        }
    }
}
