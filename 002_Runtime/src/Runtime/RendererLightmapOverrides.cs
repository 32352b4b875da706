using UnityEngine;

namespace RuntimeLightbaker
{
    /// <summary>
    /// Per-renderer lightmap overrides for runtime baking (hidden from the
    /// Add Component menu).
    /// </summary>
    [AddComponentMenu("")]
    [DisallowMultipleComponent]
    public sealed class RendererLightmapOverrides : MonoBehaviour
    {
        [Tooltip("Mirrors MeshRenderer 'Scale In Lightmap': per-renderer multiplier on lightmap " +
                 "texel density (1 = native; <1 = fewer texels / smaller chart; >1 = more).")]
        public float scaleInLightmap = 1f;
    }
}
