/*
 * Runs a scripted tea break on a character rig. After six settled idle seconds or a request, it
 * sheathes the knife, unfolds a stool and stove, pours tea from a kettle into a glass and sips
 * until a refill is needed; if interrupted, it puts the props away and draws the knife again.
 * Advance moves a stage machine along its own clock, and ApplyPose turns the stage and time into
 * arm IK, finger blends and prop transforms. ApplyPose is expected to run after each Advance,
 * since the standby wrist rotation is recorded only on the first Stow frame, while time is still
 * zero.
 */
using UnityEngine;

namespace TorbeDor.Workshop
{
    public sealed class WorkshopDayiTea : MonoBehaviour
    {
        [SerializeField] private Transform knife;
        [SerializeField] private GameObject blade;
        [SerializeField] private Transform apronSocket;
        [SerializeField] private Transform cup;
        [SerializeField] private Transform tea;
        [SerializeField] private Transform kettle;
        [SerializeField] private Transform spout;
        [SerializeField] private MeshFilter stream;
        [SerializeField] private Transform rightShoulder, rightElbow, rightWrist;
        [SerializeField] private Transform leftShoulder, leftElbow, leftWrist;
        [SerializeField] private Transform head;
        [SerializeField] private Transform[] leftFingers;
        [SerializeField] private Transform[] rightFingers;
        /// <summary>
        /// Open pose for each right finger, indexed like rightFingers; SetRightGrip blends toward
        /// it from the closed pose captured in Awake.
        /// </summary>
        [SerializeField] private Quaternion[] rightOpen;
        [SerializeField] private Transform stool, rearHinge, frontHinge;
        [SerializeField] private Transform burner, burnerRest, flame;

        /// <summary>
        /// Marks on PoseKnife's motion clock: up to TurnKnife the knife turns toward the face, up
        /// to AtMouth it moves to the sheath mouth, and up to SeatedKnife it slides in; Stow runs
        /// on to StowEnd so the grip can open.
        /// </summary>
        private const float TurnKnife = 0.56f;
        private const float AtMouth = 1.2f;
        private const float SeatedKnife = 1.96f;
        private const float StowEnd = 2.15f;
        private const float SetupEnd = 2.35f;
        private const float ServeEnd = 4.88f;
        private const float SipCycle = 5.05f;
        /// <summary>
        /// Leave lasts StandUpTime; Draw waits DrawReach for the hand, then replays the stow motion
        /// backward DrawSpeed times faster.
        /// </summary>
        private const float StandUpTime = 0.52f;
        private const float DrawReach = 0.34f;
        private const float DrawSpeed = 1.45f;
        /// <summary>
        /// From full, four sips leave 1 - 4 × 0.235 = 0.06, below the 0.09 refill threshold in
        /// Advance, so each pour serves four sips.
        /// </summary>
        private const float SipVolume = 0.235f;
        /// <summary>
        /// Nine rings of six vertices give 54 vertices and 8 × 6 × 2 = 96 triangles.
        /// </summary>
        private const int StreamRings = 9;
        private const int StreamSides = 6;
        private const float IdleDelay = 6f;
        /// <summary>
        /// Ground spots in this transform's local space; HasRoom tests them, and during a break
        /// they are applied through the captured station pose instead.
        /// </summary>
        private static readonly Vector3 StoolOnGround = new Vector3(-0.033f, 0.35f, -0.179f);
        private static readonly Vector3 StoveOnGround = new Vector3(0.46f, 0.004f, 0.254f);
        private static readonly Vector3 GlassRest = new Vector3(-0.209f, 0.707f, 0.300f);
        private static readonly Vector3 GlassPour = new Vector3(-0.130f, 0.830f, 0.388f);
        private static readonly Vector3 GlassAtLips = new Vector3(-0.027f, 1.107f, 0.229f);
        /// <summary>
        /// WristInKettle is a wrist offset in kettle space, WristInGlass one in cup space,
        /// RestingRightWrist the idle wrist spot in body space.
        /// </summary>
        private static readonly Vector3 WristInKettle = new Vector3(0.206f, 0.104f, -0.067f);
        private static readonly Vector3 RestingRightWrist = new Vector3(0.280f, 0.670f, 0.267f);
        private static readonly Vector3 WristInGlass = new Vector3(-0.131f, -0.0159f, -0.0372f);
        /// <summary>
        /// Cup-space target for each of the fifteen left finger bones, in leftFingers order, used
        /// by CalibrateGlassGrip.
        /// </summary>
        private static readonly Vector3[] GlassFingerTargets =
        {
            new Vector3(-0.0513f, 0.0477f, -0.0513f), new Vector3(-0.0091f, 0.0467f, -0.0522f),
            new Vector3(0.0109f, 0.0394f, -0.0446f), new Vector3(-0.0455f, 0.0478f, 0.0254f),
            new Vector3(-0.0288f, 0.0466f, 0.0427f), new Vector3(-0.0012f, 0.0377f, 0.0449f),
            new Vector3(-0.0369f, 0.0191f, 0.0434f), new Vector3(-0.0042f, 0.0138f, 0.0461f),
            new Vector3(0.0241f, 0.0115f, 0.0299f), new Vector3(-0.0467f, -0.0161f, 0.0421f),
            new Vector3(-0.0155f, -0.0167f, 0.0522f), new Vector3(0.0172f, -0.0212f, 0.0431f),
            new Vector3(-0.0618f, -0.0605f, 0.0595f), new Vector3(-0.033f, -0.055f, 0.0517f),
            new Vector3(0.001f, -0.0557f, 0.0395f)
        };
        // Rest direction of each finger's last phalange, used so the tip
        // bone is aimed along its own length rather than at a joint.
        private static readonly Vector3[] RestTipDirections =
        {
            new Vector3(0.011f, -0.017f, -0.010f), new Vector3(0.013f, -0.026f, 0.000f),
            new Vector3(0.015f, -0.029f, -0.002f), new Vector3(0.018f, -0.029f, -0.003f),
            new Vector3(0.020f, -0.030f, 0.001f)
        };

