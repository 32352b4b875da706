using UnityEngine;

namespace RuntimeLightbaker.Demo
{
    /// <summary>
    /// Marks an object as click-selectable in play mode. Put this on each selectable object.
    /// </summary>
    [AddComponentMenu("Runtime Lightbaker/Demo/Selectable")]
    [DisallowMultipleComponent]
    public sealed class RLBDemoSelectable : MonoBehaviour
    {
    }
}
