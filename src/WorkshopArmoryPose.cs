/*
 * Poses a rigged character so its hands hold an equipped item, form fists, grip traversal targets
 * or reach for coffee-table targets, all by rotating bones directly. Place builds a body-local
 * grip position and rotation from the slot, spec, gait and attack inputs, places the item there,
 * then solves the right arm onto the grip and the left arm onto a support point or a planted
 * free-hand pose. A WorkshopGripReach, from the roster when present or from the arms' own reach
 * spheres, corrects hand misses; local searches over foregrip slides, alternative grips and rifle
 * fits keep the lowest-cost candidate. Twist stacks onto current bone rotations, while Arm.Reach
 * resets its bones to rest before each solve. Every public pose entry point clears the coffee lean
 * first.
 */
using UnityEngine;
using System.Linq;

namespace TorbeDor.Workshop
{
    /// <summary>
    /// Bone references and rest values are captured once in the constructor. Each frame, one of
    /// Place, PlaceFists, PlaceTraversalHands or PlaceCoffeeHands overwrites the arm and finger
    /// bones and reports its results through Grips, FreeHandWeight and contactError.
    /// </summary>
    internal sealed class WorkshopArmoryPose
    {
        /// <summary>
        /// shoulder is the right upper-arm bone. It sets the right-hand reach direction and the
        /// rifle shoulder-pocket height.
        /// </summary>
        private readonly Transform body, shoulder, hips;
        private readonly WorkshopModelView model;
        private readonly Arm right, left;
        private readonly CoffeeOkeyHandRig coffeeLeft, coffeeRight;
        private readonly Transform[] rightFingers, leftFingers;
        /// <summary>
        /// Rest local rotations of the finger bones. Finger curls multiply onto these, so curl
        /// angles never accumulate between frames.
        /// </summary>
        private readonly Quaternion[] fingerHome, supportHome;
        /// <summary>
        /// The body's forward direction at construction, expressed in each finger's local space.
        /// Each finger curls about this axis.
        /// </summary>
        private readonly Vector3[] fingerAxes, supportAxes;
        /// <summary>
        /// Chooses between two bone-name layouts and two sets of tuning constants. When false, the
        /// finger arrays are empty and the coffee rigs stay null.
        /// </summary>
        private readonly bool dayi;
        private readonly Transform spine, waist;
        /// <summary>
        /// hipsHome is the hips' height in body space at construction. The dip values below are the
        /// current height minus it.
        /// </summary>
        private readonly float hipsHome, bodyRadius;
        private readonly Quaternion coffeeWaistRest;
        /// <summary>
        /// Set when PlaceCoffeeHands twists the waist. ClearCoffeeLean uses it to restore the waist
        /// only after a lean has been applied.
        /// </summary>
        private bool coffeeLeaning;
        /// <summary>
        /// The right palm contact minus its target, from the most recent right-arm Reach.
        /// </summary>
        private Vector3 contactError;
        /// <summary>
        /// Candidate grips for reseat, tried in this order. Yaw and Pitch are degrees about body up
        /// and body right, and Shift moves the hand along body right. Rifles skip the four entries
        /// with |Yaw| above 43.
        /// </summary>
        private static readonly (float Yaw, float Pitch, float Shift)[] AlternativeGrips =
        {
            (-22f, 0f, 0f), (22f, 0f, 0f), (-43f, 0f, 0f), (39f, 0f, 0f),
            (-21f, 21f, 0f), (-34f, -22f, .08f), (15f, 25f, .07f), (-43f, 27f, .1f),
            (-50f, -13f, .11f), (32f, 32f, -.07f), (-62f, 10f, .07f), (33f, -28f, 0f),
            (-24f, 49f, .102f), (-72f, 34f, .07f), (45f, 43f, -.065f), (-36f, -34f, .16f)
        };

        internal Transform Head { get; }
        internal Vector3 BodyCenter => hips.position;
        internal Vector3 FistPoint => right.Contact;
        internal float GripError => contactError.magnitude;
        /// <summary>
        /// Filled at the end of Place. PlaceFists and PlaceCoffeeHands reset it to default.
        /// </summary>
        internal WorkshopGripTargets Grips { get; private set; }
        internal float FreeHandWeight { get; private set; }

        internal WorkshopArmoryPose(Transform body, WorkshopModelView model, bool dayi, float bodyRadius)
        {
            this.body = body; this.model = model; this.dayi = dayi; this.bodyRadius = bodyRadius;
            // Indexes every child transform by name, inactive ones included. bone() uses Single,
            // so a missing or duplicated bone name throws during construction.
            ILookup<string, Transform> bones = model.GetComponentsInChildren<Transform>(true).ToLookup(t => t.name);
            Transform bone(string name) => bones[name].Single();
            // Produces 15 bones in digit order Thumb, Index, Middle, Ring, Little with joints 01
            // to 03, for example "Index.02.R". Index 0 is the thumb base, 3 the index base, 6 the
            // middle base, 9 the ring base and 12 the little base. finger % 3 == 0 therefore picks
            // each digit's first joint.
            Transform[] fingers(string side) => new[] { "Thumb", "Index", "Middle", "Ring", "Little" }.SelectMany(
                digit => Enumerable.Range(1, 3), (digit, joint) => bone($"{digit}.{joint:00}.{side}")).ToArray();
            Head = bone("Head");
            spine = bone(dayi ? "Chest" : "Spine2");
            waist = bone(dayi ? "Spine" : "Spine1");
            // Captured before any twist. ClearCoffeeLean restores the waist to this rotation.
            coffeeWaistRest = waist.localRotation;
            hips = bone(dayi ? "Pelvis" : "Hips");
            hipsHome = body.InverseTransformPoint(hips.position).y;
            if (dayi)
            {
                shoulder = bone("UpperArm.R");
                Transform rightHand = bone("Hand.R");
                // The right palm contact is given directly in hand-local space. The final argument
                // is the arm's Side: 1 for right, -1 for left.
                right = new Arm(shoulder, bone("Forearm.R"), rightHand, new(.0478f, .0788f, .0036f), 1f);
                Transform leftHand = bone("Hand.L");
                left = new Arm(bone("UpperArm.L"), bone("Forearm.L"), leftHand,
                    leftHand.InverseTransformVector(body.TransformDirection(new(.027f, -.067f, .051f))), -1f);
                rightFingers = fingers("R");
                leftFingers = fingers("L");
            }
            else
            {
                shoulder = bone("EquipRUpper");
                Transform rightHand = bone("EquipRPalm");
                // On this layout the palm contact is a body-space point converted into the palm
                // bone's local space at construction.
                right = new Arm(shoulder, bone("EquipRLower"), rightHand,
                    rightHand.InverseTransformPoint(body.TransformPoint(new(.169f, .822f, .357f))), 1f);
                Transform leftHand = bone("EquipLPalm");
                left = new Arm(bone("EquipLUpper"), bone("EquipLLower"), leftHand,
                    leftHand.InverseTransformPoint(body.TransformPoint(new(-.343f, .901f, .363f))), -1f);
                // With empty finger arrays, every finger loop does nothing and BindFreeHand falls
                // back to WorkshopHandFrame.FromDirection.
                rightFingers = new Transform[0]; leftFingers = new Transform[0];
            }
            fingerHome = rightFingers.Select(finger => finger.localRotation).ToArray();
            fingerAxes = rightFingers.Select(finger => finger.InverseTransformDirection(body.forward)).ToArray();
            supportHome = leftFingers.Select(finger => finger.localRotation).ToArray();
            supportAxes = leftFingers.Select(finger => finger.InverseTransformDirection(body.forward)).ToArray();
            // The hand span is the thumb base minus the little-finger base on the finger rig, and
            // body up otherwise. Reach later rolls the hand so this span lines up with the grip
            // axis.
            right.BindHandSpan(dayi ? rightFingers[0].position - rightFingers[12].position : body.up);
            left.BindHandSpan(dayi ? leftFingers[0].position - leftFingers[12].position : body.up);
            right.BindFreeHand(rightFingers, body); left.BindFreeHand(leftFingers, body);
            if (dayi)
            {
                Transform leftHand = bone("Hand.L"), rightHand = bone("Hand.R");
                // The coffee rigs exist only on the finger rig. Elsewhere they stay null and
                // ReachCoffee falls back to a plain Reach.
                coffeeLeft = new(leftHand, bone, "L", leftHand.InverseTransformDirection(body.forward));
                coffeeRight = new(rightHand, bone, "R", rightHand.InverseTransformDirection(body.forward));
            }
        }

