/*
 * Moves and animates a four-legged companion without animation clips. Create builds it from a
 * rigged asset, Restart places and sizes it, and Step runs each frame: it moves a
 * CharacterController, then derives a stride phase and a run blend from the distance actually
 * covered. PoseBody uses those values to bob the body and sway the head, jaw, tongue and tail, and
 * each Paw uses them to decide when to lift and where to land. Paws find the ground through
 * Surface and are posed with a two-bone solve. Restart must run before Step, because every size
 * and offset scales with the height it sets.
 */
using UnityEngine;

namespace TorbeDor.Workshop
{
    internal sealed class WorkshopShepherdDog
    {
        readonly CharacterController motor;
        readonly Transform model;
        readonly Transform muzzle;
        readonly Paw[] paws;
        readonly Joint body;
        readonly Joint head;
        readonly Joint jaw;
        readonly Joint tail;
        readonly Joint tailTip;
        readonly Joint tongue;
        readonly Joint tongueTip;
        readonly Material[] materials;
        static readonly string[] LegNames = { "Fore.L", "Fore.R", "Hind.L", "Hind.R" };
        /// <summary>
        /// Per-leg phase offsets in LegNames order. The walk spaces the legs a quarter cycle apart.
        /// The trot pairs diagonal legs: Fore.L with Hind.R at 0.75, and Fore.R with Hind.L at
        /// 0.25.
        /// </summary>
        static readonly float[] WalkPhases = { 0.75f, 0.25f, 0f, 0.5f };
        static readonly float[] TrotPhases = { 0.75f, 0.25f, 0.25f, 0.75f };
        /// <summary>
        /// vertical is the falling speed, stridePhase is a 0..1 cycle position, runBlend goes from
        /// 0 (walk) to 1 (trot), and height is the scale every dimension is multiplied by.
        /// </summary>
        float vertical;
        float stridePhase;
        float runBlend;
        float age;
        float height;
        float tonguePhase;
        Vector3 velocity;
        internal Transform Transform => motor.transform;
        internal Vector3 Muzzle => muzzle.position;

        /// <summary>
        /// Indexes bones by fixed names without checking them, so it relies on Create having
        /// confirmed that all of them exist.
        /// </summary>
        WorkshopShepherdDog(CharacterController motor, Transform model, System.Collections.Generic.Dictionary<string, Transform> bones)
        {
            this.motor = motor;
            this.model = model;
            muzzle = bones["Muzzle"];
            body = new Joint(bones["Body"]);
            head = new Joint(bones["Head"]);
            jaw = new Joint(bones["Jaw"]);
            tail = new Joint(bones["Tail"]);
            tailTip = new Joint(bones["TailTip"]);
            tongue = new Joint(bones["Tongue"]);
            tongueTip = new Joint(bones["TongueTip"]);
            paws = new Paw[LegNames.Length];
            for (int i = 0; i < paws.Length; i++)
            {
                string leg = LegNames[i];
                paws[i] = new Paw(Transform, bones["Upper." + leg], bones["Lower." + leg], bones["Paw." + leg], bones["Sole." + leg]);
            }
            materials = WorkshopRosterModel.BindMetallicSmoothness("ahmet-kangali", model.GetComponentsInChildren<Renderer>());
        }

