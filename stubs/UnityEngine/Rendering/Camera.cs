// Stand-in for the Unity engine: Camera (perspective / orthographic projection from its settings and transform).
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        float _aspect = -1f;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        // The first enabled camera tagged "MainCamera" on an active GameObject.
        public static Camera main
        {
            get
            {
                foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                    if (c != null && c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        // Only set while a camera renders; no camera renders here.
        public static Camera current => null;

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                var r = rect;
                return new Rect(r.x * w, r.y * h, r.width * w, r.height * h);
            }
        }

        public int pixelWidth => Mathf.Max(1, (int)pixelRect.width);
        public int pixelHeight => Mathf.Max(1, (int)pixelRect.height);

        public float aspect
        {
            get => _aspect > 0f ? _aspect : (float)pixelWidth / pixelHeight;
            set => _aspect = value;
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = nearClipPlane, f = farClipPlane;
                var m = new Matrix4x4();
                if (orthographic)
                {
                    float h = orthographicSize, w = h * aspect;
                    m.m00 = 1f / w; m.m11 = 1f / h; m.m22 = -2f / (f - n); m.m23 = -(f + n) / (f - n); m.m33 = 1f;
                }
                else
                {
                    float c = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                    m.m00 = c / aspect; m.m11 = c; m.m22 = (f + n) / (n - f); m.m23 = 2f * f * n / (n - f); m.m32 = -1f;
                }
                return m;
            }
        }

        // Camera space looks down -Z (OpenGL convention).
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f)).inverse;
        public Matrix4x4 cameraToWorldMatrix => Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f));

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 cp = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(cp.x, cp.y, cp.z, 1f);
            float w = Mathf.Abs(clip.w) > 1e-20f ? clip.w : 1e-20f;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -cp.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            var pr = pixelRect;
            return new Vector3(pr.x + v.x * pr.width, pr.y + v.y * pr.height, v.z);
        }

        /// <summary>
        /// Private in this stub, while Unity's Camera offers ScreenToViewportPoint as a public
        /// method; here only ScreenPointToRay calls it.
        /// </summary>
        Vector3 ScreenToViewportPoint(Vector3 position)
        {
            var pr = pixelRect;
            return new Vector3((position.x - pr.x) / pr.width, (position.y - pr.y) / pr.height, position.z);
        }

        // Camera-space point at viewport (x, y) and distance z in front of the camera.
        Vector3 ViewportToCamera(float x, float y, float z)
        {
            float nx = x * 2f - 1f, ny = y * 2f - 1f;
            if (orthographic) return new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, -z);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(nx * t * aspect * z, ny * t * z, -z);
        }

        // The ray starts on the near plane.
        public Ray ViewportPointToRay(Vector3 position)
        {
            var c2w = cameraToWorldMatrix;
            Vector3 origin = c2w.MultiplyPoint3x4(ViewportToCamera(position.x, position.y, nearClipPlane));
            Vector3 dir = orthographic ? transform.forward : origin - transform.position;
            return new Ray(origin, dir);
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
    }
}
