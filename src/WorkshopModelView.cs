/*
 * Drives a rigged character's bones procedurally each frame without animation clips. Awake caches
 * rest rotations, positions and leg measurements, and SetMotion turns per-frame travel, airborne
 * state and many blend weights into a stride phase, pelvis bob, chest, head and tail poses and
 * two-bone leg IK. Pose resets a bone from its cached rest rotation, while Rotate and Roll stack
 * onto whatever the bone already holds, so additive calls such as SitAtCoffee and
 * PlaceTraversalFeet build on the pose SetMotion has just written. A rig with a dayi view hands
 * chest and head to it and skips jaw, brows and tail; otherwise a face driver animates them.
 */
using UnityEngine;
using System;
namespace TorbeDor.Workshop
{
    public sealed class WorkshopModelView : MonoBehaviour
    {
        /// <summary>
        /// Read only in Awake on a rig without dayi: true builds a WorkshopRodinFace, false binds a
        /// WorkshopFace.
        /// </summary>
        [SerializeField] private bool useRodinFace;
        /// <summary>
        /// When assigned, Awake and SetMotion never read the jaw, brow or tail fields, so those may
        /// stay empty.
        /// </summary>
        [SerializeField] private WorkshopDayiView dayi;
        [SerializeField] private Transform pelvis;
        [SerializeField] private Transform chest;
        [SerializeField] private Transform head;
        [SerializeField] private Transform jaw;
        [SerializeField] private Transform leftBrow;
        [SerializeField] private Transform rightBrow;
        [SerializeField] private Transform tailBase;
        [SerializeField] private Transform tailTip;
        [SerializeField] private Transform sawBlade;
        /// <summary>
        /// Each saw part is optional, and so is its axis marker; without a marker the part turns
        /// about its own up direction.
        /// </summary>
        [SerializeField] private Transform sawBladeAxis;
        [SerializeField] private Transform sawGuard;
        [SerializeField] private Transform sawGuardAxis;
        [SerializeField] private Transform sawTrigger;
        [SerializeField] private Transform sawTriggerAxis;
        [SerializeField] private Transform leftThigh;
        [SerializeField] private Transform leftShin;
        [SerializeField] private Transform leftFoot;
        [SerializeField] private Transform rightThigh;
        [SerializeField] private Transform rightShin;
        [SerializeField] private Transform rightFoot;

        /// <summary>
        /// Fraction of the stride phase a foot spends on the ground at walking pace; Place lerps it
        /// down to 0.46 as sprint reaches 1.
        /// </summary>
        private const float Stance = 0.6f;
        private Leg left;
        private Leg right;
        private Vector3 pelvisRest;
        private Quaternion pelvisRestRotation;
        /// <summary>
        /// Pelvis height above the root, in root space, at Awake; the crawl pose measures its drop
        /// from this.
        /// </summary>
        private float pelvisHomeHeight;
        private Vector3 leftBrowRest;
        private Vector3 rightBrowRest;
        private Quaternion chestRest;
        private Quaternion headRest;
        private Quaternion jawRest;
        private Quaternion tailBaseRest;
        private Quaternion tailTipRest;
        private Quaternion bladeRest;
        private Quaternion guardRest;
        private Quaternion triggerRest;
        /// <summary>
        /// Rotation axes in each saw part's parent space, so SetSawMotion can pre-multiply an angle
        /// about them onto the rest rotation.
        /// </summary>
        private Vector3 bladeAxisInParent;
        private Vector3 guardAxisInParent;
        private Vector3 triggerAxisInParent;
        /// <summary>
        /// 0 released to 1 fully pulled.
        /// </summary>
        private float triggerTravel;
        /// <summary>
        /// Stride phase in [0, 1); the right leg runs half a cycle offset from the left.
        /// </summary>
        private float phase;
        /// <summary>
        /// 0 standing to 1 full stride weight; scales every stride-driven offset and sway.
        /// </summary>
        private float gait;
        private float flight;
        private Vector3 tailWind;
        /// <summary>
        /// Impact weight set on the touchdown frame and decayed at 3.8 per second.
        /// </summary>
        private float landing;
        private bool wasAirborne;
        /// <summary>
        /// SetWallCover sets the normal, target and low flag; BlendWallCover eases blend and ducked
        /// toward them on each SetMotion call.
        /// </summary>
        private Vector3 wallCoverNormal;
        private float wallCoverTarget;
        private float wallCoverBlend;
        private float wallDucked;
        private bool wallCoverLow;
        private WorkshopFace face;
        private WorkshopRodinFace rodinFace;
        /// <summary>
        /// Smoothed travel direction in the root's local space, starting forward.
        /// </summary>
        private Vector3 travelHeading = Vector3.forward;
        internal WorkshopCharacterGesture Personality { get; set; }
        internal float StridePhase => phase;
        internal float GaitWeight => gait;
        /// <summary>
        /// Support weight per leg, x left and y right: 1 through stance, falling to 0 early in
        /// swing.
        /// </summary>
        internal Vector2 FootSupport { get; private set; }
        internal Vector3 StrideDirection => travelHeading;
        internal bool HasFacePoses => face != null || rodinFace != null;
        internal bool UsesRodinFace => useRodinFace;
        internal WorkshopDayiView Dayi => dayi;
        /// <summary>
        /// World point just ahead of the head, set closer to it on the dayi rig.
        /// </summary>
        internal Vector3 FaceFocus =>
            dayi != null ? head.position + transform.up * 0.065f + transform.forward * 0.13f :
            head.position + transform.up * 0.2f + transform.forward * 0.16f;
        /// <summary>
        /// These forward to whichever face driver Awake built; with the other driver or none they
        /// do nothing.
        /// </summary>
        internal void PreviewExpression(WorkshopExpression expression) { face?.Preview(expression); }
        internal void PreviewRodinExpression(int pose) { rodinFace?.Preview(pose); }
        internal void HoldBlink(bool held) { rodinFace?.HoldBlink(held); }
        internal void SetMouthPreview(float opening) { rodinFace?.SetMouthPreview(opening); }
        public void SetMouthOpening(float opening) { rodinFace?.SetMouthOpening(opening); }
        public void ClearMouthOpening() { rodinFace?.ClearMouthOpening(); }

