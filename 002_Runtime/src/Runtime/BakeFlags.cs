using UnityEngine;

namespace RuntimeLightbaker
{
    /// <summary>
    /// Per-object opt-outs for runtime baking. Any object WITHOUT this component
    /// is treated as everything-on (the default) — add it only where needed.
    /// </summary>
    [AddComponentMenu("Runtime Lightbaker/RLB Bake Flags")]
    [DisallowMultipleComponent]
    public class BakeFlags : MonoBehaviour
    {
        [Tooltip("Hide this object from the bake entirely — no lightmap, casts no shadows. " +
                 "For anything the bake should ignore.")]
        public bool excludeFromBake;

        [Tooltip("Still gets a lightmap but stops casting shadows onto others. For things " +
                 "that should be lit but not block light.")]
        public bool excludeFromShadowCasting;

        [Tooltip("Still gets a lightmap but is kept out of tracing — casts no shadows, " +
                 "bounces no light, and speeds up the bake. For big backdrops (ground plane, " +
                 "sky dome, distant terrain).")]
        public bool excludeFromTracing;
    }
}
