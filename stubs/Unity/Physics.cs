// Stand-in for Unity's physics queries (Physics, RaycastHit, Collision, ContactPoint): colliders answer by their world-space bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct RaycastHit
    {
        internal Collider m_Collider;
        public Collider collider => m_Collider;
        public float distance { get; set; }
        public Vector3 normal { get; set; }
        public Vector3 point { get; set; }
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : m_Collider != null ? m_Collider.transform : null;
    }

    public struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    public class Collision
    {
        internal ContactPoint contact;
        public Collider collider { get; internal set; }
        public Vector3 relativeVelocity { get; internal set; }
        /// <summary>
        /// This stub always reports one contact, while Unity can report several contact points for
        /// a collision.
        /// </summary>
        public int contactCount => 1;
        public ContactPoint GetContact(int index) => index == 0 ? contact : throw new ArgumentOutOfRangeException(nameof(index));
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        const float Tol = 1e-3f;
        static readonly HashSet<(Collider, Collider)> ignored = new();
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); }
            else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); }
        }
        internal static bool Ignored(Collider a, Collider b) => ignored.Contains((a, b));

        /// <summary>
        /// Empty body: queries read each collider's bounds as they stand, whereas Unity uses this
        /// call to push pending Transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        internal static void Simulate(float dt)
        {
            foreach (var body in Object.FindObjectsByType<Rigidbody>())
                if (body && !body.isKinematic && body.gameObject.activeInHierarchy) body.Step(dt);
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => First(Sweep(ray.origin, ray.direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction, false), out hitInfo);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => First(Sweep(origin, direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction, false), out hitInfo);
        /// <summary>
        /// Hits come back sorted by distance here, because Sweep sorts them; Unity does not order
        /// RaycastAll or the NonAlloc results.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Sweep(origin, direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction, false).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(Sweep(origin, direction, maxDistance, Vector3.zero, layerMask, queryTriggerInteraction, false), results);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Linecast(start, end, out _, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        // As in Unity, SphereCast does not detect colliders that the sphere overlaps at its start (the NonAlloc casts report them at distance 0).
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => First(Sweep(origin, direction, maxDistance, Vector3.one * radius, layerMask, queryTriggerInteraction, false), out hitInfo);
        /// <summary>
        /// Both sphere casts sweep a cube of half-size radius, so hits near the corners of the
        /// bounds register that Unity's sphere would miss.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(Sweep(origin, direction, maxDistance, Vector3.one * radius, layerMask, queryTriggerInteraction, true), results);
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Bounds b = Capsule(point1, point2, radius);
            return Fill(Sweep(b.center, direction, maxDistance, b.extents, layerMask, queryTriggerInteraction, true), results);
        }
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(Sweep(center, direction, maxDistance, Box(center, halfExtents, orientation).extents, layerMask, queryTriggerInteraction, true), results);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(default, layerMask, queryTriggerInteraction, position, radius).ToArray();
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(Box(center, halfExtents, orientation), layerMask, queryTriggerInteraction).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Fill(Overlap(Capsule(point0, point1, radius), layerMask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(default, layerMask, queryTriggerInteraction, position, radius).Count > 0;
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask, QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(Box(center, halfExtents, orientation), layermask, queryTriggerInteraction).Count > 0;
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Overlap(Capsule(start, end, radius), layerMask, queryTriggerInteraction).Count > 0;

        internal static float C(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        /// <summary>
        /// A capsule is replaced by the axis-aligned box around its two end points grown by the
        /// radius, so its rounded ends count as solid, unlike Unity's exact capsule test.
        /// </summary>
        static Bounds Capsule(Vector3 a, Vector3 b, float r) { var box = new Bounds(a, Vector3.zero); box.Encapsulate(b); box.Expand(2f * r); return box; }

        /// <summary>
        /// An oriented box becomes the axis-aligned box that encloses it, so rotated boxes overlap
        /// and sweep more than they do in Unity.
        /// </summary>
        static Bounds Box(Vector3 c, Vector3 h, Quaternion q)
        {
            Vector3 a = q * new Vector3(h.x, 0f, 0f), b = q * new Vector3(0f, h.y, 0f), d = q * new Vector3(0f, 0f, h.z);
            return new Bounds(c, 2f * new Vector3(Mathf.Abs(a.x) + Mathf.Abs(b.x) + Mathf.Abs(d.x), Mathf.Abs(a.y) + Mathf.Abs(b.y) + Mathf.Abs(d.y), Mathf.Abs(a.z) + Mathf.Abs(b.z) + Mathf.Abs(d.z)));
        }

        // Every attached collider, in the order FindObjectsByType lists them (by object, then by component), so a query
        // walks the colliders instead of every object in the scene.
        static readonly List<Collider> colliders = new();
        internal static void Register(Collider c)
        {
            int i = colliders.Count;
            while (i > 0 && (colliders[i - 1].gameObject.id > c.gameObject.id || colliders[i - 1].gameObject.id == c.gameObject.id && colliders[i - 1].id > c.id)) i--;
            colliders.Insert(i, c);
        }
        internal static List<Collider> Colliders()
        {
            colliders.RemoveAll(c => !c);
            var active = new List<Collider>(colliders.Count);
            foreach (var c in colliders) if (c.gameObject.activeInHierarchy) active.Add(c);
            return active;
        }

        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q)
        {
            foreach (var c in Colliders())
                if (c.Live && (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore)) yield return c;
        }

        static List<Collider> Overlap(Bounds box, int mask, QueryTriggerInteraction q, Vector3 sphere = default, float radius = -1f)
        {
            var list = new List<Collider>();
            foreach (var c in Live(mask, q))
            {
                Bounds b = c.bounds; bool touch = true;
                for (int k = 0; k < 3; k++) touch &= C(b.min, k) <= C(box.max, k) && C(b.max, k) >= C(box.min, k);
                if (radius >= 0f ? (c.ClosestPoint(sphere) - sphere).sqrMagnitude <= radius * radius : touch) list.Add(c);
            }
            return list;
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit) { hit = hits.Count > 0 ? hits[0] : default; return hits.Count > 0; }

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Math.Min(found.Count, results.Length);
            found.CopyTo(0, results, 0, n);
            return n;
        }

        internal static List<RaycastHit> Sweep(Vector3 origin, Vector3 direction, float maxDistance, Vector3 inflate, int mask, QueryTriggerInteraction q, bool startHits, Func<Collider, bool> skip = null)
        {
            var hits = new List<RaycastHit>(); float len = direction.magnitude;
            if (len < 1e-6f) return hits;
            foreach (var c in Live(mask, q))
                if ((skip == null || !skip(c)) && Hit(c, origin, direction / len, maxDistance, inflate, startHits, out var h)) hits.Add(h);
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // Slab test of a ray (unit direction) against the collider's bounds grown by inflate; starting inside counts only for sweeps (distance 0).
        internal static bool Hit(Collider c, Vector3 o, Vector3 d, float max, Vector3 inflate, bool startHits, out RaycastHit hit)
        {
            hit = default; Bounds b = c.bounds;
            float near = float.NegativeInfinity, far = float.PositiveInfinity; Vector3 n = -d;
            for (int i = 0; i < 3; i++)
            {
                float oi = C(o, i), di = C(d, i), lo = C(b.min, i) - C(inflate, i), hi = C(b.max, i) + C(inflate, i);
                if (Mathf.Abs(di) < 1e-8f) { if (oi < lo || oi > hi) return false; continue; }
                float t0 = (lo - oi) / di, t1 = (hi - oi) / di, s = -1f;
                if (t0 > t1) { (t0, t1) = (t1, t0); s = 1f; }
                if (t0 > near) { near = t0; n = new Vector3(i == 0 ? s : 0f, i == 1 ? s : 0f, i == 2 ? s : 0f); }
                far = Mathf.Min(far, t1);
            }
            if (near > far || far < 0f || near > max || near < -Tol && !startHits) return false;
            if (near < -Tol) n = -d;
            near = Mathf.Max(near, 0f);
            hit = new RaycastHit { m_Collider = c, distance = near, normal = n, point = c.ClosestPoint(o + d * near) };
            return true;
        }
    }
}