        internal void SetWallCover(Vector3 normal, float weight, bool low, bool immediately = false)
        {
            // A normal with squared length at or below 0.5, such as the zero vector, keeps the
            // previous normal, so a caller can change weight alone.
            if (normal.sqrMagnitude > 0.5f) wallCoverNormal = normal;
            wallCoverTarget = weight;
            wallCoverLow = low;
            // Immediate mode zeroes the current blend and duck rather than jumping to the target,
            // so the pose restarts from no cover and eases in.
            if (immediately) wallCoverBlend = wallDucked = 0f;
        }

        private WorkshopFootGrounding footGrounding;
        /// <summary>
        /// Builds foot grounding once from the owner, pelvis, every renderer under this object and
        /// each leg's chain; later calls are ignored even with another owner.
        /// </summary>
        internal void BindGrounding(Transform owner)
        {
            // Returns the first direct child of the foot whose name contains toe in any letter
            // case, or null when none does.
            Transform FindToes(Transform foot)
            {
                foreach (Transform child in foot)
                    if (child.name.IndexOf("toe", StringComparison.OrdinalIgnoreCase) >= 0)
                        return child;
                return null;
            }
            if (footGrounding == null)
                footGrounding = new WorkshopFootGrounding(owner, pelvis,
                    GetComponentsInChildren<Renderer>(),
                    (leftThigh, leftShin, leftFoot, FindToes(leftFoot)),
                    (rightThigh, rightShin, rightFoot, FindToes(rightFoot)));
        }

        internal void GroundFeet(bool grounded)
        {
            // Does nothing before BindGrounding; otherwise uses the gait and support weights from
            // the latest SetMotion call.
            footGrounding?.Apply(grounded, gait, FootSupport);
        }

        /// <summary>
        /// Yields a default RaycastHit while no grounding is bound.
        /// </summary>
        internal RaycastHit GroundContact(bool leftFoot) =>
            footGrounding?.Contact(leftFoot) ?? default;

        /// <summary>
        /// Adds a seated pose on top of the frame's pose; SetMotion rewrites pelvis position and
        /// chest, head and leg rotations, so anything done here before it is overwritten.
        /// </summary>
        internal void SitAtCoffee(float weight)
        {
            // Lerps each foot from its rest home toward a point 0.28 ahead, 0.14 to its side and
            // 0.075 up from the root.
            Vector3 FootGoal(Leg leg, float side) => Vector3.Lerp(
                transform.TransformPoint(leg.Home),
                transform.position + transform.forward * 0.28f + transform.right * (side * 0.14f) + transform.up * 0.075f,
                weight);

            float pelvisHeight = Vector3.Dot(pelvis.position - transform.position, transform.up);
            // Lowers only what lies above 0.55: a pelvis 0.9 up at weight 1 drops 0.35 to 0.55,
            // and one already below 0.55 stays.
            pelvis.position -= transform.up * (Mathf.Max(0f, pelvisHeight - 0.55f) * weight);
            Rotate(chest, transform.right, 12f * weight);
            Rotate(head, transform.right, -6f * weight);
            left.Solve(transform, FootGoal(left, -1f), -4f * weight, transform.forward - transform.right * 0.23f, 0f);
            right.Solve(transform, FootGoal(right, 1f), -4f * weight, transform.forward + transform.right * 0.23f, 0f);
        }