        internal static WorkshopShepherdDog Create(Transform parent, GameObject asset)
        {
            var root = new GameObject("Ahmet’in Kangal’ı");
            // DefaultRaycastLayers excludes this layer, so the downward rays in Surface do not hit
            // the dog's own controller.
            root.layer = LayerMask.NameToLayer("Ignore Raycast");
            root.transform.SetParent(parent, false);
            var visual = Object.Instantiate(asset, root.transform, false);
            visual.name = "Dört ayaklı Kangal";
            var bones = new System.Collections.Generic.Dictionary<string, Transform>();
            foreach (var transform in visual.GetComponentsInChildren<Transform>())
                bones.TryAdd(transform.name, transform);
            // The rig counts as complete only with a skinned mesh plus every named bone. Otherwise
            // the root is deactivated and destroyed, an error is logged, and null is returned.
            bool complete = visual.GetComponentInChildren<SkinnedMeshRenderer>() != null;
            foreach (var name in new[] { "Body", "Head", "Jaw", "Tail", "TailTip", "Muzzle", "Tongue", "TongueTip" })
                complete &= bones.ContainsKey(name);
            foreach (var leg in LegNames)
                foreach (var part in new[] { "Upper.", "Lower.", "Paw.", "Sole." })
                    complete &= bones.ContainsKey(part + leg);
            if (!complete)
            {
                root.SetActive(false);
                Object.Destroy(root);
                Debug.LogError("Yoldaş Kangal’ın dört ayaklı iskeleti yüklenemedi.", parent);
                return null;
            }
            var controller = root.AddComponent<CharacterController>();
            // A zero minimum move distance keeps small per-frame moves from being skipped.
            controller.minMoveDistance = 0f;
            controller.slopeLimit = 47f;
            return new WorkshopShepherdDog(controller, visual.transform, bones);
        }

        internal void Restart(Vector3 position, Quaternion heading, float waistHeight, WorkshopArmoryFighter[] roster)
        {
            height = waistHeight;
            // The controller is disabled while the dog is teleported and resized, then enabled
            // again once the capsule fits.
            motor.enabled = false;
            Transform.SetPositionAndRotation(position, heading);
            // The capsule scales with height. For example, height 1 gives radius 0.235, capsule
            // height 0.8, center 0.4 and step offset 0.19.
            model.localScale = Vector3.one * height;
            motor.radius = height * 0.235f;
            motor.height = height * 0.8f;
            motor.center = Vector3.up * (motor.height * 0.5f);
            motor.skinWidth = height * 0.025f;
            motor.stepOffset = height * 0.19f;
            vertical = stridePhase = runBlend = age = tonguePhase = 0f;
            velocity = Vector3.zero;
            Transform.gameObject.SetActive(true);
            motor.enabled = true;
            // Turns off collisions with each active roster walker's controller so the dog can pass
            // through them.
            foreach (var walker in roster)
                if (walker != null && walker.isActiveAndEnabled)
                    Physics.IgnoreCollision(motor, walker.GetComponent<CharacterController>(), true);
            // Poses the body at rest first, then plants each paw on the ground under its bind sole
            // position.
            PoseBody(0f, 0f);
            foreach (var paw in paws)
                paw.Reset(height, Surface);
        }

        internal void Stop() => Transform.gameObject.SetActive(false);

        internal void Release()
        {
            foreach (var material in materials)
                Object.Destroy(material);
        }

