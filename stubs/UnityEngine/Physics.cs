// Stand-in for Unity's physics (UnityEngine): box colliders, rigidbodies and ray casts. Boxes are placed from their
// transform's position and scale, rotation ignored. Simulate moves bodies by their velocity and damps it by their drag,
// standing in for joints and ground contact: no gravity, no collisions.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();

        public abstract Bounds bounds { get; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 lo = bounds.min, hi = bounds.max;
            return new Vector3(Mathf.Clamp(p.x, lo.x, hi.x), Mathf.Clamp(p.y, lo.y, hi.y), Mathf.Clamp(p.z, lo.z, hi.z));
        }

        // Slab test; a ray that starts inside the box does not hit it, as in Unity.
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            Vector3 o = ray.origin, d = ray.direction, lo = bounds.min, hi = bounds.max;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > near) { near = t1; axis = i; }
                far = MathF.Min(far, t2);
            }
            if (near > far || near < 0f || near > maxDistance) return false;
            var n = Vector3.zero;
            n[axis] = -MathF.Sign(d[axis]);
            hit = new RaycastHit { point = o + d * near, normal = n, distance = near, collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var w = Vector3.Scale(size, transform.lossyScale);
                return new Bounds(transform.position, new Vector3(MathF.Abs(w.x), MathF.Abs(w.y), MathF.Abs(w.z)));
            }
        }
    }

    public class Rigidbody : Component
    {
        internal Vector3 pending;   // velocity change taken at the next step, as an impulse is in Unity
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public bool isKinematic { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public static class Physics
    {
        public static Vector3 gravity => new Vector3(0f, -9.81f, 0f);

        // The nearest hit among active colliders; layers and triggers are not modelled.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default;
            bool any = false;
            var ray = new Ray(origin, direction);
            foreach (var c in Collider.all)
                if (c.gameObject.activeInHierarchy && c.Raycast(ray, out var h, maxDistance) && (!any || h.distance < hitInfo.distance)) { hitInfo = h; any = true; }
            return any;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, query);

        public static void Simulate(float step)
        {
            foreach (var rb in Object.FindObjectsOfType<Rigidbody>())
            {
                if (rb.isKinematic) continue;
                rb.velocity += rb.pending;
                rb.pending = Vector3.zero;
                rb.position += rb.velocity * step;
                rb.velocity /= 1f + rb.drag * step;
            }
        }
    }
}