        /// <summary>
        /// A zero target leaves that leg as already solved; kneeling bends only the right leg, and
        /// only when it has a target.
        /// </summary>
        internal void PlaceTraversalFeet(Vector3 leftTarget, Vector3 rightTarget, Vector3 knee, float kneel, float lean)
        {
            pelvis.position -= transform.up * (0.11f * kneel);
            Rotate(chest, transform.right, 42f * lean);
            Rotate(chest, transform.up, -11f * lean);
            Rotate(head, transform.right, -26f * lean);
            if (leftTarget != Vector3.zero) left.Solve(transform, leftTarget, -8f, transform.forward - transform.right * 0.19f, 0f);
            if (rightTarget != Vector3.zero) right.Solve(transform, rightTarget, -11f, transform.forward + transform.right * 0.24f, 0f);
            if (kneel > 0f && rightTarget != Vector3.zero) right.Kneel(transform, knee, rightTarget, kneel);
        }

        void Awake()
        {
            // Leg constructors record the rig as it stands now as its rest pose, lengths and home
            // foot positions.
            left = new Leg(transform, leftThigh, leftShin, leftFoot);
            right = new Leg(transform, rightThigh, rightShin, rightFoot);
            pelvisRest = pelvis.localPosition;
            pelvisRestRotation = pelvis.localRotation;
            pelvisHomeHeight = transform.InverseTransformPoint(pelvis.position).y;
            chestRest = chest.localRotation;
            headRest = head.localRotation;
            // With a dayi view, chest and head are bound to it and jaw, brows and tail are never
            // cached.
            if (dayi != null) dayi.Bind(chest, head);
            else
            {
                jawRest = jaw.localRotation;
                leftBrowRest = leftBrow.localPosition;
                rightBrowRest = rightBrow.localPosition;
                if (useRodinFace)
                    rodinFace = new WorkshopRodinFace(transform, jaw, leftBrow, rightBrow);
                else
                    face = WorkshopFace.Bind(transform, jaw, leftBrow, rightBrow);
                tailBaseRest = tailBase.localRotation;
                tailTipRest = tailTip.localRotation;
            }
            // Rest rotation and axis are cached only for saw parts that exist, matching the null
            // checks in SetSawMotion.
            if (sawBlade != null)
            {
                bladeRest = sawBlade.localRotation;
                bladeAxisInParent = AxisInParent(sawBlade, sawBladeAxis);
            }
            if (sawGuard != null)
            {
                guardRest = sawGuard.localRotation;
                guardAxisInParent = AxisInParent(sawGuard, sawGuardAxis);
            }
            if (sawTrigger != null)
            {
                triggerRest = sawTrigger.localRotation;
                triggerAxisInParent = AxisInParent(sawTrigger, sawTriggerAxis);
            }
        }

