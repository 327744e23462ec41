/*
 * Runs a slice target that survives MaxHits hits. While hits remain, its brain drives the model
 * each frame, and a non-fatal slice plays a short recoil. The last slice disables the hurtbox and
 * picks a fall direction. Update then tilts the model through a grip release, drops the held saw
 * and starts the ragdoll, after which LateUpdate poses the bones from it. ResetTarget restores the
 * spawn state for another round.
 */
using System.Linq;
using UnityEngine;

namespace TorbeDor.Workshop
{
    [RequireComponent(typeof(CapsuleCollider))]
    public sealed class WorkshopBeaverTarget : MonoBehaviour
    {
        [SerializeField] private WorkshopModelView view;

        internal const int MaxHits = 2;
        internal int HitsRemaining { get; private set; } = MaxHits;
        internal CapsuleCollider Hurtbox { get; private set; }
        internal bool IsAttacking => HitsRemaining > 0 && brain.IsAttacking;
        internal float AttackProgress => brain.AttackProgress;
        private WorkshopBeaverImpact effects;
        private WorkshopBeaverBrain brain;
        private WorkshopBeaverRagdoll ragdoll;
        private WorkshopBeaverFallPose fallPose;
        private WorkshopDroppedSaw droppedSaw;
        private Vector3 spawnPosition;
        private Vector3 modelPosition;
        private Quaternion spawnRotation;
        private Quaternion modelRotation;
        /// <summary>
        /// A value of -1 marks each timer as idle. reactionAge times the recoil while the target is
        /// alive and the grip release after the last hit.
        /// </summary>
        private float reactionAge = -1f;
        private float landedAge = -1f;
        private Vector3 recoilDirection;
        private const float RecoilDuration = 0.43f;
        private const float GripRelease = 0.20f;
        private Vector3 fallDirection;
        private float fallSide;
        private SkinnedMeshRenderer heldSaw;

        private void Awake()
        {
            Hurtbox = GetComponent<CapsuleCollider>();
            (spawnPosition, spawnRotation) = (transform.localPosition, transform.localRotation);
            (modelPosition, modelRotation) = (view.transform.localPosition, view.transform.localRotation);
            heldSaw = view.GetComponentsInChildren<SkinnedMeshRenderer>()
                .Single(renderer => renderer.name == "RodinSaw");
            fallPose = new WorkshopBeaverFallPose(view.transform);
            brain = new WorkshopBeaverBrain(transform, view, Hurtbox);
            ragdoll = new WorkshopBeaverRagdoll(transform, view.transform);
            effects = new WorkshopBeaverImpact(transform);
        }

        private void OnDestroy()
        {
            effects?.Release();
            ragdoll?.ReleaseMeshes();
        }