        internal void Step(Vector3 wanted, Vector3 facing, float bite, float dt)
        {
            // A zero or negative dt returns early, which also keeps the speed division below away
            // from zero.
            if (dt <= 0f) return;
            age += dt;
            facing = Vector3.ProjectOnPlane(facing, Vector3.up);
            if (facing.sqrMagnitude > 0.001f)
                Transform.rotation = Quaternion.RotateTowards(Transform.rotation, Quaternion.LookRotation(facing), 440f * dt);
            // Speeds up at 16 units/s² toward a nonzero wanted velocity and brakes harder, at 27,
            // when wanted is near zero.
            velocity = Vector3.MoveTowards(velocity, wanted, (wanted.sqrMagnitude > 0.01f ? 16f : 27f) * dt);
            Vector3 before = Transform.position;
            // While grounded, a small constant downward push is applied. In the air, gravity
            // accumulates down to a cap of -22. A floor hit during the move resets the falling
            // speed to 0.
            vertical = motor.isGrounded ? -1.8f : Mathf.Max(-22f, vertical + Physics.gravity.y * dt);
            if ((motor.Move((velocity + Vector3.up * vertical) * dt) & CollisionFlags.Below) != 0)
                vertical = 0f;
            Vector3 travel = Vector3.ProjectOnPlane(Transform.position - before, Vector3.up);
            // Speed comes from the actual horizontal displacement, so when a wall blocks the dog,
            // the gait slows with it.
            float speed = travel.magnitude / dt;
            // The target blend is 0 at 2.25 and 1 at 4.8; for example, a speed of 3.525 gives 0.5.
            // The blend itself changes by at most 4.8 per second.
            runBlend = Mathf.MoveTowards(runBlend, Mathf.InverseLerp(2.25f, 4.8f, speed), dt * 4.8f);
            float stride = height * Mathf.Lerp(0.65f, 1.11f, runBlend);
            // The phase advances by the distance covered over the stride length, so one cycle
            // equals one stride. At height 1 while walking, the stride is 0.65, and moving 0.065
            // adds 0.1.
            stridePhase = Mathf.Repeat(stridePhase + travel.magnitude / stride, 1f);
            float activity = Mathf.InverseLerp(0.04f, 1.6f, speed);
            // Tongue phase is in radians and wraps at 2π. It advances at 4.6 rad/s at rest, rising
            // to 10.6 rad/s at full activity.
            tonguePhase = Mathf.Repeat(tonguePhase + dt * (4.6f + activity * 6f), Mathf.PI * 2f);
            PoseBody(activity, bite);
            Vector3 travelDirection = speed > 0.05f ? travel.normalized : Transform.forward;
            // A leg swings once its phase reaches stance, so the swing takes 34% of the cycle when
            // walking and 47% when trotting.
            float stance = Mathf.Lerp(0.66f, 0.53f, runBlend);
            for (int index = 0; index < paws.Length; index++)
            {
                float legPhase = Mathf.Repeat(stridePhase + Mathf.Lerp(WalkPhases[index], TrotPhases[index], runBlend), 1f);
                paws[index].Pose(legPhase, stance, stride, travelDirection, height, speed, dt, Surface);
            }
        }

        void PoseBody(float activity, float bite)
        {
            // Completes two cycles per stride, one bob for each footfall pair.
            float cycle = Mathf.Sin(stridePhase * Mathf.PI * 4f);
            // A triangle weight that peaks at 1 when bite is 0.46 and falls to 0 at 0.03 and 0.89.
            // For example, bite 0.2 gives 1 − 0.26/0.43 ≈ 0.40.
            float biteWeight = bite > 0f ? Mathf.Clamp01(1f - Mathf.Abs(bite - 0.46f) / 0.43f) : 0f;
            float breath = Mathf.Sin(age * 3.6f);
            float lift = (0.01f * cycle - 0.045f) * activity;
            // The body is rebuilt from its rest position every frame and then offset in the dog's
            // own axes: lowered with activity, rising and falling with breath, and dipped down and
            // forward by the bite.
            body.Bone.position = body.Bone.parent.TransformPoint(body.RestPosition) + Transform.TransformDirection(new Vector3(0f, height * (lift + 0.003f * breath - 0.021f * biteWeight), height * 0.064f * biteWeight));
            body.Turn(Transform.right, 2.8f * cycle * activity + 5.4f * biteWeight);
            head.Turn(Transform.right, -2.0f * cycle * activity - 8f * biteWeight + 0.8f * breath);
            jaw.Turn(Transform.right, 20f * biteWeight + 2.3f * Mathf.Sin(age * 7f) * activity);
            tongue.Turn(Transform.forward, Mathf.Sin(tonguePhase) * (4f + activity * 7f), Transform.right, 6f * biteWeight);
            tongueTip.Turn(Transform.forward, Mathf.Sin(tonguePhase - 0.75f) * (8f + activity * 12f), Transform.right, Mathf.Sin(tonguePhase - 0.42f) * (4f + activity * 7f) - 8f * biteWeight);
            // The tail tip uses the same frequency with a phase lag of 0.8, so it trails the tail
            // base.
            tail.Turn(Transform.up, Mathf.Sin(age * (5.2f + activity * 3f)) * (7f + activity * 9f));
            tailTip.Turn(Transform.up, Mathf.Sin(age * (5.2f + activity * 3f) - 0.8f) * (5f + activity * 6f));
        }