        internal void SetMotion(Vector3 groundTravel, bool airborne, float verticalSpeed, float preparation,
            float dt, float duck = 0f, WorkshopAntics.Pose antic = default, bool cartoon = false,
            WorkshopAttackMotion attack = default, Vector3 wind = default, Vector3 weightShift = default,
            float sprint = 0f, float crawl = 0f)
        {
            // A zero or negative step returns before any bone is touched, which also keeps dt out
            // of a division.
            if (dt <= 0f) return;
            float moveSpeed = groundTravel.magnitude;
            // groundTravel is this frame's displacement, so dividing by dt gives speed per second.
            float horizontalSpeed = moveSpeed / dt;
            if (moveSpeed > 0.0001f)
            {
                Vector3 heading = transform.InverseTransformDirection(groundTravel / moveSpeed);
                // Heading is held in root space and turned at up to 13 radians per second, so it
                // stays valid as the root turns.
                travelHeading = Vector3.RotateTowards(travelHeading, heading, 13f * dt, 0f);
            }
            // Ground distance per full stride: 0.88 at 1.3 per second or slower, 1.35 at 3.6 or
            // faster; ducking scales it down to 0.64 times, sprinting up to 1.25 times, and crawl
            // pulls it toward 0.79.
            float cycle = Mathf.Lerp(0.88f, 1.35f, Mathf.InverseLerp(1.3f, 3.6f, horizontalSpeed));
            cycle *= Mathf.Lerp(Mathf.Lerp(1f, 0.64f, duck) * Mathf.Lerp(1f, 1.25f, sprint), 0.79f, crawl);
            // Phase moves by distance over stride length, so a 0.044 step at cycle 0.88 advances
            // it 0.05; it holds still in the air.
            if (!airborne) phase = Mathf.Repeat(phase + moveSpeed / cycle, 1f);
            // Gait eases at 6.4 per second toward full weight at 0.95 per second of speed (0.62
            // when crawling) and toward zero in the air.
            gait = Mathf.MoveTowards(gait, airborne ? 0f : Mathf.Clamp01(horizontalSpeed / Mathf.Lerp(0.95f, 0.62f, crawl)), dt * 6.4f);
            flight = Mathf.MoveTowards(flight, airborne ? 1f : 0f, dt * (airborne ? 7.8f : 8.5f));
            // On touchdown, landing is at least 0.35 (0.62 cartoon) and grows with fall speed:
            // falling at 3.8 gives (3.8 - 1.2) / 5.2 = 0.5.
            if (wasAirborne && !airborne)
                landing = Mathf.Max(cartoon ? 0.62f : 0.35f, Mathf.InverseLerp(1.2f, 6.4f, -verticalSpeed));
            else landing = Mathf.MoveTowards(landing, 0f, dt * 3.8f);
            wasAirborne = airborne;
            dayi?.AdvanceActions(gait, flight, duck, dt);
            // While the dayi view is swinging, its attack motion replaces the caller's.
            if (dayi != null && dayi.IsSwinging) attack = dayi.AttackMotion;
            float effortSeparation = attack.Load * 0.056f + attack.Effort * 0.035f;

            float teaSeat = dayi == null ? 0f : dayi.TeaSeat;
            float reach = dayi == null ? 0f : dayi.ReachForStove;
            float strike = dayi == null ? 0f : dayi.HitPose;
            float wave = Mathf.Sin(phase * Mathf.PI * 2f);
            // Roll wave is the stride wave a quarter cycle later, faded out by crawl.
            float rollWave = -Mathf.Cos(phase * Mathf.PI * 2f) * gait * (1f - crawl);
            float bodyYawDamping = gait * (1f - crawl) * (1f - duck * 0.58f);
            // Walk bob at gait 1 without sprint: 0.037 down when the wave crosses zero, 0.011 at
            // its peaks; the other terms add crouch, landing, seat and effort drops.
            float pelvisDrop = (0.037f - Mathf.Abs(wave) * Mathf.Lerp(0.026f, 0.048f, sprint)) * gait +
                preparation * (cartoon ? 0.135f : 0.079f) + landing * (cartoon ? 0.131f : 0.094f) +
                duck * (dayi == null ? 0.255f : 0.405f) + antic.Dip + teaSeat * 0.284f + strike * 0.117f + effortSeparation + sprint * 0.021f;
            float crawlHeight = dayi == null ? 0.4f : 0.31f;
            float crawlDrop = pelvisHomeHeight - crawlHeight - Mathf.Abs(wave) * gait * 0.023f;
            // At crawl 1 the drop becomes home height minus crawlHeight, so the pelvis ends
            // crawlHeight above the root. With home 0.9 and crawlHeight 0.4, the drop is 0.5 and the
            // pelvis sits at 0.4.
            pelvisDrop = Mathf.Lerp(pelvisDrop, crawlDrop, crawl);
            // Pose resets pelvis rotation from rest, so the yaw and roll below stack on a fresh
            // pitch of up to 85 degrees at full crawl.
            Pose(pelvis, pelvisRestRotation, transform.right, crawl * (dayi == null ? 85f : 82f));
            Rotate(pelvis, transform.up, wave * bodyYawDamping * Mathf.Lerp(4.1f, 5.9f, sprint));
            Roll(pelvis, rollWave * (dayi == null ? 1.8f : 2.5f));
            float pelvisForward = reach * 0.08f - teaSeat * 0.045f - duck * (dayi == null ? 0.085f : 0.112f) - attack.Load * 0.024f + attack.Effort * 0.04f;
            // Position is rebuilt from rest each call in world directions, then converted into the
            // parent's space.
            pelvis.localPosition = pelvisRest + pelvis.parent.InverseTransformVector(
                transform.right * (rollWave * 0.026f + reach * 0.07f + attack.Load * 0.031f - attack.Effort * 0.022f) -
                transform.up * pelvisDrop + transform.forward * Mathf.Lerp(pelvisForward, -0.22f + gait * wave * 0.025f, crawl) +
                transform.TransformDirection(travelHeading) * (0.042f * sprint));
            // Air pitch weight: 0 when falling at 5.6 or faster, 1 when rising at 2.4 or faster,
            // smoothed between and scaled by flight.
            float pitch = flight * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-5.6f, 2.4f, verticalSpeed));
            float sprintLean = sprint * (dayi == null ? 19f : 16f);
            Pose(chest, chestRest, transform.right, preparation * (cartoon ? 15f : 8f) + landing * 12f + pitch * (cartoon ? -5f : 4f) + duck * (dayi == null ? 19f : 23f) * (1f - crawl) + teaSeat * 6f + reach * 17f + strike * 21f - attack.Load * 6f + attack.Effort * 9f + weightShift.z * 6.4f + sprintLean * travelHeading.z - crawl * (5f + wave * gait * 3f));
            Rotate(chest, transform.up, -wave * bodyYawDamping * Mathf.Lerp(6.6f, 8.3f, sprint));
            Roll(chest, antic.HeadTilt * 0.28f - reach * 7f - strike * 8f - weightShift.x * 5.2f - sprintLean * travelHeading.x - rollWave * 1.46f + Personality.Tilt * 0.42f);
            // Wall cover runs after the chest pose so its lean and pelvis shift stack on it.
            BlendWallCover(airborne, dt);
            if (dayi == null)
            {
                // Exponential ease toward the wind in root space, closing about 63 percent of the
                // gap every 0.2 seconds whatever the frame rate.
                tailWind = Vector3.Lerp(tailWind, transform.InverseTransformDirection(wind), 1f - Mathf.Exp(-5f * dt));
                ApplyBeaverMotion(wave, flight, preparation, pitch, dt, antic, cartoon, attack);
                Rotate(tailBase, transform.right, -64f * crawl);
            }
            float laughNod = rodinFace != null ? rodinFace.LaughNod : (face != null ? face.LaughNod : 0f);
            Pose(head, headRest, transform.right, -pitch * (cartoon ? 11f : 6f) - landing * 4f - duck * 10f - crawl * 55f - sprintLean * travelHeading.z * 0.67f + laughNod + attack.Load * 6f - attack.Effort * 8f - attack.Focus.y * attack.Attention * 6f + Personality.Nod);
            Rotate(head, transform.up, attack.Focus.x * attack.Attention * 16f + attack.Load * 5f - attack.Effort * 9f + Personality.Turn);
            Roll(head, antic.HeadTilt + attack.Load * 4f - attack.Effort * 5f + weightShift.x * 2.5f + Personality.Tilt);

