// Stand-in for Unity's Rigidbody (falls under Physics.gravity, stops on the first collider it meets) and joints (data only).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Impulse = 1, VelocityChange = 2 }
    public enum CollisionDetectionMode { Continuous = 1, ContinuousDynamic = 2 }
    public enum RigidbodyInterpolation { Interpolate = 1 }

    public class Rigidbody : Component
    {
        Collider touching;
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public float linearDamping { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float angularDamping { get; set; } = .05f;
        public float maxAngularVelocity { get; set; } = 7f;
        public float sleepThreshold { get; set; } = .005f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }

        public Vector3 worldCenterOfMass
        {
            get { var own = Colliders(); return own.Count > 0 ? Extent(own).center : position; }
        }

        public void AddForce(Vector3 force, ForceMode mode) => linearVelocity += mode == ForceMode.Impulse ? force / mass : force;
        /// <summary>
        /// The position is ignored, so no torque results, unlike Unity, where a force applied off
        /// the center of mass also turns the body.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) => AddForce(force, mode);

        List<Collider> Colliders()
        {
            var own = new List<Collider>();
            foreach (var c in GetComponentsInChildren<Collider>()) if (c.Live && !c.isTrigger && c.attachedRigidbody == this) own.Add(c);
            return own;
        }

        static Bounds Extent(List<Collider> own)
        {
            Bounds b = own[0].bounds;
            foreach (var c in own) b.Encapsulate(c.bounds);
            return b;
        }

        /// <summary>
        /// Unlike Unity, a body that meets a collider stops dead with zero velocity instead of
        /// bouncing or sliding, and angular velocity is never applied. Only OnCollisionEnter is
        /// sent, once per newly touched collider.
        /// </summary>
        internal void Step(float dt)
        {
            linearVelocity = (linearVelocity + Physics.gravity * dt) * Mathf.Clamp01(1f - linearDamping * dt);
            Vector3 delta = linearVelocity * dt; float len = delta.magnitude;
            var own = Colliders(); Bounds b = own.Count > 0 ? Extent(own) : default;
            var hits = own.Count == 0 ? new List<RaycastHit>() : Physics.Sweep(b.center, delta, len, b.extents, ~0, QueryTriggerInteraction.Ignore, false,
                c => own.Contains(c) || own.Exists(o => Physics.Ignored(o, c)));
            if (hits.Count == 0) { transform.position += delta; touching = null; return; }
            RaycastHit hit = hits[0]; Vector3 velocity = linearVelocity;
            transform.position += delta / len * hit.distance;
            linearVelocity = Vector3.zero;
            if (hit.collider == touching) return;
            touching = hit.collider;
            var collision = new Collision { collider = hit.collider, relativeVelocity = velocity, contact = new ContactPoint { point = hit.point, normal = hit.normal } };
            foreach (var m in GetComponentsInChildren<MonoBehaviour>(true))
                if (m.gameObject == gameObject) m.Invoke("OnCollisionEnter", collision);
        }
    }

    public enum ConfigurableJointMotion { Locked = 0, Limited = 1 }
    public enum JointProjectionMode { PositionAndRotation = 1 }
    public struct SoftJointLimit { public float limit { get; set; } public float contactDistance { get; set; } }
    public struct SoftJointLimitSpring { public float damper { get; set; } }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enablePreprocessing { get; set; } = true;
    }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; }
        public ConfigurableJointMotion yMotion { get; set; }
        public ConfigurableJointMotion zMotion { get; set; }
        public ConfigurableJointMotion angularXMotion { get; set; }
        public ConfigurableJointMotion angularYMotion { get; set; }
        public ConfigurableJointMotion angularZMotion { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public SoftJointLimitSpring angularXLimitSpring { get; set; }
        public SoftJointLimitSpring angularYZLimitSpring { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; }
        public float projectionAngle { get; set; }
    }
}
