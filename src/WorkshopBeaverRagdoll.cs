/*
 * Builds a jointed physics copy of a rigged model's skeleton and then drives the bones from it.
 * The constructor indexes every transform under the model by name and records its local pose.
 * Start makes a hidden root under the owner and adds one body per bone, each jointed to its parent
 * part and given a collider shape. It then lifts the result clear of the floor and releases it
 * with a push. While active, CopyPose writes each body's world pose onto its bone, and Reset
 * destroys the physics objects and restores the recorded poses so Start can run again.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TorbeDor.Workshop
{
    // Bedene yalnızca fizik altında bakılır; asıl eklem iskeleti sahneden
    // okunup aynı yere ve döndürmeye göre kurulur.
    internal sealed class WorkshopBeaverRagdoll
    {
        /// <summary>
        /// Pairs a skeleton bone with the physics body that drives it. Collider holds the last
        /// shape assigned, and stays null for a tail part whose hull got fewer than four points.
        /// </summary>
        private sealed class Part
        {
            internal readonly Transform Bone;
            internal readonly Rigidbody Body;
            internal Collider Collider;

            internal Part(Transform bone, Rigidbody body)
            {
                Bone = bone;
                Body = body;
            }
        }

        private readonly Transform owner;
        private readonly Transform model;
        private readonly ILookup<string, Transform> bones;
        private readonly List<Part> parts = new(18);
        /// <summary>
        /// Local pose of every transform under the model, inactive ones included, recorded once at
        /// construction; Reset writes it back.
        /// </summary>
        private readonly IReadOnlyDictionary<Transform, LocalPose> rest;
        private readonly List<Mesh> collisionMeshes = new(2);
        private GameObject physicsRoot;
        private readonly SkinnedMeshRenderer tailSkin;
        private readonly bool dayi;
        private readonly bool equipmentArms;

        internal bool Active => physicsRoot != null;

        internal WorkshopBeaverRagdoll(Transform owner, Transform model)
        {
            this.owner = owner;
            this.model = model;
            var found = model.GetComponentsInChildren<Transform>(true);
            // Kemikler ada göre Lookup'ta tutulur; Single aranan kemiğin
            // tek olduğunu doğrular.
            bones = found.ToLookup(bone => bone.name);
            rest = found.ToDictionary(bone => bone, bone => new LocalPose(bone));
            // İki iskelet türü desteklenir: Pelvis kemiği varsa dayı
            // iskeleti, yoksa Hips tabanlı iskelet kullanılır.
            dayi = bones["Pelvis"].Any();
            // This only matters for the Hips layout: when an EquipRUpper bone exists, the arm
            // parts use the Equip bone names instead of the Left/Right ones.
            equipmentArms = bones["EquipRUpper"].Any();
            if (!dayi)
            {
                // This needs exactly one transform named RodinTail, or Single throws; its
                // SkinnedMeshRenderer is baked later to make the tail hulls.
                tailSkin = bones["RodinTail"].Single()
                    .GetComponent<SkinnedMeshRenderer>();
            }
        }

        internal void Start(Vector3 direction, Collider tool,
            System.Action<Vector3, Vector3> onLand,
            Vector3 incomingVelocity = default)
        {
            physicsRoot = new GameObject(owner.name + " · Ragdoll");
            physicsRoot.transform.SetParent(owner, false);
            // The root stays inactive while parts are added, so no body or collider enters the
            // simulation half-configured.
            physicsRoot.SetActive(false);
            // Build order matters, because each part joins parts after its parent and CopyPose
            // relies on that. Masses differ by layout, for example 18 for the Pelvis layout's
            // pelvis and 15 for the Hips one.
            var pelvis = Build(dayi ? "Pelvis" : "Hips", dayi ? 18f : 15f);
            Box(pelvis, new Vector3(-0.015f, 0.021f, 0.038f),
                dayi ? new Vector3(0.55f, 0.30f, 0.44f) : new Vector3(0.78f, 0.33f, 0.54f));
            // The four trailing numbers are the joint's low and high bend limits, its side swing
            // and its twist, in degrees, passed on to Connect.
            var spine = Build(dayi ? "Spine" : "Spine1", dayi ? 17f : 12f, pelvis, -27f, 38f, 24f, 27f);
            Box(spine, new Vector3(0f, -0.018f, dayi ? 0.05f : 0.10f),
                dayi ? new Vector3(0.58f, 0.34f, 0.43f) : new Vector3(0.78f, 0.32f, 0.61f));
            var chest = Build(dayi ? "Chest" : "Spine2", dayi ? 18f : 13f, spine, -26f, 33f, 24f, 36f);
            Box(chest, new Vector3(0f, 0.037f, 0.065f),
                dayi ? new Vector3(0.64f, 0.34f, 0.42f) : new Vector3(0.82f, 0.37f, 0.61f));
            var head = Build("Head", dayi ? 6.4f : 11f, chest, -36f, 45f, 37f, 37f);
            Capsule(head, new Vector3(-0.005f, dayi ? 0.145f : 0.27f,
                    dayi ? 0.058f : 0.115f),
                Vector3.right, dayi ? 0.207f : 0.31f, dayi ? 0.49f : 0.91f);
            // The tail parts get no box or capsule; FitTail builds their colliders from the
            // skinned mesh instead.
            if (!dayi)
            {
                var tail = Build("RodinTailBase", 1.3f, pelvis, -73f, 67f, 63f, 49f);
                var tip = Build("RodinTailTip", 0.56f, tail, -61f, 68f, 56f, 41f);
                FitTail(tail, tip);
            }

            BuildSide("Left", chest, pelvis);
            BuildSide("Right", chest, pelvis);

            // Yere düşüşü yalnız gövde parçaları bildirir; uzuv kapsülleri
            // gövdenin yere değdiği anı temsil etmez.
            foreach (var contact in new[] { pelvis, spine, chest })
            {
                // Reports can come many times and from all three parts. The callback passes the
                // contact point and the chest's centre of mass at that moment.
                contact.Body.gameObject.AddComponent<WorkshopRagdollContact>()
                    .Report = point => onLand(point, chest.Body.worldCenterOfMass);
            }

            // Collider sınırları kök etkinleştirilip senkronlandıktan sonra
            // okunur; beden zemine gömülmesin diye en alt nokta zeminin
            // biraz üstüne kaldırılır.
            physicsRoot.SetActive(true);
            Physics.SyncTransforms();
            float floor = WorkshopBeaverImpact.FindFloor(owner.position).y;
            float low = parts.Where(part => part.Collider != null)
                .Min(part => part.Collider.bounds.min.y);
            // With the floor at 0 and the lowest collider bottom at -0.05, lift is 0.062. If the
            // lowest bottom is at 0.02, the result is -0.008 and is clamped to 0.
            float lift = Mathf.Max(0f, floor - low + 0.012f);
            foreach (var part in parts) part.Body.position += Vector3.up * lift;

            // If no WorkshopPlayer is found, or it has no CharacterController, only part pairs and
            // the tool are excluded from collisions.
            var player = Object.FindAnyObjectByType<WorkshopPlayer>();
            var character = player != null ? player.GetComponent<CharacterController>() : null;
            // Each pair goes to IgnoreCollision once, because the inner loop starts after the
            // current index. Parts without a collider are skipped on both sides.
            for (int index = 0; index < parts.Count; index++)
            {
                var collider = parts[index].Collider;
                if (collider == null) continue;
                // Parçalar birbirleriyle, oyuncuyla ve düşen aletle çarpışmaz.
                for (int other = index + 1; other < parts.Count; other++)
                    if (parts[other].Collider != null)
                        Physics.IgnoreCollision(collider, parts[other].Collider);
                if (character != null) Physics.IgnoreCollision(collider, character);
                if (tool != null) Physics.IgnoreCollision(collider, tool);
            }

            // The push is horizontal only. A purely vertical direction projects to zero and
            // normalizes to zero, which leaves just incomingVelocity and the small downward term.
            var impact = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            var spin = Vector3.Cross(Vector3.up, impact) * 2.1f;
            var fallVelocity =
                incomingVelocity + impact * 0.77f + Vector3.down * 0.29f;
            foreach (var part in parts)
            {
                var body = part.Body;
                body.isKinematic = false;
                var arm = body.worldCenterOfMass - pelvis.Body.worldCenterOfMass;
                // Each body gets the velocity of a rigid turn about the pelvis. For an impact
                // along +x, spin is (0,0,-2.1), so a part 0.5 above the pelvis gains (1.05,0,0) ×
                // 0.77 ≈ 0.81 along the impact and the top topples first.
                body.linearVelocity = fallVelocity + Vector3.Cross(spin, arm) * 0.77f;
                body.angularVelocity = spin * 0.68f;
            }
            chest.Body.AddForce(impact * 0.7f, ForceMode.VelocityChange);
            head.Body.AddForce(impact * 0.52f, ForceMode.VelocityChange);
        }

        private void FitTail(Part root, Part tip)
        {
            void Fit(Part part, List<Vector3> points)
            {
                // A convex hull needs at least four points; with fewer, the part is left without a
                // collider.
                if (points.Count < 4) return;
                var mesh = WorkshopDroppedSaw.MakeCollisionHull(
                    points, part.Bone.name + " çarpışma ağı");
                var collider = part.Body.gameObject.AddComponent<MeshCollider>();
                collider.convex = true;
                collider.sharedMesh = mesh;
                part.Collider = collider;
                collisionMeshes.Add(mesh);
            }

            // Kuyruk, pişirilmiş skinned mesh köşelerinden kök ve uç için
            // iki dışbükey kabuğa bölünür.
            var baked = new Mesh();
            tailSkin.BakeMesh(baked);
            var tailAxis = (tip.Bone.position - root.Bone.position).normalized;
            // If the root-to-tip distance is 0.5, the split falls at 0.405 along the tail axis.
            // Each third baked vertex beyond it goes to the tip hull and the rest go to the root
            // hull.
            float split = Vector3.Distance(tip.Bone.position, root.Bone.position) * 0.81f;
            var rootPoints = new List<Vector3>();
            var tipPoints = new List<Vector3>();
            var vertices = baked.vertices;
            for (int index = 0; index < vertices.Length; index += 3)
            {
                // Baked vertices are in the skin's local space, so they are moved to world space
                // first. Each is then stored in its bone's local space, matching the body that
                // sits at that bone's pose.
                var world = tailSkin.transform.TransformPoint(vertices[index]);
                if (Vector3.Dot(tailAxis, world - root.Bone.position) > split)
                    tipPoints.Add(tip.Bone.InverseTransformPoint(world));
                else
                    rootPoints.Add(root.Bone.InverseTransformPoint(world));
            }
            Object.Destroy(baked);
            Fit(root, rootPoints);
            Fit(tip, tipPoints);
        }

        /// <summary>
        /// Builds one arm chain and one leg chain for a side. For Left, the arm is UpperArm.L in
        /// the Pelvis layout, EquipLUpper in the Hips layout with Equip bones, and LeftArm
        /// otherwise. The legs never use Equip names.
        /// </summary>
        private void BuildSide(string side, Part chest, Part hips)
        {
            var letter = side == "Left" ? "L" : "R";
            var prefix = "Equip" + letter;
            var arm = Build(dayi ? "UpperArm." + letter
                : equipmentArms ? prefix + "Upper" : side + "Arm", 3.8f, chest, -68f, 66f, 57f, 48f);
            var forearm = Build(dayi ? "Forearm." + letter
                : equipmentArms ? prefix + "Lower" : side + "ForeArm", 2.6f, arm, -48f, 84f, 28f, 24f);
            var hand = Build(dayi ? "Hand." + letter
                : equipmentArms ? prefix + "Palm" : side + "Hand", 1f, forearm, -44f, 46f, 34f, 34f);
            Segment(arm, forearm, dayi ? 0.108f : 0.135f, 0.30f);
            Segment(forearm, hand, dayi ? 0.091f : 0.12f, 0.35f);
            Capsule(hand, Vector3.zero, Vector3.right, 0.08f, 0.18f);

            var thigh = Build(dayi ? "Thigh." + letter : side + "UpLeg", 5.7f, hips, -74f, 49f, 26f, 29f);
            var shin = Build(dayi ? "Shin." + letter : side + "Leg", 3.5f, thigh, -15f, 96f, 15f, 14f);
            var foot = Build(dayi ? "Foot." + letter : side + "Foot", 2f, shin, -36f, 53f, 25f, 26f);
            Segment(thigh, shin, 0.145f, dayi ? 0.31f : 0.23f);
            Segment(shin, foot, dayi ? 0.110f : 0.133f, dayi ? 0.27f : 0.22f);
            Box(foot, new Vector3(side == "Left" ? -0.025f : 0.025f, -0.048f, 0.085f),
                dayi ? new Vector3(0.235f, 0.21f, 0.37f) : new Vector3(0.482f, 0.335f, 0.55f));
        }

        /// <summary>
        /// Single throws unless exactly one bone has this name. The body starts kinematic at the
        /// bone's world pose. Parts of mass 10 or more get angular damping 1.7 and lighter ones get
        /// 1.25. The pelvis has no parent, so it gets no joint.
        /// </summary>
        private Part Build(string name, float mass, Part parent = null,
            float low = 0f, float high = 0f, float side = 0f, float twist = 0f)
        {
            var bone = bones[name].Single();
            var child = new GameObject(name + " · Fizik");
            child.transform.SetParent(physicsRoot.transform, false);
            child.transform.SetPositionAndRotation(bone.position, bone.rotation);
            var body = child.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.mass = mass;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.linearDamping = 0.32f;
            body.angularDamping = mass >= 10f ? 1.7f : 1.25f;
            body.solverIterations = 16;
            body.solverVelocityIterations = 8;
            body.maxAngularVelocity = 8f;
            body.sleepThreshold = 0.012f;
            if (parent != null) Connect(body, parent.Body, low, high, side, twist);
            var part = new Part(bone, body);
            parts.Add(part);
            return part;
        }

        /// <summary>
        /// The child's origin is the pivot, and connectedAnchor is that point in the parent's
        /// space, so the joint starts with no positional error. Bending uses model right as its
        /// axis and the other limits use the remaining axes. Projection pulls the child back beyond
        /// 0.055 units or 16 degrees.
        /// </summary>
        private void Connect(Rigidbody child, Rigidbody parent,
            float low, float high, float side, float twist)
        {
            var joint = child.gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody = parent;
            joint.autoConfigureConnectedAnchor = false;
            joint.anchor = Vector3.zero;
            // Bağlantı noktası çocuğun mevcut konumundan hesaplanır.
            joint.connectedAnchor = parent.transform.InverseTransformPoint(child.transform.position);
            joint.axis = child.transform.InverseTransformDirection(model.right);
            joint.secondaryAxis = child.transform.InverseTransformDirection(model.up);
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
            joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Limited;
            joint.lowAngularXLimit = Limit(low);
            joint.highAngularXLimit = Limit(high);
            joint.angularYLimit = Limit(side);
            joint.angularZLimit = Limit(twist);
            joint.angularXLimitSpring = new SoftJointLimitSpring { damper = 4f };
            joint.angularYZLimitSpring = new SoftJointLimitSpring { damper = 5f };
            joint.projectionMode = JointProjectionMode.PositionAndRotation;
            joint.projectionDistance = 0.055f;
            joint.projectionAngle = 16f;
            joint.enablePreprocessing = false;
        }

        private static SoftJointLimit Limit(float angle)
            => new() { limit = angle, contactDistance = 2f };

        /// <summary>
        /// The offset is given in model space and turned into a world vector, and the box takes the
        /// model's rotation instead of the bone's.
        /// </summary>
        private void Box(Part part, Vector3 offset, Vector3 size)
        {
            var shape = CreateShape(part, model.TransformVector(offset), model.rotation)
                .gameObject.AddComponent<BoxCollider>();
            shape.size = size;
            part.Collider = shape;
        }

        private void Capsule(Part part, Vector3 offset, Vector3 axis, float radius, float height)
        {
            // A CapsuleCollider's height runs along its local Y by default. Rotating up onto the
            // model-space axis, turned into world space, lines the capsule up with that axis.
            var rotation = Quaternion.FromToRotation(Vector3.up, model.TransformDirection(axis));
            AddCapsule(part, model.TransformVector(offset), rotation,
                radius, height);
        }

        /// <summary>
        /// Take a segment of 0.40 with a maximum of 0.30 and radius 0.108. Length is then 0.30, the
        /// centre sits 0.138 toward the end, and height is 0.30 + 0.157 ≈ 0.457.
        /// </summary>
        private void Segment(Part part, Part end, float radius, float maximum)
        {
            var segment = end.Bone.position - part.Bone.position;
            float length = Mathf.Min(segment.magnitude, maximum);
            var direction = segment.normalized;
            AddCapsule(part, direction * (length * 0.46f),
                Quaternion.FromToRotation(Vector3.up, direction), radius,
                length + radius * 1.45f);
        }

        private void AddCapsule(Part part, Vector3 offset, Quaternion rotation,
            float radius, float height)
        {
            var shape = CreateShape(part, offset, rotation)
                .gameObject.AddComponent<CapsuleCollider>();
            shape.radius = radius;
            shape.height = Mathf.Max(height, radius * 2f);
            part.Collider = shape;
        }

        /// <summary>
        /// Each shape sits on its own child of the body, so it can carry an offset and rotation
        /// given relative to the bone's world position.
        /// </summary>
        private static Transform CreateShape(Part part, Vector3 worldOffset,
            Quaternion worldRotation)
        {
            var shape = new GameObject("Fizik çarpışma şekli").transform;
            shape.SetParent(part.Body.transform, false);
            shape.SetPositionAndRotation(part.Bone.position + worldOffset, worldRotation);
            return shape;
        }

        /// <summary>
        /// Poses are written in parts order, where parents come before children, so a child set
        /// later is not moved again by its parent.
        /// </summary>
        internal void CopyPose()
        {
            if (!Active) return;
            foreach (var part in parts)
                part.Bone.SetPositionAndRotation(
                    part.Body.transform.position, part.Body.transform.rotation);
        }

        internal void Reset()
        {
            if (physicsRoot != null)
            {
                // Destroy nesneyi aynı karede sahneden kaldırmaz; bu yüzden
                // fizik kökü hemen devre dışı bırakılır.
                physicsRoot.SetActive(false);
                Object.Destroy(physicsRoot);
                physicsRoot = null;
            }
            ReleaseMeshes();
            // Kemikler başlangıçtaki yerel pozlarına döndürülür.
            parts.Clear();
            foreach (var (bone, pose) in rest)
            {
                bone.SetLocalPositionAndRotation(pose.Position, pose.Rotation);
                bone.localScale = pose.Scale;
            }
        }

        internal void ReleaseMeshes()
        {
            // Kuyruk için üretilen çarpışma ağları yok edilir.
            foreach (var mesh in collisionMeshes) Object.Destroy(mesh);
            collisionMeshes.Clear();
        }

        private readonly struct LocalPose
        {
            internal readonly Vector3 Position;
            internal readonly Quaternion Rotation;
            internal readonly Vector3 Scale;

            internal LocalPose(Transform transform)
            {
                Position = transform.localPosition;
                Rotation = transform.localRotation;
                Scale = transform.localScale;
            }
        }
    }

    internal sealed class WorkshopRagdollContact : MonoBehaviour
    {
        internal System.Action<Vector3> Report { get; set; }

        private void OnCollisionEnter(Collision collision)
        {
            // Yalnız yeterince sert ve yukarı dönük ilk temas bildirilir.
            if (collision.relativeVelocity.magnitude < 0.7f) return;
            for (int index = 0; index < collision.contactCount; index++)
            {
                var contact = collision.GetContact(index);
                // A normal y above 0.57 is a surface tilted less than about 55 degrees from level.
                // Only the first such contact in each collision is reported.
                if (contact.normal.y > 0.57f)
                {
                    Report?.Invoke(contact.point);
                    return;
                }
            }
        }
    }
}