            // Stance feet resist sliding only in plain ground travel above 0.28 per second, with
            // flight, duck, crawl, seat, effort and wind-up near zero.
            bool standOnFoot = !airborne && flight < 0.07f && horizontalSpeed > 0.28f && duck < 0.22f && crawl < 0.15f && teaSeat < 0.06f && attack.Effort < 0.28f && preparation < 0.1f;
            FootSupport = new Vector2(
                Place(left, phase, cycle, pitch, -0.014f, duck, teaSeat, -1f, cartoon, attack, sprint, crawl, standOnFoot),
                Place(right, Mathf.Repeat(phase + 0.5f, 1f), cycle, pitch, 0.028f, duck, teaSeat, 1f, cartoon, attack, sprint, crawl, standOnFoot));
            if (dayi != null)
            {
                // Gust runs between 0.16 and 1, offset by world x so neighbouring characters
                // flutter out of step.
                float gust = 0.58f + Mathf.Sin(Time.time * 8.4f + transform.position.x * 0.41f) * 0.42f;
                // Cloth wind grows with wind strength and is capped at 0.075.
                float clothWind = Mathf.Clamp(wind.magnitude * 0.019f * gust, 0f, 0.075f);
                dayi.Tick(wave, gait, flight, pitch, landing, duck, dt, attack, clothWind);
            }

        }

        private void BlendWallCover(bool airborne, float dt)
        {
            // Both values ease on every call, even when the blend is too small to pose; in the air
            // cover fades out.
            wallCoverBlend = Mathf.MoveTowards(wallCoverBlend, airborne ? 0f : wallCoverTarget, dt * 5.7f);
            wallDucked = Mathf.MoveTowards(wallDucked, wallCoverLow ? 1f : 0f, dt * 5f);
            if (wallCoverBlend < 0.001f) return;
            // At full blend a standing character shifts 0.064 toward the wall and a ducked one
            // 0.036.
            Vector3 shift = -wallCoverNormal * (Mathf.Lerp(0.064f, 0.036f, wallDucked) * wallCoverBlend);
            pelvis.localPosition += pelvis.parent.InverseTransformVector(shift);
            // Lean axis is horizontal along the wall face; the chest tips -7 degrees standing and
            // 4 ducked.
            Rotate(chest, Vector3.Cross(Vector3.up, wallCoverNormal), Mathf.Lerp(-7f, 4f, wallDucked) * wallCoverBlend);
        }

        /// <summary>
        /// Tail yaw is posed from rest using stride, antics, face sway and side wind, then pitch
        /// stacks on it; the face step follows, and with no face driver jaw and brows open with
        /// flight alone.
        /// </summary>
        void ApplyBeaverMotion(float wave, float flight, float preparation, float tuck, float dt,
            WorkshopAntics.Pose antic, bool cartoon, WorkshopAttackMotion attack)
        {
            Pose(tailBase, tailBaseRest, transform.up, wave * gait * 10f + antic.TailWag + (face?.TailSway ?? 0f) + tailWind.x * 2.9f);
            // The tip's sway trails the base by 0.48 radians of stride phase.
            Pose(tailTip, tailTipRest, transform.up, Mathf.Sin(phase * Mathf.PI * 2f - 0.48f) * gait * 10f + antic.TailWag * 0.62f + (face?.TailTipSway ?? 0f) + tailWind.x * 4.5f);
            float energy = cartoon ? 1f : 0.68f;
            // Tuck is the air pitch weight; non-cartoon motion damps these bends to 0.68.
            Rotate(tailBase, transform.right, energy * (tuck * 17f - preparation * 9f - landing * 10f) + tailWind.z * 2f);
            Rotate(tailTip, transform.right, energy * (tuck * 11f + landing * 16f) + tailWind.z * 3f);
            if (rodinFace != null)
            {
                rodinFace.Apply(flight, gait, wave, landing, dt, antic, attack);
                return;
            }
            if (face != null)
            {
                face.Apply(flight, gait, wave, landing, dt);
                return;
            }
            Pose(jaw, jawRest, transform.right, -flight * 7f);
            leftBrow.localPosition = leftBrowRest + leftBrow.parent.InverseTransformVector(transform.up * flight * 0.023f);
            rightBrow.localPosition = rightBrowRest + rightBrow.parent.InverseTransformVector(transform.up * flight * 0.018f);
        }

        /// <summary>
        /// The blade angle is absolute, so the caller accumulates spin; motor drives both face
        /// effort and guard opening.
        /// </summary>
        internal void SetSawMotion(float angle, float motor, bool held, float deltaTime)
        {
            if (face != null) face.SawEffort = motor;
            if (rodinFace != null) rodinFace.SawEffort = motor;
            if (sawBlade != null)
                sawBlade.localRotation = Quaternion.AngleAxis(angle, bladeAxisInParent) * bladeRest;
            if (sawGuard != null)
            {
                // SmoothStep clamps motor to [0, 1], so the guard opens to 82 degrees at 1 and
                // holds there beyond.
                float open = Mathf.SmoothStep(0f, 82f, motor);
                sawGuard.localRotation = Quaternion.AngleAxis(open, guardAxisInParent) * guardRest;
            }
            if (sawTrigger != null)
            {
                // At 13 per second a full pull takes about 0.077 seconds.
                triggerTravel = Mathf.MoveTowards(triggerTravel, held ? 1f : 0f, deltaTime * 13f);
                sawTrigger.localRotation = Quaternion.AngleAxis(-16f * triggerTravel, triggerAxisInParent) * triggerRest;
            }
        }

        /// <summary>
        /// Measured in Awake at rest; expressing it in the parent's space lets angles be
        /// pre-multiplied onto the rest localRotation.
        /// </summary>
        private static Vector3 AxisInParent(Transform part, Transform marker)
        {
            Vector3 axis = marker != null ? (marker.position - part.position).normalized : part.up;
            return part.parent.InverseTransformDirection(axis);
        }

        /// <summary>
        /// Solves one leg for its stride position and returns its support weight; position below
        /// duty is stance, the rest is swing.
        /// </summary>
        private float Place(Leg leg, float position, float cycle, float tuck, float variation, float duck,
            float sitting, float side, bool cartoon, WorkshopAttackMotion attack, float sprint, float crawl, bool standOnFoot)
        {
            float duty = Mathf.Lerp(Stance, 0.46f, sprint);
            // Stance sweep matches body travel: cycle 0.88 and duty 0.6 give travel 0.264, a 0.528
            // sweep equal to the distance the body covers in 0.6 of a stride, so at gait 1 the
            // foot holds still on the ground.
            float travel = cycle * duty * 0.5f;
            float along;
            float lift = 0f;
            float footPitch = 0f;
            if (position < duty)
            {
                float amount = position / duty;
                along = Mathf.Lerp(travel, -travel, amount);
                // Toe up by 8 degrees just after contact, fading over the first 22 percent of
                // stance; toe pointed over the last 27 percent.
                float shortAt0 = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.22f, amount));
                float pointedAt1 = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.73f, 1f, amount));
                footPitch = (-8f * shortAt0 + Mathf.Lerp(14f, 23f, sprint) * pointedAt1) * gait;
            }
            else
            {
                float amount = (position - duty) / (1f - duty);
                // Swing returns the foot from back to front, lifting on a sine arc of 0.086, or
                // 0.184 at full sprint.
                along = Mathf.SmoothStep(-travel, travel, amount);
                lift = Mathf.Sin(amount * Mathf.PI) * Mathf.Lerp(0.086f, 0.184f, sprint);
                footPitch = Mathf.Lerp(Mathf.Lerp(14f, 23f, sprint), -8f, Mathf.SmoothStep(0f, 1f, amount)) * gait;
            }
            Vector3 offset = leg.Home + travelHeading * (along * gait);
            float dayiDuck = dayi != null ? duck : 0f;
            // Ducking spreads the feet, far wider on the dayi rig.
            offset.x += side * duck * (dayi == null ? 0.034f : 0.145f);
            offset.y += lift * gait + tuck * ((cartoon ? 0.158f : 0.117f) + variation);
            offset.z += tuck * ((cartoon ? 0.142f : 0.097f) + variation) + dayiDuck * 0.045f;
            offset.x += side * sitting * 0.063f;
            offset.z += sitting * 0.285f;
            offset.x += side * (attack.Load + attack.Effort) * 0.028f;
            // Attack effort steps the left foot forward and load draws the right foot back.
            offset.z += side < 0f ? attack.Effort * 0.050f : -attack.Load * 0.026f;
            Vector3 kneeSide = transform.forward + transform.right * (side * (dayiDuck * 0.92f + sitting * 0.31f));
            float fall = Mathf.Cos(position * Mathf.PI * 2f) * gait;
            // Crawl placement sits the feet behind the root, with fall rocking them up to 0.072
            // higher and 0.135 along as phase turns.
            Vector3 crawlHome = new Vector3(side * (dayi == null ? 0.29f : 0.26f), 0.169f + Mathf.Max(0f, fall) * 0.072f, (dayi == null ? -0.67f : -0.82f) + fall * 0.135f);
            offset = Vector3.Lerp(offset, crawlHome, crawl);
            kneeSide = Vector3.Slerp(kneeSide, -transform.up * 0.75f + transform.right * (side * 1.04f), crawl);
            footPitch = Mathf.Lerp(footPitch, 66f + fall * 12f, crawl);
            // Planting applies only during stance, where position / duty runs 0 to 1.
            Vector3 goal = leg.StanceGoal(transform.TransformPoint(offset), standOnFoot && position < duty, gait, position / duty);
            leg.Solve(transform, goal, footPitch - tuck * (cartoon ? 23f : 14f), kneeSide, side * (dayiDuck * 17f + sitting * 12f));
            // Swing progress: 0 through stance, rising to 1 across the swing.
            float swing = Mathf.InverseLerp(duty, 1f, position);
            float poweredAt0 = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.18f, swing));
            // 1 through stance, fading to 0 over the first 18 percent of swing; at gait 0 the leg
            // always reports full support.
            return Mathf.Lerp(1f, poweredAt0, gait);
        }

        /// <summary>
        /// Rotates about a world axis on top of the rest rotation, discarding anything applied
        /// earlier this frame.
        /// </summary>
        private static void Pose(Transform part, Quaternion rest, Vector3 axis, float angle)
        {
            Vector3 localAxis = part.parent.InverseTransformDirection(axis);
            part.localRotation = Quaternion.AngleAxis(angle, localAxis) * rest;
        }

        private void Roll(Transform part, float degrees)
        {
            Rotate(part, transform.forward, degrees);
        }

        /// <summary>
        /// Pre-multiplies onto the current rotation, so results depend on call order; angles within
        /// 0.001 degrees are skipped.
        /// </summary>
        private static void Rotate(Transform part, Vector3 axis, float degrees)
        {
            if (Mathf.Abs(degrees) <= 0.001f) return;
            part.localRotation = Quaternion.AngleAxis(degrees, part.parent.InverseTransformDirection(axis)) * part.localRotation;
        }

        /// <summary>
        /// Two-bone IK chain of thigh, shin and foot with a foot-planting memory.
        /// </summary>
        private sealed class Leg
        {
            private readonly Transform thigh;
            private readonly Transform shin;
            private readonly Transform foot;
            private readonly Quaternion thighRest;
            private readonly Quaternion shinRest;
            private readonly Quaternion footRest;
            private readonly Vector3 thighAxis;
            private readonly Vector3 shinAxis;
            /// <summary>
            /// Bone lengths are stored divided by the root's y scale and multiplied back in Solve,
            /// so later uniform rescaling keeps them right.
            /// </summary>
            private readonly float localUpperLength;
            private readonly float localLowerLength;
            /// <summary>
            /// World point the foot is holding to during stance.
            /// </summary>
            private Vector3 planted;
            private bool stanceActive;
            public Vector3 Home { get; }

            public Leg(Transform root, Transform thigh, Transform shin, Transform foot)
            {
                this.thigh = thigh;
                this.shin = shin;
                this.foot = foot;
                thighRest = thigh.localRotation;
                shinRest = shin.localRotation;
                // Foot rest is kept relative to the root, so Solve can orient the foot from the
                // root whatever the shin does.
                footRest = Quaternion.Inverse(root.rotation) * foot.rotation;
                float scale = root.lossyScale.y;
                localUpperLength = Vector3.Distance(thigh.position, shin.position) / scale;
                localLowerLength = Vector3.Distance(shin.position, foot.position) / scale;
                thighAxis = thigh.InverseTransformDirection((shin.position - thigh.position).normalized);
                shinAxis = shin.InverseTransformDirection((foot.position - shin.position).normalized);
                // Rest foot position in root space, the origin of each stride offset.
                Home = root.InverseTransformPoint(foot.position);
            }

            /// <summary>
            /// Lets a supporting foot lag where it first landed, by at most 0.135 horizontally,
            /// easing the lag in over the first 16 percent of stance and out over the last 22
            /// percent.
            /// </summary>
            internal Vector3 StanceGoal(Vector3 desired, bool supporting, float weight, float timing)
            {
                if (supporting)
                {
                    if (!stanceActive)
                    {
                        planted = desired;
                        stanceActive = true;
                    }
                    // Slip ignores world-vertical difference; a planted point 0.2 behind the
                    // desired one is clamped to 0.135, and planted is moved so it never drifts
                    // farther.
                    Vector3 slip = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(planted - desired, Vector3.up), 0.135f);
                    planted = desired + slip;
                    float stay = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.16f, timing)) *
                        (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.78f, 1f, timing)));
                    return desired + slip * (stay * weight);
                }

                // Leaving support forgets the plant, so the next stance records a fresh point.
                stanceActive = false;
                return desired;
            }

            /// <summary>
            /// Law-of-cosines solve: the knee goes where the two bone lengths meet, bent toward the
            /// knee direction projected off the hip-to-goal line.
            /// </summary>
            public void Solve(Transform root, Vector3 goal, float pitch, Vector3 kneeDirection, float footYaw)
            {
                float upperLength = localUpperLength * root.lossyScale.y;
                float lowerLength = localLowerLength * root.lossyScale.y;
                Vector3 hip = thigh.position;
                Vector3 hipToGoal = goal - hip;
                // Distance is clamped inside the reachable range so the triangle exists and the
                // division below never sees zero.
                float limitedDistance = Mathf.Clamp(hipToGoal.magnitude, Mathf.Abs(upperLength - lowerLength) + 0.001f, upperLength + lowerLength - 0.001f);
                Vector3 direction = hipToGoal.normalized;
                Vector3 bend = Vector3.ProjectOnPlane(kneeDirection, direction).normalized;
                // Distance from hip along the goal line to the knee's foot point: upper 0.4, lower
                // 0.4, distance 0.6 gives 0.3 along and a knee height of about 0.265.
                float along = (upperLength * upperLength - lowerLength * lowerLength + limitedDistance * limitedDistance) / (2f * limitedDistance);
                float height = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
                Vector3 knee = hip + direction * along + bend * height;
                // Goal pulled onto the reachable distance, so the shin aims at a point the leg can
                // touch.
                Vector3 actualGoal = hip + direction * limitedDistance;
                Align(thigh, thighRest, thighAxis, knee - hip);
                Align(shin, shinRest, shinAxis, actualGoal - shin.position);
                // Foot rotation is set in world space from the root, yaw then pitch, independent
                // of the shin.
                foot.rotation = Quaternion.AngleAxis(footYaw, root.up) *
                    Quaternion.AngleAxis(pitch, root.right) * root.rotation * footRest;
            }

            /// <summary>
            /// Blends the knee and ankle aims from the current solve toward given points by weight,
            /// and turns the foot toward a 25-degree pitch.
            /// </summary>
            internal void Kneel(Transform root, Vector3 knee, Vector3 ankle, float weight)
            {
                Quaternion footPose = foot.rotation;
                Vector3 guidedKnee = Vector3.Lerp(shin.position, knee, weight) - thigh.position;
                Vector3 guidedAnkle = Vector3.Lerp(foot.position, ankle, weight);
                Align(thigh, thighRest, thighAxis, guidedKnee);
                Align(shin, shinRest, shinAxis, guidedAnkle - shin.position);
                foot.rotation = Quaternion.Slerp(footPose, Quaternion.AngleAxis(25f, root.right) * root.rotation * footRest, weight);
            }

            /// <summary>
            /// Rebuilds the bone from its rest pose under the parent, then swings its bone axis
            /// onto the direction by the shortest rotation, keeping the rest twist.
            /// </summary>
            private static void Align(Transform part, Quaternion rest, Vector3 axis, Vector3 direction)
            {
                Quaternion current = part.parent.rotation * rest;
                part.rotation = Quaternion.FromToRotation(current * axis, direction) * current;
            }
        }
    }
}
