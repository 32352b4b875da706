// Stand-in for the Unity engine: Physics.Raycast against BoxColliders (oriented and scaled by their transforms).
using System;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.position, Vector3.zero);
                if (!LocalBox(out var min, out var max)) return b;
                var m = transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    var p = m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z));
                    if (i == 0) b = new Bounds(p, Vector3.zero); else b.Encapsulate(p);
                }
                return b;
            }
        }

        internal virtual bool LocalBox(out Vector3 min, out Vector3 max) { min = max = Vector3.zero; return false; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool LocalBox(out Vector3 min, out Vector3 max)
        {
            var a = center - size * 0.5f;
            var b = center + size * 0.5f;
            min = Vector3.Min(a, b);
            max = Vector3.Max(a, b);
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        // Nearest hit along the ray within maxDistance. A ray that starts inside a box does not hit it.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            float best = maxDistance;
            foreach (Collider c in Host.Find(typeof(Collider), false))
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                // UseGlobal is handled like Collide here, which matches Unity only while
                // Physics.queriesHitTriggers keeps its default of true.
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                // Only BoxCollider reports a local box, so colliders of any other shape are
                // skipped and never hit. Unity would hit them.
                if (!c.LocalBox(out var min, out var max)) continue;

                var toWorld = c.transform.localToWorldMatrix;
                if (Mathf.Abs(toWorld.determinant) < 1e-12f) continue;
                var toLocal = toWorld.inverse;
                // The map is affine, so the ray parameter stays the world distance in local space.
                Vector3 o = toLocal.MultiplyPoint3x4(ray.origin);
                Vector3 d = toLocal.MultiplyVector(ray.direction);

                float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
                int axis = -1;
                float sign = 0f;
                bool miss = false;
                for (int k = 0; k < 3 && !miss; k++)
                {
                    float ok = o[k], dk = d[k], lo = min[k], hi = max[k];
                    if (Mathf.Abs(dk) < 1e-12f)
                    {
                        if (ok < lo || ok > hi) miss = true;
                        continue;
                    }
                    float t0 = (lo - ok) / dk, t1 = (hi - ok) / dk;
                    float s = -1f;
                    if (t0 > t1) { float tmp = t0; t0 = t1; t1 = tmp; s = 1f; }
                    if (t0 > tNear) { tNear = t0; axis = k; sign = s; }
                    if (t1 < tFar) tFar = t1;
                    if (tNear > tFar) miss = true;
                }
                if (miss || axis < 0 || tNear < 0f || tNear > best) continue;

                var n = Vector3.zero;
                n[axis] = sign;
                best = tNear;
                found = true;
                hitInfo.distance = tNear;
                hitInfo.point = ray.origin + ray.direction * tNear;
                hitInfo.normal = toLocal.transpose.MultiplyVector(n).normalized;
                hitInfo.collider = c;
            }
            return found;
        }
    }
}
