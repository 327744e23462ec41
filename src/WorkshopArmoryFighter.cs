/*
 * Simulates one armed arena fighter. The arena calls Step each frame with input. Step runs Move
 * for capsule resizing, acceleration, buffered jumps and CharacterController motion, then the
 * reload, fire and melee timers, then poses the model and weapon, and ends by reporting shots,
 * melee contacts and saw sound to the arena. LateUpdate runs after that: it copies the ragdoll
 * pose, ticks personality gestures, drives an optional roster model and plays the footstep and
 * landing cues that Step queued. Traversal, coffee seating, vehicle riding, death and online
 * replay disable the controller and place the transform directly. Initialize must run once before
 * Restart, which rebuilds all per-life state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TorbeDor.Workshop
{
    /// <summary>
    /// Sealed MonoBehaviour. It expects a CharacterController on the same GameObject and a
    /// serialized model view. The partial helpers it creates in Initialize (pose, ragdoll, impact,
    /// personality, tobacco) all act on this transform.
    /// </summary>
    public sealed class WorkshopArmoryFighter : MonoBehaviour
    {
        /// <summary>
        /// A roster name takes precedence. Otherwise the serialized dayi flag picks one of two
        /// fixed labels.
        /// </summary>
        public string Label => RosterName ?? (dayi ? "Dayı" : "Kunduz");
        internal string RosterName { get; set; }
        internal bool IsDayi => dayi;
        [SerializeField] private WorkshopModelView view;
        [SerializeField] private bool dayi;
        /// <summary>
        /// Starts at 100 and is never raised above 100 by RestoreHealth. Alive is simply Health
        /// above zero, so reaching exactly zero is death.
        /// </summary>
        internal float Health { get; private set; } = 100f;
        /// <summary>
        /// Indexed by ArmoryWeapon.All position, which the code treats as the same number as the
        /// ArmoryTool slot value. Both arrays are sized once and refilled to defaults on every
        /// Restart.
        /// </summary>
        private readonly int[] magazines = new int[ArmoryWeapon.All.Length];
        private readonly int[] reserves = new int[ArmoryWeapon.All.Length];
        private CharacterController motor;
        private WorkshopArmoryArena arena;
        private WorkshopArmoryPose pose;
        private WorkshopBeaverRagdoll ragdoll;
        private WorkshopBeaverImpact impact;
        private WorkshopRosterModel rosterView;
        /// <summary>
        /// Per-slot clones of the templates given to Initialize. A null entry means that slot has
        /// no model and can never be owned as a plain weapon.
        /// </summary>
        private WorkshopArmoryWeapon[] weapons;
        /// <summary>
        /// Bit i is set when weapon slot i is owned. Restart never sets the Durbun bit; the scope
        /// is tracked separately through HasScope.
        /// </summary>
        private int inventoryMask;
        /// <summary>
        /// Vertical velocity in m/s, kept between frames only while airborne. Move clamps falling
        /// to -25.
        /// </summary>
        private float vertical;
        /// <summary>
        /// Blend from 0 to 1 toward the aiming pose. It rises at 7 per second while aiming or
        /// attacking.
        /// </summary>
        private float aim;
        /// <summary>
        /// Phase from 0 to 1 of the current attack motion. It is sampled by WorkshopAttackMotion
        /// and compared against the impact phase to detect melee contact.
        /// </summary>
        private float swing;
        /// <summary>
        /// Set to 1 by each shot and decayed back to 0. It decays slower for the launcher (4.8/s)
        /// than for other weapons (9/s).
        /// </summary>
        private float recoil;
        /// <summary>
        /// Seconds left before the next attack may start. Each shot sets it to the weapon's Cycle.
        /// </summary>
        private float cooldown;
        /// <summary>
        /// Reload progress from 0 to 1, advanced only while charging is true.
        /// </summary>
        private float reload;
        /// <summary>
        /// Blade angle in degrees, wrapped into 0..360 so it never grows without bound.
        /// </summary>
        private float sawSpin;
        /// <summary>
        /// Either +1 or -1. ChangeSawSide flips it and the pose solver mirrors the saw grip with
        /// it.
        /// </summary>
        private float sawSide = 1f;
        internal const float WalkSpeed = 3.6f;
        internal const float SprintSpeed = 5.7f;
        /// <summary>
        /// Apex height in metres of a normal jump. Move converts it into a launch velocity.
        /// </summary>
        private const float JumpHeight = 0.94f;
        /// <summary>
        /// Seconds the wind-up crouch lasts on the ground before the jump actually launches.
        /// </summary>
        private const float JumpAnticipation = 0.075f;
        /// <summary>
        /// Crouch and prone blends from 0 to 1. Move only advances them when the resized capsule
        /// fits.
        /// </summary>
        private float duck;
        private float prone;
        /// <summary>
        /// jumpBuffer keeps a jump press alive for 0.16 s. groundGrace lets a jump still start up
        /// to 0.105 s after walking off an edge.
        /// </summary>
        private float jumpBuffer;
        private float jumpPreparation;
        private float groundGrace;
        /// <summary>
        /// Captured from the controller in Initialize. They are the reference values every capsule
        /// resize and step-offset change returns to.
        /// </summary>
        private float bodyHeight;
        private float stepHeight;
        private float carryBlend;
        private float runBlend;
        private bool striking;
        private bool charging;
        /// <summary>
        /// Guards the ragdoll ground-impact effect so it fires once per death. Restart clears it.
        /// </summary>
        private bool landed;
        private bool grounded;
        private Vector3 horizontal;
        private Vector3 weightShift;
        /// <summary>
        /// -1 means not dying. Hit sets it to 0 or 0.18 and Fall counts it up until the ragdoll
        /// takes over.
        /// </summary>
        private float deathAge = -1f;
        private Vector3 deathDirection;
        private Vector3 deathVelocity;
        /// <summary>
        /// Reusable hit buffer for CanStand, so ceiling checks allocate nothing per frame.
        /// </summary>
        private readonly RaycastHit[] ceiling = new RaycastHit[8];
        /// <summary>
        /// Physics clone of the weapon dropped at death. Restart destroys it, but RespawnForTeam
        /// clears the reference first so the drop stays in the arena.
        /// </summary>
        private GameObject released;
        private WorkshopArmoryWeapon lootedGear;
        private ArmoryWeapon lootedWeapon;
        private ArmoryTool lootedStyle;
        private Vector3 viewRestPosition;
        private Quaternion viewRestRotation;
        private WorkshopMovementAudio movementAudio;
        private WorkshopCharacterPersonality personality;
        private bool speaking;
        /// <summary>
        /// Bit 1 means a left step and bit 2 a right step. pendingLanding holds the fall speed of a
        /// hard landing. Step sets both and EmitMovementCues consumes them in LateUpdate.
        /// </summary>
        private int pendingSteps;
        private float pendingLanding;
        /// <summary>
        /// Where the fighter stood before JoinCoffee. It is the start point of the seat
        /// interpolation and the place LeaveCoffee returns to.
        /// </summary>
        private Pose coffeeReturnPose;
        private CoffeeOkeyHand coffeeLeft, coffeeRight;
        private bool remoteCoffeeSeated;
        private WorkshopArmoryWeapon signatureGear;
        private WorkshopArmoryWeapon rollingPin;
        private WorkshopArmoryWeapon slipper;
        private float signatureReadyAt;
        private float signatureEndsAt;
        private float shieldEndsAt;
        private float slowEndsAt;
        /// <summary>
        /// True while a bot has asked for tea through the Burrow signature path. Step then lets tea
        /// start and freezes the bot's movement until it does.
        /// </summary>
        private bool botTea;
        /// <summary>
        /// Last CompletedSips value seen. TickSignatureAbility reacts only when the count changes,
        /// so each sip is handled once.
        /// </summary>
        private int observedSips;
        /// <summary>
        /// Foot planting on the ground applies only while alive and grounded, nearly upright (prone
        /// below 0.2), not winding up a jump and not in the tea activity.
        /// </summary>
        private bool AlignFeet => Alive && Grounded && prone < 0.2f && jumpPreparation <= 0.01f && Tea?.Active != true;
        internal const int MaxMana = 100;
        /// <summary>
        /// One ladder climb or wall vault. The path runs Start (where the fighter stood), Near (the
        /// foot of the obstacle), Crest (the top) and End (the landing). A positive Duration marks
        /// it as active and default(Traversal) means none.
        /// </summary>
        private struct Traversal
        {
            internal Vector3 Start;
            internal Vector3 Near;
            internal Vector3 Crest;
            internal Vector3 End;
            internal Vector3 Facing;
            internal float Duration;
            internal float Age;
            internal WorkshopRoofLadder Ladder;
            internal bool Descending;
        }
        private Traversal traversal;
        private Vector3 traversalRightHand,
            traversalLeftHand;
        private Vector3 traversalRightFoot,
            traversalLeftFoot,
            traversalRightKnee;
        private float vaultKneeWeight;
        private float vaultLean;
        /// <summary>
        /// Body centre in world space. It drops with duck and lerps to 0.32 m high and 0.15 m
        /// forward when fully prone. For example, duck 1 with prone 0 gives a local height of 0.91
        /// - 0.21 = 0.70.
        /// </summary>
        internal Vector3 Center =>
            transform.TransformPoint(
                0f,
                Mathf.Lerp(0.91f - duck * 0.21f, 0.32f, prone),
                0.15f * prone
            );
        internal Vector3 GroundFocus => pose.BodyCenter;
        /// <summary>
        /// Point that ranged shots and the rifle aim start from. Standing it is 1.18 m, fully
        /// ducked 0.89 m, and fully prone 0.42 m high and 0.28 m forward.
        /// </summary>
        internal Vector3 AimPoint =>
            transform.TransformPoint(
                0f,
                Mathf.Lerp(1.18f - duck * 0.29f, 0.42f, prone),
                0.28f * prone
            );
        internal Vector3 EyePoint => view.FaceFocus;
        internal bool Alive => Health > 0f;
        internal bool CoffeeProtected { get; private set; }
        internal Vector3? RifleAimPoint { get; private set; }
        internal WorkshopModelView CoffeeRig => view;
        internal ArmoryTool Slot { get; private set; }

        /// <summary>
        /// Fists have no model. The five special slots read their own fields, and every other slot
        /// indexes weapons by its enum value, so ordinary weapon slot values must be valid indices
        /// into that array.
        /// </summary>
        internal WorkshopArmoryWeapon Held =>
            Slot == ArmoryTool.Fists
            ? null
            : Slot == ArmoryTool.Signature
                ? signatureGear
                : Slot == ArmoryTool.Looted
                    ? lootedGear
                    : Slot == ArmoryTool.RollingPin
                        ? rollingPin
                        : Slot == ArmoryTool.Slipper
                            ? slipper
                            : weapons[(int)Slot];
        internal Vector3 FistPoint => pose.FistPoint;
        /// <summary>
        /// Signature stats come from the signature record and looted stats from the pickup. Every
        /// other slot, including Fists, RollingPin and Slipper, reads ArmoryWeapon.All by enum
        /// value.
        /// </summary>
        internal ArmoryWeapon Weapon =>
            Slot == ArmoryTool.Signature ? Signature.Gear :
            Slot == ArmoryTool.Looted ? lootedWeapon : ArmoryWeapon.All[(int)Slot];
        /// <summary>
        /// Looted gear animates as the tool category it was dropped from, so the pose solver picks
        /// the matching grip.
        /// </summary>
        internal ArmoryTool WeaponStyle =>
            Slot == ArmoryTool.Looted ? lootedStyle : Slot;
        internal string LootedName => lootedWeapon.Name;
        internal bool Reloading => charging;
        internal float ReloadProgress => reload;
        internal float ReachError => pose.GripError;
        internal int Magazine(int slot) => magazines[slot];
        internal int Reserve(int slot) => reserves[slot];
        internal bool Attacking => striking;
        internal bool Grounded => grounded;
        internal void SetAvatarScale(float scale) =>
            transform.localScale = Vector3.one * scale;
        /// <summary>
        /// Controller height scaled into world units, so scaled avatars get correct hand and
        /// clearance heights.
        /// </summary>
        internal float StandingHeight => bodyHeight * transform.lossyScale.y;
        internal bool IsCrouching => duck > 0.1f;
        /// <summary>
        /// The tea activity exists only on the built-in model's Dayi part. Any fighter with a
        /// roster name reports no tea.
        /// </summary>
        internal WorkshopDayiTea Tea => RosterName == null ? view.Dayi?.Tea : null;
        /// <summary>
        /// One-time setup. It clones the weapon templates as inactive children and builds the pose,
        /// ragdoll and impact helpers from the controller's radius and height. It then loads
        /// signature gear, the personality (which needs Signature.Style) and the tobacco (which
        /// needs pose.Head), in that order. Restart relies on everything created here.
        /// </summary>
        internal void Initialize(
            WorkshopArmoryArena owner,
            WorkshopArmoryWeapon[] templates,
            Mesh rocket,
            Material rocketPaint
        )
        {
            arena = owner;
            movementAudio = new WorkshopMovementAudio(transform);
            motor = GetComponent<CharacterController>();
            bodyHeight = motor.height;
            stepHeight = motor.stepOffset;
            // Rest pose of the model view. The death droop and online death pose offset from it,
            // and Restart snaps back to it.
            viewRestPosition = view.transform.localPosition;
            viewRestRotation = view.transform.localRotation;
            pose = new WorkshopArmoryPose(
                transform,
                view,
                dayi,
                motor.radius
            );
            ragdoll = new WorkshopBeaverRagdoll(transform, view.transform);
            impact = new WorkshopBeaverImpact(transform);
            // Same length as templates. Slots whose template is null stay null here too.
            weapons = new WorkshopArmoryWeapon[templates.Length];
            for (int index = 0;
                index < weapons.Length;
                index++)
            {
                if (templates[index] != null)
                {
                    weapons[index] = Instantiate(
                        templates[index],
                        transform,
                        false
                    );
                    weapons[index].gameObject.SetActive(false);
                }
            }
            // Must run before the personality below, which is built from Signature.Style.
            LoadSignature();
            personality = new WorkshopCharacterPersonality(
                transform,
                Signature.Style
            );
            LoadTobacco();
        }
        /// <summary>
        /// Each helper is null-conditional because the object can be destroyed before Initialize
        /// ever ran.
        /// </summary>
        private void OnDestroy()
        {
            impact?.Release();
            ragdoll?.ReleaseMeshes();
            rosterView?.Release();
            tobacco?.Release();
        }
        /// <summary>
        /// Resets everything for a new life at the given point. The controller stays disabled while
        /// the transform is teleported, the ragdoll reset and the capsule refitted, and is
        /// re-enabled afterwards so the new position is used as set. With unarmed true, no template
        /// weapons are granted.
        /// </summary>
        internal void Restart(Vector3 point, Quaternion heading, bool unarmed = false)
        {
            // Leaves any vehicle first, which restores the renderer visibility saved on entry.
            SetTorosRider(-1);
            FinishTraversal();
            movementAudio.Reset();
            pendingSteps = 0;
            pendingLanding = 0f;
            motor.enabled = false;
            ragdoll.Reset();
            // The tea knife is hidden explicitly because ResetActivity alone leaves its GameObject
            // state unchanged here.
            Tea?.ResetActivity();
            if (Tea != null) Tea.Knife.gameObject.SetActive(false);
            impact.Clear();
            view.transform.SetLocalPositionAndRotation(
                viewRestPosition,
                viewRestRotation
            );
            transform.SetPositionAndRotation(point, heading);
            ExitWallCover();
            view.SetWallCover(Vector3.zero, 0f, false, true);
            view.HoldBlink(false);
            view.Dayi?.HoldBlink(false);
            view.Dayi?.PreviewMouth(-1f);
            view.SetMouthPreview(-1f);
            view.PreviewRodinExpression(0);
            // Removes the weapon dropped in the previous life, if RespawnForTeam has not already
            // detached it.
            if (released != null)
            {
                released.SetActive(false);
                Destroy(released);
                released = null;
            }
            ClearLootedGear();
            ResetScope();
            Health = 100f;
            RifleAimPoint = null;
            ResetSignature();
            ResetTobacco();
            vertical = aim = swing = recoil = cooldown = reload = 0f;
            duck = prone = jumpBuffer = jumpPreparation = groundGrace = 0f;
            carryBlend = runBlend = 0f;
            horizontal = weightShift = Vector3.zero;
            // Restores the full standing capsule and original step offset after any crouch, prone
            // or traversal shrink.
            FitCapsule(bodyHeight); motor.stepOffset = stepHeight;
            striking = charging = landed = grounded = false;
            deathAge = -1f;
            inventoryMask = 0;
            // Armed restarts own every slot that has a model, except the Durbun slot, which only
            // ever becomes the scope.
            if (!unarmed)
            {
                for (int index = 0; index < weapons.Length; index++)
                {
                    if (weapons[index] != null && index != (int)ArmoryTool.Durbun)
                        inventoryMask |= 1 << index;
                }
            }
            // Every slot's ammo is refilled to its catalogue defaults whether or not it is owned,
            // so a later pickup starts from full ammo unless the pickup carries its own counts.
            for (int slot = 0; slot < magazines.Length; slot++)
            {
                magazines[slot] = ArmoryWeapon.All[slot].Capacity;
                reserves[slot] = ArmoryWeapon.All[slot].Reserve;
            }
            motor.enabled = true;
            // The built-in view grounds its feet against this transform only when no roster model
            // has replaced it.
            if (rosterView == null) view.BindGrounding(transform);
            // Starting tool priority: a shepherd's signature staff first, then fists for unarmed
            // restarts, then knife for dayi fighters, then saw. Equip ignores tools the fighter
            // does not own.
            Equip(HasShepherdStaff ? ArmoryTool.Signature : unarmed ? ArmoryTool.Fists : dayi ? ArmoryTool.Knife : ArmoryTool.Saw);
            // Poses the idle frame immediately, so the model does not show its pre-restart pose
            // for a frame.
            Preview(Time.fixedDeltaTime);
        }
        /// <summary>
        /// Team respawn. Dropping the released reference keeps the previous death's weapon pickup
        /// in the arena. The explicit fists equip also overrides the signature staff that Restart
        /// equips for shepherds.
        /// </summary>
        internal void RespawnForTeam(Vector3 point, Quaternion heading)
        {
            released = null;
            Restart(point, heading, true);
            Equip(ArmoryTool.Fists);
        }
        /// <summary>
        /// Switches the active slot. It does nothing while dead, for unowned slots or during tea. A
        /// real slot change cancels the smoke break. Exactly the matching model is shown, and
        /// attack and reload state is cleared so a half-finished reload never carries over to the
        /// new weapon.
        /// </summary>
        internal void Equip(ArmoryTool slot)
        {
            if (!Alive || !Owns(slot) || Tea?.Active == true) return;
            if (Slot != slot) CancelSmokeBreak();
            Slot = slot;
            for (int index = 0; index < weapons.Length; index++)
            {
                if (weapons[index] != null)
                    weapons[index].gameObject.SetActive(index == (int)slot);
            }
            if (signatureGear != null)
                signatureGear.gameObject.SetActive(slot == ArmoryTool.Signature);
            if (lootedGear != null)
                lootedGear.gameObject.SetActive(slot == ArmoryTool.Looted);
            if (HasFamilyGear)
            {
                rollingPin.gameObject.SetActive(slot == ArmoryTool.RollingPin);
                slipper.gameObject.SetActive(slot == ArmoryTool.Slipper);
            }
            // Moves or hides the scope, since it is parented to whichever rifle model is held.
            UpdateScopeVisual();
            charging = striking = false;
            swing = recoil = reload = 0f;
        }
        /// <summary>
        /// Fists are always owned. Signature and family gear need their models and at least one
        /// other owned weapon or looted item, except for a shepherd's staff. Looted needs loot.
        /// Plain weapons need both a model and their mask bit. The Durbun slot is never owned as a
        /// weapon.
        /// </summary>
        internal bool Owns(ArmoryTool slot) =>
            slot == ArmoryTool.Fists ||
            (slot == ArmoryTool.Signature && HasSignatureGear &&
                (HasShepherdStaff || inventoryMask != 0 || lootedGear != null)) ||
            ((slot == ArmoryTool.RollingPin || slot == ArmoryTool.Slipper) &&
                HasFamilyGear &&
                (inventoryMask != 0 || lootedGear != null)) ||
            (slot == ArmoryTool.Looted && lootedGear != null) ||
            (slot != ArmoryTool.Durbun &&
                slot >= 0 && (int)slot < weapons.Length &&
                weapons[(int)slot] != null &&
                (inventoryMask & (1 << (int)slot)) != 0);
        /// <summary>
        /// Grants a map pickup. A Durbun pickup only sets HasScope and mounts it at once if a rifle
        /// is in hand. Any other slot must have a model and not already be owned. It then grants
        /// the bit and any personal starting tool and equips it. Returns false when nothing
        /// changed, so the pickup can stay in the world.
        /// </summary>
        internal bool Collect(ArmoryTool slot)
        {
            if (!Alive || Tea?.Active == true)
                return false;
            if (slot == ArmoryTool.Durbun)
            {
                if (HasScope)
                    return false;
                HasScope = true;
                if (RuralArmory.IsRifle(Slot))
                    ToggleScope();
                return true;
            }
            if (slot < 0 || (int)slot >= weapons.Length ||
                weapons[(int)slot] == null || Owns(slot))
                return false;
            inventoryMask |= 1 << (int)slot;
            GrantPersonalTool(slot);
            Equip(slot);
            return true;
        }
        /// <summary>
        /// Map pickups, tool drops and slots below Fists are accepted only when not already owned.
        /// Other dropped gear is accepted when it is unowned or is not this fighter's own personal
        /// gear, and its item name differs from the current loot. The Durbun is accepted only while
        /// no scope is held.
        /// </summary>
        internal bool CanCarry(WorkshopArmoryPickup pickup) =>
            Alive && Tea?.Active != true &&
            (pickup.Tool == ArmoryTool.Durbun
                ? !HasScope
                : !pickup.IsDrop ||
                    RuralArmory.IsTool(pickup.Tool) ||
                    pickup.Tool < ArmoryTool.Fists
                    ? !Owns(pickup.Tool)
                    : (!Owns(pickup.Tool) || !UsesPersonalSlot(pickup)) &&
                        lootedWeapon.Name != pickup.ItemName);
        /// <summary>
        /// Dropped gear in the Signature to Slipper range that is not this fighter's own version
        /// goes into the single Looted slot, replacing earlier loot. Its model is cloned and its
        /// stats copied. Anything else becomes an owned bit. Either way the ammo counts carried by
        /// the drop are stored under the resulting slot's index before equipping.
        /// </summary>
        internal bool CollectPickup(WorkshopArmoryPickup pickup)
        {
            if (!CanCarry(pickup)) return false;
            if (!pickup.IsDrop) return Collect(pickup.Tool);
            ArmoryTool tool = pickup.Tool;
            if (tool >= ArmoryTool.Signature && tool <= ArmoryTool.Slipper &&
                !UsesPersonalSlot(pickup))
            {
                ClearLootedGear();
                lootedGear = Instantiate(
                    pickup.DroppedModel,
                    transform,
                    false
                );
                lootedWeapon = pickup.DroppedWeapon;
                lootedStyle = tool;
                tool = ArmoryTool.Looted;
            }
            else
            {
                inventoryMask |= 1 << (int)tool;
                GrantPersonalTool(tool);
            }
            magazines[(int)tool] = pickup.Magazine;
            reserves[(int)tool] = pickup.Reserve;
            Equip(tool);
            return true;
        }
        /// <summary>
        /// True when the drop is this fighter's own signature item (matched by name), or is family
        /// gear the fighter already carries its own copy of.
        /// </summary>
        private bool UsesPersonalSlot(WorkshopArmoryPickup pickup) =>
            pickup.Tool == ArmoryTool.Signature &&
                Signature.Gear.Name == pickup.ItemName ||
            (pickup.Tool == ArmoryTool.RollingPin ||
                pickup.Tool == ArmoryTool.Slipper) && HasFamilyGear;
        /// <summary>
        /// Destroys the looted model and resets the stats to default, so LootedName and CanCarry's
        /// name comparison see no loot.
        /// </summary>
        private void ClearLootedGear()
        {
            if (lootedGear != null)
            {
                lootedGear.gameObject.SetActive(false);
                Destroy(lootedGear.gameObject);
                lootedGear = null;
            }
            lootedWeapon = default;
        }
        internal void ChangeSawSide()
        {
            sawSide = -sawSide;
        }
        /// <summary>
        /// Starts a reload. It is ignored for melee weapons, while already reloading, with a full
        /// magazine or with an empty reserve. Progress advances in Step, and the arena plays the
        /// start sound here.
        /// </summary>
        internal void RequestReload()
        {
            int slot = (int)Slot;
            if (!Alive || Weapon.Melee || charging ||
                magazines[slot] == Weapon.Capacity ||
                reserves[slot] <= 0)
                return;
            charging = true;
            reload = 0f;
            arena.ReloadSound(this, false);
        }
        /// <summary>
        /// Poses the fighter without input, used by Restart. While tea is active it routes through
        /// Step with zero input so the tea animation keeps advancing. Otherwise it sets a still
        /// idle pose with the weapon lowered.
        /// </summary>
        internal void Preview(float dt)
        {
            if (!Alive) return;
            if (Tea?.Active == true)
            {
                Step(
                    Vector3.zero,
                    Vector3.zero,
                    false,
                    false,
                    false,
                    false,
                    Center,
                    0f,
                    dt
                );
                return;
            }
            view.Dayi?.AllowTea(false);
            view.SetMotion(
                Vector3.zero,
                false,
                0f,
                0f,
                dt,
                duck,
                default,
                false,
                default,
                arena.Airflow(transform.position),
                default,
                0f,
                prone
            );
            ShowWeapon(0f, 0f, 0f, 0f, 0f, 0f, prone);
        }
        /// <summary>
        /// Per-frame driver for a living or dying fighter. Death hands over to Fall, and an active
        /// or newly started traversal replaces all other handling. Otherwise the order is: tea
        /// gating, Move, smoke break and attack timers, reload, attack start, swing advance, body
        /// animation, footstep detection, weapon pose, and finally the arena callbacks. The
        /// callbacks run last so they see this frame's hand and weapon placement.
        /// </summary>
        internal void Step(
            Vector3 move,
            Vector3 facing,
            bool jump,
            bool crouch,
            bool aiming,
            bool attack,
            Vector3 target,
            float pitch,
            float dt,
            bool allowTea = false,
            bool crawl = false
        )
        {
            // Cleared every frame and set again below only while aiming a rifle, so a stale aim
            // point never lingers.
            RifleAimPoint = null;
            if (!Alive)
            {
                FinishTraversal();
                Fall(dt);
                return;
            }
            // A jump press first tries to start a ladder or vault. While one runs, every other
            // input is ignored.
            if (IsTraversing || jump && TryStartTraversal(move, facing))
            {
                AdvanceTraversal(dt);
                return;
            }
            WorkshopDayiTea tea = Tea;
            // Any real input interrupts a smoke break. A move vector longer than 0.05 counts, as
            // do reloading and an allowed tea request.
            bool immediateTea =
                allowTea || tea?.Active == true ||
                move.sqrMagnitude > 0.0025f || jump || crouch ||
                aiming || attack || crawl || charging;
            // For bot tea, tea is allowed while it is pending or on a break, and the bot stands
            // still until it starts. Once tea is running normally, the request is considered
            // fulfilled.
            if (botTea && tea != null)
            {
                allowTea |= tea.TakingBreak || !tea.Active;
                if (!tea.Active)
                    move = facing = Vector3.zero;
                if (tea.Active && !tea.TakingBreak)
                    botTea = false;
            }
            // During tea the fighter can at most walk, and cannot even do that while the activity
            // holds position.
            if (tea?.Active == true)
            {
                if (tea.HoldingPosition)
                {
                    move = facing = Vector3.zero;
                    horizontal = Vector3.zero;
                }
                crawl = attack = aiming = crouch = jump = false;
            }
            view.Dayi?.AllowTea(allowTea);
            Vector3 travel = Move(
                move,
                facing,
                jump,
                crouch,
                crawl,
                aiming,
                dt,
                out float poseVertical,
                out float preparation
            );
            TickSmokeBreak(immediateTea, dt);
            cooldown = Mathf.Max(0f, cooldown - dt);
            aim = Mathf.MoveTowards(aim, aiming || attack ? 1f : 0f, dt * 7f);
            // The launcher's kick settles more slowly than other weapons', keeping its recoil pose
            // visible longer.
            recoil = Mathf.MoveTowards(recoil, 0f, dt * (
                Slot == ArmoryTool.Launcher ? 4.8f : 9f));
            bool firedShot = false;
            int slot = (int)Slot;
            ArmoryWeapon weapon = Weapon;
            // Reload speed is ActionRate divided by the weapon's Reload time. A 2 s reload
            // advances 0.5 per second, or 0.71 with the chili signature. The second sound plays
            // once when progress crosses 77 percent. On completion the move is the smaller of the
            // missing rounds and the reserve: capacity 8, magazine 3 and reserve 4 moves 4 rounds,
            // leaving 7 and 0.
            if (charging)
            {
                float before = reload;
                reload += dt * ActionRate / weapon.Reload;
                if (before < 0.77f && reload >= 0.77f)
                    arena.ReloadSound(this, true);
                if (reload >= 1f)
                {
                    int amount = Mathf.Min(
                        weapon.Capacity - magazines[slot],
                        reserves[slot]
                    );
                    magazines[slot] += amount;
                    reserves[slot] -= amount;
                    charging = false;
                    reload = 0f;
                }
            }
            // Attacks start only off cooldown and not mid-reload. Melee starts a swing unless one
            // is running. An empty gun requests a reload instead of firing. A shot spends one
            // round, sets the Cycle cooldown and jumps the swing phase to 0.37 for the firing
            // motion.
            if (attack && !charging && cooldown <= 0f)
            {
                if (weapon.Melee)
                {
                    if (!striking)
                    {
                        striking = true;
                        swing = 0f;
                    }
                }
                else if (magazines[slot] <= 0)
                    RequestReload();
                else
                {
                    firedShot = true;
                    recoil = 1f;
                    magazines[slot]--;
                    cooldown = weapon.Cycle;
                    swing = .37f;
                }
            }
            // Kept so melee contact can be detected when the phase crosses the impact point during
            // this frame.
            float previousSwing = swing;
            if (striking)
            {
                // The saw always completes its swing in a fixed 0.3 s regardless of weapon Cycle.
                // Chili's ActionRate speeds up every swing.
                swing += dt * ActionRate / (Slot == ArmoryTool.Saw ? .3f : weapon.Cycle);
                if (swing >= 1f)
                {
                    swing = 0f;
                    striking = false;
                }
            }
            else if (!weapon.Melee && !firedShot)
                swing = swing > 0f ? Mathf.MoveTowards(swing, 1f, dt * 3.7f) : 0f;
            // The saw blade spins 2960 degrees per second while attacking, or 3890 with the saw
            // signature active.
            bool spinning = Slot == ArmoryTool.Saw && (attack || striking);
            sawSpin = Mathf.Repeat(
                sawSpin +
                    dt * (spinning ? (IsSignatureActive(SignatureStyle.Saw)
                   ? 3890f : 2960f) : 0f),
                360f
            );
            float phase = swing;
            var focus = WorkshopAttackMotion.FocusOn(
                transform,
                pose.Head,
                target
            );
            var motion = WorkshopAttackMotion.Sample(phase, focus);
            // Speed comes from the distance actually moved, so walking into a wall does not blend
            // into a run. Run weight goes from 0 at 3.6 m/s to 1 at 5.7 m/s: 4.65 m/s gives 0.5.
            float speed = travel.magnitude / Mathf.Max(dt, .001f);
            float run = grounded && !crouch && prone < .12f
                ? Mathf.InverseLerp(WalkSpeed, SprintSpeed, speed)
                : 0f;
            // Blends into running at 5.25 per second and out of it slightly faster, at 6.1.
            runBlend = Mathf.MoveTowards(
                runBlend,
                run,
                dt * (run > runBlend ? 5.25f : 6.1f)
            );
            float runWeight = Mathf.SmoothStep(0f, 1f, runBlend);
            // Sampled before SetMotion advances the gait, so the comparison below can see which
            // foot planted this frame.
            float stride = view.StridePhase;
            view.SetMotion(
                travel,
                !grounded,
                poseVertical,
                preparation,
                dt,
                duck,
                default,
                false,
                motion,
                arena.Airflow(transform.position),
                weightShift,
                runWeight,
                prone
            );
            if (rosterView == null) view.GroundFeet(AlignFeet);
            // The stride phase runs from 0 to 1 each cycle. A wrap queues a left step and crossing
            // 0.5 queues a right step. Going from 0.45 to 0.55 queues right, and from 0.95 to 0.05
            // queues left. A frame that skips past both, such as 0.9 to 0.6, queues both. Pending
            // landings suppress steps.
            if (grounded && speed > .24f && pendingLanding <= 0f &&
                tea?.Active != true)
            {
                float strideNow = view.StridePhase;
                bool wrapped = strideNow < stride;
                if (wrapped) pendingSteps |= 1;
                if (stride < .5f && (strideNow >= .5f || wrapped) ||
                    wrapped && strideNow >= .5f)
                    pendingSteps |= 2;
            }
            // Runs after the view posed the head this frame, so the smoke-break nod is layered
            // onto the animated head.
            PoseSmokeBreak();
            TickSignatureAbility(tea);
            // While tea runs, the tea knife replaces the held weapon, carry is dropped to 0, and
            // weapon posing and arena callbacks are skipped for the frame.
            if (tea != null)
            {
                tea.Knife.gameObject.SetActive(tea.Active);
                if (Held != null) Held.gameObject.SetActive(!tea.Active);
                if (tea.Active)
                {
                    carryBlend = 0f;
                    return;
                }
            }
            carryBlend = Mathf.MoveTowards(
                carryBlend,
                1f,
                dt * 7f
            );
            // Holding posture relaxes while sprinting and crouching. At a full sprint standing,
            // carry is 0.87; fully ducked it is multiplied by a further 0.58.
            float carry =
                carryBlend * Mathf.Lerp(1f, .87f, runWeight) *
                Mathf.Lerp(1f, .58f, duck);
            // A target more than 0.06 m in front of the aim point is aimed at directly. Anything
            // beside or behind is replaced by a point straight ahead at least 1 m away, so the
            // rifle never points backwards.
            if (RuralArmory.IsRifle(WeaponStyle) && (aiming || attack) &&
                !charging)
            {
                Vector3 offset = target - AimPoint;
                RifleAimPoint = Vector3.Dot(
                    offset,
                    transform.forward
                ) > .06f
                    ? target
                    : AimPoint + transform.forward *
                        Mathf.Max(1f, offset.magnitude);
            }
            // Contact is reported on exactly one frame of a melee swing: the one whose phase
            // crosses this weapon style's impact phase. The hit point is the weapon's muzzle point
            // in world space.
            float impactAt = WorkshopAttackMotion.ImpactPhase(WeaponStyle);
            bool contact = weapon.Melee && striking && previousSwing < impactAt &&
                           swing >= impactAt;
            Vector3? hitPoint = contact && Held != null
                ? Held.transform.TransformPoint(weapon.Muzzle)
                : null;
            ShowWeapon(
                phase,
                pitch,
                aim,
                recoil,
                carry,
                runWeight,
                prone,
                RifleAimPoint,
                firedShot
            );
            arena.SawSound(this, spinning);
            if (contact) arena.Contact(this, hitPoint);
            if (firedShot) arena.Fire(this, target);
        }
        /// <summary>
        /// Turns toward facing, blends duck and prone, resizes the capsule, accelerates horizontal
        /// velocity, resolves buffered jumps and gravity, and moves the controller. It returns the
        /// horizontal distance actually travelled. Turn rate is 530 degrees per second aiming, 385
        /// grounded and 252 airborne, blending to 198 when prone.
        /// </summary>
        private Vector3 Move(
            Vector3 requested,
            Vector3 facing,
            bool jump,
            bool crouch,
            bool crawl,
            bool aiming,
            float dt,
            out float poseVertical,
            out float preparation
        )
        {
            if (facing.sqrMagnitude > .0001f)
                transform.rotation = Quaternion.RotateTowards(
                    transform.rotation,
                    Quaternion.LookRotation(facing, Vector3.up),
                    dt * Mathf.Lerp(
                        aiming ? 530f : grounded ? 385f : 252f,
                        198f,
                        prone
                    )
                );
            // Ducking removes 0.44 m of height for dayi fighters and 0.36 m otherwise. Prone
            // height is the larger of the capsule diameter and 0.66 or 0.74 m.
            float standing = dayi ? .44f : .36f;
            float targetDuck = Mathf.MoveTowards(
                duck,
                crouch || crawl ? 1f : 0f,
                dt * (crouch || crawl ? 4.6f : 5.5f)
            );
            float targetProne = Mathf.MoveTowards(
                prone,
                crawl && grounded ? 1f : 0f,
                dt * (crawl ? 3.9f : 4.5f)
            );
            // A 1.2 m non-dayi body fully ducked wants 1.2 - 0.36 = 0.84 m. Fully prone it wants
            // at least 0.74 m.
            float desired = Mathf.Lerp(
                bodyHeight - standing * targetDuck,
                Mathf.Max(
                    motor.radius * 2f,
                    dayi ? .66f : .74f
                ),
                targetProne
            );
            // Shrinking is always allowed. Growing needs clear headroom, otherwise duck and prone
            // keep their current values, so a fighter under a low ceiling stays down even after
            // releasing crouch.
            if (desired <= motor.height || CanStand(desired))
            {
                duck = targetDuck; prone = targetProne;
                FitCapsule(desired);
            }
            // Caps speed while ducked: 1.22 m/s fully ducked, 0.72 m/s fully prone, and about 3.46
            // m/s at half duck.
            if (duck > .12f) requested = Vector3.ClampMagnitude(
                requested,
                Mathf.Lerp(
                    Mathf.Lerp(
                        SprintSpeed,
                        1.22f,
                        duck
                    ),
                    .72f,
                    prone
                )
            );
            // Slows and signature speed changes are applied after the crouch cap, so a Burrow
            // boost can exceed the crouch limit.
            requested = SignatureTravel(requested, crouch || crawl);
            bool hasRequest = requested.sqrMagnitude > .0001f;
            // Horizontal acceleration in m/s². On the ground it is 11.1 toward input and 14.6 to
            // stop. In the air it is 4.4 toward input and only 1.2 to stop, so momentum mostly
            // carries through jumps.
            float response = grounded
                ? hasRequest ? 11.1f : 14.6f
                : hasRequest ? 4.4f : 1.2f;
            Vector3 oldHorizontal = horizontal;
            horizontal = Vector3.MoveTowards(
                horizontal,
                requested,
                response * dt
            );
            // Local-space acceleration drives a weight-shift lean, capped at length 1. The
            // smoothing factor 1 - exp(-10 dt) makes the lean settle at the same rate at any frame
            // rate.
            Vector3 acceleration = transform.InverseTransformDirection(
                (horizontal - oldHorizontal) / Mathf.Max(dt, .001f)
            );
            weightShift = Vector3.Lerp(
                weightShift,
                Vector3.ClampMagnitude(
                    acceleration * .11f,
                    1f
                ),
                1f - Mathf.Exp(-10f * dt)
            );
            jumpBuffer = jump ? .16f : Mathf.Max(0f, jumpBuffer - dt);
            groundGrace = grounded ? .105f : Mathf.Max(0f, groundGrace - dt);
            float gravity = Physics.gravity.y;
            bool launching = false;
            // A jump needs a buffered press, recent ground contact and an upright stance. The
            // wind-up lasts 0.075 s. A fighter who has already left the ground launches at once,
            // so coyote jumps skip the crouch.
            if (jumpBuffer > 0f && groundGrace > 0f &&
                duck < .14f && !crouch && !crawl)
            {
                jumpPreparation += dt;
                launching = jumpPreparation >= JumpAnticipation || !grounded;
            }
            else jumpPreparation = 0f;
            // Reports wind-up progress from 0 to 1 for the crouch pose. It is 0 on the launch
            // frame so the pose releases into the jump.
            preparation = launching ? 0f : Mathf.SmoothStep(
                0f,
                1f,
                jumpPreparation / JumpAnticipation
            );
            // A small downward speed while grounded keeps the controller pressed onto slopes and
            // steps so Below contact is reported every frame.
            float velocity = grounded ? -1.6f : vertical;
            if (launching)
            {
                // Launch speed is sqrt(2gh). With the default gravity of -9.81 that is about 4.29
                // m/s for 0.94 m. The canopy signature raises the apex to 1.52 m, about 5.47 m/s.
                float height = IsSignatureActive(SignatureStyle.Canopy)
                    ? JumpHeight * 1.62f
                    : JumpHeight;
                velocity = Mathf.Sqrt(-2f * gravity * height);
                jumpBuffer = jumpPreparation = groundGrace = 0f;
            }
            Vector3 origin = transform.position;
            bool verticalActive = !grounded || launching;
            // Gravity only integrates while airborne or launching. The terminal speed is 25 m/s.
            vertical = verticalActive
                ? Mathf.Max(-25f, velocity + gravity * dt)
                : velocity;
            // Averages the start and end velocity of the frame, so jump arcs reach the intended
            // height independently of frame rate.
            float verticalDistance = (velocity + vertical) * .5f * dt;
            // Step offset is 0 in the air so the controller cannot snap up ledges mid-jump. On the
            // ground it shrinks toward 0.09 m when prone.
            float targetStep = grounded && !launching
                ? Mathf.Lerp(stepHeight, .09f, prone)
                : 0f;
            if (motor.stepOffset != targetStep)
                motor.stepOffset = targetStep;
            Vector3 travel = horizontal * dt;
            // Mostly prone bodies extend beyond the upright capsule, so crawling is cut short by a
            // separate sweep.
            if (prone > .6f) travel = LimitCrawl(travel);
            var flags = motor.Move(
                travel + Vector3.up * verticalDistance
            );
            // A downward contact on a launch frame is ignored so the jump is not cancelled
            // immediately. Landing from a fall faster than 1.5 m/s queues a landing cue with that
            // speed.
            bool landing = (flags & CollisionFlags.Below) != 0 && !launching;
            poseVertical = vertical;
            if (landing && !grounded && vertical < -1.5f)
                pendingLanding = -vertical;
            // Vertical speed resets on landing, on hitting a ceiling while rising, and on every
            // grounded walking frame.
            if (landing) vertical = 0f;
            else if ((flags & CollisionFlags.Above) != 0 && vertical > 0f)
                vertical = 0f;
            else if (grounded && !launching) vertical = 0f;
            grounded = landing;
            return Vector3.ProjectOnPlane(
                transform.position - origin,
                Vector3.up
            );
        }

        private readonly RaycastHit[] crawlContacts = new RaycastHit[8];
        /// <summary>
        /// The controller capsule stays upright, so the prone body's head or feet could pass into
        /// walls. A 0.185 m sphere is swept from a point 0.52 m ahead, or 0.58 m behind when
        /// backing up, scaled by prone. Travel stops 2.5 cm short of any steep surface (normal y
        /// below 0.48). Walkable slopes and the fighter's own controller are ignored.
        /// </summary>
        private Vector3 LimitCrawl(Vector3 travel)
        {
            if (travel.sqrMagnitude < 1e-6f) return travel;
            Vector3 direction = travel.normalized;
            float length = travel.magnitude;
            Vector3 forward = transform.forward;
            Vector3 reach = Vector3.Dot(direction, forward) >= 0f
                ? forward * .52f : -forward * .58f;
            int contacts = Physics.SphereCastNonAlloc(
                transform.position + Vector3.up * .32f + reach * prone,
                .185f,
                direction,
                crawlContacts,
                length + .03f,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore
            );
            for (int i = 0; i < contacts; i++)
            {
                RaycastHit contact = crawlContacts[i];
                if (contact.collider == motor || contact.normal.y >= .48f)
                    continue;
                length = Mathf.Min(
                    length,
                    Mathf.Max(0f, contact.distance - .025f)
                );
            }
            return direction * length;
        }
        /// <summary>
        /// The capsule centre is kept at half height so its bottom stays at the transform origin
        /// whatever the height. Changes under 1 mm are skipped.
        /// </summary>
        private void FitCapsule(float height)
        {
            if (Mathf.Abs(motor.height - height) < .001f) return;
            motor.height = height;
            motor.center = Vector3.up * (height * .5f);
        }
        /// <summary>
        /// Sweeps a sphere up from the top of the current capsule by exactly the planned growth.
        /// Any collider other than the fighter's own blocks standing. Radius and distance are
        /// scaled by the vertical lossy scale, and the skin width is subtracted so touching walls
        /// at the sides do not count.
        /// </summary>
        private bool CanStand(float height)
        {
            float radius = motor.radius - motor.skinWidth;
            float scale = transform.lossyScale.y;
            int hitCount = Physics.SphereCastNonAlloc(
                transform.TransformPoint(0f, motor.height - radius, 0f),
                radius * scale,
                Vector3.up,
                ceiling,
                (height - motor.height) * scale,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore
            );
            for (int i = 0; i < hitCount; i++)
                if (ceiling[i].collider != motor)
                    return false;
            return true;
        }
        /// <summary>
        /// Poses hands and weapon for the current slot. Fists use their own placement. Otherwise
        /// the model animates saw spin and reload parts, then the pose solver places it. Reload
        /// progress is only passed while reloading, and the roster model only while alive. A dayi
        /// holding the knife lets tea record the knife's first child as its guard pose.
        /// </summary>
        private void ShowWeapon(
            float phase,
            float pitch,
            float raise,
            float kick,
            float carry = 0f,
            float sprint = 0f,
            float crawl = 0f,
            Vector3? rifleTarget = null,
            bool shot = false
        )
        {
            if (Slot == ArmoryTool.Fists)
            {
                pose.PlaceFists(phase, raise, carry, sprint, crawl);
                return;
            }
            Held.Apply(sawSpin, charging ? reload : 0f);
            Held.AnimateRuralParts(charging ? reload : 0f, phase);
            pose.Place(
                Held,
                WeaponStyle,
                Weapon,
                phase,
                raise,
                kick,
                charging ? reload : 0f,
                pitch,
                sawSide,
                carry,
                sprint,
                crawl,
                Alive ? rosterView : null,
                !Grounded,
                AlignFeet,
                rifleTarget,
                shot
            );
            if (dayi && Slot == ArmoryTool.Knife)
                Tea?.CaptureGuard(Held.transform.GetChild(0));
        }

        /// <summary>
        /// Applies damage after signature and shield reductions. It is ignored while dead, seated
        /// at coffee or when the arena blocks team damage. Any hit cancels bot tea and smoke
        /// breaks. A survivor only gets the impact and expression. A fatal hit sets up the scripted
        /// fall.
        /// </summary>
        internal void Hit(
            float amount,
            Vector3 point,
            Vector3 direction,
            bool melee = false,
            WorkshopArmoryFighter attacker = null,
            string method = null
        )
        {
            if (!Alive || CoffeeProtected ||
                arena.BlockTeamDamage(this)) return;
            botTea = false;
            CancelSmokeBreak();
            Health = Mathf.Max(0f, Health - AbsorbDamage(amount, melee));
            impact.Slice(point, direction, !Alive);
            view.PreviewRodinExpression(3);
            // Survivors stop here. On death FinishTraversal runs with Health already 0, so it does
            // not re-enable the motor.
            if (Alive) return; FinishTraversal();
            // Tea is cut off immediately and the normal weapon is shown again, so it can be
            // dropped as a pickup by Fall.
            if (Tea?.Active == true)
            {
                Tea.ResetActivity();
                Tea.Knife.gameObject.SetActive(false);
                if (Held != null) Held.gameObject.SetActive(true);
            }
            motor.enabled = false;
            // A standing grounded death gets the full 0.18 s droop. Airborne or prone deaths start
            // at 0.18, so the ragdoll begins on the next Fall.
            deathAge = grounded && prone < .6f ? 0f : .18f;
            deathVelocity = horizontal + Vector3.up * vertical;
            // Falls away along the horizontal hit direction, or backwards if the hit was vertical.
            // It is then skewed sideways, to the right for dayi fighters and to the left
            // otherwise.
            deathDirection = Vector3.ProjectOnPlane(
                direction,
                Vector3.up
            ).normalized;
            if (deathDirection.sqrMagnitude < .01f)
                deathDirection = -transform.forward;
            deathDirection = (
                deathDirection +
                transform.right * (dayi ? .5f : -.52f)
            ).normalized;
            // Outside team rounds the duel stones are dropped for the attacker.
            arena.RecordTeamDeath(this, attacker, method);
            if (!arena.TeamRoundActive)
                arena.DropDuelStones(this, attacker);
        }

        /// <summary>
        /// Seats the fighter for the coffee table. The current pose is saved as the return point,
        /// actions stop, the controller is disabled and the weapon is hidden. PoseAtCoffee is then
        /// called each frame with rising progress, and LeaveCoffee undoes this.
        /// </summary>
        internal void JoinCoffee()
        {
            coffeeReturnPose = new Pose(
                transform.position,
                transform.rotation
            );
            CoffeeProtected = true;
            CancelSmokeBreak();
            ExitWallCover();
            botTea = striking = charging = false;
            horizontal = Vector3.zero;
            vertical = 0;
            motor.enabled = false;
            if (Held != null) Held.gameObject.SetActive(false);
        }

        /// <summary>
        /// Progress from 0 to 1 is smoothed and used to move and turn from the saved pose onto the
        /// chair. The table supplies hand targets, which are kept for the roster model in
        /// LateUpdate.
        /// </summary>
        internal void PoseAtCoffee(
            CoffeeOkeyTable table,
            int chair,
            float progress,
            float dt
        )
        {
            Transform seat = table.Seat(chair);
            float smooth = Mathf.SmoothStep(0f, 1f, progress);
            transform.SetPositionAndRotation(
                Vector3.Lerp(coffeeReturnPose.position, seat.position, smooth),
                Quaternion.Slerp(
                    coffeeReturnPose.rotation,
                    seat.rotation,
                    smooth
                )
            );
            view.SetMotion(
                Vector3.zero,
                false,
                0,
                0,
                dt,
                0,
                default,
                false,
                default,
                default,
                default,
                0,
                0
            );
            view.SitAtCoffee(smooth);
            table.PlaceHands(
                transform,
                chair,
                smooth,
                out coffeeLeft,
                out coffeeRight
            );
            pose.PlaceCoffeeHands(coffeeLeft, coffeeRight);
        }

        /// <summary>
        /// Does nothing unless JoinCoffee ran. The controller comes back only for living fighters,
        /// so a dead fighter is not pushed by physics movement.
        /// </summary>
        internal void LeaveCoffee()
        {
            if (!CoffeeProtected) return;
            CoffeeProtected = false; pose.ClearCoffeeLean();
            transform.SetPositionAndRotation(
                coffeeReturnPose.position,
                coffeeReturnPose.rotation
            );
            motor.enabled = Alive;
            if (Alive && Held != null) Held.gameObject.SetActive(true);
        }

        /// <summary>
        /// Scripted collapse that runs for 0.18 s after death, then hands over to the ragdoll.
        /// Droop eases in: at 0.09 s the smoothed age is 0.5, tilting a standing body 19 degrees
        /// about the axis sideways to the fall. Prone fighters do not tilt and keep their duck sag.
        /// </summary>
        private void Fall(float dt)
        {
            if (ragdoll.Active) return;
            deathAge += dt;
            float age = Mathf.SmoothStep(0f, 1f, deathAge / .18f);
            float sag = Mathf.Lerp(
                .34f * age,
                duck,
                prone
            );
            Quaternion droop = Quaternion.AngleAxis(
                38f * age * (1f - prone),
                transform.InverseTransformDirection(
                    Vector3.Cross(Vector3.up, deathDirection)
                )
            );
            // The rotation is applied about a pivot 0.095 m up. The view is offset by drop -
            // droop*drop so that point stays in place while the body tips.
            Vector3 drop = Vector3.up * .095f;
            view.HoldBlink(true);
            view.Dayi?.HoldBlink(true);
            view.Dayi?.PreviewMouth(.18f);
            view.SetMouthPreview(0.13f);
            view.SetMotion(
                Vector3.zero,
                false,
                0,
                0,
                dt,
                sag,
                default,
                false,
                default,
                default,
                default,
                0,
                prone
            );
            ShowWeapon(0f, 0f, 0f, 0f, 0f, 0f, prone);
            view.transform.SetLocalPositionAndRotation(
                viewRestPosition + drop - droop * drop,
                droop * viewRestRotation
            );
            // Once the droop ends, the held weapon becomes a physics pickup and its collider is
            // passed to the ragdoll. The landing callback plays the ground impact only once.
            if (deathAge < .18f) return;
            Collider held = Held == null ? null : ReleaseWeapon();
            ragdoll.Start(
                deathDirection,
                held,
                (point, chest) =>
                {
                    if (!landed) impact.Land(point, chest);
                    landed = true;
                },
                deathVelocity
            );
        }
        /// <summary>
        /// Runs after all Step calls and animation for the frame. It copies the ragdoll pose,
        /// updates gestures and the roster model, and flushes the queued movement audio.
        /// </summary>
        private void LateUpdate()
        {
            ragdoll?.CopyPose();
            impact?.UpdateDrops();
            bool seated =
                CoffeeProtected || remoteCoffeeSeated;
            // Personality chatter is only heard while the fighter is neither attacking nor
            // traversing and is moving slower than about 1.22 m/s.
            var gesture = personality?.Tick(
                Alive,
                arena.CanHearPersonality(this),
                !Attacking && !IsTraversing && horizontal.sqrMagnitude < 1.5f,
                Time.deltaTime
            ) ?? default;
            view.Personality = gesture;
            // Mouth opening is written only while speaking, and cleared once when speech stops.
            // Other mouth previews are left alone the rest of the time.
            if (rosterView == null &&
                (gesture.Mouth > .025f || speaking))
            {
                speaking = gesture.Mouth > .025f;
                if (speaking)
                {
                    view.SetMouthOpening(gesture.Mouth);
                    view.Dayi?.SetMouthOpening(gesture.Mouth);
                }
                else
                {
                    view.ClearMouthOpening();
                    view.Dayi?.ClearMouthOpening();
                }
            }
            // The roster model mirrors the built-in view. Weapons show only outside traversal and
            // seating, feet plant only when not seated, and the free hand is released during
            // traversal, seating and tea.
            rosterView?.UpdatePose(
                Alive,
                Attacking,
                !Grounded,
                !IsTraversing && !seated && Slot != ArmoryTool.Fists,
                horizontal.magnitude,
                pose.Grips,
                AlignFeet && !seated,
                view.GaitWeight,
                view.FootSupport,
                gesture,
                IsTraversing || seated || Tea?.Active == true
                    ? 0f
                    : pose.FreeHandWeight
            );
            if (IsTraversing)
                rosterView?.PlaceTraversalContacts(
                    traversalLeftHand,
                    traversalRightHand,
                    traversalLeftFoot,
                    traversalRightFoot,
                    traversalRightKnee,
                    vaultKneeWeight
                );
            if (seated)
                rosterView?.PlaceCoffeeHands(coffeeLeft, coffeeRight);
            EmitMovementCues();
            LateTobacco();
        }
        /// <summary>
        /// Plays steps and landings queued during Step, then clears them. Nothing plays when dead
        /// or airborne, and a landing supersedes steps from the same frame. The local flag lets
        /// audio treat the player's own sounds differently.
        /// </summary>
        private void EmitMovementCues()
        {
            if (!Alive || !Grounded || pendingSteps == 0 &&
                pendingLanding <= 0f)
            {
                pendingSteps = 0; pendingLanding = 0;
                return;
            }
            bool local = this == arena.Player;
            // The roster model's foot contacts are preferred, with the built-in view as fallback.
            RaycastHit GetContact(bool leftFoot) =>
                rosterView?.GroundContact(leftFoot) ??
                view.GroundContact(leftFoot);
            void PlayStep(bool leftFoot)
            {
                RaycastHit contact = GetContact(leftFoot);
                Vector3 point = contact.collider != null
                    ? contact.point
                    : transform.position;
                // A foot with no ground contact is silent, except while crawling (prone 0.6 or
                // more), when the body position is used.
                if (contact.collider == null && prone < .6f) return;
                float speed = horizontal.magnitude;
                bool wet = WorkshopWetGround.Contains(point);
                movementAudio.Step(
                    point,
                    speed,
                    duck,
                    prone,
                    runBlend,
                    local,
                    contact.collider,
                    wet
                );
                // Step strength rises from 0.21 at 0.68 m/s to 0.97 at sprint speed, then scales
                // by 1 - 0.57 × duck: fully ducked is 0.43 of that.
                float beatStrength = Mathf.Lerp(
                    .21f,
                    .97f,
                    Mathf.InverseLerp(.68f, SprintSpeed, speed)
                ) * (1f - .57f * duck);
                arena.MovementStep(
                    point,
                    contact.normal,
                    horizontal,
                    beatStrength,
                    contact.collider,
                    wet
                );
            }
            if (pendingLanding > 0f)
            {
                // Tries the left foot, then the right, and falls back to the fighter position if
                // both miss.
                RaycastHit contact = GetContact(true);
                if (contact.collider == null)
                    contact = GetContact(false);
                Vector3 point = contact.collider != null
                    ? contact.point
                    : transform.position;
                bool wet = WorkshopWetGround.Contains(point);
                movementAudio.Land(
                    point,
                    pendingLanding,
                    local,
                    contact.collider,
                    wet
                );
                arena.MovementLand(
                    point,
                    contact.normal,
                    horizontal,
                    pendingLanding,
                    contact.collider,
                    wet
                );
            }
            else
            {
                if ((pendingSteps & 1) != 0) PlayStep(true);
                if ((pendingSteps & 2) != 0) PlayStep(false);
            }
            pendingSteps = 0; pendingLanding = 0;
        }
        /// <summary>
        /// Replaces the built-in model with a roster model when the arena supplies one. Tobacco is
        /// then rebound to the new model's jaw.
        /// </summary>
        internal bool TryAttachRosterModel(GameObject model)
        {
            rosterView = WorkshopRosterModel.Attach(
                transform,
                view.transform,
                model,
                dayi,
                bodyHeight
            );
            if (rosterView != null)
                BindTobacco(model.name);
            return rosterView != null;
        }
        /// <summary>
        /// Turns the held weapon into a physics pickup at the moment of death. The model is cloned
        /// under the arena and its weapon component removed. A box collider is fitted to all meshes
        /// and a rigidbody thrown with the body's momentum. The result is registered with the
        /// current ammo, the original is hidden, and the collider is returned for the ragdoll.
        /// </summary>
        private Collider ReleaseWeapon()
        {
            ResetScope();
            Transform weapon = Held.transform;
            released = Instantiate(
                weapon.gameObject, weapon.position,
                weapon.rotation, arena.transform
            );
            released.name = Label + " · Düşen " + Weapon.Name;
            released.transform.localScale = weapon.localScale;
            Destroy(released.GetComponent<WorkshopArmoryWeapon>());
            // Transforms the eight corners of each mesh's local bounds into the clone's root
            // space. Their box fits the whole model even when child meshes are rotated or offset.
            MeshFilter[] filters = released.GetComponentsInChildren<
                MeshFilter
            >();
            bool first = true;
            Bounds bounds = new Bounds();
            foreach (MeshFilter filter in filters)
            {
                if (filter.sharedMesh == null) continue;
                Bounds local = filter.sharedMesh.bounds;
                var toRoot = released.transform.worldToLocalMatrix *
                             filter.transform.localToWorldMatrix;
                for (int x = -1; x <= 1; x += 2)
                    for (int y = -1; y <= 1; y += 2)
                        for (int z = -1; z <= 1; z += 2)
                        {
                            var corner = toRoot.MultiplyPoint3x4(
                                local.center + Vector3.Scale(
                                    local.extents,
                                    new Vector3(x, y, z)
                                )
                            );
                            if (first) bounds = new Bounds(corner, Vector3.zero);
                            else bounds.Encapsulate(corner);
                            first = false;
                        }
            }
            var body = released.AddComponent<BoxCollider>();
            body.center = bounds.center;
            // Each side is at least 1.4 cm so thin models still get a usable collider.
            body.size = Vector3.Max(bounds.size, Vector3.one * .014f);
            var rb = released.AddComponent<Rigidbody>();
            // Guns are heavier than melee tools, so they fall and settle differently.
            rb.mass = Weapon.Melee ? 1.15f : 2.2f;
            rb.angularDamping = 1.45f;
            rb.linearDamping = .45f;
            rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.linearVelocity = deathVelocity * .65f +
                transform.forward * .38f -
                deathDirection * .28f +
                Vector3.down * .27f;
            rb.angularVelocity = transform.right * 1.09f +
                transform.forward * 1.29f;
            // The drop does not collide with fighters, so it cannot shove the living.
            arena.IgnoreFighters(body);
            var pickup = released.AddComponent<WorkshopArmoryPickup>();
            pickup.PrepareDrop(
                WeaponStyle,
                Weapon,
                Held,
                body,
                Magazine((int)Slot),
                Reserve((int)Slot)
            );
            arena.RegisterDrop(pickup);
            weapon.gameObject.SetActive(false);
            return body;
        }

        /// <summary>
        /// Resolved once in Initialize from the roster name and dayi flag, and never changed
        /// afterwards.
        /// </summary>
        internal WorkshopSignature Signature { get; private set; }
        internal int Mana { get; private set; }
        internal bool HasSignatureGear => signatureGear != null;
        internal bool HasFamilyGear => rollingPin != null;
        private bool HasShepherdStaff =>
            HasSignatureGear &&
            Signature.Style == SignatureStyle.Shepherd;
        /// <summary>
        /// Seconds left before the next signature heal may occur. It is 0 when ready.
        /// </summary>
        internal float SignatureCooldown =>
            Mathf.Max(0f, signatureReadyAt - Time.time);
        /// <summary>
        /// Time-based: active until signatureEndsAt, and always false once dead.
        /// </summary>
        internal bool SignatureActive => Alive && Time.time < signatureEndsAt;
        /// <summary>
        /// Alley and Feint make the fighter harder to see while active, at 0.76 and 0.58
        /// visibility.
        /// </summary>
        internal float SignatureVisibility =>
            SignatureActive && Signature.Style == SignatureStyle.Alley
                ? .76f
                : SignatureActive && Signature.Style == SignatureStyle.Feint
                    ? .58f
                    : 1f;

        internal float SignatureSightRange => IsSignatureActive(SignatureStyle.Watch)
            ? 1.35f
            : 1f;

        /// <summary>
        /// Saw reach grows 16 percent only while the saw signature is active and the saw is in
        /// hand.
        /// </summary>
        internal float MeleeReach =>
            Weapon.Range *
            (IsSignatureActive(SignatureStyle.Saw) &&
             Slot == ArmoryTool.Saw
                ? 1.16f
                : 1f);

        internal float QuillReturn =>
            IsSignatureActive(SignatureStyle.Quills) ? .28f : 0f;

        /// <summary>
        /// The chili signature speeds reloads and swings by 42 percent.
        /// </summary>
        private float ActionRate =>
            IsSignatureActive(SignatureStyle.Chili) ? 1.42f : 1f;

        private bool IsSignatureActive(SignatureStyle style) =>
            SignatureActive && Signature.Style == style;

        /// <summary>
        /// Looks up the signature for this fighter. A null gear name means no signature gear is
        /// built. Only the Mud, Watch, Quills and Bark styles also get the rolling pin and slipper
        /// family gear, all created inactive.
        /// </summary>
        private void LoadSignature()
        {
            Signature = WorkshopSignature.Resolve(RosterName, dayi);
            if (Signature.Gear.Name == null) return;
            signatureGear = WorkshopSignatureEquipment.Create(
                transform,
                Signature
            );
            signatureGear.gameObject.SetActive(false);
            if (Signature.Style != SignatureStyle.Mud &&
                Signature.Style != SignatureStyle.Watch &&
                Signature.Style != SignatureStyle.Quills &&
                Signature.Style != SignatureStyle.Bark)
                return;
            rollingPin = WorkshopSignatureEquipment.CreateRollingPin(transform);
            slipper = WorkshopSignatureEquipment.CreateSlipperVisual(
                transform,
                Signature.Tint
            ).AddComponent<WorkshopArmoryWeapon>();
            rollingPin.gameObject.SetActive(false);
            slipper.gameObject.SetActive(false);
        }

        /// <summary>
        /// observedSips is synced to the current count so sips from before the restart cannot
        /// trigger a heal.
        /// </summary>
        private void ResetSignature()
        {
            signatureReadyAt = signatureEndsAt = shieldEndsAt = slowEndsAt = 0f;
            observedSips = Tea?.CompletedSips ?? 0;
            botTea = false;
        }

        /// <summary>
        /// Keeps mana between 0 and MaxMana for any amount, negatives included.
        /// </summary>
        internal void AddMana(int amount)
        {
            Mana = Mathf.Clamp(Mana + amount, 0, MaxMana);
        }

        internal void ResetMana() => Mana = 0;

        internal bool TryFindUsefulStone(out Vector3 goal) =>
            arena.NearbyUsefulStone(this, out goal);

        /// <summary>
        /// Bots with the Burrow style below full mana use tea instead of the ability. A visible
        /// target ends pending bot tea. A safe, grounded bot at 58 health or less that owns the
        /// knife, is off cooldown and has room requests tea, and this path always returns false.
        /// Everyone else needs full mana and an idle, grounded state, and bots must also pass
        /// WantsSignature. Activation spends all mana and starts the style's duration.
        /// </summary>
        internal bool TryUseSignatureAbility(
            bool tacticalTargetVisible = false,
            bool bot = false
        )
        {
            if (bot && Signature.Style == SignatureStyle.Burrow &&
                Mana < MaxMana)
            {
                WorkshopDayiTea doctorTea = Tea;
                if (botTea && tacticalTargetVisible)
                {
                    botTea = false;
                    doctorTea?.Interrupt();
                }
                if (Alive && Grounded && !Attacking && !Reloading &&
                    !CoffeeProtected && doctorTea != null &&
                    !doctorTea.Active && !tacticalTargetVisible &&
                    Health <= 58f && SignatureCooldown <= 0f &&
                    Owns(ArmoryTool.Knife) &&
                    arena.HasSpaceForSignatureTea(doctorTea))
                {
                    Equip(ArmoryTool.Knife);
                    doctorTea.Request();
                    botTea = true;
                }
                return false;
            }
            if (Mana < MaxMana || !Alive || !Grounded || Attacking ||
                Reloading || SmokeBreakActive || CoffeeProtected ||
                IsTraversing || Tea?.Active == true) return false;
            if (bot && !WantsSignature(tacticalTargetVisible)) return false;
            Mana = 0;
            arena.EmitSignature(this);
            signatureEndsAt = Time.time + Signature.Duration;
            return true;
        }

        /// <summary>
        /// Bot heuristics per style. Soup heals when hurt to 82 or an ally needs it. Burrow wants
        /// contact while low or under 60 health. Area styles also need a nearby enemy. LowGear and
        /// Quills additionally need a melee weapon. Other styles fire on contact.
        /// </summary>
        private bool WantsSignature(bool contact) =>
            Signature.Style switch
            {
                SignatureStyle.Soup =>
                    Health <= 82f || arena.SignatureAllyNeedsHealing(this),
                SignatureStyle.Burrow =>
                    contact && (IsCrouching || Health < 60f),
                SignatureStyle.Canopy =>
                    contact,
                SignatureStyle.EvilEye or SignatureStyle.Log or
                SignatureStyle.Bark =>
                    contact && arena.SignatureHasNearbyEnemy(this),
                SignatureStyle.LowGear or SignatureStyle.Quills =>
                    contact && Weapon.Melee &&
                    arena.SignatureHasNearbyEnemy(this),
                _ => contact,
            };

        /// <summary>
        /// Bot weapon choice by enemy distance. With family gear, the slipper is used between 3.2
        /// and 12 m if it has any ammo, and the rolling pin inside 1.4 m. Otherwise the signature
        /// gear is taken within its reach plus 0.55 m, replacing a melee weapon freely but a ranged
        /// one only within 0.88 m.
        /// </summary>
        internal void UseSignatureGearForBot(float distance)
        {
            if (HasFamilyGear && Owns(ArmoryTool.Slipper) &&
                !Attacking && !Reloading)
            {
                if (distance > 3.2f && distance < 12f &&
                    Magazine((int)ArmoryTool.Slipper) + Reserve((int)ArmoryTool.Slipper) > 0)
                {
                    if (Slot != ArmoryTool.Slipper)
                        Equip(ArmoryTool.Slipper);
                    return;
                }
                if (distance < 1.4f)
                {
                    if (Slot != ArmoryTool.RollingPin)
                        Equip(ArmoryTool.RollingPin);
                    return;
                }
            }
            if (Owns(ArmoryTool.Signature) && !Attacking && !Reloading &&
                distance <= Signature.Gear.Range + .55f &&
                Slot != ArmoryTool.Signature &&
                (Weapon.Melee || distance <= .88f))
                Equip(ArmoryTool.Signature);
        }

        /// <summary>
        /// Each newly completed tea sip heals 24, if the heal cooldown is over and health is below
        /// full. A successful heal starts the cooldown, shows the amount and ends bot tea. Sips
        /// during cooldown or at full health are counted but heal nothing.
        /// </summary>
        private void TickSignatureAbility(WorkshopDayiTea tea)
        {
            if (tea == null || observedSips == tea.CompletedSips) return;
            observedSips = tea.CompletedSips;
            float before = Health;
            if (SignatureCooldown > 0f ||
                !RestoreHealth(24f)) return;
            signatureReadyAt = Time.time + Signature.Cooldown;
            arena.ShowSignatureNotice(
                this,
                $"+{Mathf.CeilToInt(Health - before)} ÇAY",
                Signature.Tint
            );
            if (botTea)
            {
                botTea = false;
                tea.Interrupt();
            }
        }

        /// <summary>
        /// An active slow multiplies speed by 0.64 first. Then the style applies: Alley gives 1.25
        /// times speed, Feint adds 27 percent of the sideways component, Mud gives 1.5 times but
        /// only when moving forward, and Burrow gives 1.52 times only while crouched or crawling.
        /// </summary>
        private Vector3 SignatureTravel(Vector3 travel, bool low)
        {
            if (Time.time < slowEndsAt) travel *= .64f;
            if (!SignatureActive) return travel;
            return Signature.Style switch
            {
                SignatureStyle.Alley => travel * 1.25f,
                SignatureStyle.Feint =>
                    travel + Vector3.Project(travel, transform.right) * .27f,
                SignatureStyle.Mud when
                    Vector3.Dot(travel, transform.forward) > .1f =>
                    travel * 1.5f,
                SignatureStyle.Burrow when low => travel * 1.52f,
                _ => travel,
            };
        }

        /// <summary>
        /// The LowGear bonus is used up by the first melee hit it boosts, because the ability's end
        /// time is set to 0.
        /// </summary>
        internal float SignatureDamage(float damage)
        {
            if (Slot == ArmoryTool.Saw &&
                IsSignatureActive(SignatureStyle.Saw))
                return damage * 1.42f;
            if (Weapon.Melee && IsSignatureActive(SignatureStyle.LowGear))
            {
                signatureEndsAt = 0f;
                return damage * 1.65f;
            }
            return damage;
        }

        /// <summary>
        /// Reductions do not stack. The smallest multiplier wins. A shield plus Mud gives 0.65, and
        /// PanelGuard gives 0.55 whatever else applies.
        /// </summary>
        private float AbsorbDamage(float amount, bool melee)
        {
            float multiplier = Time.time < shieldEndsAt ? .65f : 1f;
            if (IsSignatureActive(SignatureStyle.PanelGuard))
                multiplier = Mathf.Min(multiplier, .55f);
            if (IsSignatureActive(SignatureStyle.Mud) ||
                (melee && IsSignatureActive(SignatureStyle.Quills)))
                multiplier = Mathf.Min(multiplier, .72f);
            return amount * multiplier;
        }

        /// <summary>
        /// Returns false when nothing is healed. Callers use that to skip starting a cooldown, so a
        /// full-health fighter never wastes one.
        /// </summary>
        internal bool RestoreHealth(float amount)
        {
            if (!Alive || Health >= 100f || amount <= 0f) return false;
            Health = Mathf.Min(100f, Health + amount);
            return true;
        }

        /// <summary>
        /// Reapplying extends to at least 4 s from now but never shortens a longer shield.
        /// </summary>
        internal void GrantSignatureShield() =>
            shieldEndsAt = Mathf.Max(shieldEndsAt, Time.time + 4f);

        internal void ApplySignatureSlow() =>
            slowEndsAt = Mathf.Max(slowEndsAt, Time.time + 3.8f);

        internal bool IsTraversing => traversal.Duration > 0f;
        internal float TraversalProgress =>
            IsTraversing ? traversal.Age / traversal.Duration : 0f;
        /// <summary>
        /// Direction comes from the move input when it is long enough (squared length above 0.12)
        /// and from facing otherwise. A nearby ladder is preferred over a vault. Ladder time is 1 s
        /// plus 0.4 s per metre of height, clamped to 1.85–4.3 s: a 3 m ladder takes 2.2 s.
        /// Starting clears actions and velocity and disables the controller, because positions are
        /// then set directly each frame.
        /// </summary>
        private bool TryStartTraversal(Vector3 movement, Vector3 facing)
        {
            if (!arena.AllowsVillageTraversal || !grounded ||
                prone > .29f || Tea?.Active == true) return false;
            Vector3 direction = Vector3.ProjectOnPlane(
                movement.sqrMagnitude > .12f ? movement : facing,
                Vector3.up
            );
            direction = direction.normalized;
            if (direction.sqrMagnitude < .5f) return false;
            var ladder = WorkshopRoofLadder.Nearby(
                transform.position,
                direction,
                out bool descending
            );
            if (ladder != null)
            {
                Vector3 terminal = descending ? ladder.Lower : ladder.Upper;
                if (!HasTraversalRoom(terminal, 0.83f)) return false;
                traversal = new Traversal
                {
                    Start = transform.position,
                    Near = descending ? ladder.Upper : ladder.Lower,
                    Crest = ladder.Edge,
                    End = terminal,
                    Facing = ladder.Facing,
                    Ladder = ladder,
                    Descending = descending,
                    Duration = Mathf.Clamp(
                        1f + Mathf.Abs(ladder.Upper.y - ladder.Lower.y) * .4f,
                        1.85f,
                        4.30f
                    ),
                };
            }
            else if (!FindVault(direction, out traversal)) return false;
            ExitWallCover();
            CancelSmokeBreak();
            striking = charging = false;
            swing = reload = 0f;
            jumpBuffer = jumpPreparation = groundGrace = 0f;
            horizontal = Vector3.zero;
            grounded = false;
            motor.enabled = false;
            return true;
        }
        private readonly RaycastHit[] vaultHits = new RaycastHit[16];
        /// <summary>
        /// Looks for a vaultable wall ahead. The nearest hit within the body radius plus JumpHeight
        /// at 0.53 m height must carry WorkshopVaultSurface, be near-vertical and be approached
        /// within about 53 degrees. Its top, probed from above 0.17 m inside, must be 0.55 to 1.21
        /// m above the feet. A reverse ray from 1.03 m beyond must find the far face, which limits
        /// wall thickness. Walkable ground at least 0.29 m below the top on the far side, with room
        /// to stand, completes the vault.
        /// </summary>
        private bool FindVault(Vector3 direction, out Traversal next)
        {
            next = default;
            Vector3 origin = transform.position;
            float scale = transform.lossyScale.y;
            float torso = motor.radius * scale;
            Vector3 torsoOrigin = origin + Vector3.up * .53f;
            float reach = torso + JumpHeight;
            RaycastHit barrier = default;
            int hits = Physics.RaycastNonAlloc(
                torsoOrigin,
                direction,
                vaultHits,
                reach,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore
            );
            for (int i = 0; i < hits; i++)
            {
                RaycastHit candidate = vaultHits[i];
                if (candidate.collider == motor ||
                    candidate.distance >= reach) continue;
                reach = candidate.distance;
                barrier = candidate;
            }
            if (barrier.collider == null ||
                barrier.collider.GetComponent<
                    WorkshopVaultSurface
                >() == null ||
                Mathf.Abs(barrier.normal.y) > .32f)
                return false;
            Vector3 inward = -Vector3.ProjectOnPlane(
                barrier.normal,
                Vector3.up
            ).normalized;
            if (Vector3.Dot(inward, direction) < .6f) return false;
            Vector3 face = new Vector3(
                barrier.point.x,
                origin.y,
                barrier.point.z
            );
            Vector3 lowerProbeOrigin = face +
                inward * .17f + Vector3.up * 1.53f;
            if (!barrier.collider.Raycast(
                    new Ray(lowerProbeOrigin, Vector3.down),
                    out RaycastHit floor,
                    1.14f
                ) ||
                floor.normal.y < .43f ||
                floor.point.y - origin.y < .55f ||
                floor.point.y - origin.y > 1.21f)
                return false;
            Vector3 crestProbeOrigin = barrier.point + inward * 1.03f;
            if (!barrier.collider.Raycast(
                    new Ray(crestProbeOrigin, -inward),
                    out RaycastHit crestHit,
                    .99f
                )) return false;
            Vector3 landingProbe = crestHit.point + inward * (
                torso + .26f
            );
            if (!Physics.Raycast(
                    new Vector3(
                        landingProbe.x,
                        floor.point.y + .2f,
                        landingProbe.z
                    ),
                    Vector3.down,
                    out RaycastHit landing,
                    1.79f,
                    Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore
                ) ||
                landing.normal.y < .62f ||
                landing.collider == barrier.collider ||
                landing.collider == motor ||
                floor.point.y - landing.point.y < .29f ||
                !HasTraversalRoom(landing.point, .93f))
                return false;
            // The approach point stands just in front of the face. The crest sits midway between
            // near and far faces at the top height.
            Vector3 near = face -
                inward * (torso + .065f);
            Vector3 crest = new Vector3(
                (face.x + crestHit.point.x) * .5f,
                floor.point.y,
                (face.z + crestHit.point.z) * .5f
            );
            if (!HasTraversalRoom(
                    crest + Vector3.up * .11f,
                    .71f
                )) return false;
            next = new Traversal
            {
                Start = origin,
                Near = near,
                Crest = crest,
                End = landing.point,
                Facing = inward,
                Duration = 1.42f,
            };
            return true;
        }
        /// <summary>
        /// Checks a standing space with a capsule overlap from the feet up to the given height. It
        /// is lifted 4.2 cm so the floor itself is not counted, and its radius is capped at 0.29 m.
        /// </summary>
        private bool HasTraversalRoom(Vector3 feet, float height)
        {
            float radius = Mathf.Min(
                .29f,
                motor.radius * transform.lossyScale.y * .8f
            );
            int hits = Physics.OverlapCapsuleNonAlloc(
                feet + Vector3.up * (radius + .042f),
                feet + Vector3.up *
                    (Mathf.Max(radius, height - radius) + .042f),
                radius,
                traversalObstructions,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore
            );
            for (int i = 0; i < hits; i++)
                if (traversalObstructions[i] != motor) return false;
            return true;
        }
        private readonly Collider[] traversalObstructions =
            new Collider[12];
        /// <summary>
        /// Advances the traversal clock, clamped so progress ends at exactly 1. It turns toward the
        /// obstacle at 630 degrees per second. Limb targets are cleared before the positioner fills
        /// only those used at this phase. During the first 19 percent the view animates walking,
        /// then airborne. The weapon stays hidden until FinishTraversal.
        /// </summary>
        private void AdvanceTraversal(float dt)
        {
            traversal.Age = Mathf.Min(
                traversal.Duration,
                traversal.Age + dt
            );
            float age = TraversalProgress;
            var facing = traversal.Facing;
            transform.rotation = Quaternion.RotateTowards(
                transform.rotation,
                Quaternion.LookRotation(facing),
                dt * 630f
            );
            traversalLeftHand = traversalRightHand = Vector3.zero;
            traversalLeftFoot = traversalRightFoot = Vector3.zero;
            traversalRightKnee = Vector3.zero;
            vaultKneeWeight = 0f;
            vaultLean = 0f;
            Vector3 prior = transform.position;
            float tuck;
            if (traversal.Ladder != null) PositionOnLadder(age, out tuck);
            else PositionOverWall(age, out tuck);
            bool approaching = age < .19f;
            view.SetMotion(
                approaching ? transform.position - prior : Vector3.zero,
                !approaching,
                0,
                0,
                dt,
                tuck,
                default,
                false,
                default,
                arena.Airflow(transform.position),
                default,
                0,
                0
            );
            view.PlaceTraversalFeet(
                traversalLeftFoot,
                traversalRightFoot,
                traversalRightKnee,
                vaultKneeWeight,
                vaultLean
            );
            pose.PlaceTraversalHands(
                traversalLeftHand,
                traversalRightHand,
                traversal.Ladder == null,
                approaching
            );
            if (Held != null) Held.gameObject.SetActive(false);
            if (age >= 1f) FinishTraversal();
        }
        /// <summary>
        /// Four segments by progress. Up to 0.21 walk to the wall. Up to 0.59 climb to a point 0.25
        /// m behind the crest. Up to 0.76 swing over to 0.19 m beyond it. The rest drops to the
        /// landing with a 0.1 m sine hop at mid-descent.
        /// </summary>
        private void PositionOverWall(float phase, out float tuck)
        {
            Vector3 start = traversal.Near;
            Vector3 crest = traversal.Crest;
            Vector3 end = traversal.End;
            Vector3 facing = traversal.Facing;
            Vector3 right = Vector3.Cross(Vector3.up, facing);
            Vector3 probe = crest - facing * .25f -
                Vector3.up * .045f;
            Vector3 overhead = crest + facing * .19f +
                Vector3.up * .092f;
            if (phase < .21f)
                transform.position = Vector3.Lerp(
                    traversal.Start,
                    start,
                    Ease(phase, 0, .21f)
                );
            else if (phase < .59f)
                transform.position = Vector3.Lerp(
                    start,
                    probe,
                    Ease(phase, .21f, .59f)
                );
            else if (phase < .76f)
                transform.position = Vector3.Lerp(
                    probe,
                    overhead,
                    Ease(phase, .59f, .76f)
                );
            else
            {
                float descent = Ease(phase, .76f, 1f);
                Vector3 drop = Vector3.Lerp(
                    overhead,
                    end + Vector3.up * .027f,
                    descent
                );
                transform.position = drop + Vector3.up *
                    (Mathf.Sin(descent * Mathf.PI) * .1f);
            }
            // Knees tuck from 0.24 to 0.52 progress and relax by 32 percent during the final drop.
            tuck = Ease(phase, .24f, .52f) *
                (1f - .32f * Ease(phase, .85f, 1f));
            vaultLean = Ease(phase, .17f, .32f) *
                (1f - Ease(phase, .6f, .84f));
            // The right hand moves from the shoulder onto the crest between 0.14 and 0.25, and
            // lets go between 0.59 and 0.69.
            if (phase > .14f && phase < .69f)
            {
                Vector3 reachTarget = crest + right * .18f -
                    facing * .08f + Vector3.up * .045f;
                Vector3 sourceShoulder = transform.position +
                    right * .29f + facing * .22f +
                    Vector3.up * (StandingHeight * .53f);
                float reachWeight = Ease(
                    phase,
                    .14f,
                    .25f
                ) * (1f - Ease(phase, .59f, .69f));
                traversalRightHand = Vector3.Lerp(
                    sourceShoulder,
                    reachTarget,
                    reachWeight
                );
            }
            // The right foot steps up under the crest first, then the left foot follows later onto
            // the top. The knee weight peaks around the middle of the climb.
            if (phase > .38f && phase < .77f)
            {
                float underCrest = Ease(phase, .38f, .57f);
                traversalRightFoot = Vector3.Lerp(
                    start + right * .18f +
                        Vector3.up * .1f,
                    crest + right * .15f - facing * .35f +
                        Vector3.up * .105f,
                    underCrest
                );
                traversalLeftFoot = Vector3.Lerp(
                    start - right * .15f + Vector3.up * .1f,
                    crest - right * .19f + facing * .18f +
                        Vector3.up * .075f,
                    Ease(phase, .53f, .75f)
                );
                traversalRightKnee = crest + right * .15f -
                    facing * .07f + Vector3.up * .085f;
                vaultKneeWeight = Ease(
                    phase,
                    .43f,
                    .55f
                ) * (1f - Ease(
                    phase,
                    .62f,
                    .73f
                ));
            }
            // From 0.26 on the left hand rides with the body, widening and moving forward as it
            // lands and releases.
            if (phase >= .26f)
            {
                float arrivalHold = Ease(phase, .62f, .82f);
                float release = Ease(phase, .66f, .92f);
                traversalLeftHand = transform.position - right *
                    Mathf.Lerp(.36f, .48f, arrivalHold) +
                    facing * Mathf.Lerp(.14f, .34f, release) +
                    Vector3.up * (
                        StandingHeight * Mathf.Lerp(.61f, .44f, tuck)
                    );
            }
        }

        /// <summary>
        /// The first 15 percent walks onto the ladder. After that, along goes from 0 to 1 bottom to
        /// top, or reversed when descending. The body rises straight up over the Lower point until
        /// along 0.83, then moves across onto Upper over the final 19 percent. At along 0.415 it is
        /// halfway up.
        /// </summary>
        private void PositionOnLadder(float phase, out float tuck)
        {
            var ladder = traversal.Ladder;
            float enter = Ease(phase, 0f, .15f);
            if (phase < .15f)
            {
                transform.position = Vector3.Lerp(
                    traversal.Start,
                    traversal.Near,
                    enter
                );
                tuck = 0f;
                return;
            }
            float climb = Mathf.InverseLerp(.15f, 1f, phase);
            float along = traversal.Descending ? 1f - climb : climb;
            float crest = Ease(along, .81f, 1f);
            const float groundClearance = .83f;
            Vector3 highClearance = new Vector3(
                ladder.Lower.x,
                ladder.Upper.y + .075f,
                ladder.Lower.z
            );
            transform.position = Vector3.Lerp(
                Vector3.Lerp(
                    ladder.Lower,
                    highClearance,
                    Mathf.Clamp01(along / groundClearance)
                ),
                ladder.Upper + Vector3.up * .028f,
                crest
            );
            tuck = .18f + .62f * Ease(
                along,
                .81f,
                .95f
            ) * (1f - Ease(along, .95f, 1f));
            // No limb targets are set right at the bottom or top, so the step on or off uses the
            // normal pose.
            if (along > .94f || along < .028f) return;
            Vector3 right = Vector3.Cross(Vector3.up, ladder.Facing);
            Vector3 edge = ladder.Edge - ladder.Facing * .14f;
            float bodyRise = Mathf.Clamp01(along / groundClearance) * (
                highClearance.y - ladder.Lower.y
            );
            // The sine repeats every 0.56 m of rise, alternating which hand reaches higher and
            // which foot lifts.
            float stroke = Mathf.Sin(
                bodyRise * Mathf.PI / .28f
            );
            float transit = transform.position.y;
            traversalLeftHand = new Vector3(
                edge.x,
                transit + Mathf.Min(
                    .91f * StandingHeight * .66f,
                    highClearance.y - transit + .23f
                ) + stroke * .1f,
                edge.z
            ) - right * .25f;
            traversalRightHand = new Vector3(
                edge.x,
                traversalLeftHand.y - stroke * .2f,
                edge.z
            ) + right * .25f;
            traversalLeftFoot = new Vector3(
                edge.x,
                transit + .095f +
                    Mathf.Max(0f, -stroke) * .22f,
                edge.z
            ) - right * .17f;
            traversalRightFoot = new Vector3(
                edge.x,
                transit + .095f +
                    Mathf.Max(0f, stroke) * .22f,
                edge.z
            ) + right * .17f;
        }

        /// <summary>
        /// Ends a traversal early or at completion. Contacts are cleared and the weapon is shown
        /// again. A living fighter resumes crouched, at 0.72 after a vault or 0.24 after a ladder,
        /// so the capsule starts short. The controller is then re-enabled as grounded.
        /// </summary>
        private void FinishTraversal()
        {
            if (!IsTraversing) return;
            bool vault = traversal.Ladder == null;
            traversal = default;
            traversalRightHand = traversalLeftHand = Vector3.zero;
            traversalRightFoot = traversalLeftFoot = Vector3.zero;
            traversalRightKnee = Vector3.zero;
            vaultKneeWeight = vaultLean = 0f;
            if (Held != null) Held.gameObject.SetActive(true);
            if (!Alive) return;
            duck = vault ? .72f : .24f;
            FitCapsule(bodyHeight - .35f * duck);
            motor.enabled = true;
            grounded = true;
            vertical = 0f;
        }
        /// <summary>
        /// Smoothed 0 to 1 ramp from a to b, clamped outside that range.
        /// </summary>
        private static float Ease(float value, float a, float b) =>
            Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, value));

        /// <summary>
        /// Online snapshot. Yaw is reported from -180 to 180. The moving value is 2 above walk
        /// speed, 1 above about 0.22 m/s, and 0 otherwise.
        /// </summary>
        internal WorkshopArmoryArena.OnlinePosition CaptureOnlinePosition()
        {
            var position = transform.position;
            return new WorkshopArmoryArena.OnlinePosition
            {
                x = position.x,
                y = position.y,
                z = position.z,
                yaw = Mathf.DeltaAngle(
                    0, transform.eulerAngles.y
                ),
                moving = horizontal.sqrMagnitude > WalkSpeed * WalkSpeed ? 2
                    : horizontal.sqrMagnitude > .05f ? 1 : 0,
            };
        }
        /// <summary>
        /// Adds health, tool, inventory, mana, ammo, scope and action bits to the position.
        /// RenderOnline decodes bits 1, 2, 4, 8, 16, 32 and 128.
        /// </summary>
        internal WorkshopArmoryArena.OnlineActor CaptureOnlineActor()
        {
            var position = CaptureOnlinePosition();
            return new WorkshopArmoryArena.OnlineActor
            {
                x = position.x, y = position.y, z = position.z,
                yaw = position.yaw, moving = position.moving,
                health = Health,
                tool = (int)Slot,
                style = (int)WeaponStyle,
                owned = inventoryMask,
                mana = Mana,
                toros = DrivenToros,
                action =
                    (Grounded ? 1 : 0) | (Attacking ? 2 : 0) |
                    (IsCrouching ? 4 : 0) | (prone > .28f ? 8 : 0) |
                    (aim > .4f ? 16 : 0) | (CoffeeProtected ? 32 : 0) |
                    (IsTraversing ? 64 : 0) | (charging ? 128 : 0),
                item = LootedName ?? string.Empty,
                magazines = magazines,
                reserves = reserves,
                scope_owned = HasScope,
                scope_tool = (int)scopedRifle,
                rifle_aiming = Alive && !CoffeeProtected &&
                    RifleAimPoint != null,
                aim_target = RifleAimPoint ?? default
            };
        }
        /// <summary>
        /// Returns a fighter to local simulation. The controller comes back only when alive and not
        /// seated.
        /// </summary>
        internal void EnableOnlineSimulation()
        {
            remoteCoffeeSeated = false;
            if (Alive && !CoffeeProtected) motor.enabled = true;
        }
        /// <summary>
        /// Replays a remote fighter from a snapshot. It snaps when asked or when more than 5 m
        /// away. Otherwise it closes 1 - exp(-16 dt) of the gap: about 23 percent at 16 ms. The
        /// controller stays disabled and the horizontal velocity comes from the displacement, so
        /// animation and step cues follow the replayed motion.
        /// </summary>
        internal void RenderOnline(
            WorkshopArmoryArena.OnlinePosition p,
            float dt,
            bool snap = false,
            CoffeeOkeyTable coffeeTable = null
        )
        {
            if (p == null)
                return;
            Vector3 before = transform.position;
            float amount = snap || (
                    p.Feet - before
                ).sqrMagnitude > 25f
                ? 1f
                : 1f - Mathf.Exp(-dt * 16f);
            motor.enabled = false;
            transform.SetPositionAndRotation(
                Vector3.Lerp(before, p.Feet, amount),
                Quaternion.Slerp(
                    transform.rotation,
                    Quaternion.Euler(0f, p.yaw, 0f),
                    amount
                )
            );
            Vector3 step = transform.position - before;
            horizontal = Vector3.ProjectOnPlane(step, Vector3.up) /
                Mathf.Max(dt, .001f);
            bool seated = false; RifleAimPoint = null;
            if (p is WorkshopArmoryArena.OnlineActor actor)
            {
                Health = actor.health;
                SetTorosRider(actor.toros);
                Mana = Mathf.Clamp(
                    actor.mana,
                    0,
                    MaxMana
                );
                grounded = (actor.action & 1) != 0;
                striking = (actor.action & 2) != 0;
                // Flags map to fixed blends, so remote crouch, prone and aim poses look alike on
                // every client.
                duck = (actor.action & 4) != 0 ? .9f : 0;
                prone = (actor.action & 8) != 0 ? .9f : 0;
                aim = (actor.action & 16) != 0 ? .8f : 0;
                seated = (actor.action & 32) != 0;
                charging = (actor.action & 128) != 0;
                if (Alive && !seated && actor.rifle_aiming)
                {
                    RifleAimPoint = actor.aim_target;
                    aim = 1f;
                }
                if (actor.magazines != null)
                    Array.Copy(
                        actor.magazines,
                        magazines,
                        Math.Min(
                            actor.magazines.Length,
                            magazines.Length
                        )
                    );
                if (actor.reserves != null)
                    Array.Copy(
                        actor.reserves,
                        reserves,
                        Math.Min(
                            actor.reserves.Length,
                            reserves.Length
                        )
                    );
                bool scopeChanged = HasScope != actor.scope_owned ||
                    scopedRifle != (ArmoryTool)actor.scope_tool;
                HasScope = actor.scope_owned;
                scopedRifle = (ArmoryTool)actor.scope_tool;
                inventoryMask = actor.owned;
                var displayed = (ArmoryTool)actor.tool;
                // Loot with no local model is shown as its reported style if that indexes a weapon
                // slot, otherwise as fists.
                if (displayed == ArmoryTool.Looted &&
                    lootedGear == null)
                    displayed = actor.style >= 0 &&
                        actor.style < weapons.Length
                        ? (ArmoryTool)actor.style
                        : ArmoryTool.Fists;
                // The shown tool may not be in the local inventory, so its bit is added for
                // Equip's ownership check and the reported mask is restored afterwards.
                if (displayed != Slot &&
                    Enum.IsDefined(typeof(ArmoryTool), displayed))
                {
                    int reportedMask = inventoryMask;
                    if ((int)displayed < weapons.Length)
                        inventoryMask |= 1 << (int)displayed;
                    Equip(displayed);
                    inventoryMask = reportedMask;
                }
                if (scopeChanged) UpdateScopeVisual();
            }
            else grounded = true;
            // The swing is replayed locally. Overhead styles loop once per weapon Cycle, and
            // others loop through 0 to 0.84 at 2.075 per second.
            if (!striking) swing = 0;
            else if (RuralArmory.IsOverhead(WeaponStyle))
                swing = Mathf.Repeat(swing + dt / Weapon.Cycle, 1f);
            else swing = Mathf.Repeat(
                swing + dt * 2.075f,
                .84f
            );
            view.SetMotion(
                Alive && !seated ? step : Vector3.zero,
                !Grounded,
                0,
                0,
                dt,
                duck,
                default,
                false,
                default,
                default,
                default,
                p.moving == 2 ? .82f : 0,
                prone
            );
            remoteCoffeeSeated = seated;
            // Seated remotes use the reported chair when a table is given, otherwise generic chair
            // hands. A living remote shows its weapon. A dead remote is tipped 83 degrees and
            // raised 0.25 m, with no ragdoll.
            if (seated)
            {
                view.SitAtCoffee(1f);
                if (coffeeTable != null &&
                    p is WorkshopArmoryArena.OnlineActor seatedActor)
                    coffeeTable.PlaceHands(
                        transform,
                        seatedActor.coffee_seat,
                        1f,
                        out coffeeLeft,
                        out coffeeRight
                    );
                else
                    CoffeeOkeyTable.ChairHands(
                        transform,
                        1f,
                        out coffeeLeft,
                        out coffeeRight
                    );
                pose.PlaceCoffeeHands(coffeeLeft, coffeeRight);
                if (Held != null) Held.gameObject.SetActive(false);
            }
            else if (Alive)
            {
                view.transform.SetLocalPositionAndRotation(
                    viewRestPosition,
                    viewRestRotation
                );
                if (Held != null) Held.gameObject.SetActive(true);
                ShowWeapon(
                    swing,
                    0f,
                    aim,
                    0f,
                    Mathf.Clamp01(horizontal.magnitude / WalkSpeed),
                    p.moving == 2 ? .82f : 0f,
                    prone,
                    RifleAimPoint
                );
            }
            else
            {
                var descent = Quaternion.AngleAxis(83f, Vector3.forward);
                view.transform.SetLocalPositionAndRotation(
                    viewRestPosition + Vector3.up * 0.25f,
                    descent * viewRestRotation
                );
                if (Held != null) Held.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Fists here means the scope is mounted on no rifle.
        /// </summary>
        private ArmoryTool scopedRifle = ArmoryTool.Fists;
        internal bool HasScope { get; private set; }
        internal bool ScopeMounted =>
            HasScope && Slot == scopedRifle &&
            RuralArmory.IsRifle(Slot);

        /// <summary>
        /// Picking up any tool also grants the arena's personal starting tool for this fighter, if
        /// it names one.
        /// </summary>
        private void GrantPersonalTool(ArmoryTool collected)
        {
            if (!RuralArmory.IsTool(collected)) return;
            var starting = arena.PersonalStartingTool(this);
            if (starting != null)
                inventoryMask |= 1 << (int)starting.Value;
        }

        /// <summary>
        /// Mounts the owned scope on the rifle in hand, or unmounts it if already mounted there.
        /// </summary>
        internal void ToggleScope()
        {
            if (!Alive || !HasScope ||
                !RuralArmory.IsRifle(Slot)) return;
            scopedRifle = ScopeMounted ? ArmoryTool.Fists : Slot;
            UpdateScopeVisual();
        }

        private WorkshopArmoryWeapon scopeVisual;
        /// <summary>
        /// A single scope model is cloned lazily from the Durbun template and parented to the held
        /// rifle at a fixed offset. When not mounted it is hidden and moved back under the fighter,
        /// so it does not stay inside a held model that is later hidden or destroyed.
        /// </summary>
        private void UpdateScopeVisual()
        {
            if (!ScopeMounted || Held == null)
            {
                if (scopeVisual != null)
                {
                    scopeVisual.gameObject.SetActive(false);
                    scopeVisual.transform.SetParent(transform, false);
                }
                return;
            }
            if (scopeVisual == null)
                scopeVisual = Instantiate(
                    weapons[(int)ArmoryTool.Durbun],
                    transform,
                    false
                );
            var visual = scopeVisual.transform;
            visual.SetParent(Held.transform, false);
            visual.SetLocalPositionAndRotation(
                new Vector3(.000f, .188f, .125f),
                Quaternion.identity
            );
            scopeVisual.gameObject.SetActive(true);
        }
        private void ResetScope()
        {
            HasScope = false;
            scopedRifle = ArmoryTool.Fists;
            UpdateScopeVisual();
        }

        /// <summary>
        /// Places a fighter on the team podium unarmed and held still, with the controller
        /// disabled.
        /// </summary>
        internal void PoseAtTeamPodium(
            Vector3 position,
            Quaternion heading
        )
        {
            RespawnForTeam(position, heading);
            remoteCoffeeSeated = false;
            grounded = true;
            motor.enabled = false;
        }

        /// <summary>
        /// A break lasts 2.25 s and heals 18. A successful heal locks out the next break for 24 s.
        /// </summary>
        private const float SmokeBreakDuration = 2.25f;
        private const float SmokeBreakCooldown = 24f;
        private const float SmokeBreakRecovery = 18f;
        private WorkshopTobacco tobacco;
        private float smokeBreakAge = -1f;
        private float smokeBreakReadyAt;
        /// <summary>
        /// Each renderer paired with its previous forceRenderingOff value, so leaving a vehicle
        /// restores exactly what was hidden before.
        /// </summary>
        private readonly List<(Renderer renderer, bool hidden)> torosAvatar =
            new();
        internal int DrivenToros { get; private set; } = -1;

        internal bool SmokeBreakActive => smokeBreakAge >= 0;
        /// <summary>
        /// Text for fighters with tobacco, null otherwise or when dead. It shows the remaining
        /// break seconds (at least 1), the lockout seconds, or a full-health or ready message.
        /// </summary>
        internal string SmokeBreakHud
        {
            get
            {
                if (tobacco == null || !Alive) return null;
                if (SmokeBreakActive)
                    return $"H   BİRİNCİ molası · {Mathf.Max(1, Mathf.CeilToInt(SmokeBreakDuration - smokeBreakAge))} sn";
                float remaining = smokeBreakReadyAt - Time.time;
                return remaining > 0f
                    ? $"H   BİRİNCİ molası · {Mathf.CeilToInt(remaining)} sn"
                    : Health >= 100f
                        ? "H   BİRİNCİ molası · Can dolu"
                        : "H   BİRİNCİ molası · +18 can";
            }
        }

        /// <summary>
        /// Starts a break only when standing still on the ground (under 0.21 m/s), hurt, off
        /// lockout and not crouching, attacking, reloading or in tea.
        /// </summary>
        internal bool TrySmokeBreak()
        {
            if (tobacco == null || !Alive || !Grounded || IsCrouching ||
                Attacking || Reloading || Tea?.Active == true ||
                Health >= 100f || SmokeBreakActive ||
                Time.time < smokeBreakReadyAt ||
                horizontal.sqrMagnitude > 0.044100f)
                return false;
            smokeBreakAge = 0f;
            return true;
        }

        /// <summary>
        /// Only two specific roster names get tobacco. The first also sets the driver flag, which
        /// WorkshopTobacco later reports as Permanent. The lips point is a fixed offset from the
        /// head in fighter space.
        /// </summary>
        private void LoadTobacco()
        {
            bool driver = RosterName == "Traktörcü Şaban";
            if (!driver && RosterName != "Kebapçı Fiko") return;
            tobacco = new WorkshopTobacco(transform, driver);
            Vector3 lips = pose.Head.position -
                transform.right * .055f +
                transform.up * .066f +
                transform.forward * .153f;
            tobacco.Bind(
                pose.Head,
                lips,
                Quaternion.LookRotation(
                    transform.TransformDirection(LipDirection(driver)),
                    transform.up
                )
            );
        }

        /// <summary>
        /// After a roster model attaches, the tobacco is moved to that model's jaw bone, found by
        /// name among all descendants including inactive ones. The lips offset is fixed per variant
        /// in model space. It does nothing if the model or jaw cannot be found.
        /// </summary>
        private void BindTobacco(string modelName)
        {
            if (tobacco == null) return;
            var modelTransform = transform.Find(modelName + " · Karakter modeli");
            if (modelTransform == null) return;
            Transform jaw = null;
            foreach (Transform candidate in
                     modelTransform.GetComponentsInChildren<Transform>(true))
            {
                if (candidate.name != "Jaw") continue;
                jaw = candidate;
                break;
            }
            if (jaw == null) return;
            bool driver = tobacco.Permanent;
            Vector3 localPosition = driver
                ? new Vector3(-.062f, 1.555f, .211f)
                : new Vector3(-.077f, 1.458f, .075f);
            tobacco.Bind(
                jaw,
                modelTransform.TransformPoint(localPosition),
                Quaternion.LookRotation(
                    modelTransform.TransformDirection(LipDirection(driver)),
                    modelTransform.up
                )
            );
        }

        private static Vector3 LipDirection(bool driver) => driver
            ? new Vector3(-.76f, -.1f, .64f)
            : new Vector3(-.82f, -.055f, .57f);

        private void ResetTobacco()
        {
            smokeBreakAge = -1f;
            smokeBreakReadyAt = 0f;
            tobacco?.Clear();
        }

        private void CancelSmokeBreak() => smokeBreakAge = -1f;

        /// <summary>
        /// Any input or leaving the ground cancels the break without healing. A completed break
        /// heals 18. Only an actual heal starts the 24 s lockout and shows the notice, so finishing
        /// at full health costs nothing.
        /// </summary>
        private void TickSmokeBreak(bool interrupted, float dt)
        {
            if (!SmokeBreakActive) return;
            if (interrupted || !Grounded)
            {
                CancelSmokeBreak();
                return;
            }
            smokeBreakAge += dt;
            if (smokeBreakAge < SmokeBreakDuration) return;
            CancelSmokeBreak();
            float before = Health;
            if (!RestoreHealth(SmokeBreakRecovery)) return;
            smokeBreakReadyAt = Time.time + SmokeBreakCooldown;
            arena.ShowSignatureNotice(
                this,
                $"BİRİNCİ +{Mathf.CeilToInt(Health - before)}",
                new Color(1f, .82f, .52f)
            );
        }

        /// <summary>
        /// The head tilts slightly down and sideways with a weight that rises from 0 to 1 and back
        /// over the break, on top of this frame's animated rotation.
        /// </summary>
        private void PoseSmokeBreak()
        {
            if (!SmokeBreakActive) return;
            float weight = Mathf.Sin(
                Mathf.PI * Mathf.Clamp01(smokeBreakAge / SmokeBreakDuration)
            );
            var head = pose.Head;
            Vector3 localRight = head.parent.InverseTransformDirection(
                transform.right
            );
            Vector3 localForward = head.parent.InverseTransformDirection(
                transform.forward
            );
            head.localRotation = Quaternion.AngleAxis(
                -5.5f * weight,
                localRight
            ) * Quaternion.AngleAxis(
                3.1f * weight,
                localForward
            ) * head.localRotation;
        }

        private void LateTobacco()
        {
            tobacco?.Render(
                Alive,
                SmokeBreakActive,
                smokeBreakAge,
                arena.Airflow(transform.position),
                Time.deltaTime
            );
        }

        /// <summary>
        /// Seats the fighter in a vehicle. Cover, smoke break and actions stop, the controller is
        /// disabled and all renderers are hidden.
        /// </summary>
        internal void EnterToros(int index, Transform car)
        {
            ExitWallCover();
            CancelSmokeBreak();
            horizontal = Vector3.zero;
            vertical = 0f;
            striking = charging = false;
            motor.enabled = false;
            SetTorosRider(index);
            PlaceTorosRider(car);
        }

        /// <summary>
        /// Fixed seat offset in the vehicle's local space. It is called again each frame the
        /// vehicle moves.
        /// </summary>
        internal void PlaceTorosRider(Transform car)
        {
            transform.SetPositionAndRotation(
                car.TransformPoint(-.35f, .24f, .37f),
                car.rotation
            );
        }

        /// <summary>
        /// Puts the fighter at the exit point and restores visibility. The controller returns only
        /// when alive.
        /// </summary>
        internal void ExitToros(Vector3 position, Quaternion rotation)
        {
            SetTorosRider(-1);
            transform.SetPositionAndRotation(position, rotation);
            motor.enabled = Alive;
        }

        /// <summary>
        /// Restores the previous hide flags, then for a valid index records and hides every child
        /// renderer, inactive ones included. Repeating the same index does nothing, so flags are
        /// never recorded twice.
        /// </summary>
        private void SetTorosRider(int index)
        {
            if (index == DrivenToros) return;
            foreach (var original in torosAvatar)
                if (original.renderer != null)
                    original.renderer.forceRenderingOff = original.hidden;
            torosAvatar.Clear();
            DrivenToros = index;
            if (index < 0) return;
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                torosAvatar.Add((renderer, renderer.forceRenderingOff));
                renderer.forceRenderingOff = true;
            }
        }

        internal const float WallCoverSpeed = .95f;
        private const float ProbeHeight = .59f;
        private const float ProbeWidth = .19f;
        internal Vector3 WallCoverFacing { get; private set; }
        internal bool InWallCover => Alive && WallCoverFacing.sqrMagnitude > .5f;
        internal bool LowWallCover => InWallCover && wallCoverLow;

        /// <summary>
        /// Called each frame with the player's move and crouch, which it may rewrite. Cover ends on
        /// interrupt, death, leaving the ground, tea or a second toggle. A toggle enters cover only
        /// if a wall is found. Moving away from the wall, or the wall face disappearing, also
        /// exits. Returns true while in cover.
        /// </summary>
        internal bool UpdateWallCover(
            bool toggle,
            bool interrupt,
            Vector3 cameraForward,
            ref Vector3 travel,
            ref bool crouch
        )
        {
            if (interrupt || !Alive || !grounded ||
                Tea?.Active == true ||
                toggle && InWallCover)
            {
                ExitWallCover();
                return false;
            }
            if (toggle)
            {
                if (!FindCoverWall(cameraForward, out Vector3 found))
                    return false;
                WallCoverFacing = found;
                CancelSmokeBreak();
            }
            if (!InWallCover) return false;
            Vector3 normal = WallCoverFacing;
            float radius = motor.radius;
            Vector3 origin = transform.position + Vector3.up * ProbeHeight;
            float range = radius + .59f;
            if (Vector3.Dot(travel, normal) > .47f ||
                !FindWallFace(origin, -normal, range, out RaycastHit face, normal))
            {
                ExitWallCover();
                return false;
            }
            // The cover counts as low when a ray at 78 percent of body height misses or hits a
            // different face. That forces crouch.
            wallCoverLow = !WallRay(
                    transform.position +
                        Vector3.up * (bodyHeight * .78f),
                    -normal,
                    range,
                    out RaycastHit highFace
                ) || !MatchesFace(face, highFace, normal);
            crouch |= wallCoverLow;
            // Pulls the fighter toward a resting distance of radius plus 0.11 m from the face, or
            // 0.065 m when low. For example, standing 0.6 m out with a 0.29 m radius gives (0.4 -
            // 0.6) × 3.5 = -0.7, pulling toward the wall. Movement along the wall is kept.
            float backOffset = radius + (wallCoverLow ? .065f : .11f);
            float stance = Vector3.Dot(transform.position - face.point, normal);
            float assist = Mathf.Clamp(
                (backOffset - stance) * 3.5f,
                -0.86f,
                .58f
            );
            travel = Vector3.ClampMagnitude(
                Vector3.ProjectOnPlane(travel, normal) +
                    normal * assist,
                1f
            );
            // Readiness is 1 within 0.08 m of the resting distance and 0 beyond 0.44 m. It drives
            // the cover pose blend.
            float ready = Mathf.InverseLerp(
                .44f,
                .08f,
                Mathf.Abs(backOffset - stance)
            );
            view.SetWallCover(normal, ready, wallCoverLow, false);
            return true;
        }

        /// <summary>
        /// Clears cover and the view's cover pose. It does nothing when not in cover, so it is
        /// cheap to call from reset paths.
        /// </summary>
        internal void ExitWallCover()
        {
            if (WallCoverFacing == Vector3.zero) return;
            WallCoverFacing = Vector3.zero;
            wallCoverLow = false;
            view.SetWallCover(Vector3.zero, 0f, false, false);
        }

        private readonly RaycastHit[] wallHits = new RaycastHit[12];
        private bool wallCoverLow;

        /// <summary>
        /// Probes eight directions 45 degrees apart, starting from the camera's forward. Each
        /// confirmed wall face shortens the range, so the nearest one wins.
        /// </summary>
        private bool FindCoverWall(Vector3 forward, out Vector3 wall)
        {
            Vector3 center = transform.position +
                Vector3.up * ProbeHeight;
            float range = motor.radius + .52f;
            wall = Vector3.zero;
            for (int step = 0; step < 8; step++)
            {
                Vector3 aim = Quaternion.AngleAxis(
                    step * 45f,
                    Vector3.up
                ) * forward;
                if (!WallRay(
                        center,
                        aim,
                        range,
                        out RaycastHit hit
                    )) continue;
                Vector3 normal = Vector3.ProjectOnPlane(
                    hit.normal,
                    Vector3.up
                ).normalized;
                // Distance to the hit along the wall normal plus 0.08 m, so the face check reaches
                // the same wall straight on.
                float depth = Vector3.Dot(center - hit.point, normal) + .08f;
                if (!FindWallFace(
                        center,
                        -normal,
                        depth,
                        out RaycastHit face,
                        normal
                    )) continue;
                range = face.distance;
                wall = normal;
            }
            return wall != Vector3.zero;
        }

        /// <summary>
        /// A usable face needs a centre hit and two side hits 0.19 m either way, all within about
        /// 21 degrees of the normal and 0.1 m of the same plane. That means a flat wall at least
        /// 0.38 m wide.
        /// </summary>
        private bool FindWallFace(
            Vector3 origin,
            Vector3 direction,
            float range,
            out RaycastHit center,
            Vector3 normal
        )
        {
            Vector3 side = Vector3.Cross(Vector3.up, normal) * ProbeWidth;
            return WallRay(
                origin,
                direction,
                range,
                out center
            ) && Vector3.Dot(center.normal, normal) > .93f &&
                   WallRay(
                       origin + side,
                       direction,
                       range,
                       out RaycastHit left
                   ) &&
                   MatchesFace(center, left, normal) &&
                   WallRay(
                       origin - side,
                       direction,
                       range,
                       out RaycastHit right
                   ) &&
                   MatchesFace(center, right, normal);
        }

        private static bool MatchesFace(
            RaycastHit first,
            RaycastHit second,
            Vector3 normal
        ) =>
            Vector3.Dot(second.normal, normal) > .93f &&
            Mathf.Abs(Vector3.Dot(
                second.point - first.point,
                normal
            )) < .1f;

        /// <summary>
        /// Returns the nearest hit that is a static box or mesh collider other than the fighter
        /// itself, is not the named boundary object, is near-vertical, and faces back along the
        /// ray.
        /// </summary>
        private bool WallRay(
            Vector3 origin,
            Vector3 direction,
            float range,
            out RaycastHit wall
        )
        {
            wall = default;
            float nearest = range;
            int hits = Physics.RaycastNonAlloc(
                origin,
                direction,
                wallHits,
                range,
                Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore
            );
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = wallHits[i];
                if (hit.distance >= nearest || hit.collider == motor ||
                    hit.collider.attachedRigidbody != null ||
                    hit.collider is not (BoxCollider or MeshCollider) ||
                    hit.collider.gameObject.name == "Saha sınırı" ||
                    Mathf.Abs(hit.normal.y) > .22f ||
                    Vector3.Dot(hit.normal, -direction) < .57f)
                    continue;
                wall = hit;
                nearest = hit.distance;
            }
            return wall.collider != null;
        }
    }
}
