// Stand-in for Unity's colliders and rigidbody: box and sphere shapes placed by their transform.
using System;

namespace UnityEngine
{
    public abstract partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // World-space axis-aligned box around the shape.
        public abstract Bounds bounds { get; }

        // The point of the shape nearest to the given one; the point itself when inside.
        public abstract Vector3 ClosestPoint(Vector3 position);

        // Ray (unit direction) against the shape; a ray starting inside hits nothing, as in Unity.
        internal abstract bool Cast(Ray ray, float maxDistance, out RaycastHit hit);

        internal bool Overlaps(Vector3 centre, float radius)
        {
            return (ClosestPoint(centre) - centre).sqrMagnitude <= radius * radius;
        }

        // Collider-local (scaled) space to world and back: position, rotation, lossy scale.
        internal Vector3 ToWorld(Vector3 local)
        {
            var t = transform;
            return t.position + t.rotation * Vector3.Scale(local, t.lossyScale);
        }

        internal Vector3 ToLocal(Vector3 world)
        {
            var t = transform;
            Vector3 l = Quaternion.Inverse(t.rotation) * (world - t.position), s = t.lossyScale;
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }

        private static float Div(float a, float b) { return b == 0f ? 0f : a / b; }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(ToWorld(center), Vector3.zero);
                Vector3 h = size * 0.5f;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(ToWorld(center + new Vector3((i & 1) != 0 ? h.x : -h.x,
                        (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z)));
                return b;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 l = ToLocal(position) - center, h = size * 0.5f;
            if (Math.Abs(l.x) <= h.x && Math.Abs(l.y) <= h.y && Math.Abs(l.z) <= h.z) return position;
            var c = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
            return ToWorld(center + c);
        }

        internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            // Slab test in local space; the ray parameter stays the world distance.
            Vector3 o = ToLocal(ray.origin) - center;
            Vector3 d = ToLocal(ray.origin + ray.direction) - ToLocal(ray.origin);
            Vector3 h = size * 0.5f;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            float side = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < -h[i] || o[i] > h[i]) return false;
                    continue;
                }
                float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > enter) { enter = t1; axis = i; side = s; }
                exit = Math.Min(exit, t2);
            }
            if (axis < 0 || enter > exit || enter < 0f || enter > maxDistance) return false;
            var n = Vector3.zero;
            float sc = transform.lossyScale[axis];
            n[axis] = sc < 0f ? -side : side;
            hit.point = ray.GetPoint(enter);
            hit.normal = (transform.rotation * n).normalized;
            hit.distance = enter;
            hit.collider = this;
            return true;
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private Vector3 WorldCentre => ToWorld(center);

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Bounds bounds => new Bounds(WorldCentre, Vector3.one * (2f * WorldRadius));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = WorldCentre, to = position - c;
            float r = WorldRadius;
            return to.sqrMagnitude <= r * r ? position : c + to.normalized * r;
        }

        internal override bool Cast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 c = WorldCentre, m = ray.origin - c;
            float r = WorldRadius;
            float b = Vector3.Dot(m, ray.direction), cc = m.sqrMagnitude - r * r;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            float t = -b - MathF.Sqrt(disc);
            if (t < 0f || t > maxDistance) return false;
            hit.point = ray.GetPoint(t);
            hit.normal = (hit.point - c).normalized;
            hit.distance = t;
            hit.collider = this;
            return true;
        }
    }

    public partial class Rigidbody : Component
    {
        /// <summary>
        /// These properties only store values in this stub; nothing integrates linearVelocity or
        /// uses mass and isKinematic, whereas Unity's simulation moves non-kinematic bodies by
        /// their velocity each physics step.
        /// </summary>
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
    }
}