        private Vector3 knifeHome;
        private Quaternion knifeRotation;
        private Transform sheath;
        private Quaternion sheathAtRest;
        /// <summary>
        /// Knife pose in right-wrist space at start-up; WristAtKnife inverts it to find where the
        /// wrist must be for the knife to reach a given pose.
        /// </summary>
        private Vector3 gripInWrist;
        private Quaternion gripInWristRotation;
        /// <summary>
        /// How far the knife slides along the sheath axis to seat: the blade mesh's forward extent
        /// plus 0.021.
        /// </summary>
        private float insertionTravel;
        /// <summary>
        /// Start-up right-finger rotations, treated as the closed knife grip (open = 0 in
        /// SetRightGrip).
        /// </summary>
        private Quaternion[] rightClosed;
        private Vector3 liquidScale, liquidBottom;
        private Arm right, left;
        private Quaternion[] leftGrip, leftRest;
        /// <summary>
        /// wristInGlassRotation maps cup rotation to left wrist rotation; kettleWristRotation is
        /// the body-relative right wrist rotation from the first Stow frame, reused as standby
        /// wrist and kettle grip.
        /// </summary>
        private Quaternion wristInGlassRotation, kettleWristRotation;
        private Mesh streamMesh;
        private Vector3[] streamVertices;
        private Stage stage;
        private float idleTime, time;
        private bool requested, firstServe;
        /// <summary>
        /// level is the tea fraction last written by SetTeaLevel; sipStart is the level when the
        /// current Sip or Serve began.
        /// </summary>
        private float level, sipStart;
        /// <summary>
        /// Snapshot taken by Interrupt so Leave and Draw blend out from wherever the break stopped.
        /// </summary>
        private float seatAtExit, stowAtExit;
        private Vector3 cupAtExit;
        private Quaternion cupRotationAtExit;
        private bool cupWasOut, kettleWasOut;
        private Pose potAtExit, stoolAtExit;
        /// <summary>
        /// Character pose when the break started; stool, stove and kettle are placed from it, not
        /// from the live transform.
        /// </summary>
        private Vector3 stationOrigin;
        private Quaternion stationRotation;
        /// <summary>
        /// Optional knife start pose in body space from CaptureGuard; when set, PoseKnife starts
        /// from it instead of the knife's hand pose.
        /// </summary>
        private Pose? arenaGuard;

        public bool Active => stage != Stage.Ready;
        public bool TakingBreak => stage == Stage.Stow || stage == Stage.SetStool || stage == Stage.Serve || stage == Stage.Sip;
        /// <summary>
        /// Stream window in Serve, roughly matching the 2.38–3.44 s rise of the tea level.
        /// </summary>
        public bool Pouring => stage == Stage.Serve && time >= 2.40f && time < 3.46f;
        /// <summary>
        /// Glass at the lips; the window closes just after the 2.77 s mark where Advance counts a
        /// sip.
        /// </summary>
        public bool Drinking => stage == Stage.Sip && time >= 1.94f && time < 2.78f;
        internal int CompletedSips { get; private set; }
        internal Transform Knife => knife;
        /// <summary>
        /// True through the seated stages and the Leave that follows them, but not during Draw.
        /// </summary>
        internal bool HoldingPosition => TakingBreak || stage == Stage.Leave;
        /// <summary>
        /// The point, 0.14 above the kettle origin in kettle space, is filled either way; true only
        /// while flame and kettle are both shown.
        /// </summary>
        internal bool TryGetSteamPoint(out Vector3 point)
        {
            point = kettle.TransformPoint(Vector3.up * 0.14f);
            return flame.gameObject.activeSelf && kettle.gameObject.activeSelf;
        }

        internal bool HasRoom(RaycastHit[] hits)
        {
            return SurfaceIsClear(StoolOnGround, 0.22f, hits) && SurfaceIsClear(StoveOnGround, 0.13f, hits);
        }

