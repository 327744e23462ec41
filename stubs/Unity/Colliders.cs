// Stand-in for Unity's colliders (Collider, BoxCollider, SphereCollider, CapsuleCollider, MeshCollider, CharacterController): world-space bounds answer the queries.
using System.Collections.Generic;

namespace UnityEngine
{
    [System.Flags] public enum CollisionFlags { Above = 2, Below = 4 }
    public enum QueryTriggerInteraction { Ignore = 1 }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        internal bool isTrigger;
        internal bool Live => this && enabled && gameObject.activeInHierarchy;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => WorldBounds();
        internal virtual Bounds LocalBox => new Bounds(Vector3.zero, Vector3.zero);

        internal virtual Bounds WorldBounds()
        {
            Bounds l = LocalBox, b = new Bounds(transform.TransformPoint(l.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? l.max.x : l.min.x, (i & 2) != 0 ? l.max.y : l.min.y, (i & 4) != 0 ? l.max.z : l.min.z)));
            return b;
        }

        /// <summary>
        /// Clamps to the world-space bounding box, so for spheres, capsules and rotated boxes the
        /// answer differs from Unity, which returns the closest point on the collider's actual
        /// shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position)
        {
            Bounds b = bounds;
            return new Vector3(Mathf.Clamp(position.x, b.min.x, b.max.x), Mathf.Clamp(position.y, b.min.y, b.max.y), Mathf.Clamp(position.z, b.min.z, b.max.z));
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            return Live && Physics.Hit(this, ray.origin, ray.direction.normalized, maxDistance, Vector3.zero, false, out hitInfo);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        internal Vector3 center;
        internal float radius = .5f;
        internal override Bounds WorldBounds()
        {
            Vector3 s = transform.lossyScale;
            return new Bounds(transform.TransformPoint(center), Vector3.one * (2f * radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))));
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; internal set; }
        public float height { get; set; } = 2f;
        public float radius { get; set; } = .5f;
        internal override Bounds WorldBounds()
        {
            Vector3 s = transform.lossyScale, h = Vector3.up * Mathf.Max(0f, height / 2f - radius);
            var b = new Bounds(transform.TransformPoint(center + h), Vector3.zero);
            b.Encapsulate(transform.TransformPoint(center - h));
            b.Expand(2f * radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)));
            return b;
        }
    }

    public class MeshCollider : Collider
    {
        Mesh mesh;
        public bool convex { get; set; }
        public Mesh sharedMesh { get => mesh ? mesh : GetComponent<MeshFilter>()?.sharedMesh; set => mesh = value; }
        internal override Bounds LocalBox => sharedMesh ? sharedMesh.bounds : base.LocalBox;
    }

    public class CharacterController : Collider
    {
        const float Eps = 1e-3f, Tol = 1e-2f;
        public Vector3 center { get; set; }
        public float height { get; set; } = 2f;
        public float radius { get; set; } = .5f;
        public float skinWidth { get; set; } = .08f;
        public float stepOffset { get; set; } = .3f;
        public float slopeLimit { get; set; } = 45f;
        public float minMoveDistance { get; set; } = .001f;
        public bool isGrounded { get; private set; }

        internal override Bounds WorldBounds()
        {
            Vector3 s = transform.lossyScale; float r = radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            return new Bounds(transform.TransformPoint(center), new Vector3(2f * r, Mathf.Max(height * Mathf.Abs(s.y), 2f * r), 2f * r));
        }

        /// <summary>
        /// Moves an axis-aligned box, the vertical axis first and then x and z, with a step-up
        /// check; unlike Unity's capsule sweep it never slides along slopes, never sets a Sides
        /// flag, and does not read skinWidth or slopeLimit.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (motion.magnitude < minMoveDistance) return default;
            var others = new List<Bounds>();
            foreach (var c in Physics.Colliders())
                if (c.Live && !c.isTrigger && !c.transform.IsChildOf(transform) && !Physics.Ignored(this, c)) others.Add(c.bounds);
            Bounds b = bounds; Vector3 mn = b.min, mx = b.max, moved = Vector3.zero;
            CollisionFlags flags = default;
            float dy = Free(others, mn, mx, 1, motion.y, out int hit);
            if (hit >= 0) flags |= motion.y < 0f ? CollisionFlags.Below : CollisionFlags.Above;
            moved.y = dy;
            for (int axis = 0; axis < 3; axis += 2)
            {
                float d = axis == 0 ? motion.x : motion.z;
                Vector3 lo = mn + moved, hi = mx + moved;
                float f = Free(others, lo, hi, axis, d, out hit);
                float rise = hit >= 0 ? others[hit].max.y - lo.y + Eps : 0f;
                Vector3 up = Vector3.up * rise;
                if (rise > Eps && rise <= stepOffset + Eps)
                {
                    Free(others, lo, hi, 1, rise, out int roof);
                    float g = Free(others, lo + up, hi + up, axis, d, out _);
                    if (roof < 0 && Mathf.Abs(g) > Mathf.Abs(f)) { moved += up; f = g; }
                }
                if (axis == 0) moved.x = f; else moved.z = f;
            }
            transform.position += moved;
            isGrounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        static float Free(List<Bounds> others, Vector3 mn, Vector3 mx, int axis, float d, out int hit)
        {
            float allowed = Mathf.Abs(d); hit = -1;
            if (allowed == 0f) return 0f;
            for (int i = 0; i < others.Count; i++)
            {
                Vector3 omn = others[i].min, omx = others[i].max; bool across = true;
                for (int k = 0; k < 3; k++)
                    if (k != axis && (Physics.C(omn, k) >= Physics.C(mx, k) - Eps || Physics.C(omx, k) <= Physics.C(mn, k) + Eps)) across = false;
                float gap = d > 0f ? Physics.C(omn, axis) - Physics.C(mx, axis) : Physics.C(mn, axis) - Physics.C(omx, axis);
                if (!across || gap < -Tol || gap >= allowed) continue;
                allowed = Mathf.Max(0f, gap); hit = i;
            }
            return Mathf.Sign(d) * allowed;
        }
    }
}