        internal void ReceiveSlice(Vector3 contact, Vector3 direction)
        {
            // Slices after the last hit are ignored. With MaxHits at 2, the first slice leaves one
            // hit and recoils, and the second is fatal.
            if (HitsRemaining == 0) return;
            HitsRemaining--;
            reactionAge = 0f;
            var planar = Vector3.ProjectOnPlane(direction, Vector3.up);
            // Only the horizontal part of the slice counts, and it is stored relative to this
            // transform.
            recoilDirection = transform.InverseTransformDirection(planar.normalized);
            bool fatal = HitsRemaining == 0;
            effects.Slice(contact, direction, fatal);
            view.PreviewRodinExpression(3);
            brain.Interrupt();
            if (!fatal) return;
            Hurtbox.enabled = false;
            // Ölümcül vuruşta düşüş yönü, vuruşun geldiği yana göre
            // yatay düzlemde belirlenir.
            fallSide = recoilDirection.x < 0f ? -1f : 1f;
            fallDirection = transform.TransformDirection(
                new Vector3(1.10f * fallSide, 0f, -0.66f).normalized);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            if (HitsRemaining > 0)
            {
                var motion = brain.Tick(dt, reactionAge >= 0f, effects);
                view.SetMotion(motion, false, 0f, 0f, dt, 0f,
                    default(WorkshopAntics.Pose), false, brain.AttackMotion,
                    default(Vector3), default(Vector3), 0f, 0f);
                brain.ApplyAttackPose();
                if (reactionAge >= 0f) Recoil(dt);
                return;
            }

            // Once the ragdoll runs, Update only advances the landing timer, and LateUpdate does
            // the posing.
            if (ragdoll.Active)
            {
                if (landedAge >= 0f) landedAge += dt;
                return;
            }

            reactionAge += dt;
            view.HoldBlink(reactionAge > 0.08f);
            view.SetMouthPreview(0.16f);
            view.SetMotion(
                Vector3.zero, false, 0f, 0f, dt, 0f,
                default(WorkshopAntics.Pose), false, default(WorkshopAttackMotion),
                default(Vector3), default(Vector3), 0f, 0f);

            // Over 0.20 s the model tilts smoothly, up to 41 degrees, about the horizontal axis
            // across the fall direction. Offsetting by pivot - release * pivot keeps the point
            // 0.095 above the model origin fixed.
            float advance = Mathf.SmoothStep(0f, 1f, reactionAge / GripRelease);
            var axis = transform.InverseTransformDirection(
                Vector3.Cross(Vector3.up, fallDirection));
            var release = Quaternion.AngleAxis(41f * advance, axis);
            var pivot = Vector3.up * 0.095f;
            view.transform.SetLocalPositionAndRotation(
                modelPosition + pivot - release * pivot, release * modelRotation);
            fallPose.ReleaseGrip(reactionAge / GripRelease, fallSide);
            if (reactionAge < GripRelease) return;

            // This part runs only once, because Start makes the ragdoll active and later frames
            // stop at the check above.
            var velocity = transform.TransformDirection(
                new Vector3(-fallSide * 0.22f, -0.29f, 0.34f));
            var spin = transform.TransformDirection(
                new Vector3(0.72f, fallSide * 0.63f, -fallSide * 0.96f));
            droppedSaw = WorkshopDroppedSaw.Spawn(
                heldSaw, transform, velocity, spin, effects);
            ragdoll.Start(fallDirection,
                droppedSaw.GetComponent<Collider>(),
                Land);
        }

        private void LateUpdate()
        {
            effects?.UpdateDrops();
            if (!ragdoll.Active) return;

            // After the ragdoll starts, the bones are posed here each frame: first the compression
            // during the first 0.31 s after landing, then CopyPose.
            if (landedAge >= 0f && landedAge < 0.31f)
                fallPose.CompressAfterLanding(landedAge);
            ragdoll.CopyPose();
        }

        private void Land(Vector3 impact, Vector3 chest)
        {
            // All three torso parts may report. Only the first report starts the landing timer and
            // plays effects, until ResetTarget sets the timer back to -1.
            if (landedAge >= 0f) return;
            landedAge = 0f;
            effects.Land(impact, chest);
        }

        private void Recoil(float dt)
        {
            reactionAge += dt;
            // pulse = sin(pi t) rises from 0 to 1 and back over 0.43 s. At its peak, about 0.215 s
            // in, the model is moved 0.15 along the recoil and 0.06 up and is rolled 12 degrees.
            // At the end it snaps back and the timer goes idle.
            float t = Mathf.Clamp01(reactionAge / RecoilDuration);
            float pulse = Mathf.Sin(t * Mathf.PI);
            view.transform.SetLocalPositionAndRotation(
                modelPosition + (recoilDirection * 0.15f + Vector3.up * 0.06f) * pulse,
                Quaternion.AngleAxis(12f * pulse, Vector3.forward) * modelRotation);
            if (t >= 1f)
            {
                reactionAge = -1f;
                view.transform.SetLocalPositionAndRotation(modelPosition, modelRotation);
            }
        }

        internal void ResetTarget()
        {
            HitsRemaining = MaxHits;
            ragdoll.Reset();
            brain.Reset();
            transform.SetLocalPositionAndRotation(spawnPosition, spawnRotation);
            view.transform.SetLocalPositionAndRotation(modelPosition, modelRotation);
            view.HoldBlink(false); view.SetMouthPreview(-1f);
            view.PreviewRodinExpression(0);
            heldSaw.enabled = true;
            // Destroy waits until the end of the frame, so the dropped saw is deactivated first,
            // just as the ragdoll root is.
            if (droppedSaw != null) { droppedSaw.gameObject.SetActive(false); Object.Destroy(droppedSaw.gameObject); droppedSaw = null; }
            reactionAge = -1f; landedAge = -1f; Hurtbox.enabled = true;
            effects.Clear();
            // This makes the colliders match the restored transforms at once rather than at the
            // next physics step.
            Physics.SyncTransforms();
        }
    }
}