        /// <summary>
        /// Sweeps a sphere down through the footprint, starting 0.58 above the ground point and
        /// travelling 0.66. It reports clear only when the highest qualifying hit lies within 0.1
        /// of the character's ground height.
        /// </summary>
        private bool SurfaceIsClear(Vector3 local, float radius, RaycastHit[] hits)
        {
            local.y = 0f;
            var world = transform.TransformPoint(local);
            var hitCount = Physics.SphereCastNonAlloc(
                world + Vector3.up * 0.58f, radius, Vector3.down, hits, 0.66f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // With no qualifying hit, surface stays negative infinity, the difference is infinite,
            // and the footprint counts as blocked.
            var surface = float.NegativeInfinity;
            for (int i = 0; i < hitCount; i++)
            {
                // Colliders anywhere under this component's parent are skipped, so they never
                // count as ground.
                if (!hits[i].collider.transform.IsChildOf(transform.parent))
                    surface = Mathf.Max(surface, hits[i].point.y);
            }
            return Mathf.Abs(surface - world.y) < 0.1f;
        }

        /// <summary>
        /// Seated weight from 0 to 1, used to tilt the sheath. It rises over 0.91–1.78 s in
        /// SetStool, holds at 1 while serving and sipping, and in Leave falls from the interrupted
        /// value to 0 by StandUpTime.
        /// </summary>
        internal float Seat
        {
            get
            {
                return stage switch
                {
                    Stage.SetStool => Ramp(0.91f, 1.78f),
                    Stage.Serve or Stage.Sip => 1f,
                    Stage.Leave => seatAtExit * (1f - Ramp(0.08f, StandUpTime)),
                    _ => 0f
                };
            }
        }

        /// <summary>
        /// Sum of rise-and-fall bumps during Serve, with one extra on the first serve; the bumps
        /// never overlap, so the sum stays within 0 to 1.
        /// </summary>
        internal float ReachForStove =>
            stage == Stage.Serve
                ? (firstServe ? Ramp(0.24f, 0.87f) * (1f - Ramp(1.15f, 1.52f)) : 0f) +
                    Ramp(1.54f, 1.90f) * (1f - Ramp(1.99f, 2.33f)) +
                    Ramp(3.65f, 4.42f) * (1f - Ramp(4.55f, ServeEnd))
                : 0f;

        /// <summary>
        /// The start-up knife, wrist and finger poses become the reference grips, so they are read
        /// before anything moves them.
        /// </summary>
        private void Awake()
        {
            sheath = apronSocket.parent;
            sheathAtRest = sheath.localRotation;
            knifeHome = knife.localPosition;
            knifeRotation = knife.localRotation;
            gripInWrist = rightWrist.InverseTransformPoint(knife.position);
            gripInWristRotation = Quaternion.Inverse(rightWrist.rotation) * knife.rotation;
            insertionTravel = blade.GetComponent<MeshFilter>().sharedMesh.bounds.max.z + 0.021f;

            rightClosed = new Quaternion[rightFingers.Length];
            for (int i = 0; i < rightFingers.Length; i++)
                rightClosed[i] = rightFingers[i].localRotation;
            liquidScale = tea.localScale;
            liquidBottom = tea.localPosition;

            right = new Arm(rightShoulder, rightElbow, rightWrist, 1f);
            left = new Arm(leftShoulder, leftElbow, leftWrist, -1f);
            CalibrateGlassGrip();
            PrepareStream();
            // ResetProps needs leftRest from CalibrateGlassGrip and rightClosed from above, so it
            // has to come last.
            ResetProps();
        }

        private void OnDestroy()
        {
            if (streamMesh != null)
                Destroy(streamMesh);
        }

        /// <summary>
        /// A request made mid-break is dropped; one made while idle starts a break on the next
        /// settled Advance.
        /// </summary>
        internal void Request() { if (!Active) requested = true; }

        /// <summary>
        /// Immediate return to idle with no put-away animation; also forgets the captured guard
        /// pose.
        /// </summary>
        internal void ResetActivity()
        {
            requested = false;
            idleTime = 0f;
            Enter(Stage.Ready);
            arenaGuard = null;
            sheath.localRotation = sheathAtRest;
            flame.gameObject.SetActive(false);
            ResetProps();
        }

        internal void CaptureGuard(Transform equipped)
        {
            arenaGuard = new Pose(
                transform.InverseTransformPoint(equipped.position),
                Quaternion.Inverse(transform.rotation) * equipped.rotation);
        }

        // An interruption during the seated portion does not make the props
        // vanish: the cup is put away, the kettle returned to the stove and
        // the stool lowered before the knife is drawn again.
        internal void Interrupt()
        {
            requested = false;
            idleTime = 0f;
            // Leave and Draw are already unwinding, and Ready has nothing to undo.
            if (!TakingBreak)
                return;

            if (stage == Stage.Stow)
            {
                // Mid-stow, Draw replays the motion backward from where it stopped; capping at
                // SeatedKnife skips the grip-opening tail, whose knife path no longer changes.
                stowAtExit = Mathf.Min(time, SeatedKnife);
                Enter(Stage.Draw);
                return;
            }

            // The cup is stored relative to the body, while the kettle and stool are stored in
            // world space.
            seatAtExit = Seat;
            cupWasOut = cup.gameObject.activeSelf;
            cupAtExit = transform.InverseTransformPoint(cup.position);
            cupRotationAtExit = Quaternion.Inverse(transform.rotation) * cup.rotation;
            kettleWasOut = kettle.gameObject.activeSelf;
            potAtExit = new Pose(kettle.position, kettle.rotation);
            stoolAtExit = new Pose(stool.position, stool.rotation);
            stowAtExit = SeatedKnife;
            Enter(Stage.Leave);
        }

        /// <summary>
        /// Any unsettled frame interrupts a break and, while idle, clears the request and restarts
        /// the idle countdown before returning.
        /// </summary>
        internal void Advance(bool settled, float dt)
        {
            if (!settled)
                Interrupt();
            if (!Active)
            {
                if (!settled)
                    return;
                idleTime += dt;
                if (!requested && idleTime < IdleDelay)
                    return;
                requested = false;
                idleTime = 0f;
                // A new break starts with an empty glass and the first-serve kettle showing, and
                // fixes the station at the current pose.
                firstServe = true;
                level = 0f;
                sipStart = 0f;
                stationOrigin = transform.position;
                stationRotation = transform.rotation;
                Enter(Stage.Stow);
                return;
            }

            var oldTime = time;
            time += dt;
            // A sip counts once, on the frame stage time crosses 2.77 s, where SipTea's level drop
            // ends.
            if (stage == Stage.Sip && oldTime < 2.77f && time >= 2.77f && sipStart >= 0.09f)
                CompletedSips++;
            switch (stage)
            {
                case Stage.Stow:
                    if (time >= StowEnd)
                        Enter(Stage.SetStool);
                    break;
                case Stage.SetStool:
                    if (time >= SetupEnd)
                        Enter(Stage.Serve);
                    break;
                case Stage.Serve:
                    if (time >= ServeEnd)
                    {
                        // The glass is forced to full after each pour, whatever SetTeaLevel last
                        // wrote.
                        firstServe = false;
                        level = 1f;
                        sipStart = level;
                        Enter(Stage.Sip);
                    }
                    break;
                case Stage.Sip:
                    if (time >= SipCycle)
                    {
                        // From full, the level runs 1, 0.765, 0.53, 0.295, 0.06, so the fifth
                        // cycle becomes a Serve.
                        sipStart = level;
                        Enter(level < 0.09f ? Stage.Serve : Stage.Sip);
                    }
                    break;
                case Stage.Leave:
                    if (time >= StandUpTime)
                        Enter(Stage.Draw);
                    break;
                case Stage.Draw:
                    // Draw lasts the reach delay plus the replay: 0.34 + 1.96 / 1.45 ≈ 1.69 s
                    // after a full stow, 0.34 + 0.8 / 1.45 ≈ 0.89 s if the stow was cut at 0.8 s.
                    if (time >= DrawReach + stowAtExit / DrawSpeed)
                    {
                        ResetProps();
                        Enter(Stage.Ready);
                    }
                    break;
            }
        }

        private void Enter(Stage next)
        {
            stage = next;
            time = 0f;
        }

        /// <summary>
        /// While idle, nothing is touched, so the rig keeps its usual pose.
        /// </summary>
        internal void ApplyPose()
        {
            if (!Active)
                return;

            var seat = Seat;
            var parent = sheath.parent;
            // As the character sits, the sheath tilts up to 12° about the body's forward axis and
            // 23° about its right axis, on top of its rest rotation.
            sheath.localRotation = Quaternion.AngleAxis(12f * seat, parent.InverseTransformDirection(transform.forward)) *
                Quaternion.AngleAxis(23f * seat, parent.InverseTransformDirection(transform.right)) * sheathAtRest;
            if (stage == Stage.Stow && time == 0f)
                kettleWristRotation = Quaternion.Inverse(transform.rotation) * rightWrist.rotation;
            // The flame burns only while stool and stove are shown during Serve or Sip, and its
            // height flickers between 0.75 and 0.99.
            flame.gameObject.SetActive(stool.gameObject.activeSelf && burner.gameObject.activeSelf &&
                (stage == Stage.Serve || stage == Stage.Sip));
            if (flame.gameObject.activeSelf)
                flame.localScale = new Vector3(1f, .87f + Mathf.Sin(time * 32f) * .12f, 1f);

            switch (stage)
            {
                case Stage.Stow:
                    // The hand stays on the knife. Once the knife is seated, the grip opens to
                    // 0.52 between SeatedKnife and StowEnd.
                    PoseKnife(time, 1f, Ramp(SeatedKnife, StowEnd) * .52f);
                    break;
                case Stage.SetStool:
                    SetStoolPose();
                    PutKnifeInSheath();
                    break;
                case Stage.Serve:
                    ServeTea();
                    PutKnifeInSheath();
                    break;
                case Stage.Sip:
                    SipTea();
                    PutKnifeInSheath();
                    break;
                case Stage.Leave:
                    PutTeaAway();
                    PutKnifeInSheath();
                    break;
                case Stage.Draw:
                    KeepStationGrounded();
                    var reach = Ramp(0f, DrawReach);
                    // After the reach delay, motion runs backward from stowAtExit to 0. A
                    // cut-short stow leaves the hand on the knife, fully weighted and closed;
                    // otherwise the hand travels in over DrawReach while the grip closes from 0.7.
                    PoseKnife(Mathf.Max(0f, stowAtExit - Mathf.Max(0f, time - DrawReach) * DrawSpeed),
                        stowAtExit < SeatedKnife ? 1f : reach, stowAtExit < SeatedKnife ? 0f : (1f - reach) * .7f);
                    break;
            }
        }

        /// <summary>
        /// Solves the right arm so a knife kept at its start-up wrist offset follows the stow path:
        /// free pose, then a face-side pose, then the sheath mouth, then sliding in. handWeight
        /// blends from the wrist's starting pose.
        /// </summary>
        private void PoseKnife(float motion, float handWeight, float open)
        {
            RestoreKnifeToHand();
            var free = new Pose(knife.position, knife.rotation);
            if (arenaGuard is Pose saved)
                free = new Pose(transform.TransformPoint(saved.position), transform.rotation * saved.rotation);
            var mouth = apronSocket.forward;
            // home is the socket pose pulled back by insertionTravel, so sliding in the full
            // travel lands exactly on apronSocket.position.
            var home = new Pose(apronSocket.position - mouth * insertionTravel, apronSocket.rotation);
            var turning = Cue(0f, TurnKnife, motion);
            var lifting = Cue(TurnKnife, AtMouth, motion);
            var entering = Cue(AtMouth, SeatedKnife, motion);
            var toFace = new Pose(
                home.position + transform.TransformVector(new Vector3(.168f, -.175f, .063f)),
                Quaternion.LookRotation(transform.TransformDirection(new Vector3(.92f, -.14f, .36f)), transform.forward));
            var grip = Blend(Blend(free, toFace, turning), home, lifting);
            grip.position += mouth * (insertionTravel * entering);
            var wrist = WristAtKnife(grip);
            // In Draw, while the hand is still travelling, the blend starts from the fixed resting
            // pose instead of the wrist's current pose.
            var resting = stage == Stage.Draw && handWeight < 1f;
            var fromWrist = resting ? transform.TransformPoint(RestingRightWrist) : rightWrist.position;
            var fromRotation = resting ? StandbyWrist() : rightWrist.rotation;
            right.Solve(Vector3.Lerp(fromWrist, wrist.position, handWeight),
                Quaternion.Slerp(fromRotation, wrist.rotation, handWeight));
            SetRightGrip(open);
            // If the hand is not fully on the knife and the motion is at or past seating, the
            // knife is pinned to the socket.
            if (handWeight < 1f && motion >= SeatedKnife)
                PutKnifeInSheath();
        }

        /// <summary>
        /// Removes the start-up grip rotation from the target rotation, then steps back by the
        /// rotated grip offset.
        /// </summary>
        private Pose WristAtKnife(Pose target)
        {
            var rotation = target.rotation * Quaternion.Inverse(gripInWristRotation);
            return new Pose(target.position - rotation * gripInWrist, rotation);
        }

        // The locked knife is the last blending target. That one assignment
        // means the whole arm-hand-knife chain lands on the socket exactly.
        private void PutKnifeInSheath() => knife.SetPositionAndRotation(apronSocket.position, apronSocket.rotation);

        /// <summary>
        /// SetStool timeline: the hand leaves the knife by 0.31 s and carries the stool to the
        /// ground over 0.58–1.68 s while the legs unfold over 0.36–1.06 s. It then returns to rest
        /// over 1.68–2.04 s; the stove appears at 1.2 s.
        /// </summary>
        private void SetStoolPose()
        {
            var feed = Ramp(0f, .31f);
            var settle = Ramp(.58f, 1.68f);
            var hinge = Ramp(.36f, 1.06f);
            var hand = 1f - Ramp(1.68f, 2.04f);
            var local = Vector3.Lerp(new Vector3(.418f, .74f, .276f), StoolOnGround, settle);
            // Sine bumps peak mid-travel, adding up to 0.195 along x and 0.069 up so the stool
            // arcs.
            local.x += Mathf.Sin(settle * Mathf.PI) * .195f;
            local.y += Mathf.Sin(settle * Mathf.PI) * .069f;
            var rotation = stationRotation * Quaternion.Euler(0f, -20f * (1f - settle), 9f * (1f - settle));
            var grip = rotation * new Vector3(.177f, .047f, .019f);
            var resting = StandbyWrist();
            var position = stationOrigin + stationRotation * local;
            var target = WristAtKnife(new Pose(apronSocket.position, apronSocket.rotation));
            var held = new Pose(position + grip, resting);
            var rest = new Pose(transform.TransformPoint(RestingRightWrist), resting);
            var grasp = Blend(Blend(target, held, feed), rest, 1f - hand);
            right.Solve(grasp.position, grasp.rotation);
            // The grip starts at 0.52, where Stow ended, closes to 0.27 on the stool and reopens
            // to 0.78 as the hand leaves.
            SetRightGrip(Mathf.Lerp(.52f, .27f, feed) + (1f - hand) * .51f);
            stool.gameObject.SetActive(time >= .31f);
            // While carried, the stool is read back from the solved wrist so it stays in the hand
            // if IK clamps; over 1.52–1.68 s it hands over to the ground path.
            if (time >= .31f && time < 1.68f)
                position = Vector3.Lerp(rightWrist.position - grip, position, Ramp(1.52f, 1.68f));
            stool.SetPositionAndRotation(position, rotation);
            // Rear leg goes from -82° to 9° and front from 82° to -9°, the angles PutTeaAway also
            // ends on.
            rearHinge.localRotation = Quaternion.Euler(Mathf.Lerp(-82f, 9f, hinge), 0f, 0f);
            frontHinge.localRotation = Quaternion.Euler(Mathf.Lerp(82f, -9f, hinge), 0f, 0f);
            burner.gameObject.SetActive(time >= 1.2f);
            burner.SetPositionAndRotation(stationOrigin + stationRotation * StoveOnGround, stationRotation);
            burner.localScale = Vector3.one * Mathf.Lerp(.82f, 1f, Ramp(1.2f, 1.53f));
        }

        // Model/mouth/stove demonstration, cup lift, draw and SOFT POUR -- one
        // continuous event using the same kettle and three hand transforms.
        private void ServeTea()
        {
            // Pour tilt weight, up over 2.18–2.48 s and back over 3.42–3.72 s, tilting the kettle
            // up to 25° about local forward.
            var cupLift = Ramp(2.18f, 2.48f) * (1f - Ramp(3.42f, 3.72f));
            var rest = new Pose(burnerRest.position, stationRotation);
            var show = new Pose(transform.TransformPoint(new Vector3(.444f, .650f, .290f)), transform.rotation);
            var mouth = new Pose(transform.TransformPoint(new Vector3(.178f, .981f, .401f)),
                transform.rotation * Quaternion.AngleAxis(25f * cupLift, Vector3.forward));
            var pot = rest;
            var reach = Ramp(1.54f, 1.92f) * (1f - Ramp(4.49f, ServeEnd));
            var held = time >= 1.93f && time < 4.46f;
            // On the first serve only, the kettle is first shown near the face and set onto the
            // burner.
            if (firstServe && time < 1.27f)
            {
                pot = Blend(show, rest, Ramp(.42f, .99f));
                reach = Ramp(0f, .26f) * (1f - Ramp(1f, 1.27f));
                held = time >= .26f && time < .99f;
            }
            else if (time >= 1.93f && time < 4.46f)
            {
                pot = Blend(rest, mouth, Ramp(1.93f, 2.40f) * (1f - Ramp(3.61f, 4.46f)));
            }
            // On the first serve, kettle and glass appear only once reached; later serves show
            // them throughout.
            kettle.gameObject.SetActive(!firstServe || time >= .26f);
            PoseKettle(pot, reach, held);

            var cupReach = firstServe ? Ramp(1.67f, 1.98f) : 1f;
            var pour = Ramp(1.95f, 2.29f) * (1f - Ramp(3.57f, 4.63f));
            var offering = Vector3.Lerp(GlassRest, GlassPour, pour);
            cup.gameObject.SetActive(!firstServe || time >= 1.98f);
            if (cupReach > 0f)
                PlaceGlass(offering, Quaternion.identity, cupReach);
            // The glass fills from its refill level to full over 2.38–3.44 s.
            SetTeaLevel(Mathf.Lerp(sipStart, 1f, Ramp(2.38f, 3.44f)));
            stream.gameObject.SetActive(Pouring);
            if (Pouring)
                TraceStream();
        }

        // Bring rim to face, tilt, pause, put down while the tea level drops.
        private void SipTea()
        {
            // The glass lifts over 1.12–1.94 s and lowers over 2.86–3.66 s, tilting up to 38° in
            // between; idle sway fades while it is lifted.
            var lift = Ramp(1.12f, 1.94f) * (1f - Ramp(2.86f, 3.66f));
            var tilt = Ramp(1.92f, 2.25f) * (1f - Ramp(2.75f, 3f));
            var sway = Mathf.Sin(time * 1.65f) * (1f - lift);
            var rest = GlassRest + new Vector3(0f, .008f * sway, .006f * sway);
            PlaceGlass(Vector3.Lerp(rest, GlassAtLips, lift),
                Quaternion.AngleAxis(-38f * tilt, Vector3.right), 1f);
            // Up to 11° of pitch is added to the head's current rotation.
            head.rotation = Quaternion.AngleAxis(-11f * tilt, transform.right) * head.rotation;
            right.Solve(transform.TransformPoint(RestingRightWrist), StandbyWrist());
            SetRightGrip(.81f);
            // Each sip removes SipVolume over 2.12–2.77 s, floored at 0; from 0.53, the level ends
            // at 0.295.
            SetTeaLevel(Mathf.Max(0f, sipStart - SipVolume * Ramp(2.12f, 2.77f)));
        }

        /// <summary>
        /// Reaches from the resting wrist toward the handle at goal, weighted by reach. A held
        /// kettle is placed from the solved wrist so it stays in the hand; otherwise it sits at
        /// goal. Opening falls from 0.81 to 0.16 at full reach.
        /// </summary>
        private void PoseKettle(Pose goal, float reach, bool held)
        {
            var grip = goal.rotation * kettleWristRotation;
            var target = goal.position + goal.rotation * WristInKettle;
            var resting = transform.TransformPoint(RestingRightWrist);
            right.Solve(Vector3.Lerp(resting, target, reach), Quaternion.Slerp(StandbyWrist(), grip, reach));
            SetRightGrip(.81f - reach * .65f);
            if (held)
            {
                var rotation = rightWrist.rotation * Quaternion.Inverse(kettleWristRotation);
                kettle.SetPositionAndRotation(rightWrist.position - rotation * WristInKettle, rotation);
            }
            else kettle.SetPositionAndRotation(goal.position, goal.rotation);
        }

        /// <summary>
        /// Rotation captured at break start, carried along with the body.
        /// </summary>
        private Quaternion StandbyWrist() => transform.rotation * kettleWristRotation;

        /// <summary>
        /// During Draw, pins the shown props to their station spots.
        /// </summary>
        private void KeepStationGrounded()
        {
            if (stool.gameObject.activeSelf)
                stool.SetPositionAndRotation(stationOrigin + stationRotation * StoolOnGround, stationRotation);
            if (burner.gameObject.activeSelf)
                burner.SetPositionAndRotation(stationOrigin + stationRotation * StoveOnGround, stationRotation);
            if (kettle.gameObject.activeSelf)
                kettle.SetPositionAndRotation(burnerRest.position, stationRotation);
        }

        /// <summary>
        /// Over Leave's 0.52 s, the stool settles and its legs close within about 0.35 s. The glass
        /// is lowered aside and hidden at 0.365 s, then the grasp eases off, and the kettle is
        /// carried back to the burner.
        /// </summary>
        private void PutTeaAway()
        {
            stream.gameObject.SetActive(false);
            if (stool.gameObject.activeSelf)
            {
                var rest = new Pose(stationOrigin + stationRotation * StoolOnGround, stationRotation);
                var grounded = Blend(stoolAtExit, rest, Ramp(0f, .35f));
                stool.SetPositionAndRotation(grounded.position, grounded.rotation);
                var lowering = Ramp(0f, .31f);
                // Slerping from the current rotation each frame approaches the target and lands on
                // it once lowering reaches 1.
                rearHinge.localRotation = Quaternion.Slerp(rearHinge.localRotation, Quaternion.Euler(9f, 0f, 0f), lowering);
                frontHinge.localRotation = Quaternion.Slerp(frontHinge.localRotation, Quaternion.Euler(-9f, 0f, 0f), lowering);
            }
            if (cupWasOut)
            {
                var putAway = Ramp(0f, .365f);
                var pose = Vector3.Lerp(cupAtExit, new Vector3(-.32f, .57f, .315f), putAway);
                var rotation = Quaternion.Slerp(cupRotationAtExit, Quaternion.identity, putAway);
                var fingerOpen = 1f - Ramp(.35f, StandUpTime);
                PlaceGlass(pose, rotation, fingerOpen);
                cup.gameObject.SetActive(time < .365f);
            }
            if (kettleWasOut)
            {
                var onBurner = new Pose(burnerRest.position, stationRotation);
                var carried = Blend(potAtExit, onBurner, Ramp(0f, .35f));
                // The kettle rides in the hand only while it is more than 0.04 from its burner
                // spot; otherwise it is placed directly.
                PoseKettle(carried, 1f - Ramp(.22f, .44f), time < .35f && Vector3.Distance(potAtExit.position, burnerRest.position) > .04f);
            }
        }

        /// <summary>
        /// Below 0.018 the liquid is hidden, and its y scale never drops below 1% of the start-up
        /// scale.
        /// </summary>
        private void SetTeaLevel(float amount)
        {
            level = amount;
            tea.gameObject.SetActive(level > .018f);
            tea.localScale = new Vector3(liquidScale.x, liquidScale.y * Mathf.Max(.01f, level), liquidScale.z);
            tea.localPosition = liquidBottom;
        }

        private void SetRightGrip(float open)
        {
            for (int i = 0; i < rightFingers.Length; i++)
                rightFingers[i].localRotation = Quaternion.Slerp(rightClosed[i], rightOpen[i], open);
        }

        private void RestoreKnifeToHand() => knife.SetLocalPositionAndRotation(knifeHome, knifeRotation);

        private static Pose Blend(Pose a, Pose b, float t) =>
            new Pose(Vector3.Lerp(a.position, b.position, t), Quaternion.Slerp(a.rotation, b.rotation, t));

        /// <summary>
        /// Builds the left glass grip once from the start-up hand; leftFingers must hold exactly
        /// fifteen bones, three per finger from base to tip. The wrist-to-cup rotation comes from a
        /// frame through bones 3 and 12. Each bone is aimed at its cup-space target, kept as
        /// leftGrip, then the rest pose is restored.
        /// </summary>
        private void CalibrateGlassGrip()
        {
            var wrist = leftWrist;
            var middle = leftFingers[3].position;
            var ring = leftFingers[12].position;
            // Frame forward runs from the wrist to the midpoint of bones 3 and 12, with up along
            // the line between them.
            var up = (middle + ring) * .5f - wrist.position;
            var relativeGrip = Quaternion.LookRotation(new Vector3(0.5724f, 0.1203f, 0.8111f),
                new Vector3(0.1975f, 0.9398f, -0.2788f));
            wristInGlassRotation = relativeGrip * Quaternion.Inverse(Quaternion.Inverse(wrist.rotation) *
                Quaternion.LookRotation(up, middle - ring));
            var cupRotation = wrist.rotation * Quaternion.Inverse(wristInGlassRotation);
            var wristInCup = wrist.position - cupRotation * WristInGlass;
            leftRest = new Quaternion[leftFingers.Length];
            leftGrip = new Quaternion[leftFingers.Length];
            var restTips = new Vector3[RestTipDirections.Length];
            for (int i = 0; i < restTips.Length; i++)
                restTips[i] = leftFingers[i * 3 + 2].InverseTransformDirection(
                    transform.TransformDirection(RestTipDirections[i]));
            // Going base to tip, each direction is measured after its parent was re-aimed; tip
            // bones use their rest direction.
            for (int i = 0; i < leftFingers.Length; i++)
            {
                var bone = leftFingers[i];
                leftRest[i] = bone.localRotation;
                var current = i % 3 == 2 ?
                    bone.TransformDirection(restTips[i / 3]) :
                    leftFingers[i + 1].position - bone.position;
                bone.rotation = Quaternion.FromToRotation(current,
                    wristInCup + cupRotation * GlassFingerTargets[i] - bone.position) * bone.rotation;
                leftGrip[i] = bone.localRotation;
            }
            RestoreFingers();
        }

        /// <summary>
        /// With grasp 1 and the target in reach, the cup lands exactly on point because it is read
        /// back from the solved wrist; otherwise it stays in the hand.
        /// </summary>
        private void PlaceGlass(Vector3 point, Quaternion relativeRotation, float grasp)
        {
            var rotation = transform.rotation * relativeRotation;
            var grip = transform.TransformPoint(point) + rotation * WristInGlass;
            left.Solve(Vector3.Lerp(leftWrist.position, grip, grasp),
                Quaternion.Slerp(leftWrist.rotation, rotation * wristInGlassRotation, grasp));
            for (int i = 0; i < leftFingers.Length; i++)
                leftFingers[i].localRotation = Quaternion.Slerp(leftRest[i], leftGrip[i], grasp);
            var cupRotation = leftWrist.rotation * Quaternion.Inverse(wristInGlassRotation);
            cup.SetPositionAndRotation(leftWrist.position - cupRotation * WristInGlass, cupRotation);
        }

        /// <summary>
        /// The topology is built once and only vertices change afterward, hence MarkDynamic.
        /// </summary>
        private void PrepareStream()
        {
            streamMesh = new Mesh { name = "Çay akışı" };
            streamMesh.MarkDynamic();
            streamVertices = new Vector3[StreamRings * StreamSides];
            var triangles = new int[(StreamRings - 1) * StreamSides * 6];
            int count = 0;
            for (int ring = 0; ring < StreamRings - 1; ring++)
                for (int side = 0; side < StreamSides; side++)
                {
                    // Each quad joins a side and the next (wrapping at 6) to the ring above as two
                    // triangles; the tube has no end caps.
                    var a = ring * StreamSides + side;
                    var b = ring * StreamSides + (side + 1) % StreamSides;
                    triangles[count++] = a;
                    triangles[count++] = b + StreamSides;
                    triangles[count++] = a + StreamSides;
                    triangles[count++] = a;
                    triangles[count++] = b;
                    triangles[count++] = b + StreamSides;
                }
            streamMesh.vertices = streamVertices;
            streamMesh.triangles = triangles;
            stream.sharedMesh = streamMesh;
        }

        /// <summary>
        /// Runs from the spout to 0.058 above the cup origin, expressed in the stream object's
        /// space.
        /// </summary>
        private void TraceStream()
        {
            var streamSpace = stream.transform;
            var start = streamSpace.InverseTransformPoint(spout.position);
            var target = streamSpace.InverseTransformPoint(cup.TransformPoint(new Vector3(0f, .058f, 0f)));
            var axis = (target - start).normalized;
            var right = Vector3.Cross(axis, Vector3.forward).normalized;
            var up = Vector3.Cross(axis, right);
            for (int ring = 0; ring < StreamRings; ring++)
            {
                var fraction = ring / (float)(StreamRings - 1);
                // Sag is fraction × (1 - fraction) × 0.058 along local down: 0.0145 at fraction
                // 0.5 and 0 at both ends.
                var center = Vector3.Lerp(start, target, fraction) -
                    Vector3.up * (fraction * (1f - fraction) * .058f);
                // Radius is 0.0052 at the ends and 0.0034 at the middle ring.
                float radius = Mathf.Lerp(.0052f, .0034f, Mathf.Sin(fraction * Mathf.PI));
                for (int side = 0; side < StreamSides; side++)
                {
                    var angle = side * Mathf.PI * 2f / StreamSides;
                    streamVertices[ring * StreamSides + side] = center + (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * radius;
                }
            }
            streamMesh.vertices = streamVertices;
            streamMesh.RecalculateNormals();
            streamMesh.RecalculateBounds();
        }

        /// <summary>
        /// Hides every prop and returns both hands to start-up poses: knife in hand, left fingers
        /// at rest, right grip closed.
        /// </summary>
        private void ResetProps()
        {
            RestoreKnifeToHand();
            cup.gameObject.SetActive(false);
            kettle.gameObject.SetActive(false);
            stream.gameObject.SetActive(false);
            stool.gameObject.SetActive(false);
            burner.gameObject.SetActive(false);
            RestoreFingers();
            SetRightGrip(0f);
        }

        private void RestoreFingers()
        {
            for (int i = 0; i < leftFingers.Length; i++)
                leftFingers[i].localRotation = leftRest[i];
        }

        /// <summary>
        /// Both return 0 before start, 1 after end and a smoothstep between; Ramp(1, 2) at 1.25 s
        /// gives 0.15625.
        /// </summary>
        private float Ramp(float start, float end) => Cue(start, end, time);
        private static float Cue(float start, float end, float value) =>
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, end, value));

