using UnityEngine;

namespace RuntimeLightbaker.Demo
{
    /// <summary>
    /// The demo camera as the runtime scene editor sees it: it can fly in to frame an object,
    /// and says while it is still flying (outlines and gizmos hide meanwhile).
    /// </summary>
    public interface IRLBDemoCamera
    {
        /// <summary>
        /// Polled state rather than an event: true from TweenToFocus until the move ends.
        /// </summary>
        bool IsMoving { get; }
        void TweenToFocus(GameObject target);
    }
}