        Vector3 Surface(Vector3 point)
        {
            // Casts from 0.42 height above the dog's feet for 0.86 height, covering ground up to
            // 0.44 height below. Only fairly flat hits (normal.y above 0.53) count; anything else
            // falls back to the dog's own height.
            if (Physics.Raycast(new Vector3(point.x, Transform.position.y + height * 0.42f, point.z), Vector3.down, out var hit, height * 0.86f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) && hit.normal.y > 0.53f)
                point.y = hit.point.y + 0.008f * height;
            else
                point.y = Transform.position.y;
            return point;
        }

        /// <summary>
        /// Stores a bone's bind rotation so that each Turn replaces the rotation instead of adding
        /// to it. World axes are converted into the parent's space before use.
        /// </summary>
        readonly struct Joint
        {
            internal readonly Transform Bone;
            internal readonly Vector3 RestPosition;
            readonly Quaternion rest;

            internal Joint(Transform bone)
            {
                Bone = bone;
                RestPosition = bone != null ? bone.localPosition : Vector3.zero;
                rest = bone != null ? bone.localRotation : Quaternion.identity;
            }

            internal void Turn(Vector3 axis, float degrees, Vector3 extraAxis = default, float extraDegrees = 0f)
            {
                if (Bone == null) return;
                Quaternion turn = Quaternion.AngleAxis(degrees, Bone.parent.InverseTransformDirection(axis));
                if (extraDegrees != 0f) turn = turn * Quaternion.AngleAxis(extraDegrees, Bone.parent.InverseTransformDirection(extraAxis));
                Bone.localRotation = turn * rest;
            }
        }

        /// <summary>
        /// One leg with two states: planted at a fixed world point, or swinging along an arc from
        /// liftFrom to landing.
        /// </summary>
        sealed class Paw
        {
            readonly Transform root;
            readonly Transform upper;
            readonly Transform lower;
            readonly Transform ankle;
            readonly Transform sole;
            readonly Quaternion upperRest;
            readonly Quaternion lowerRest;
            readonly Quaternion ankleRest;
            readonly Vector3 soleBind;
            readonly Vector3 bendBind;
            Vector3 planted;
            Vector3 liftFrom;
            Vector3 landing;
            bool swinging;
            bool swingWindow;
            float step;

            internal Paw(Transform root, Transform upper, Transform lower, Transform ankle, Transform sole)
            {
                this.root = root;
                this.upper = upper;
                this.lower = lower;
                this.ankle = ankle;
                this.sole = sole;
                upperRest = upper.localRotation;
                lowerRest = lower.localRotation;
                // The ankle's bind rotation is stored relative to the dog's root, so Reach keeps
                // the paw aligned with the dog's heading.
                ankleRest = Quaternion.Inverse(root.rotation) * ankle.rotation;
                soleBind = root.InverseTransformPoint(sole.position);
                // Stores the side the knee bends toward, in root space, so the two-bone solve
                // always folds the leg the same way.
                bendBind = root.InverseTransformDirection(Vector3.ProjectOnPlane(lower.position - upper.position, ankle.position - upper.position).normalized);
            }

            internal void Reset(float height, System.Func<Vector3, Vector3> ground)
            {
                swinging = swingWindow = false;
                step = 0f;
                planted = ground(root.TransformPoint(soleBind * height));
                Reach(planted);
            }