        /// <summary>
        /// phase drives attack timing through windows between 0 and 1; aim, reload, recoil, carry,
        /// sprint and crawl act as blend weights. The steps run in order: twist the spine, choose a
        /// local grip pose, add gait sway and run offsets, blend toward crawl, place the item,
        /// solve the arms, correct misses and clearance, optionally reseat or fit a rifle, re-solve
        /// arms that moved, then curl the fingers. A null weapon returns right after clearing the
        /// coffee lean, leaving Grips from the previous call.
        /// </summary>
        internal void Place(WorkshopArmoryWeapon weapon, ArmoryTool slot, ArmoryWeapon spec, float phase,
            float aim, float recoil, float reload, float pitch, float sawSide, float carry, float sprint, float crawl,
            WorkshopRosterModel roster, bool airborne, bool groundFeet,
            Vector3? rifleTarget = null, bool shot = false)
        {
            ClearCoffeeLean();
            if (weapon == null) return;
            Transform item = weapon.transform;
            // Because && binds tighter than ||, swordAttack means a Knife, or a Signature item
            // that is not the staff.
            bool staffAttack = slot == ArmoryTool.Signature && spec.Name == WorkshopSignature.ShepherdStaff;
            bool swordAttack = slot == ArmoryTool.Knife || slot == ArmoryTool.Signature && !staffAttack;
            bool blade = RuralArmory.IsTool(slot) && spec.Melee;
            bool thrustAttack = RuralArmory.IsThrust(slot);
            bool overheadTool = RuralArmory.IsOverhead(slot);
            // The thrust envelope is nonzero only for thrust and overhead slots. It multiplies a
            // rise over phase 0 to .23 by a fall over .65 to 1.
            float thrust = thrustAttack || overheadTool
                ? WorkshopAttackMotion.Ease(0f, .23f, phase) * (1f - WorkshopAttackMotion.Ease(.65f, 1f, phase)) : 0f;
            float activeEffort = WorkshopAttackMotion.Sample(phase, default).Effort;
            bool shaft = RuralArmory.IsLongMelee(slot);
            bool rifle = RuralArmory.IsRifle(slot);
            // Rifle pointing weight. It is zero without a target or during reload, 1 on a shot
            // frame, and otherwise smoothstep(aim); for example aim .25 gives .156.
            float point = rifle && rifleTarget.HasValue && reload <= .01f
                ? shot ? 1f : Mathf.SmoothStep(0f, 1f, aim) : 0f;
            bool saw = slot == ArmoryTool.Saw;
            bool launcher = slot == ArmoryTool.Launcher;
            bool shouldered = spec.Shouldered && !launcher;
            bool slipper = slot == ArmoryTool.Slipper;
            bool support = spec.Support != Vector3.zero;
            float reloadPulse = Mathf.Sin(reload * Mathf.PI);
            // The left hand holds the item when the spec authors a support point, or during a
            // reload of a weapon that has a magazine.
            bool supportHand = support || (reload > .01f && weapon.Magazine != null);
            FreeHandWeight = supportHand ? 0f : 1f - crawl;
            // Without a roster, these fall back to no calibration, zero clearance, zero offset, a
            // default reach and a tool scale of 1.
            bool measuredHands = roster?.HasCalibratedHands ?? false;
            float carryClearance = roster?.CarryClearance ?? 0f;
            Vector3 carryOffset = roster?.CarryOffset ?? Vector3.zero;
            WorkshopGripReach reach = roster?.GripReach ?? default(WorkshopGripReach);
            float bodyScale = body.lossyScale.y;
            float ruralToolScale = roster?.RuralToolScale ?? 1f;
            // Item scale is the spec scale times the reach factor, shrunk by .84 for shaft blades
            // or .93 for other blades. Supported tools also blend toward ruralToolScale, only
            // halfway for uncalibrated rifles.
            float scale = spec.Scale * reach.Scale(support, bodyScale) * (blade ? shaft ? .84f : .93f : 1f)
                * (RuralArmory.IsTool(slot) && support ? Mathf.Lerp(1f, ruralToolScale, rifle && !measuredHands ? .5f : 1f) : 1f);
            // How far the rifle fore-end contact slides back with pointing. With measured hands it
            // runs from .067 at point 0 to .122 at point 1; otherwise from 0 to .1.
            float controlledTravel = measuredHands ? .067f + .055f * point : .1f * point;
            Vector3 foreEnd = rifle ? weapon.ForeEndContact(spec.Support - Vector3.forward * controlledTravel) : spec.Support;
            bool compactCarry = carryClearance >= .4f;
            if (slot == ArmoryTool.Sapan && carryClearance >= .4f)
                foreEnd = Vector3.Lerp(new(-.029f, .01f, .137f), spec.Support, Mathf.SmoothStep(0f, 1f, aim));
            Vector3 foreHand = foreEnd;
            // The minimum support-hand span, converted from world units into body-local units.
            float supportSpan = reach.MinimumSupportSpan / bodyScale;
            // How far, in item units, the support hand may slide forward along the fore-end. Zero
            // disables the foregrip adjustment and the slide search below.
            float foregripTravel = slot switch
            {
                ArmoryTool.Rifle => .22f,
                ArmoryTool.TekKirma or ArmoryTool.SuperPoze or ArmoryTool.Otomatik8 => .12f,
                ArmoryTool.Pompali8 => .074f,
                ArmoryTool.Carbine => .16f,
                ArmoryTool.Launcher => .12f,
                ArmoryTool.Kazma => .185f,
                _ => shaft ? .124f : 0f
            };
            // Raises scale just enough that the hands can span the grip-to-forehand distance with
            // full travel, never above spec.Scale, then slides the forehand forward to meet the
            // span. For example, span .3, offset (x .05, z .2), travel .12 and scale .9 give
            // planar .324. Scale becomes .926, chord .324, lower .32, and the forehand z grows by
            // min(.12, .12) = .12.
            if (!shaft && foregripTravel > 0f && supportSpan > 0f)
            {
                Vector3 offset = foreHand - spec.Grip;
                float planar = new Vector2(offset.x, offset.z + foregripTravel).magnitude;
                scale = Mathf.Clamp(supportSpan / Mathf.Max(planar, .01f), scale, spec.Scale);
                float chord = supportSpan / scale, lower = Mathf.Sqrt(Mathf.Max(0f, chord * chord - offset.x * offset.x));
                foreHand.z += Mathf.Clamp(lower - offset.z, 0f, foregripTravel);
            }
            else if (saw && supportSpan > 0f)
            {
                // For the saw, the support hand moves left by up to .087 as the span grows from
                // .16 to .24. Scale then uses only the horizontal hand gap.
                foreHand.x -= Mathf.InverseLerp(.16f, .24f, supportSpan) * .087f;
                Vector3 gap = Vector3.ProjectOnPlane(foreHand - spec.Grip, Vector3.up);
                float planar = gap.magnitude;
                scale = Mathf.Clamp(supportSpan / Mathf.Max(planar, .01f), scale, spec.Scale);
            }
            // Negative when the hips sink below their rest height. bodyHand follows that dip so
            // hand targets drop with crouches.
            float dip = body.InverseTransformPoint(hips.position).y - hipsHome;
            float bodyHand = (dayi ? 1.2f : 1.06f) + dip;
            float raw = model.StridePhase * Mathf.PI * 2f;
            // Gait oscillators from stride phase. phased and antiPhased are offset cosines at
            // stride frequency, and bounce runs at twice the stride frequency.
            float phased = Mathf.Cos(raw - .22f), antiPhased = -Mathf.Cos(raw - .34f), bounce = -Mathf.Cos(raw * 2f - .62f);
            float carrySway = carry * model.GaitWeight;
            // Any deliberate motion (aim, attack effort or thrust, reload, recoil) pushes aimed
            // toward 1. For example, aim 0 with effort .5 gives smoothstep(.5) = .5, which damps
            // gait sway and run offsets.
            float aimed = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(aim + Mathf.Max(activeEffort, thrust) + reloadPulse + recoil * .65f));
            // When fully aimed, only 4% of the carry sway remains.
            float footSway = carrySway * (1f - .96f * aimed);
            float runLoad = sprint * (1f - aimed);
            Vector3 side = model.StrideDirection;
            float gaitFore = phased * side.z, gaitSide = phased * side.x;
            float pullBack = compactCarry && slot == ArmoryTool.Carbine ? .046f : 0f;
            bool magazine = weapon.Magazine != null;
            // Only compact-carry magazine weapons get the loaded pose. It peaks at mid-reload
            // because reloadPulse is sin(reload*π).
            float loaded = compactCarry && magazine ? reloadPulse : 0f;
            // Rifles only. Shouldering follows smoothstep(aim), and a mid-reload cuts it by up to
            // 76%.
            float shoulderBlend = rifle ? Mathf.SmoothStep(0f, 1f, aim) * (1f - .76f * reloadPulse) : 0f;
            float chestYaw = support ? compactCarry ? 4f : (dayi ? 14f : 20f) + aim * 7f : 0f;
            if (measuredHands && rifle) chestYaw += aim * 9f;
            // Spine twists are applied about world axes taken from the body and stack on the
            // bone's current rotation, so their order matters.
            Twist(spine, body.up, chestYaw + (swordAttack ? -21f * activeEffort : saw ? sawSide * 8f * activeEffort : -4f * recoil)
                + phased * carrySway * (1f - .75f * aimed) * (support ? 4.1f : 6.7f));
            Twist(spine, body.right, 5f * activeEffort - recoil * (rifle ? 13f : 7f));
            Twist(spine, body.forward, phased * footSway * 2.1f);
            // Default right-hand grip point in body-local space (x right, y up, z forward). Most
            // branches below replace it.
            Vector3 position = new(dayi ? .305f : .34f, bodyHand - (swordAttack ? .16f : .25f), .32f);
            Vector3 runOffset = Vector3.zero;
            Quaternion rotation;
            if (staffAttack)
            {
                float cock = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, .23f, phase));
                float cut = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.23f, .62f, phase));
                float release = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.62f, 1f, phase));
                // readyness rises over phase 0 to .23, stays at 1 until .62, and falls back to 0
                // by phase 1.
                float readyness = cock * (1f - release);
                Vector3 ready = Vector3.Slerp(new(.13f, -.95f, .26f), new(.22f, -.47f, .86f), aim * .73f);
                Vector3 hit = Vector3.Slerp(new(.69f, .05f, .72f), new(-.47f, -.04f, .88f), cut);
                rotation = Quaternion.LookRotation(Vector3.Slerp(ready, hit, readyness), Vector3.right);
                position = new(.405f + readyness * (.09f - .12f * cut), bodyHand - .12f + .09f * readyness, .255f + .19f * readyness);
            }
            else if (thrustAttack)
            {
                float fit = WorkshopAttackMotion.Ease(0f, .3f, phase), draw = WorkshopAttackMotion.Ease(.3f, .51f, phase);
                float recover = WorkshopAttackMotion.Ease(.61f, 1f, phase);
                Vector3 rest = new(.32f, bodyHand - .26f, .3f), elbowUp = new(.39f, bodyHand - .23f, .115f),
                hit = new(.22f, bodyHand - .125f, .57f);
                // The hand follows rest, then elbow-up, then hit, then back to rest through nested
                // lerps. The extra offset is zero when ruralToolScale is 1 and grows as tools
                // shrink.
                position = Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(rest, elbowUp, fit), hit, draw), rest, recover)
                    + new Vector3(.09f, -.24f, -.12f) * (1f - ruralToolScale);
                float lean = Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(-39f, -20f, fit), -4f, draw), -39f, recover);
                rotation = Quaternion.Euler(Mathf.Lerp(-10f, 1f, draw * (1f - recover)), lean, 3f * thrust);
                Twist(spine, body.up, (12f * (1f - draw) - 18f * draw) * thrust);
                Twist(spine, body.right, (15f * draw - 7f * (1f - draw)) * thrust);
            }
            else if (overheadTool)
            {
                float ready = WorkshopAttackMotion.Ease(0f, .34f, phase), drive = WorkshopAttackMotion.Ease(.36f, .57f, phase);
                float strike = WorkshopAttackMotion.Ease(.57f, .69f, phase), recover = WorkshopAttackMotion.Ease(.69f, 1f, phase);
                Vector3 rest = new(shaft ? .32f : .29f, bodyHand - .26f, shaft ? .3f : .255f),
                    overhead = new(shaft ? .37f : .38f, bodyHand + .27f, .17f),
                    wind = new(.24f, bodyHand - .11f, shaft ? .46f : .52f);
                // Overhead path: rest, then overhead, then wind-up, plus a downward strike offset,
                // then back to rest. Pitch follows the same keyframes, from restPitch to -107° to
                // the drive angle.
                position = Vector3.Lerp(Vector3.Lerp(Vector3.Lerp(rest, overhead, ready), wind, drive)
                    + new Vector3(-.035f, -.17f, -.035f) * strike, rest, recover);
                float restPitch = shaft ? -10f : 19f, lean = Mathf.Lerp(shaft ? -39f : 17f,
                    Mathf.Lerp(13f, -9f, drive), thrust);
                rotation = Quaternion.Euler(Mathf.Lerp(Mathf.Lerp(Mathf.Lerp(restPitch, -107f, ready), shaft ? 22f : 26f, drive)
                    + 28f * strike, restPitch, recover), lean, -10f * ready * (1f - drive));
                Twist(spine, body.right, (23f * drive - 15f * (1f - drive)) * thrust);
                Twist(spine, body.up, (16f - 37f * drive) * thrust);
            }
            else if (blade)
            {
                // draw is an envelope that rises over phase 0 to .24 and falls over .55 to 1. cut
                // sweeps the blade across over phase .23 to .51.
                float cut = WorkshopAttackMotion.Ease(.23f, .51f, phase), draw = WorkshopAttackMotion.Ease(0f, .24f, phase)
                    * (1f - WorkshopAttackMotion.Ease(.55f, 1f, phase));
                Vector3 rest = shaft ? new(-.62f, .18f, .77f) : new(.28f, -.31f, .91f),
                    cutReady = Vector3.Slerp(new(.52f, .13f, .85f), new(-.6f, -.045f, .8f), cut);
                rotation = Quaternion.LookRotation(Vector3.Slerp(rest, cutReady, draw), Vector3.up);
                position = Vector3.Lerp(new(shaft ? .32f : .29f, bodyHand - .26f, .27f),
                    new(Mathf.Lerp(.43f, .13f, cut), bodyHand - .15f, .24f + .26f * cut), draw)
                    + new Vector3(.1f, -.31f, -.17f) * (shaft ? 1f - ruralToolScale : 0f);
                Twist(spine, body.up, (18f - 41f * cut) * draw);
            }
            else if (swordAttack)
            {
                // The swing rises over phase .25 to .65 and falls over .7 to 1, then blends both
                // the blade direction and the hand offset.
                float swing = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.25f, .65f, phase))
                    * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.7f, 1f, phase)));
                rotation = Quaternion.LookRotation(Vector3.Lerp(new(.14f, .97f, .13f), new(-.67f, .33f, .78f), swing), Vector3.forward);
                position += new Vector3(-.12f, -.045f, .23f) * swing;
            }
            else if (slot == ArmoryTool.Sapan)
            {
                float draw = aim * (1f - recoil * .64f);
                position = new(.26f, bodyHand - .23f + .2f * draw, .28f + .17f * draw);
                if (compactCarry) position += new Vector3(-.064f, -.058f, -.07f);
                rotation = Quaternion.LookRotation(Vector3.Slerp(new(.1f, .6f, .81f), new(.03f, .9f, .44f), draw), Vector3.up);
            }
            else if (slipper)
            {
                float use = aim * (1f - recoil);
                position = new(.275f, bodyHand + .16f * use, .25f - .25f * use + .32f * recoil);
                rotation = Quaternion.Euler(Mathf.Lerp(-4f, -58f, use) + recoil * 14f, -12f, -38f * use);
            }
            else if (saw)
            {
                rotation = Quaternion.Euler(10f - activeEffort * 12f, -36f, sawSide * (.8f + activeEffort * 19f));
                position = new Vector3(dayi ? .124f : .112f, bodyHand - .25f, .185f + .095f * activeEffort);
            }
            else if (rifle)
            {
                // The carry pitch blends to the view pitch, clamped to -12..16°, as the rifle
                // shoulders. For example, a view pitch of 30 aims at 16. Recoil subtracts up to
                // 8°.
                float shoulderPitch = Mathf.Lerp(Mathf.Lerp(measuredHands ? 34f : 43f, 32f, reloadPulse), Mathf.Clamp(pitch, -12f, 16f), shoulderBlend) - recoil * 8f;
                float shoulderYaw = Mathf.Lerp(-49f, dayi ? -34f : -37f, shoulderBlend);
                rotation = Quaternion.Euler(shoulderPitch, shoulderYaw, Mathf.Lerp(5f, 0f, shoulderBlend) - reloadPulse * 12f);
                Vector3 low = measuredHands ? new Vector3(.28f, bodyHand - .24f, .24f)
                    : new Vector3(.282f, bodyHand - .195f, .25f);
                float shoulderLocal = body.InverseTransformPoint(shoulder.position).y;
                // The shoulder pocket tracks the right shoulder's height minus .025, kept between
                // bodyHand+.104 and bodyHand+.171.
                Vector3 pocket = new(dayi ? .255f : .26f, Mathf.Clamp(shoulderLocal - .025f, bodyHand + .104f, bodyHand + .171f), .12f);
                position = Vector3.Lerp(low, pocket, shoulderBlend) - rotation * Vector3.forward * (recoil * .067f);
                // This is added later as rotation*runOffset. Because the item is placed by its
                // grip, this shift lands the stock, not the grip, at the pocket point.
                runOffset = (spec.Grip - spec.Stock) * scale * shoulderBlend;
                Twist(Head, body.right, 8f * shoulderBlend - 7f * recoil);
            }
            else
            {
                // Covers support weapons and one-handed items not matched above. Shouldered specs
                // lift from a low carry pitch to a braced one as aim grows.
                float lowPitch = spec.Shouldered ? dayi ? -36f : -44f : -20f;
                float bracedPitch = shouldered ? dayi ? -32f : -35f : -5f;
                if (launcher) bracedPitch = dayi ? -31f : -33f;
                float tilt = magazine ? 26f : 0f;
                float sightedPitch = Mathf.Lerp(lowPitch, bracedPitch, aim) - reloadPulse * 9f;
                // A compact-carry magazine reload tips the item steeply, toward -81°.
                sightedPitch = Mathf.Lerp(sightedPitch, -81f, loaded);
                rotation = Quaternion.Euler(Mathf.Lerp(11f, pitch, aim) - recoil * (launcher ? 7f : 10f) + reloadPulse * 25f,
                    sightedPitch, -3f * (1f - aim) - tilt * reloadPulse);
                if (spec.Shouldered)
                {
                    float drawBack = launcher ? .097f : slot == ArmoryTool.Rifle ? .055f : .108f;
                    position = new(launcher ? (dayi ? .328f : .365f) : (dayi ? .229f : .252f),
                        bodyHand + (launcher ? .086f : -.05f), drawBack);
                    runOffset = (spec.Grip - spec.Stock) * scale;
                }
                else position = new(right.Side * (dayi ? .27f : .29f), bodyHand - .2f, Mathf.Lerp(.33f, .41f, aim));
                position += new Vector3(.018f, -.078f, .092f) * loaded;
                position -= rotation * Vector3.forward * (recoil * .065f);
            }
            // Each branch picks gait sway (scaled later by footSway) and a sprint pose (scaled by
            // runLoad) for its grip style.
            Vector3 swayAngles, runShift, runAngles;
            if (staffAttack)
            {
                position += footSway * new Vector3(.012f + .018f * gaitSide, .018f * bounce, .098f * gaitFore);
                swayAngles = new(gaitFore * 12f, phased * 4.5f, phased * 4f);
                runShift = new(.035f, -.15f, -.075f);
                runAngles = new(37f, 0f, -4f);
            }
            else if (!support)
            {
                position += footSway * new Vector3(.027f + .022f * phased + .035f * gaitSide,
                    -.088f + .025f * bounce + .028f * gaitFore, (swordAttack ? .143f : .13f) * gaitFore);
                swayAngles = new((swordAttack ? 7f : 20f) - gaitFore * 17f, phased * 6f, -6f + phased * 5f);
                runShift = new(.058f, swordAttack ? -.18f : -.17f, -.086f);
                runAngles = new(swordAttack ? 38f : 25f, 0f, -10f);
            }
            else if (spec.Shouldered)
            {
                float heft = launcher ? .68f : 1f;
                position += footSway * heft * new Vector3(.013f * phased + .012f * gaitSide, .019f * bounce, .026f * gaitFore);
                swayAngles = heft * new Vector3(5f + bounce * 5.2f - gaitFore * 4f, phased * 5.2f + gaitSide * 2f, -phased * 3.7f);
                float runDepth = launcher ? .046f : slot == ArmoryTool.Rifle ? -.014f : .022f;
                runShift = new(slot == ArmoryTool.Rifle ? .047f : .03f, launcher ? -.21f : -.185f, runDepth);
                runAngles = new(launcher ? 14f : 19f, -5f, 0f);
            }
            else
            {
                position += footSway * new Vector3(.025f * phased + .021f * gaitSide, -.031f + .031f * bounce, .075f * gaitFore);
                swayAngles = new(3f + bounce * 5f - gaitFore * 8f, phased * 6f + gaitSide * 2f, phased * 6.5f);
                runShift = new(-.008f, -.133f, -.029f);
                runAngles = new(12f, -6f, 4f);
            }
            position += runShift * runLoad;
            // bearing is also reused as the world-space sway for the arm reach directions.
            Quaternion bearing = Quaternion.Euler(swayAngles * footSway + runAngles * runLoad);
            rotation = bearing * rotation;
            // Yaws the item so its support point sits where the reach model wants it. The turn
            // fades out at thrust peaks, and for shafts it is clamped to -28..17°.
            if (support)
            {
                float turn = reach.SupportTurn(body.TransformVector(rotation * ((foreHand - spec.Grip) * scale)), body.up);
                turn *= 1f - thrust;
                rotation = Quaternion.AngleAxis(shaft ? Mathf.Clamp(turn, -28f, 17f) : turn, Vector3.up) * rotation;
            }
            position += rotation * runOffset;
            // Blends toward a crawl pose that has its own support turn, weighted by crawl.
            if (crawl > 0f)
            {
                Vector3 crawlPosition = new(rifle || shaft ? .34f : support ? .23f : .33f,
                    (dayi ? .31f : .4f) + aim * .09f, (shaft ? .35f : .42f) + phased * model.GaitWeight * .051f + activeEffort * (shaft ? .1f : .17f));
                Quaternion crawlRotation = Quaternion.Euler(staffAttack ? 10f : swordAttack ? -14f : Mathf.Lerp(4f, pitch, aim),
                    rifle ? -39f : shaft ? -34f : swordAttack || saw ? -10f + activeEffort * 22f : -10f, -4f);
                if (support)
                {
                    float turn = reach.SupportTurn(body.TransformVector(crawlRotation * ((foreHand - spec.Grip) * scale)), body.up);
                    crawlRotation = Quaternion.AngleAxis(shaft ? Mathf.Clamp(turn, -28f, 17f) : turn, Vector3.up) * crawlRotation;
                }
                position = Vector3.Lerp(position, crawlPosition, crawl);
                rotation = Quaternion.Slerp(rotation, crawlRotation, crawl);
            }
            // Carry offset, reduced to 15% at full crawl.
            position += carryOffset * (1f - .85f * crawl);
            // Keeps the staff tip at least at height .12: position.y + lift*spear.y ≥ .12. For
            // example, position.y .5 and lift 1 give minimumSpear -.38. A lower spear is
            // re-pitched to exactly that, keeping its heading.
            if (staffAttack)
            {
                Vector3 spear = rotation * Vector3.forward;
                float lift = (spec.Muzzle - spec.Grip).magnitude * scale;
                float minimumSpear = Mathf.Clamp((.12f - position.y) / lift, -1f, .3f);
                if (spear.y < minimumSpear)
                {
                    Vector3 level = Vector3.ProjectOnPlane(spear, Vector3.up);
                    Vector3 corrected = level.normalized * Mathf.Sqrt(1f - minimumSpear * minimumSpear) + Vector3.up * minimumSpear;
                    rotation = Quaternion.FromToRotation(spear, corrected) * rotation;
                }
            }
            // Places the item so its scaled grip point lands on position, converting body-local
            // values to world space.
            item.SetPositionAndRotation(body.TransformPoint(position - rotation * (spec.Grip * scale)), body.rotation * rotation);
            item.localScale = Vector3.one * scale;
            // While pointing, the pivot moves from grip to stock as shoulderBlend rises, so a
            // shouldered rifle rotates about its stock.
            if (point > 0f) AlignRifle(item, Vector3.Lerp(spec.Grip, spec.Stock, shoulderBlend), spec.Muzzle, rifleTarget.Value, point);
            Vector3 hand = item.TransformPoint(spec.Grip);
            // axis and normal describe how the right palm wraps the item. The palm wraps the long
            // forward axis for blades, slippers and the Sapan, and the up axis otherwise.
            Vector3 axis = swordAttack || slipper || blade || slot == ArmoryTool.Sapan ? item.forward : item.up;
            Vector3 normal = staffAttack ? body.TransformDirection(new(.56f, 0f, .83f))
                : swordAttack || blade ? -item.right
                : slipper || slot == ArmoryTool.Sapan ? item.up
                : roster?.UsesMeasuredGrip ?? false ? -item.right
                : item.forward;
            // Converts the body-local bearing into a world rotation for bending the reach
            // directions.
            Quaternion sway = body.rotation * bearing * Quaternion.Inverse(body.rotation);
            Vector3 supportPoint = item.TransformPoint(foreHand);
            Vector3 secondAxis = saw ? item.right : item.forward;
            Vector3 secondNormal = saw ? -item.up : shaft ? item.right : item.up;
            // During a reload, the support hand moves toward a per-type pocket (muzzle, receiver,
            // magazine or grip), up to .8 or .92 of the way at mid-reload. Magazine reloads also
            // turn the grip axes toward the item's up axis.
            if (supportHand && reload > 0f)
            {
                Vector3 mountedPocket = launcher ? item.TransformPoint(spec.Muzzle) + item.forward * .041f - item.right * .027f
                    : rifle ? item.TransformPoint(new(-.045f, .074f, .155f))
                    : weapon.Magazine != null ? weapon.Magazine.position - item.up * .055f : item.TransformPoint(spec.Grip);
                float pull = reloadPulse * (launcher ? .8f : .92f);
                supportPoint = Vector3.Lerp(supportPoint, mountedPocket, pull);
                if (weapon.Magazine != null)
                {
                    secondAxis = Vector3.Slerp(secondAxis, item.up, pull);
                    secondNormal = Vector3.Slerp(secondNormal, item.right, pull);
                }
            }
            // Kept so the arms are re-solved only if later corrections move a target.
            Vector3 oldHand = hand, oldSupport = supportPoint;
            contactError = right.Reach(body, hand, sway * (hand - shoulder.position).normalized, axis);
            if (supportHand) left.Reach(body, supportPoint, sway * (supportPoint - spine.position + body.forward * .2f).normalized, secondAxis);
            else
            {
                // With no support hand, the left arm hangs at a planted point that heaves against
                // the stride, then relaxes by FreeHandWeight.
                float heaveness = antiPhased * carrySway * (1f - .73f * aimed) * (1f + .42f * runLoad);
                Vector3 planted = new((dayi ? -.42f : -.36f) + gaitSide * .025f * footSway,
                    bodyHand - .43f + heaveness * .047f + runLoad * .058f, .135f + heaveness * side.z * .18f);
                planted = Vector3.Lerp(planted, CrawlHand(-1f, antiPhased * model.GaitWeight), crawl);
                left.Reach(body, body.TransformPoint(planted), body.forward);
                left.Relax(body, FreeHandWeight);
            }
            if (roster != null)
            {
                // The shoulder pullback sent to the roster combines the carbine pullback, the
                // loaded pose and extra compaction for long tools and the Sapan.
                float longCompact = shaft && compactCarry ? (1f - ruralToolScale) * .39f : 0f;
                if (slot == ArmoryTool.Sapan && compactCarry) longCompact += .034f;
                roster.PrepareEquipmentPose(supportHand, airborne, groundFeet, model.GaitWeight, model.FootSupport,
                    pullBack + .057f * loaded + longCompact, shoulderBlend);
                // When the roster reports a chest rifle pocket, the item moves so its stock meets
                // it, faded by crawl and shouldering or by reload.
                if ((slot == ArmoryTool.Rifle || rifle && shoulderBlend > .01f) && crawl < 1f
                    && roster.TryGetRiflePocket(runLoad, out Vector3 chestRifle))
                {
                    Vector3 chestDelta = (chestRifle - item.TransformPoint(spec.Stock))
                        * (1f - crawl) * (rifle ? shoulderBlend : 1f - .72f * reloadPulse);
                    item.position += chestDelta;
                    hand += chestDelta; supportPoint += chestDelta;
                }
                // The roster measures reach from the current grip frames. Without a roster, reach
                // comes from the arms' own spheres.
                reach = roster.MeasureReach(new(hand, axis, normal, supportPoint, secondAxis, secondNormal, supportHand, staffAttack));
            }
            else reach = new WorkshopGripReach(right.ReachCenter, right.ReachRadius, left.ReachCenter, left.ReachRadius);
            // Zero until the hips dip more than .085, reaching 1 at a dip of .395. For example, a
            // dip of -.24 gives .5.
            float rifleSquat = Mathf.Clamp01((-dip - .085f) / .31f) * (1f - crawl);
            float loadedStockTravel = (magazine && !compactCarry ? .045f : launcher ? .065f : 0f) * reloadPulse;
            // The forward distance the grip hand should have from the body, minus where it
            // currently is. Negative infinity means no authored demand, so Max picks any clearance
            // demand instead.
            float authoredShift = carryClearance > 0f && crawl < .35f && (spec.Shouldered && !rifle || saw)
                ? (carryClearance + pullBack + .05f * loaded - .105f * rifleSquat - loadedStockTravel) * bodyScale
                    - Vector3.Dot(hand - body.position, body.forward)
                : float.NegativeInfinity;
            WorkshopGripClearance clearance = roster?.EquipmentClearance ?? new WorkshopGripClearance(body, hips.position, spine.position, Head.position, bodyRadius * (dayi ? 1.13f : 1.06f), bodyRadius * (dayi ? .82f : .76f));
            // The forward shift needed so the item's clearance points clear the body before any
            // correction.
            float requiredShift = passage(Vector3.zero);
            float forwardShift = requiredShift > 0f ? Mathf.Max(authoredShift, requiredShift) : authoredShift;
            // Without an active reach model, the correction is the right-hand error capped at .035
            // (shouldered) or .085, plus the clearance shift.
            Vector3 correction = reach.Active
                ? reach.Correction(hand, supportPoint, supportHand, body.forward, forwardShift)
                : Vector3.ClampMagnitude(contactError, spec.Shouldered ? .035f : .085f) + body.forward * requiredShift;
            // Tries support positions at quarter-travel steps along the fore-end (sideways for the
            // saw), from -4 for shafts, -1 for calibrated rifles, or 0, up to +4. It keeps the
            // lowest supportCost, starting from the current point with zero slide penalty.
            if (reach.Active && reload <= .01f && (foregripTravel > 0f || saw))
            {
                float lowestCost = supportCost(supportPoint, correction, 0f);
                for (int slide = shaft ? -4 : measuredHands && rifle ? -1 : 0; slide <= 4; slide++)
                {
                    Vector3 localSupport = foreEnd;
                    if (saw) localSupport.x -= .087f * slide * .25f;
                    else localSupport.z += foregripTravel * slide * .25f;
                    Vector3 candidate = item.TransformPoint(localSupport);
                    Vector3 repair = reach.Correction(hand, candidate, true, body.forward, forwardShift);
                    float cost = supportCost(candidate, repair, (localSupport - foreHand).magnitude * scale * bodyScale);
                    if (cost >= lowestCost) continue;
                    lowestCost = cost;
                    supportPoint = candidate;
                    correction = repair;
                }
            }
            // Rechecks clearance after the correction and adds any push above 2 mm.
            float clearanceShift = passage(correction);
            if (clearanceShift > .002f) correction += body.forward * clearanceShift;
            // A new grip is searched only when the hands still miss by more than 2.8 cm. This is
            // skipped for staff attacks, near-full rifle pointing and non-shaft thrust peaks, so
            // those poses keep their authored orientation.
            if (reach.Active && reach.Miss(hand + correction, supportPoint + correction, supportHand) > .028f
                && !staffAttack && point < .72f && (thrust < .62f || shaft))
                reseat();
            // Applies corrections larger than 2.5 mm, since 6.25e-06 is .0025 squared.
            if (correction.sqrMagnitude > 6.25e-06f)
            {
                item.position += correction;
                hand += correction; supportPoint += correction;
            }
            // The rifle fit fades in as point goes from .68 to .98.
            if (point > .68f) fitRifle(rifleTarget.Value, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.68f, .98f, point)));
            // Re-solves an arm only if its target moved more than 1 mm.
            if ((hand - oldHand).sqrMagnitude > 1.0000001e-06f)
                contactError = right.Reach(body, hand, sway * (hand - shoulder.position).normalized, axis);
            if (supportHand && (supportPoint - oldSupport).sqrMagnitude > 1.0000001e-06f)
                left.Reach(body, supportPoint, sway * (supportPoint - spine.position + body.forward * .2f).normalized, secondAxis);
            // Left finger curl: 12° on base joints and 34° on the others, eased by up to 48% at
            // mid-reload. A free left hand returns to rest.
            for (int finger = 0; finger < leftFingers.Length; finger++)
                leftFingers[finger].localRotation = supportHome[finger]
                    * Quaternion.AngleAxis(supportHand ? (finger % 3 == 0 ? 12f : 34f) * (1f - .48f * reloadPulse) : 0f, supportAxes[finger]);
            // Right finger curl depends on the item type, with base joints at 58% of the angle.
            for (int finger = 0; finger < rightFingers.Length; finger++)
                rightFingers[finger].localRotation = fingerHome[finger]
                    * Quaternion.AngleAxis((swordAttack ? 5f : slipper ? 3f : blade ? 21f : 15f)
                    * (finger % 3 == 0 ? .58f : 1f), fingerAxes[finger]);
            Grips = new(hand, axis, normal, supportPoint, secondAxis, secondNormal, supportHand, staffAttack);

            // Reach miss weighted by 6, plus correction length, plus .14 per unit of slide. This
            // favors reaching the grip over moving the item or sliding the hand.
            float supportCost(Vector3 leftPoint, Vector3 shift, float slide)
            {
                return reach.Miss(hand + shift, leftPoint + shift, true) * 6f + shift.magnitude + .14f * slide;
            }

            // Tries rifle placements in escalating tiers: the current support point, then the
            // fixed fore-end point with six offsets if the best score exceeds .014, then nine
            // repaired and partly shrunk placements if it still exceeds .036. The best result is
            // blended in by blend, and every grip frame is rotated with it.
            void fitRifle(Vector3 target, float blend)
            {
                Quaternion initial = item.rotation;
                Vector3 initialPosition = item.position, initialScale = item.localScale, stock = item.TransformPoint(spec.Stock),
                    leftLocal = item.InverseTransformPoint(supportPoint);
                Vector3 stockShaft = weapon.ForeEndContact(spec.Support - Vector3.forward * (compactCarry ? .118f : .102f));
                var best = (Position: initialPosition, Turn: Quaternion.identity, LeftLocal: leftLocal, Scale: initialScale);
                float lowest = float.PositiveInfinity;
                void trial(Vector3 offset, Vector3 leftLocalPoint, float shrink = 1f, bool refit = false)
                {
                    // Each trial starts from the same placement and scale. Lower scores win, and a
                    // tie keeps the earlier trial.
                    item.SetPositionAndRotation(initialPosition, initial);
                    item.localScale = initialScale * shrink;
                    // Puts the stock back on its original world point after the shrink, plus the
                    // body-space offset.
                    item.position += stock - item.TransformPoint(spec.Stock) + body.TransformVector(offset);
                    Quaternion turn = AlignRifle(item, spec.Grip, spec.Muzzle, target, 1f);
                    if (refit)
                    {
                        WorkshopGripReach fitReach = measure(leftLocalPoint, turn);
                        Vector3 repair = fitReach.Correction(item.TransformPoint(spec.Grip), item.TransformPoint(leftLocalPoint), true,
                            body.forward, float.NegativeInfinity);
                        // The reach repair is capped at .15 body-scaled units before re-aiming.
                        item.position += Vector3.ClampMagnitude(repair, .15f * bodyScale);
                        turn = AlignRifle(item, spec.Grip, spec.Muzzle, target, 1f) * turn;
                    }
                    float toward = Vector3.Dot(item.forward, body.forward);
                    // A clearance shift measured along body forward is converted to travel along
                    // the barrel. For example, toward .5 with a .02 demand moves .04.
                    if (toward > .48f) item.position += item.forward * (passage(Vector3.zero) / toward);
                    Vector3 gripHand = item.TransformPoint(spec.Grip);
                    Vector3 secondHand = item.TransformPoint(leftLocalPoint);
                    WorkshopGripReach trialReach = measure(leftLocalPoint, turn);
                    // Score: hand miss, plus doubled clearance demand, plus small costs for
                    // offset, support slide and shrink.
                    float score = trialReach.Miss(gripHand, secondHand, true) + passage(Vector3.zero) * 2f + offset.magnitude * .1f
                        + Vector3.Distance(leftLocal, leftLocalPoint) * .035f + (1f - shrink) * .095f;
                    if (score >= lowest) return;
                    lowest = score;
                    best = (item.position, turn, leftLocalPoint, item.localScale);
                }
                trial(Vector3.zero, leftLocal);
                if (lowest > .014f)
                {
                    trial(Vector3.zero, stockShaft);
                    trial(new(0f, 0f, -.052f), stockShaft);
                    trial(new(.055f, -.035f, -.052f), stockShaft);
                    trial(new(-.045f, -.045f, -.065f), stockShaft);
                    trial(new(0f, -.08f, -.085f), stockShaft);
                    trial(new(.086f, -.045f, -.09f), stockShaft);
                }
                if (lowest > .036f)
                {
                    trial(new(.04f, -.14f, -.17f), stockShaft, refit: true);
                    trial(new(-.032f, -.17f, -.16f), stockShaft, refit: true);
                    trial(new(.058f, -.13f, -.15f), stockShaft, .87f, true);
                    trial(new(0f, -.17f, -.19f), stockShaft, .82f, true);
                    trial(new(.09f, -.16f, -.14f), stockShaft, .8f, true);
                    trial(new(-.045f, -.12f, -.18f), stockShaft, .76f, true);
                    trial(new(.15f, -.115f, -.215f), stockShaft, .78f, true);
                    trial(new(-.108f, -.1f, -.24f), stockShaft, .76f, true);
                    trial(new(.042f, .075f, -.2f), stockShaft, .84f, true);
                }
                Quaternion blendTurn = Quaternion.Slerp(Quaternion.identity, best.Turn, blend);
                item.SetPositionAndRotation(Vector3.Lerp(initialPosition, best.Position, blend), blendTurn * initial);
                item.localScale = Vector3.Lerp(initialScale, best.Scale, blend);
                hand = item.TransformPoint(spec.Grip);
                supportPoint = item.TransformPoint(Vector3.Lerp(leftLocal, best.LeftLocal, blend));
                axis = blendTurn * axis; normal = blendTurn * normal;
                secondAxis = blendTurn * secondAxis; secondNormal = blendTurn * secondNormal;
                // Conjugating keeps the sway rotation expressed relative to the turned item.
                sway = blendTurn * sway * Quaternion.Inverse(blendTurn);
            }

            // Measures reach for a trial grip turned by turn. Without a roster it returns the
            // current reach unchanged.
            WorkshopGripReach measure(Vector3 leftLocalPoint, Quaternion turn) => roster?.MeasureReach(new(item.TransformPoint(spec.Grip), turn * axis,
                turn * normal, item.TransformPoint(leftLocalPoint), turn * secondAxis, turn * secondNormal, true, false)) ?? reach;

            // Tries each alternative grip by turning the item around the hand and re-placing it so
            // the grip lands on the candidate hand. Shafts also try four support slides at -.75,
            // -.25, .25 and .75 of travel. A candidate wins only if its miss, repair and turn cost
            // beat the current miss plus .06 times the correction.
            void reseat()
            {
                float miss = reach.Miss(hand + correction, supportPoint + correction, supportHand);
                Quaternion startRotation = item.rotation, bestRotation = startRotation;
                Vector3 startPosition = item.position, bestPosition = startPosition;
                Vector3 localSupport = item.InverseTransformPoint(supportPoint);
                Vector3 bestShift = correction, bestHand = hand, bestSupport = supportPoint;
                float bestScore = miss + correction.magnitude * .06f;
                foreach (var grip in AlternativeGrips)
                {
                    // Rifles skip wide yaws.
                    if (rifle && Mathf.Abs(grip.Yaw) > 43f) continue;
                    Quaternion turn = Quaternion.AngleAxis(grip.Yaw, body.up) * Quaternion.AngleAxis(grip.Pitch, body.right);
                    Vector3 candidateHand = hand + body.TransformVector(Vector3.right * grip.Shift);
                    item.rotation = turn * startRotation;
                    if (rifle)
                    {
                        float muzzleTip = Vector3.Dot(item.forward, body.up);
                        // Shouldered rifles reject grips whose muzzle tips more than .47
                        // vertically. Low-carried rifles reject any grip unless the muzzle dips
                        // below -.27.
                        if (shoulderBlend > .72f && Mathf.Abs(muzzleTip) > .47f || shoulderBlend < .2f && muzzleTip > -.27f) continue;
                    }
                    item.position = candidateHand - item.TransformVector(spec.Grip);
                    float passageShift = passage(Vector3.zero);
                    float gripShift = passageShift > 0f ? Mathf.Max(authoredShift, passageShift) : authoredShift;
                    int slideCount = shaft ? 5 : 1;
                    for (int slide = 0; slide < slideCount; slide++)
                    {
                        float travel = (slide - 2.5f) * .5f;
                        Vector3 localSupportCandidate = slide == 0 ? localSupport : foreEnd + Vector3.forward * (foregripTravel * travel);
                        Vector3 candidateSupport = item.TransformPoint(localSupportCandidate);
                        WorkshopGripReach candidateReach = roster?.MeasureReach(new(candidateHand, turn * axis, turn * normal,
                            candidateSupport, turn * secondAxis, turn * secondNormal, supportHand, false)) ?? reach;
                        Vector3 repair = candidateReach.Correction(candidateHand, candidateSupport, supportHand, body.forward, gripShift);
                        repair += body.forward * passage(repair);
                        float turnCost = (Mathf.Abs(grip.Yaw) + Mathf.Abs(grip.Pitch)) * (rifle ? .0006f : .00032f);
                        float candidateScore = candidateReach.Miss(candidateHand + repair, candidateSupport + repair, supportHand)
                            + repair.magnitude * .06f + turnCost;
                        if (candidateScore >= bestScore) continue;
                        bestScore = candidateScore;
                        bestPosition = item.position; bestRotation = item.rotation;
                        bestShift = repair; bestHand = candidateHand; bestSupport = candidateSupport;
                    }
                }
                // Applies the best grip, which is the starting one if none scored lower, and turns
                // the grip frames by the same rotation change.
                Quaternion rotationChange = bestRotation * Quaternion.Inverse(startRotation);
                item.SetPositionAndRotation(bestPosition, bestRotation);
                correction = bestShift; supportPoint = bestSupport; hand = bestHand;
                axis = rotationChange * axis; normal = rotationChange * normal;
                secondAxis = rotationChange * secondAxis; secondNormal = rotationChange * secondNormal;
            }

            // Returns the largest forward shift that any clearance point, offset by shift, needs
            // to clear the body, in world units. Rifles ignore points less than .045 ahead of the
            // grip. Shafts and shouldered items also sample nine points along the shaft or from
            // stock to grip.
            float passage(Vector3 shift)
            {
                Matrix4x4 local = body.worldToLocalMatrix * item.localToWorldMatrix;
                Vector3 offset = body.InverseTransformVector(shift);
                float required = 0f;
                float margin = rifle ? .007f : shaft ? roster == null ? .056f : .043f : .024f;
                foreach (Vector3 clearancePoint in weapon.GripClearancePoints)
                {
                    if (!rifle || clearancePoint.z >= spec.Grip.z + .045f)
                        required = Mathf.Max(required, clearance.ForwardShift(local.MultiplyPoint3x4(clearancePoint) + offset, margin));
                }
                void sweep(Vector3 from, Vector3 to, float sweepMargin)
                {
                    for (int step = 0; step <= 8; step++)
                        required = Mathf.Max(required,
                            clearance.ForwardShift(local.MultiplyPoint3x4(Vector3.Lerp(from, to, step / 8f)) + offset, sweepMargin));
                }
                if (shaft && weapon.GripClearancePoints.Length != 0)
                {
                    Vector3 first = weapon.GripClearancePoints[0];
                    // Starts the shaft sweep where the first clearance point sits along z,
                    // interpolating between grip and support by that point's z fraction.
                    Vector3 start = Vector3.LerpUnclamped(spec.Grip, spec.Support, (first.z - spec.Grip.z) / (spec.Support.z - spec.Grip.z));
                    sweep(start, spec.Support, margin);
                }
                else if (spec.Shouldered && !launcher) sweep(spec.Stock, spec.Grip, .012f);
                return required * bodyScale;
            }
        }

        /// <summary>
        /// Rotates the weapon about the anchor so the barrel line, including its sideways x/y
        /// offset, passes through the target. length is chosen so (x, y, length) is as long as
        /// toTarget, with at least barrel.z+.025. Returns the applied turn, and identity when the
        /// target is within 1 cm.
        /// </summary>
        private static Quaternion AlignRifle(Transform weapon, Vector3 anchor, Vector3 muzzle, Vector3 target, float weight)
        {
            Vector3 pivot = weapon.TransformPoint(anchor);
            Vector3 toTarget = target - pivot;
            Vector3 barrel = Vector3.Scale(muzzle - anchor, weapon.lossyScale);
            float length = Mathf.Sqrt(Mathf.Max(0f, toTarget.sqrMagnitude - barrel.x * barrel.x - barrel.y * barrel.y));
            if (toTarget.sqrMagnitude < .0001f) return Quaternion.identity;
            Vector3 current = weapon.rotation * new Vector3(barrel.x, barrel.y, Mathf.Max(barrel.z + .025f, length));
            Quaternion turn = Quaternion.Slerp(Quaternion.identity, Quaternion.FromToRotation(current, toTarget), weight);
            weapon.SetPositionAndRotation(pivot + turn * (weapon.position - pivot), turn * weapon.rotation);
            return turn;
        }

        /// <summary>
        /// Rotates about a world axis, stacking on the bone's current rotation.
        /// </summary>
        private static void Twist(Transform bone, Vector3 axis, float angle)
        {
            bone.rotation = Quaternion.AngleAxis(angle, axis) * bone.rotation;
        }

        /// <summary>
        /// Two-bone arm with a palm contact point. Reach and ReachCoffee reset the bones to their
        /// rest transforms before solving, so each solve is independent of the previous one.
        /// </summary>
        private sealed class Arm
        {
            private readonly Transform upper, lower, hand;
            /// <summary>
            /// upperAxis and lowerAxis are the rest bone directions in local space. palm is the
            /// contact offset in hand space.
            /// </summary>
            private readonly Vector3 upperAxis, lowerAxis, palm;
            private readonly Quaternion upperRest, lowerRest, handRest;
            private readonly Vector3 lowerPosition, handPosition;
            private readonly float upperLength, lowerLength;
            private Vector3 handSpan;
            private WorkshopHandFrame freeHand;
            internal readonly float Side;

            internal Vector3 Contact => hand.TransformPoint(palm);
            /// <summary>
            /// ReachCenter is the shoulder plus the palm offset, and the radius matches Solve's
            /// 1.18 stretch limit minus 1.5 cm. For example, a .6 chain gives .693.
            /// </summary>
            internal Vector3 ReachCenter => upper.position + hand.TransformVector(palm);
            internal float ReachRadius => (upperLength + lowerLength) * 1.18f - .015f;

            internal Arm(Transform upper, Transform lower, Transform hand, Vector3 palm, float side)
            {
                (this.upper, this.lower, this.hand, this.palm, Side) = (upper, lower, hand, palm, side);
                (upperRest, lowerRest, handRest) = (upper.localRotation, lower.localRotation, hand.localRotation);
                (lowerPosition, handPosition) = (lower.localPosition, hand.localPosition);
                upperAxis = upper.InverseTransformDirection(lower.position - upper.position);
                lowerAxis = lower.InverseTransformDirection(hand.position - lower.position);
                (upperLength, lowerLength) = (Vector3.Distance(upper.position, lower.position),
                    Vector3.Distance(lower.position, hand.position));
            }

            internal void BindHandSpan(Vector3 across) => handSpan = hand.InverseTransformDirection(across.normalized);

            /// <summary>
            /// On the finger rig, the free-hand frame comes from the middle, ring, index and little
            /// base joints (indices 6, 9, 3, 12), with the palm facing outward from the body.
            /// </summary>
            internal void BindFreeHand(Transform[] fingers, Transform root)
            {
                Vector3 outward = hand.InverseTransformDirection(-Side * root.right);
                freeHand = fingers.Length == 0
                    ? WorkshopHandFrame.FromDirection(palm, outward)
                    : WorkshopHandFrame.Measure(hand, fingers[6], fingers[9], fingers[3], fingers[12], outward);
            }

            /// <summary>
            /// A hanging point below the shoulder, dropping .92 of the chain when walking and .78
            /// at full sprint. For example, a .6 chain gives -.552 versus -.468.
            /// </summary>
            internal Vector3 SwingTarget(Transform root, float swing, float sprint) => upper.position
                + root.rotation * new Vector3(Side * .068f, -(upperLength + lowerLength) * (.92f - .14f * sprint), .035f + swing + .092f * sprint);

            internal void Relax(Transform root, float weight)
            {
                freeHand.Relax(hand, hand.position - lower.position, root, Side, weight);
            }

            /// <summary>
            /// A usable grip axis half-turns the palm direction toward the axis's perpendicular,
            /// then rolls the hand by up to ±32° so its span lies along the grip. The sign is
            /// flipped to take the nearer roll. Solve then places the wrist so the palm lands on
            /// target, and the returned value is the remaining miss.
            /// </summary>
            internal Vector3 Reach(Transform root, Vector3 target, Vector3 direction, Vector3 gripAxis = default)
            {
                upper.localRotation = upperRest;
                lower.SetLocalPositionAndRotation(lowerPosition, lowerRest);
                hand.SetLocalPositionAndRotation(handPosition, handRest);
                Vector3 cross = Vector3.ProjectOnPlane(direction, gripAxis);
                if (gripAxis.sqrMagnitude > .25f && cross.sqrMagnitude > .15f)
                    direction = Vector3.Slerp(direction, cross.normalized, .48f);
                Quaternion rotation = Quaternion.FromToRotation(hand.TransformDirection(palm), direction) * hand.rotation;
                if (gripAxis.sqrMagnitude > .25f)
                {
                    Vector3 span = Vector3.ProjectOnPlane(rotation * handSpan, direction);
                    Vector3 barrel = Vector3.ProjectOnPlane(gripAxis, direction);
                    if (span.sqrMagnitude > .001f && barrel.sqrMagnitude > .001f)
                    {
                        if (Vector3.Dot(span, barrel) < 0f) barrel = -barrel;
                        rotation = Quaternion.AngleAxis(Mathf.Clamp(Vector3.SignedAngle(span, barrel, direction), -32f, 32f), direction) * rotation;
                    }
                }
                Vector3 goal = target - rotation * Vector3.Scale(palm, hand.lossyScale);
                Solve(root, goal, rotation, 1.18f, .68f);
                return hand.TransformPoint(palm) - target;
            }

            /// <summary>
            /// Falls back to a plain Reach when the rig is missing or invalid. Otherwise the hand
            /// orientation and wrist goal are blended from rest by target.Weight.
            /// </summary>
            internal void ReachCoffee(Transform root, CoffeeOkeyHand target, CoffeeOkeyHandRig rig)
            {
                if (rig == null || !rig.Valid)
                {
                    Reach(root, target.Contact, target.Fingers, root.right);
                    return;
                }
                upper.localRotation = upperRest;
                lower.SetLocalPositionAndRotation(lowerPosition, lowerRest);
                hand.SetLocalPositionAndRotation(handPosition, handRest);
                Quaternion rotation = Quaternion.Slerp(hand.rotation, rig.Orient(target), target.Weight);
                Vector3 goal = rig.Wrist(target, rotation, hand.lossyScale);
                Solve(root, Vector3.Lerp(hand.position, goal, target.Weight), rotation, 1f, .39f);
                rig.PoseFingers(target);
            }

            /// <summary>
            /// The chain stretches by distance/length*1.015, clamped to 1..reach, by scaling child
            /// local positions. This is why callers reset them first. For example, a .6 chain and a
            /// .66 goal stretch by 1.1165. The elbow follows the law of cosines, bent toward a pole
            /// that points outward by Side*elbowWidth and down.
            /// </summary>
            private void Solve(Transform root, Vector3 goal, Quaternion palmRotation, float reach, float elbowWidth)
            {
                Vector3 shoulder = upper.position, toGoal = goal - shoulder;
                Vector3 direction = toGoal.sqrMagnitude > .000001f ? toGoal.normalized : root.forward;
                float limb = Mathf.Clamp(toGoal.magnitude / (upperLength + lowerLength) * 1.015f, 1f, reach);
                lower.localPosition *= limb;
                hand.localPosition *= limb;
                float upperPart = upperLength * limb, lowerPart = lowerLength * limb;
                // Clamping the chord keeps the triangle solvable: it cannot be fully straight or
                // fully folded.
                float chord = Mathf.Clamp(toGoal.magnitude, Mathf.Abs(upperPart - lowerPart) + .005f, upperPart + lowerPart - .007f);
                Vector3 pole = Vector3.ProjectOnPlane(root.right * (Side * elbowWidth) - root.up * .78f, direction).normalized;
                float distance = (upperPart * upperPart - lowerPart * lowerPart + chord * chord) / (2f * chord);
                Vector3 elbow = shoulder + direction * distance + pole * Mathf.Sqrt(Mathf.Max(0f, upperPart * upperPart - distance * distance));
                upper.rotation = Quaternion.FromToRotation(upper.TransformDirection(upperAxis), elbow - shoulder) * upper.rotation;
                lower.rotation = Quaternion.FromToRotation(lower.TransformDirection(lowerAxis), shoulder + direction * chord - lower.position) * lower.rotation;
                hand.rotation = palmRotation;
            }
        }

        /// <summary>
        /// A positive right-hand pinch leans the waist, spine and head forward. ClearCoffeeLean
        /// undoes the waist part on the next call.
        /// </summary>
        internal void PlaceCoffeeHands(CoffeeOkeyHand leftHand, CoffeeOkeyHand rightHand)
        {
            Grips = default;
            FreeHandWeight = 0f;
            ClearCoffeeLean();
            if (rightHand.Pinch > 0f)
            {
                coffeeLeaning = true;
                Twist(waist, body.right, 22f * rightHand.Pinch);
                Twist(waist, body.up, -9f * rightHand.Pinch);
                Twist(spine, body.right, 6f * rightHand.Pinch);
                Twist(Head, body.right, -13f * rightHand.Pinch);
            }
            left.ReachCoffee(body, leftHand, coffeeLeft);
            right.ReachCoffee(body, rightHand, coffeeRight);
        }

        internal void ClearCoffeeLean()
        {
            // Only the waist has a stored rest, so only the waist is restored here.
            if (!coffeeLeaning) return;
            coffeeLeaning = false;
            waist.localRotation = coffeeWaistRest;
        }

        /// <summary>
        /// A zero vector means no target for that hand. Approaching passes carry 1 to the fist
        /// pose, so gait still shows. Hands grip lightly when vaulting and firmly otherwise.
        /// </summary>
        internal void PlaceTraversalHands(Vector3 leftTarget, Vector3 rightTarget, bool vault, bool approaching)
        {
            PlaceFists(0f, 0f, approaching ? 1f : 0f, 0f, 0f);
            FreeHandWeight = 0f;
            if (leftTarget != Vector3.zero)
            {
                left.Reach(body, leftTarget, body.TransformDirection(new(-.19f, -.2f, 1f)), body.right);
                CloseFist(leftFingers, supportHome, supportAxes, vault ? .12f : .69f);
            }
            if (rightTarget != Vector3.zero)
            {
                right.Reach(body, rightTarget, body.TransformDirection(new(.08f, vault ? -.57f : -.12f, 1f)), body.right);
                CloseFist(rightFingers, fingerHome, fingerAxes, vault ? .2f : .69f);
            }
        }

        /// <summary>
        /// swing rises over phase .15 to .47 and falls over .51 to .83. The arms blend between the
        /// posed fists and the relaxed swing targets by FreeHandWeight.
        /// </summary>
        internal void PlaceFists(float phase, float aim, float carry, float sprint, float crawl)
        {
            ClearCoffeeLean();
            Grips = default;
            float swing = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.15f, .47f, phase)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.51f, .83f, phase)));
            float lifted = Mathf.Max(aim, swing);
            // FreeHandWeight is 1 with nothing lifted and 0 once lifted reaches .625. For example,
            // lifted .3125 gives smoothstep(.5) = .5, scaled down by crawl.
            FreeHandWeight = (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(lifted * 1.6f))) * (1f - crawl);
            float gait = Mathf.Cos(model.StridePhase * Mathf.PI * 2f - .22f) * model.GaitWeight * carry * (1f - .9f * lifted);
            float dip = body.InverseTransformPoint(hips.position).y - hipsHome, bodyHand = (dayi ? 1.2f : 1.06f) + dip;
            Twist(spine, body.up, -17f * swing + gait * 6f);
            Twist(spine, body.right, 8f * swing);
            float sprintSwing = Mathf.Lerp(.13f, .2f, sprint) * gait;
            Vector3 rightLocal = new(Mathf.Lerp(dayi ? .35f : .38f, .16f, swing), bodyHand - .42f + .29f * lifted,
                .17f + .16f * lifted + .31f * swing + sprintSwing);
            Vector3 leftLocal = new(dayi ? -.36f : -.4f, bodyHand - .43f + .34f * lifted, .16f + .16f * lifted - sprintSwing);
            rightLocal = Vector3.Lerp(rightLocal, CrawlHand(1f, gait) + new Vector3(0f, lifted * .24f, swing * .29f), crawl);
            leftLocal = Vector3.Lerp(leftLocal, CrawlHand(-1f, -gait) + Vector3.up * (lifted * .13f), crawl);
            contactError = right.Reach(body, Vector3.Lerp(body.TransformPoint(rightLocal), right.SwingTarget(body, sprintSwing, sprint), FreeHandWeight), body.forward);
            left.Reach(body, Vector3.Lerp(body.TransformPoint(leftLocal), left.SwingTarget(body, -sprintSwing, sprint), FreeHandWeight), body.forward);
            right.Relax(body, FreeHandWeight); left.Relax(body, FreeHandWeight);
            // Fists stay at least 38% closed.
            CloseFist(rightFingers, fingerHome, fingerAxes, Mathf.Max(.38f, lifted));
            CloseFist(leftFingers, supportHome, supportAxes, Mathf.Max(.38f, lifted));
        }

        /// <summary>
        /// Crawl hand point on the given side. It reaches forward with the wave and lifts only on
        /// the positive half.
        /// </summary>
        private Vector3 CrawlHand(float side, float wave) => new(side * (dayi ? .33f : .38f),
            .12f + Mathf.Max(0f, wave) * .085f, .42f + wave * .16f);

        /// <summary>
        /// Curls each joint from its rest pose: 14° on base joints and 28° on the others, times
        /// weight.
        /// </summary>
        private static void CloseFist(Transform[] fingers, Quaternion[] rest, Vector3[] axes, float weight)
        {
            for (int finger = 0; finger < fingers.Length; finger++)
                fingers[finger].localRotation = rest[finger] * Quaternion.AngleAxis((finger % 3 == 0 ? 14f : 28f) * weight, axes[finger]);
        }
    }
}
