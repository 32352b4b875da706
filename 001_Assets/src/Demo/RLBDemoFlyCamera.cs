/*
 * TweenToFocus only works out a target position and arms the tween by setting _t to 0; Update does
 * the moving. Each frame Update first adds keyboard motion scaled by unscaled frame time, then,
 * while _t is not negative, advances _t and places the camera on an eased line from the start to
 * the target. IsMoving reads the same _t, so it turns false on the frame after the tween ends.
 * Rotation is never changed here.
 */
using UnityEngine;

namespace RuntimeLightbaker.Demo
{
    /// <summary>
    /// Demo camera: <see cref="TweenToFocus"/> flies it, over a short eased tween and keeping its
    /// view direction, to where the object's renderer bounds fill the view. While W, A, S or D is
    /// held it moves forward, left, back or right along its view.
    /// </summary>
    [AddComponentMenu("Runtime Lightbaker/Demo/Fly Camera")]
    [RequireComponent(typeof(Camera))]
    public sealed class RLBDemoFlyCamera : MonoBehaviour, IRLBDemoCamera
    {
        [Tooltip("How long the fly-in takes, in seconds.")]
        [Min(0.01f)] public float tweenSeconds = 0.6f;
        [Tooltip("Share of the view the framed object fills (1 = edge to edge).")]
        [Range(0.1f, 1f)] public float fill = 0.8f;
        [Tooltip("How fast W, A, S and D move the camera, in metres per second.")]
        [Min(0f)] public float moveSpeed = 10f;

        private Vector3 _from, _to;
        /// <summary>
        /// Negative means idle; during a tween it runs from 0 to 1.
        /// </summary>
        private float _t = -1f;

        public bool IsMoving => _t >= 0f;

        public void TweenToFocus(GameObject target)
        {
            if (target == null) return;
            var renderers = target.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return;
            Bounds b = renderers[0].bounds;
            // The union starts from the first renderer's bounds, not from a default Bounds, whose
            // centre at the origin would stretch the box to include the origin.
            for (int i = 1; i < renderers.Length; i++) b.Encapsulate(renderers[i].bounds);

            var cam = GetComponent<Camera>();
            float halfV = cam.fieldOfView * 0.5f * Mathf.Deg2Rad;
            // Horizontal half-angle from the vertical one: with a field of view of 60 and aspect
            // 16/9, halfV is 30 degrees, tan 30 is about 0.577, times 1.778 gives 1.026, so halfH
            // is about 45.7 degrees.
            float halfH = Mathf.Atan(Mathf.Tan(halfV) * cam.aspect);
            float radius = Mathf.Max(0.01f, b.extents.magnitude);
            // The bounds are treated as a sphere and fitted to the narrower half-angle, then
            // pushed back by 1/fill: radius 1, halfV 30 degrees, fill 0.8 gives 1 / (0.5 × 0.8) =
            // 2.5 metres.
            float dist = radius / (Mathf.Sin(Mathf.Min(halfV, halfH)) * fill);
            _from = transform.position;
            // The camera backs away from the centre along its current forward, which is how the
            // view direction is kept.
            _to = b.center - transform.forward * dist;
            _t = 0f;
        }

        private void Update()
        {
            Vector3 move = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) move += transform.forward;
            if (Input.GetKey(KeyCode.S)) move -= transform.forward;
            if (Input.GetKey(KeyCode.D)) move += transform.right;
            if (Input.GetKey(KeyCode.A)) move -= transform.right;
            // Unscaled time keeps movement working when the time scale is 0.
            transform.position += move * (moveSpeed * Time.unscaledDeltaTime);

            if (_t < 0f) return;
            // With the default 0.6 seconds at 60 frames per second, the tween takes about 36
            // frames.
            _t = Mathf.Min(1f, _t + Time.unscaledDeltaTime / tweenSeconds);
            // During a tween this overwrites the keyboard motion added above.
            transform.position = Vector3.Lerp(_from, _to, Mathf.SmoothStep(0f, 1f, _t));
            if (_t >= 1f) _t = -1f;
        }
    }
}