            internal void Pose(float phase, float stance, float stride, Vector3 forward, float height, float speed, float dt, System.Func<Vector3, Vector3> ground)
            {
                Vector3 rest = root.TransformPoint(soleBind * height);
                Vector3 slip = Vector3.ProjectOnPlane(rest - planted, Vector3.up);
                bool wantsSwing = speed > 0.1f && phase >= stance;
                // A swing starts only on the frame the leg enters its swing window, not on every
                // frame inside it.
                bool beginsSwing = wantsSwing && !swingWindow;
                swingWindow = wantsSwing;
                // A paw also steps when its planted point drifts too far from its rest spot: 0.39
                // height while moving, 0.1 while nearly still. This lets a standing dog shuffle
                // its feet back under itself.
                float slipLimit = height * (speed > 0.12f ? 0.39f : 0.1f);
                bool slipped = slip.sqrMagnitude > slipLimit * slipLimit;
                if (!swinging && (beginsSwing || slipped))
                {
                    swinging = true;
                    step = 0f;
                    liftFrom = planted;
                    // While moving, the paw lands 0.54 of a stride ahead of its rest spot and
                    // drifts back during stance. When nearly still, it lands at the rest spot.
                    landing = ground(rest + forward * stride * (speed > 0.12f ? 0.54f : 0f));
                }
                if (swinging)
                {
                    // Swing time is the swing share of one stride's duration, clamped to
                    // 0.105–0.24 s. For example, stride 1, speed 2 and stance 0.66 give 0.5 × 0.34
                    // = 0.17 s.
                    float duration = speed > 0.12f ? Mathf.Clamp(stride / speed * (1f - stance), 0.105f, 0.24f) : 0.15f;
                    step = Mathf.Min(1f, step + dt / duration);
                    float eased = step * step * (3f - 2f * step);
                    // Smoothstep easing moves the paw along the ground path, and a sine arc lifts
                    // it up to 0.14 height at mid-step.
                    Vector3 foot = Vector3.Lerp(liftFrom, landing, eased) + Vector3.up * (height * 0.14f * Mathf.Sin(step * Mathf.PI));
                    if (step >= 1f)
                    {
                        planted = landing;
                        swinging = false;
                    }
                    Reach(foot);
                    return;
                }
                Reach(planted);
            }

            void Reach(Vector3 contact)
            {
                // Restoring the bind rotations first means the bone lengths and directions below
                // come from the bind pose every frame.
                upper.localRotation = upperRest;
                lower.localRotation = lowerRest;
                Quaternion aim = root.rotation * ankleRest;
                Vector3 footOffset = aim * Vector3.Scale(sole.localPosition, ankle.lossyScale);
                Vector3 target = contact - footOffset;
                Vector3 hip = upper.position;
                Vector3 hipToTarget = target - hip;
                // A target on the hip gives no aim direction, so the leg keeps its bind pose.
                if (hipToTarget.sqrMagnitude < 0.00001f) return;
                float reachDistance = hipToTarget.magnitude;
                Vector3 aimDirection = hipToTarget / reachDistance;
                float upperBone = Vector3.Distance(hip, lower.position);
                float lowerBone = Vector3.Distance(lower.position, ankle.position);
                // Keeps the reach strictly between the bones' difference and their sum so a knee
                // position always exists.
                float clampedReach = Mathf.Clamp(reachDistance, Mathf.Abs(upperBone - lowerBone) + 0.002f, upperBone + lowerBone - 0.002f);
                Vector3 bendDirection = Vector3.ProjectOnPlane(root.TransformDirection(bendBind), aimDirection).normalized;
                // Law of cosines: for bones 0.5 and 0.5 and a reach of 0.6, the knee sits 0.3
                // along the aim and 0.4 toward the bend side.
                float alongAim = (upperBone * upperBone - lowerBone * lowerBone + clampedReach * clampedReach) / (2f * clampedReach);
                Vector3 knee = hip + aimDirection * alongAim + bendDirection * Mathf.Sqrt(Mathf.Max(0f, upperBone * upperBone - alongAim * alongAim));
                upper.rotation = Quaternion.FromToRotation(lower.position - hip, knee - hip) * upper.rotation;
                // The lower bone is aimed from the knee's new position after the upper rotation,
                // so the two rotations must stay in this order.
                lower.rotation = Quaternion.FromToRotation(ankle.position - lower.position, hip + aimDirection * clampedReach - lower.position) * lower.rotation;
                ankle.rotation = aim;
            }
        }
    }
}