        /// <summary>
        /// Bone lengths are measured once at construction, so the arm's start-up pose sets its
        /// reach.
        /// </summary>
        private sealed class Arm
        {
            private readonly Transform upper, lower, hand;
            private readonly float upperLength, lowerLength, side;
            public Arm(Transform upper, Transform lower, Transform hand, float side)
            {
                this.upper = upper;
                this.lower = lower;
                this.hand = hand;
                this.side = side;
                upperLength = Vector3.Distance(upper.position, lower.position);
                lowerLength = Vector3.Distance(lower.position, hand.position);
            }

            /// <summary>
            /// The distance is clamped into the reachable range with small margins, so an
            /// out-of-reach target leaves the hand short along the same line.
            /// </summary>
            public void Solve(Vector3 target, Quaternion wrist)
            {
                var toTarget = target - upper.position;
                var direction = toTarget.normalized;
                float length = Mathf.Clamp(toTarget.magnitude,
                    Mathf.Abs(upperLength - lowerLength) + .012f, upperLength + lowerLength - .008f);
                // Elbow hint points down and out to the arm's side, with side flipping it for the
                // left arm, then is projected off the shoulder-to-target line.
                var rough = upper.root.right * side * .68f - upper.root.up * .83f;
                var elbow = Vector3.ProjectOnPlane(rough, direction).normalized;
                // Law of cosines: with upper 0.3, lower 0.25 and reach 0.4, along = 0.234 and the
                // elbow sits 0.187 off the line.
                float along = (upperLength * upperLength - lowerLength * lowerLength + length * length) /
                    (2f * length);
                var bend = upper.position + direction * along +
                    elbow * Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
                // The lower bone is aimed after the upper bone moves it, so its direction starts
                // from the new elbow.
                upper.rotation = Quaternion.FromToRotation(lower.position - upper.position, bend - upper.position) * upper.rotation;
                lower.rotation = Quaternion.FromToRotation(hand.position - lower.position,
                    upper.position + direction * length - lower.position) * lower.rotation;
                hand.rotation = wrist;
            }
        }

        /// <summary>
        /// Ready is idle, Stow through Sip make up the break, and Leave and Draw unwind it after an
        /// interrupt.
        /// </summary>
        private enum Stage { Ready, Stow, SetStool, Serve, Sip, Leave, Draw }
    }
}
