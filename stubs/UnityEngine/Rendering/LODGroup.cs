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

        public bool enabled { get; set; } = true;
        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public int lodCount => _lods.Length;

        public LOD[] GetLODs() => (LOD[])_lods.Clone();

        public void SetLODs(LOD[] lods)
        {
            _lods = lods != null ? (LOD[])lods.Clone() : new LOD[0];
        }

        // Fits the reference point and size to the LOD renderers' bounds, in this group's local space.
        public void RecalculateBounds()
        {
            bool any = false;
            Bounds b = default;
            foreach (var lod in _lods)
            {
                if (lod.renderers == null) continue;
                foreach (var r in lod.renderers)
                {
                    if (r == null) continue;
                    if (!any) { b = r.bounds; any = true; }
                    else b.Encapsulate(r.bounds);
                }
            }
            if (!any) return;
            localReferencePoint = transform.InverseTransformPoint(b.center);
            Vector3 s = transform.lossyScale;
            float scale = Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            float world = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            size = scale > 0f ? world / scale : world;
        }
    }
}
