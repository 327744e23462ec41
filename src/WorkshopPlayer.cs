/*
 * Drives a third-person character each frame from keyboard and mouse. Update reads input only
 * while the cursor is captured and turns it into direction, run, jump, crouch, cutting and aiming
 * flags. It then calls Move, RefreshView and UseSaw in that order. Move applies crouch, turning, a
 * short take-off delay before jumps, gravity and CharacterController motion, and passes the
 * measured motion to the optional sprite, model and antics. RefreshView orbits the camera around a
 * focus point from the yaw and pitch set by Look, blends toward face-inspection and tea shots, and
 * pulls in when geometry blocks it. Whether loadout, model, saw and Dayi are assigned switches
 * whole branches of this behaviour on or off.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace TorbeDor.Workshop
{
    /// <summary>
    /// Third-person controller with camera-relative movement and third-person saw
    /// aiming. Hold left mouse to use the current tool.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public sealed class WorkshopPlayer : MonoBehaviour
    {
        [SerializeField] [Min(0.1f)] private float walkingSpeed = 4.3f;
        [SerializeField] [Min(1f)] private float sprintMultiplier = 1.55f;
        [SerializeField] [Min(0.01f)] private float lookSensitivity = 0.12f;
        [SerializeField] [Min(0.1f)] private float jumpHeight = 1.12f;
        /// <summary>
        /// RefreshView positions this camera every frame, starting in Awake, and dereferences it
        /// without a null check.
        /// </summary>
        [SerializeField] private Camera eyes;
        [SerializeField] private WorkshopSaw saw;
        [SerializeField] private KunduzDirectionalSprite character;
        [SerializeField] private WorkshopModelView model;
        [SerializeField] private WorkshopLoadout loadout;
        /// <summary>
        /// Zoom keeps the live value between 3.25 and 7.5, which is narrower than the inspector
        /// range.
        /// </summary>
        [SerializeField] [Range(3f, 8f)] private float cameraDistance = 4.8f;

        /// <summary>
        /// With jumpHeight 1.12, the take-off speed in Move is sqrt(2 * 21 * 1.12) ≈ 6.86 units per
        /// second.
        /// </summary>
        private const float Gravity = 21f;

        /// <summary>
        /// PreviewFace uses an element's index as the expression index. The face that UsesRodinFace
        /// reads only the first ten keys.
        /// </summary>
        private static readonly Key[] ExpressionKeys =
        {
            Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5,
            Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9, Key.Digit0,
            Key.Minus, Key.Equals
        };

        /// <summary>
        /// Wind-up times in seconds before a jump leaves the ground. They apply only when a model
        /// is assigned, and the longer one is used when a loadout exists.
        /// </summary>
        private const float JumpPreparation = 0.085f;
        private const float CartoonPreparation = 0.14f;

        private CharacterController controller;
        /// <summary>
        /// Both angles are in degrees. Look wraps yaw into 0..360 and clamps pitch to -8..48.
        /// </summary>
        private float yaw;
        private float pitch = 13f;
        private float verticalSpeed;
        /// <summary>
        /// Seconds of jump anticipation still to run. Zero means no jump is pending.
        /// </summary>
        private float takeoffDelay;
        /// <summary>
        /// Current camera distance, which may lag behind the target distance when the arm is
        /// extending.
        /// </summary>
        private float cameraArm;
        /// <summary>
        /// Blend weight from 0 to 1 toward the tea camera shot.
        /// </summary>
        private float teaCamera;
        /// <summary>
        /// Stores a jump pressed while Dayi holds the tea position, so it can fire on the first
        /// frame after.
        /// </summary>
        private bool jumpAfterTea;
        /// <summary>
        /// Captured once in Awake. UpdateCrouch computes every crouched capsule from these values.
        /// </summary>
        private float standingHeight;
        private Vector3 standingCenter;
        private bool captured;
        private bool inspectFace;
        /// <summary>
        /// One-frame request that Move consumes and then clears.
        /// </summary>
        private bool previewAntic;
        /// <summary>
        /// Created in Awake only when a loadout is assigned. Move therefore reads loadout freely
        /// whenever this is non-null.
        /// </summary>
        private WorkshopAntics antics;

        /// <summary>Whether the cursor is captured and the player may drive the scene.</summary>
        public bool HasControl => captured && Cursor.lockState == CursorLockMode.Locked;
        /// <summary>
        /// Set on take-off. It is cleared when Move reports a downward collision while not rising.
        /// </summary>
        public bool IsJumping { get; private set; }
        internal bool HasFacePoses => model != null && model.HasFacePoses;
        internal bool UsesRodinFace => model != null && model.UsesRodinFace;
        internal WorkshopLoadout Loadout => loadout;
        internal WorkshopDayiView Dayi => model == null ? null : model.Dayi;

        internal Camera View => eyes;

        /// <summary>
        /// Ranges from 0 for standing to 1 for fully crouched. UpdateCrouch eases it toward its
        /// target.
        /// </summary>
        internal float CrouchAmount { get; private set; }
        /// <summary>
        /// Update clears this at the start of every frame. A crouch held without control therefore
        /// never carries over.
        /// </summary>
        internal bool CrouchRequested { get; set; }

        private void Awake()
        {
            controller = GetComponent<CharacterController>();
            standingHeight = controller.height;
            standingCenter = controller.center;
            if (loadout != null)
            {
                antics = new WorkshopAntics();
            }
            // Starts yaw from the object's current heading, so the first camera orbit sits behind
            // the character.
            yaw = transform.eulerAngles.y;
            cameraArm = cameraDistance;
            // A dt of zero makes RefreshView snap the camera arm straight to its target instead of
            // easing out.
            RefreshView(0f);
        }
        /// <summary>
        /// Releases the cursor when disabled, so it is not left locked and hidden.
        /// </summary>
        private void OnDisable()
        {
            if (captured) SetControl(false);
        }
        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus && captured) SetControl(false);
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            var mouse = Mouse.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) SetControl(false);
            bool resumedWithClick = false;
            // The click that recaptures the cursor sets resumedWithClick. That makes tool false
            // for this frame, so the click neither cuts nor turns the view.
            if (!HasControl && mouse != null && mouse.leftButton.wasPressedThisFrame)
            {
                SetControl(true);
                resumedWithClick = true;   // recapture never damages anything
            }
            // This runs outside the tool gate, so it works even while Dayi is defeated.
            if (HasControl && Dayi != null && keyboard != null
                && keyboard.tKey.wasPressedThisFrame)
            {
                Dayi.ResetTargets();
            }

            float dt = Time.deltaTime;
            // Gates look, movement, tools and face controls. It requires control, a frame that is
            // not the resume click, and a Dayi that is missing or not defeated.
            bool tool = HasControl && !resumedWithClick
                && (Dayi == null || !Dayi.IsDefeated);
            var cutting = tool && mouse != null && mouse.leftButton.isPressed;
            var direction = Vector2.zero;
            bool run = false;
            bool jump = false;
            CrouchRequested = false;
            if (tool)
            {
                if (mouse != null)
                {
                    Look(mouse.delta.ReadValue());
                    Zoom(mouse.scroll.ReadValue().y);
                }
                if (keyboard != null)
                {
                    // Axis cancels opposite keys, so D+A gives 0. Diagonals such as (1, 1) are
                    // clamped to length 1 later in Move.
                    direction = new Vector2(
                        Axis(keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed,
                            keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed),
                        Axis(keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed,
                            keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed));
                    run = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
                    jump = keyboard.spaceKey.wasPressedThisFrame;
                    CrouchRequested = (loadout != null || Dayi != null)
                        && (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed);
                    // When both Dayi and a loadout exist, one G press can both request tea and
                    // preview an antic.
                    if (Dayi != null && keyboard.gKey.wasPressedThisFrame && !CrouchRequested && !inspectFace)
                    {
                        Dayi.RequestTea();
                    }
                    if (loadout != null && keyboard.gKey.wasPressedThisFrame)
                    {
                        PreviewAntic();
                    }
                    if (UsesRodinFace || Dayi != null)
                    {
                        if (keyboard.tabKey.wasPressedThisFrame)
                        {
                            inspectFace = !inspectFace;
                        }
                    }
                    PreviewFace(keyboard);
                    SelectEquipment(keyboard);
                    if (saw != null)
                    {
                        // With a loadout the target-reset key moves from R to T, because R reloads
                        // instead. T also resets Dayi's targets further up.
                        if (loadout == null ? keyboard.rKey.wasPressedThisFrame : keyboard.tKey.wasPressedThisFrame)
                        {
                            saw.ResetTargets();
                            if (loadout != null) loadout.CancelEffects();
                        }
                    }
                    if (loadout != null && keyboard.rKey.wasPressedThisFrame)
                    {
                        loadout.RequestReload();
                    }
                }
            }
            // Face inspection blocks cutting even while the button is held.
            cutting &= !inspectFace;
            if (UsesRodinFace || Dayi != null)
            {
                bool blink = tool && keyboard != null && keyboard.bKey.isPressed;
                // -1 means no mouth preview. N gives 0, M gives 1, and N wins if both are held.
                float mouth = -1f;
                if (tool && keyboard != null)
                {
                    if (keyboard.nKey.isPressed) mouth = 0f;
                    else if (keyboard.mKey.isPressed) mouth = 1f;
                }
                if (Dayi != null)
                {
                    Dayi.HoldBlink(blink);
                    Dayi.PreviewMouth(mouth);
                    // L/J steer the gaze horizontally and I/K vertically. It returns to zero
                    // whenever tool is false.
                    var gaze = tool && keyboard != null
                        ? new Vector2(
                            Axis(keyboard.lKey.isPressed, keyboard.jKey.isPressed),
                            Axis(keyboard.iKey.isPressed, keyboard.kKey.isPressed))
                        : Vector2.zero;
                    Dayi.SetGaze(gaze);
                    // Tea is allowed only while standing still with control, and not jumping,
                    // crouching or cutting.
                    Dayi.AllowTea(tool && !jump && !CrouchRequested && !cutting
                        && direction.sqrMagnitude < 0.001f);
                    // cutting implies mouse was non-null, so mouse is safe to dereference here.
                    if (cutting && mouse.leftButton.wasPressedThisFrame) Dayi.BeginSwing();
                }
                else
                {
                    // This branch is reached only when UsesRodinFace is true, which requires model
                    // to be non-null.
                    model.HoldBlink(blink);
                    model.SetMouthPreview(mouth);
                }
            }
            if (loadout != null)
            {
                loadout.Aiming = tool && !inspectFace && !loadout.IsSaw
                    && mouse != null && mouse.rightButton.isPressed;
            }
            // While the tea pose is held, all motion and cutting input is dropped and a jump press
            // is latched. On the first frame after, the latched jump fires only if tool is true
            // then.
            if (Dayi != null && Dayi.HoldingTeaPosition)
            {
                jumpAfterTea |= jump;
                direction = Vector2.zero;
                CrouchRequested = false;
                jump = false;
                cutting = false;
            }
            else if (jumpAfterTea)
            {
                jump = tool;
                jumpAfterTea = false;
            }
            // Move runs first so the camera frames the new position. UseSaw then ticks the loadout
            // with the camera already placed for this frame.
            Move(direction, run, jump, cutting, dt);
            RefreshView(dt);
            UseSaw(cutting, dt);
        }

        internal void UseSaw(bool held, float dt)
        {
            if (saw == null) return;
            // Without a loadout the saw ticks on its own. With one, the loadout drives the tick
            // using the camera and the saw.
            if (loadout == null) saw.Tick(held, dt);
            else loadout.Tick(held, eyes, saw, dt);
            if (model != null)
            {
                // The model animates holding only when the saw is the active tool, even if the
                // button is held with another tool.
                model.SetSawMotion(saw.BladeAngle, saw.Motor,
                    held && (loadout == null || loadout.IsSaw), dt);
            }
        }

        internal void Look(Vector2 delta)
        {
            // For example, a delta.x of 100 at sensitivity 0.12 adds 12 degrees, so a yaw of 355
            // wraps to 7.
            yaw = Mathf.Repeat(yaw + delta.x * lookSensitivity, 360f);
            pitch = Mathf.Clamp(pitch - delta.y * lookSensitivity, -8f, 48f);
        }

        private void Zoom(float scroll)
        {
            // A scroll of +120 moves the camera 0.84 closer.
            cameraDistance = Mathf.Clamp(cameraDistance - scroll * 0.007f, 3.25f, 7.5f);
        }

        internal void Move(Vector2 direction, bool run, bool jump, bool cutting, float dt)
        {
            bool grounded = controller.isGrounded;
            // Crouching exists only with a loadout or Dayi, and a crouch can start only on the
            // ground.
            if (loadout != null || Dayi != null)
                UpdateCrouch(grounded && CrouchRequested, dt);
            // When Dayi crouches past 0.2, a jump press and any pending take-off are both
            // cancelled.
            if (Dayi != null && CrouchAmount > 0.2f)
            {
                jump = false;
                takeoffDelay = 0f;
            }
            Quaternion cameraYaw = Quaternion.Euler(0f, yaw, 0f);
            Vector2 clamped = Vector2.ClampMagnitude(direction, 1f);
            Vector3 move = cameraYaw * new Vector3(clamped.x, 0f, clamped.y);
            Vector3 facing = move;
            // Facing follows the input direction by default. A ranged tool that is aiming or
            // firing faces the camera yaw plus StanceAngle. Cutting faces the camera, or the saw's
            // aimed target when the model is used without Dayi.
            if (loadout != null && !loadout.IsSaw && (loadout.Aiming || cutting))
            {
                facing = cameraYaw * Quaternion.Euler(0f, loadout.StanceAngle, 0f)
                    * Vector3.forward;
            }
            else if (cutting)
            {
                if (model == null || Dayi != null) facing = cameraYaw * Vector3.forward;
                else if (saw != null && saw.AimedTarget != null)
                    facing = Vector3.ProjectOnPlane(saw.AimedTarget.transform.position
                        - transform.position, Vector3.up);
            }
            // A zero facing vector keeps the current rotation rather than snapping to a default.
            if (facing.sqrMagnitude > 0.001f)
            {
                Quaternion target = Quaternion.LookRotation(facing, Vector3.up);
                // At 1080 degrees per second and a dt of 1/60, the character turns at most 18
                // degrees per frame.
                transform.rotation = Quaternion.RotateTowards(transform.rotation, target,
                    1080f * dt);
            }
            // A jump press starts a countdown, and the jump fires on the frame it reaches zero.
            // Leaving the ground cancels it. For example, with duration 0.085 and dt 0.02, the
            // first frame leaves 0.065 and gives a preparation of about 0.24. Without a model the
            // jump is immediate.
            float preparation = 0f;
            if (model != null)
            {
                float duration = loadout == null ? JumpPreparation : CartoonPreparation;
                if (!grounded)
                {
                    takeoffDelay = 0f;
                }
                else if (jump && takeoffDelay <= 0f)
                {
                    takeoffDelay = duration;
                }
                bool anticipating = takeoffDelay > 0f;
                takeoffDelay = Mathf.Max(0f, takeoffDelay - dt);
                jump = anticipating && takeoffDelay == 0f;
                if (anticipating)
                {
                    preparation = 1f - takeoffDelay / duration;
                }
            }
            bool wasJump = IsJumping;
            if (grounded)
            {
                // The small -1.5 downward speed on the ground keeps the controller pressed down,
                // so isGrounded stays true between frames.
                verticalSpeed = jump ? Mathf.Sqrt(2f * Gravity * jumpHeight) : -1.5f;
                IsJumping = jump;
                if (jump && loadout != null)
                {
                    loadout.Comic.Pop("BO\u0130NG!",
                        transform.position - transform.right * 0.58f + Vector3.up * 1.48f,
                        WorkshopComic.Mint);
                }
            }
            else
            {
                // Fall speed is capped at 32 units per second.
                verticalSpeed = Mathf.Max(verticalSpeed - Gravity * dt, -32f);
            }
            Vector3 before = transform.position;
            // The sprint bonus fades out as crouch rises, and crouching alone scales speed down to
            // 0.54. A standing run gives 4.3 * 1.55 ≈ 6.67. A full-crouch run gives 4.3 * 0.54 ≈
            // 2.32.
            float speed = walkingSpeed * (run ? Mathf.Lerp(sprintMultiplier, 1f, CrouchAmount) : 1f);
            speed *= Mathf.Lerp(1f, 0.54f, CrouchAmount);
            Vector3 motion = move * speed + Vector3.up * verticalSpeed;
            CollisionFlags flags = controller.Move(motion * dt);
            // A landing counts only when the collision is below and the character is not rising.
            // The landing pop appears only if a jump was in progress.
            if ((flags & CollisionFlags.Below) != 0 && verticalSpeed <= 0f)
            {
                IsJumping = false;
                if (wasJump && loadout != null)
                {
                    loadout.Comic.Pop("P\u00d6F!",
                        transform.position - transform.right * 0.52f + Vector3.up * 0.29f,
                        WorkshopComic.Lemon, false);
                }
            }
            // Hitting a ceiling stops upward speed so the character starts falling at once.
            if ((flags & CollisionFlags.Above) != 0 && verticalSpeed > 0f)
            {
                verticalSpeed = 0f;
            }
            // Speed is taken from the actual displacement, so walking into a wall reads as not
            // walking. displayedSpeed is distance per frame, not per second.
            Vector3 measured = transform.position - before;
            Vector3 horizontal = new Vector3(measured.x, 0f, measured.z);
            float distanceTraveled = horizontal.magnitude;
            bool walking = controller.isGrounded && distanceTraveled > 0.0005f
                && move.sqrMagnitude > 0.001f;
            float displayedSpeed = walking ? distanceTraveled : 0f;
            if (character != null) character.SetMotion(displayedSpeed, IsJumping);
            if (model != null)
            {
                WorkshopAntics.Pose pose = default;
                if (antics != null)
                {
                    // Antics may play only when fully idle: grounded, still, no jump wind-up, not
                    // cutting, aiming or reloading, and barely crouched.
                    bool idle = controller.isGrounded && !jump && preparation <= 0f
                        && move.sqrMagnitude < 0.001f && !cutting && !loadout.Aiming
                        && !loadout.IsReloading && CrouchAmount < 0.09f;
                    pose = antics.Tick(idle, previewAntic, loadout.Comic,
                        transform.position + transform.up * 1.94f - transform.right * 0.57f, dt);
                    previewAntic = false;
                }
                model.SetMotion(walking ? horizontal : Vector3.zero,
                    !controller.isGrounded, verticalSpeed, preparation, dt,
                    CrouchAmount, pose, loadout != null);
            }
        }

        internal void PreviewAntic()
        {
            previewAntic = true;
        }

        private void UpdateCrouch(bool crouching, float dt)
        {
            // Crouching down runs at 5.1 per second and standing up at 4.2 per second, so a full
            // crouch takes about 0.2 seconds.
            float target = crouching ? 1f : 0f;
            float next = Mathf.MoveTowards(CrouchAmount, target,
                dt * (crouching ? 5.1f : 4.2f));
            if (Mathf.Approximately(next, CrouchAmount)) return;
            // The centre drops by half the reduction, so the capsule bottom stays in place. For
            // example, with a standing height of 2 and no Dayi, the full-crouch height is 1.48 and
            // the centre moves down by 0.26.
            float reduction = standingHeight * (Dayi == null ? 0.26f : 0.36f);
            float height = standingHeight - next * reduction;
            Vector3 center = standingCenter - Vector3.up * (next * reduction * 0.5f);
            float clearanceRadius = controller.radius;
            Vector3 local = center + Vector3.up * (height * 0.5f - clearanceRadius);
            Vector3 world = transform.TransformPoint(local);
            // When rising, a sphere at the top of the taller capsule is tested first. If it
            // overlaps geometry, the character stays crouched at the current amount.
            if (next < CrouchAmount && Physics.CheckSphere(world,
                clearanceRadius - controller.skinWidth * 0.3f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                return;
            }
            CrouchAmount = next; controller.height = height; controller.center = center;
        }

        internal void RefreshView(float dt)
        {
            Quaternion orbit = Quaternion.Euler(pitch, yaw, 0f);
            // The focus sits 1.17 above the pivot and drops with crouch, by 0.33 without Dayi or
            // 0.47 with it.
            Vector3 focus = transform.position + Vector3.up * (1.17f - CrouchAmount *
                (Dayi == null ? 0.33f : 0.47f));
            // Offset to the right, slightly up and behind by cameraDistance, giving an
            // over-the-shoulder view. The aim point is 5.5 ahead along the view direction.
            Vector3 desired = orbit * new Vector3(0.81f, 0.16f, -cameraDistance);
            Vector3 aim = focus + orbit * Vector3.forward * 5.5f;
            if (inspectFace)
            {
                // The face view places the camera in front of the character in its own local space
                // and looks at model.FaceFocus. This assumes model is assigned whenever
                // inspectFace is on.
                focus = aim = model.FaceFocus;
                desired = transform.TransformDirection(
                    Dayi == null ? new Vector3(0.12f, 0.08f, 0.91f)
                    : new Vector3(0.105f, 0.042f, 0.78f));
            }
            // The tea blend ramps at 2.15 per second, taking about 0.47 seconds. Face inspection
            // resets it to zero at once.
            teaCamera = inspectFace ? 0f : Mathf.MoveTowards(teaCamera,
                Dayi != null && Dayi.IsTakingTea ? 1f : 0f, dt * 2.15f);
            if (teaCamera > 0f)
            {
                float seat = Dayi.TeaSeat;
                Vector3 tea = transform.TransformDirection(new Vector3(-0.73f, 0.43f, 2.27f));
                float amount = Mathf.SmoothStep(0f, 1f, teaCamera);
                desired = Vector3.Slerp(desired, tea, amount);
                // The aim height slides from 1.06 down to 0.76 as Dayi.TeaSeat goes from 0 to 1.
                aim = Vector3.Lerp(aim,
                    transform.position + Vector3.up * Mathf.Lerp(1.06f, 0.76f, seat), amount);
                focus = Vector3.Lerp(focus, aim, amount);
            }
            Vector3 bearing = desired.normalized;
            float distance = desired.magnitude;
            if (Physics.SphereCast(focus, 0.17f, bearing, out var hit, distance,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                // The camera is pulled in to 0.045 short of the hit, but never closer than
                // 0.14 from the focus.
                distance = Mathf.Max(0.14f, hit.distance - 0.045f);
            }
            // The arm shortens instantly when blocked and lengthens at 11 units per second
            // otherwise. For example, a hit at distance 2.0 sets the arm to 1.955 on that same
            // frame.
            cameraArm = dt <= 0f || distance < cameraArm ? distance
                : Mathf.MoveTowards(cameraArm, distance, dt * 11f);
            Vector3 position = focus + bearing * cameraArm;
            eyes.transform.SetPositionAndRotation(position,
                Quaternion.LookRotation(aim - position, Vector3.up));
        }

        private void PreviewFace(Keyboard keyboard)
        {
            if (Dayi != null)
            {
                // Dayi uses 9 and 0 for winks and skips the numbered expression previews
                // completely.
                if (keyboard.digit9Key.wasPressedThisFrame) Dayi.Wink(-1);
                if (keyboard.digit0Key.wasPressedThisFrame) Dayi.Wink(1);
                return;
            }
            if (!HasFacePoses) return;
            int count = UsesRodinFace ? 10 : ExpressionKeys.Length;
            // Every matching key pressed in the same frame is previewed, in array order.
            for (int i = 0; i < count; i++)
            {
                if (keyboard[ExpressionKeys[i]].wasPressedThisFrame)
                {
                    if (UsesRodinFace) model.PreviewRodinExpression(i);
                    else model.PreviewExpression((WorkshopExpression)i);
                }
            }
        }

        private void SelectEquipment(Keyboard keyboard)
        {
            if (loadout == null) return;
            // Only one tool is selected per frame, with Z taking priority over X and C.
            if (keyboard.zKey.wasPressedThisFrame) loadout.Select(WorkshopLoadout.Tool.Saw);
            else if (keyboard.xKey.wasPressedThisFrame) loadout.Select(WorkshopLoadout.Tool.Rifle);
            else if (keyboard.cKey.wasPressedThisFrame) loadout.Select(WorkshopLoadout.Tool.Launcher);
            if (keyboard.qKey.wasPressedThisFrame) loadout.ChooseCutSide(-1);
            else if (keyboard.eKey.wasPressedThisFrame) loadout.ChooseCutSide(1);
        }

        private void SetControl(bool enabled)
        {
            // The flag and the cursor lock change together, and HasControl requires both.
            captured = enabled;
            Cursor.lockState = enabled ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !enabled;
        }

        private static float Axis(bool positive, bool negative)
        {
            // Returns 1, -1 or 0. Opposite keys held together give 0.
            return (positive ? 1f : 0f) - (negative ? 1f : 0f);
        }
    }
}
