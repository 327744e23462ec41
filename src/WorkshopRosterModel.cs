/*
 * Builds a character rig from a model prefab and makes it follow a separate source skeleton.
 * Attach instantiates the model under the owner and pairs its bones with source bones by name. It
 * then scales the rig to the requested height and lifts it so its lowest renderer bound sits at
 * the owner's height. Each frame, UpdatePose copies source rotations onto the paired bones, solves
 * two-bone arm and leg chains toward grip, reference or ground goals, and poses fingers, eyelids,
 * eyes, face and accessory bones procedurally. PrepareEquipmentPose may run earlier in the same
 * frame and sets a flag that lets the next UpdatePose skip its own body transfer and foot
 * placement. Release destroys the material copies made by BindMetallicSmoothness.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TorbeDor.Workshop
{
    /// <summary>
    /// Çamlıtepe kadrosunun özgün Rodin/Blender karakter iskeletini oyundaki vücuda taşır. Mesh
    /// geometrisine dokunmadan kemik dönüşümleri kullanılır.
    /// </summary>
    internal sealed class WorkshopRosterModel
    {
        /// <summary>
        /// Root transform. Its rotation is folded into every paired rest rotation, and its space
        /// holds the hips rest points and all local carry offsets.
        /// </summary>
        private readonly Transform owner;
        private readonly Transform hipsSource;
        private readonly Transform hipsTarget;
        private readonly Transform rifleShoulder;
        private readonly Transform chestTarget;
        private readonly Transform headTarget;
        private readonly float torsoWidth;
        private readonly float torsoDepth;
        private readonly Vector3 headUp;
        private readonly Vector3 headRight;
        /// <summary>
        /// Hips positions in owner space at construction. TransferBody moves the target hips by the
        /// source's displacement from its rest point, not to the source's absolute position.
        /// </summary>
        private readonly Vector3 sourceHipsRest;
        private readonly Vector3 targetHipsRest;
        private readonly PoseBone[] body;
        private readonly PoseBone[] digits;
        private readonly PoseBone[] eyelids;
        private readonly PoseBone[] eyes;
        private readonly PoseBone[] face;
        private readonly PoseBone[] accessories;
        private readonly LimbChain[] arms;
        /// <summary>
        /// Each leg chain is paired with the vertical offset between its foot and the source foot
        /// at bind time. MatchHeight restores that offset.
        /// </summary>
        private readonly (LimbChain leg, float bindHeight)[] legs;
        private readonly WorkshopFootGrounding footGrounding;
        private readonly Material[] surfaceMaterials;
        /// <summary>
        /// Skinned renderers whose mesh has a "Blink" blend shape and whose name ends in ".L" or
        /// ".R". When such a shape exists for a side, UpdatePose drives the shape instead of
        /// rotating that side's eyelid bones.
        /// </summary>
        private readonly (SkinnedMeshRenderer renderer, int shape, bool left)[] lidShapes;
        private readonly bool leftShape, rightShape, articulatedHands;
        /// <summary>
        /// Set by PrepareEquipmentPose and cleared by every UpdatePose call, so it only skips one
        /// UpdatePose transfer.
        /// </summary>
        private bool equipmentPosePrepared;
        /// <summary>
        /// Per-owner time offset in seconds. It is derived from the owner name's hash, so
        /// characters with different names blink and sway out of step.
        /// </summary>
        private readonly float blinkPhase;
        /// <summary>
        /// Smoothed 0..1 sway weight for rigid accessories. It moves toward a speed-based target a
        /// little each frame.
        /// </summary>
        private float swayStrength;

        /// <summary>
        /// Per-model carry values set in Attach. CarryOffset is zero and CarryClearance is 0 for
        /// any model name not listed there.
        /// </summary>
        internal Vector3 CarryOffset { get; }
        internal float CarryClearance { get; }
        internal float RuralToolScale { get; }
        internal bool HasCalibratedHands { get; }
        internal bool UsesMeasuredGrip { get; }
        internal RaycastHit GroundContact(bool leftFoot) => footGrounding.Contact(leftFoot);
        /// <summary>
        /// Builds a new value on each access from the current world positions of hips, chest and
        /// head, so it reflects the latest pose.
        /// </summary>
        internal WorkshopGripClearance EquipmentClearance
            => new(owner, hipsTarget.position, chestTarget.position, headTarget.position, torsoWidth, torsoDepth);
        /// <summary>
        /// World point near the right upper arm, placed in owner space and blended by lowCarry. At
        /// lowCarry 0 the local offset is (-0.038, -0.086, 0.136); at 1 it is (-0.003, -0.176,
        /// 0.196). TransformVector applies the owner's rotation and scale.
        /// </summary>
        internal bool TryGetRiflePocket(float lowCarry, out Vector3 pocket)
        {
            pocket = Vector3.zero;
            // With no shoulder bone the method reports false and leaves pocket at zero.
            if (rifleShoulder == null) return false;
            Vector3 local = new(-0.038f + 0.035f * lowCarry, -0.086f - 0.09f * lowCarry, 0.136f + 0.06f * lowCarry);
            pocket = rifleShoulder.position + owner.TransformVector(local);
            return true;
        }

        /// <summary>
        /// Uses default grip targets. Their zero axes make GripRotation keep the current hand
        /// rotation.
        /// </summary>
        internal WorkshopGripReach GripReach => MeasureReach();

        /// <summary>
        /// Returns a shoulder-based pivot and reach radius per side for arms that have a grip
        /// offset. A side without such an arm reports a zero pivot and radius 0. Only the right
        /// side can use the staff grip.
        /// </summary>
        internal WorkshopGripReach MeasureReach(WorkshopGripTargets grips = default)
        {
            Vector3 right = Vector3.zero, left = Vector3.zero;
            float rightReach = 0f, leftReach = 0f;
            foreach (LimbChain arm in arms)
            {
                if (!arm.HasGrip) continue;
                if (arm.IsLeft) (left, leftReach) = arm.GripReach(grips.LeftPoint, grips.LeftAxis, grips.LeftNormal, false);
                else (right, rightReach) = arm.GripReach(grips.RightPoint, grips.RightAxis, grips.RightNormal, grips.RightStaffGrip);
            }
            return new(right, rightReach, left, leftReach);
        }

        /// <summary>
        /// Returns null, after destroying the instantiated rig, when any required bone pair is
        /// missing or the model has no skinned mesh or renderers. When human is true the source
        /// uses the same bone names as the rig; otherwise the source-side names differ.
        /// </summary>
        internal static WorkshopRosterModel Attach(Transform owner, Transform source, GameObject model, bool human, float height)
        {
            bool mapped = true;

            // Parented with worldPositionStays false so the rig starts in the owner's local frame
            // before scaling and lifting.
            GameObject rig = UnityEngine.Object.Instantiate(model, owner, false);
            rig.name = model.name + " · Karakter modeli";
            rig.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            var sourceBones = FindBones(source);
            var targetBones = FindBones(rig.transform);
            var links = new List<PoseBone>();
            var digits = new List<PoseBone>();
            var eyelids = new List<PoseBone>();
            var eyes = new List<PoseBone>();
            var face = new List<PoseBone>();
            var arms = new List<LimbChain>(2);
            var legChains = new List<LimbChain>(2);

            (Transform thigh, Transform shin, Transform foot, Transform toes) Leg(string side) =>
                (targetBones["Thigh." + side], targetBones["Shin." + side], targetBones["Foot." + side],
                 targetBones.TryGetValue("Toes." + side, out Transform toes) ? toes
                     : targetBones.GetValueOrDefault("Toe." + side));
            // Every successful pair lands in links, the body list, so limb bones also receive
            // source rotations before any IK runs. A missing required pair clears mapped. The
            // default PoseBone returned on failure has a null Target, which the limb checks below
            // rely on.
            PoseBone ReferenceBone(string targetName, string sourceName, bool required = true)
            {
                if (targetBones.TryGetValue(targetName, out Transform target) &&
                    sourceBones.TryGetValue(sourceName, out Transform sourceBone))
                {
                    PoseBone link = new(owner, sourceBone, target);
                    links.Add(link);
                    return link;
                }
                if (required) mapped = false;
                return default;
            }
            // Procedural bone with no source. Amount is the rotation in degrees at full weight,
            // applied later by Rotate in UpdatePose.
            void Accessory(List<PoseBone> list, string name, float amount)
            {
                if (targetBones.TryGetValue(name, out Transform bone))
                    list.Add(new PoseBone(owner, null, bone, amount));
            }

            // Model-name switches. Unlisted names get the defaults: non-articulated hands, no
            // measured grip, zero carry values and reach extension 1.
            bool isMahalle = model.name == "mahalle-serserisi-cino";
            bool measuredHands = isMahalle || model.name is "ev-hanimi-muruvvet" or "citirti-kirpi";
            bool hasArticulatedHands = model.name is "traktorcu-saban" or "hacer-nine" or "mahalle-serserisi-cino"
                or "kebapci-fiko" or "kaportaci-neco" or "kuyruklu-tilki" or "tunelci-porsuk" or "kozalak-sincap"
                or "fikriye-teyze" or "citirti-kirpi" or "mutant-kangal" or "ev-hanimi-muruvvet" or "camur-domuz"
                or "deli-kangal" or "coban-ahmet";
            bool hasWing = model.name == "bekci-baykus";
            Vector3 carryOffset = model.name switch
            {
                "bekci-baykus" => new Vector3(0.085f, -0.285f, 0.225f),
                "citirti-kirpi" => new Vector3(0.078f, -0.376f, 0.136f),
                "kozalak-sincap" => new Vector3(0.06f, -0.075f, 0.12f),
                "kutuk-ayi" => new Vector3(0.034f, -0.12f, 0.057f),
                "camur-domuz" => new Vector3(0.047f, -0.155f, 0.072f),
                "tunelci-porsuk" => new Vector3(0.039f, -0.135f, 0.089f),
                _ => Vector3.zero
            };
            float carryClearance = model.name switch { "bekci-baykus" => 0.484f,
                "citirti-kirpi" => 0.42f, "kozalak-sincap" => 0.37f, "kutuk-ayi" => 0.34f,
                "camur-domuz" => 0.35f, "tunelci-porsuk" => 0.37f, _ => 0f };
            // Order matters. citirti-kirpi and bekci-baykus are tested before the clearance rule,
            // so they get 1.33 and 1.23, while kutuk-ayi (clearance 0.34) gets 1.2. The value
            // becomes each arm's allowedReach, the largest stretch factor Match may apply.
            float reachExtension = model.name == "citirti-kirpi" ? 1.33f
                : model.name == "bekci-baykus" ? 1.23f
                : carryClearance > 0f ? 1.2f : model.name is "mahalle-serserisi-cino"
                    or "traktorcu-saban" or "kaportaci-neco" or "ev-hanimi-muruvvet" ? 1.1f
                    : model.name == "hacer-nine" ? 1.06f : 1f;

            // Pelvis, Spine, Chest and Head are required; Neck, clavicles, toes and tail are
            // optional.
            ReferenceBone("Pelvis", human ? "Pelvis" : "Hips");
            ReferenceBone("Spine", human ? "Spine" : "Spine1");
            ReferenceBone("Chest", human ? "Chest" : "Spine2");
            ReferenceBone("Neck", "Neck", false);
            ReferenceBone("Head", "Head");
            foreach (string side in new[] { "L", "R" })
            {
                string sourceSide = side == "L" ? "Left" : "Right";
                ReferenceBone("Clavicle." + side, human ? "Clavicle." + side : sourceSide + "Shoulder", false);
                PoseBone upperArm = ReferenceBone("UpperArm." + side, human ? "UpperArm." + side : "Equip" + side + "Upper");
                PoseBone forearm = ReferenceBone("Forearm." + side, human ? "Forearm." + side : "Equip" + side + "Lower");
                PoseBone hand = ReferenceBone("Hand." + side, human ? "Hand." + side : "Equip" + side + "Palm");
                // Only coban-ahmet's right hand gets a staff frame, measured in bind pose with the
                // owner's forward as the palm-facing direction.
                StaffHand staffHand = model.name == "coban-ahmet" && side == "R" && hand.Target != null
                    ? StaffHand.Measure(targetBones, hand.Target, owner.forward) : default;
                if (upperArm.Target != null && forearm.Target != null && hand.Target != null)
                {
                    // A zero offset from MeasureGrip leaves the arm without a grip unless a
                    // calibrated hand frame supplies one.
                    var (palmOffset, palmAcross) = MeasureGrip(targetBones, hand.Target, side, hasArticulatedHands, hasWing);
                    // Articulated hands treat wrist-local +Z as palm forward. Other hands take the
                    // owner's forward converted into hand space at bind time.
                    Vector3 palmForward = hasArticulatedHands ? Vector3.forward : hand.Target.InverseTransformDirection(owner.forward);
                    CoffeeOkeyHandRig coffeeHand = new(hand.Target, name => targetBones.GetValueOrDefault(name), side, palmForward);
                    WorkshopHandFrame handFrame = WorkshopHandFrame.Measure(hand.Target,
                        targetBones.GetValueOrDefault("Middle.01." + side), targetBones.GetValueOrDefault("Ring.01." + side),
                        targetBones.GetValueOrDefault("Index.01." + side), targetBones.GetValueOrDefault("Little.01." + side), palmForward);
                    // Calibration needs both a measured-hands model and a valid frame. Without a
                    // valid frame, a fallback is built from the forearm-to-hand direction in hand
                    // space, so calibratedGrip stays false.
                    bool calibratedGrip = measuredHands && handFrame.Valid;
                    if (!handFrame.Valid)
                        handFrame = WorkshopHandFrame.FromDirection(
                            hand.Target.InverseTransformVector(hand.Target.position - forearm.Target.position), palmForward);
                    arms.Add(new LimbChain(upperArm.Target, forearm.Target, hand.Target, hand.Source,
                        palmOffset, palmAcross, side == "L", reachExtension, staffHand, coffeeHand, handFrame, calibratedGrip));
                }
                PoseBone thigh = ReferenceBone("Thigh." + side, human ? "Thigh." + side : sourceSide + "UpLeg");
                PoseBone shin = ReferenceBone("Shin." + side, human ? "Shin." + side : sourceSide + "Leg");
                PoseBone foot = ReferenceBone("Foot." + side, human ? "Foot." + side : sourceSide + "Foot");
                // The source foot becomes the chain's reference, so MatchHeight measures the rig
                // foot against it.
                if (thigh.Target != null && shin.Target != null && foot.Target != null)
                    legChains.Add(new LimbChain(thigh.Target, shin.Target, foot.Target, foot.Source, left: side == "L"));
                string toeBoneName = targetBones.ContainsKey("Toes." + side) ? "Toes." + side : "Toe." + side;
                ReferenceBone(toeBoneName, human ? "Toes." + side : sourceSide + "ToeBase", false);

                // Up to 15 digit bones per side, with names such as "Index.02.L".
                foreach (string digit in new[] { "Thumb", "Index", "Middle", "Ring", "Little" })
                {
                    for (int joint = 1; joint <= 3; joint++)
                    {
                        string name = $"{digit}.{joint:00}.{side}";
                        if (targetBones.TryGetValue(name, out Transform target))
                        {
                            // A source finger is paired only for human sources on non-articulated
                            // hands. Those digits copy source rotations in UpdatePose and ignore
                            // their amount.
                            Transform sourceFinger = human && !hasArticulatedHands && sourceBones.TryGetValue(name, out Transform matched)
                                ? matched : null;
                            // Full-curl angle in degrees. Non-articulated index joint 1 is 47 ×
                            // 0.75 = 35.25 and thumb joint 3 is 18 × 0.84 = 15.12. Articulated
                            // fingers use 56/73/43 by joint, and the thumb uses 39 at joint 2 and
                            // 23 otherwise.
                            float amount = !hasArticulatedHands
                                ? (digit == "Thumb" ? 18f : 47f) * joint switch { 1 => .75f, 2 => 1f, _ => .84f }
                                : digit == "Thumb" ? (joint == 2 ? 39f : 23f)
                                : joint switch { 1 => 56f, 2 => 73f, _ => 43f };
                            // Fixed staff-grip local rotation, computed now from the bind pose and
                            // used only while the right staff grip is active.
                            Quaternion? staffCurl = staffHand.Valid
                                ? staffHand.Curl(targetBones, hand.Target, target, digit, joint) : null;
                            if (isMahalle)
                                amount = digit == "Thumb" ? joint switch { 1 => 17f, 2 => 29f, _ => 15f }
                                    : joint switch { 1 => 47f, 2 => 66f, _ => 37f };
                            digits.Add(new PoseBone(owner, sourceFinger, target, amount, staffCurl));
                        }
                    }
                }

                // Face and eye bones get signed degree amounts. The left and right brows differ,
                // so the two sides move unevenly.
                Accessory(eyelids, "UpperLid." + side, 35f);
                Accessory(eyelids, "LowerLid." + side, -10f);
                Accessory(eyes, "Eye." + side, 5.5f);
                Accessory(face, "Brow." + side, side == "L" ? -9f : -6f);
            }
            ReferenceBone("TailBase", "RodinTailBase", false);
            ReferenceBone("TailTip", "RodinTailTip", false);
            Accessory(face, "Jaw", 19f);
            Accessory(face, "Tongue.01", -10f);
            Accessory(face, "Tongue.02", 16f);
            // The rig must also have at least one renderer, because geometry[0] seeds the bounds
            // below.
            Renderer[] geometry = rig.GetComponentsInChildren<Renderer>(true);
            if (!mapped || rig.GetComponentInChildren<SkinnedMeshRenderer>(true) == null || geometry.Length == 0)
            {
                Debug.LogWarning($"Çamlıtepe kadrosu · {model.name} iskeleti eksik. Geçici karakter görseli kullanılacak.", owner);
                rig.SetActive(false);
                UnityEngine.Object.Destroy(rig);
                return null;
            }

            // Scales to the requested height from the union of all renderer bounds. A 0.9 tall
            // mesh with height 1.8 gives fit 2. The 0.01 floor prevents division by zero.
            Bounds mesh = geometry[0].bounds;
            foreach (Renderer surface in geometry) mesh.Encapsulate(surface.bounds);
            float fit = height / Mathf.Max(0.01f, mesh.size.y);
            rig.transform.localScale *= fit;
            // Renderer bounds are in world space, so they are measured again after scaling before
            // lifting the lowest point to the owner's height.
            mesh = geometry[0].bounds;
            foreach (Renderer surface in geometry) mesh.Encapsulate(surface.bounds);
            rig.transform.position += Vector3.up * (owner.position.y - mesh.min.y);
            // Animators on the rig are turned off so no clip playback writes to the bones this
            // class drives. The source's renderers are hidden, so only the rig is seen while the
            // source skeleton keeps moving.
            foreach (Animator animator in rig.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            foreach (Renderer disabled in source.GetComponentsInChildren<Renderer>(true)) disabled.enabled = false;
            // These lookups cannot fail here, because the required pairs were checked above.
            Transform hipsSource = sourceBones[human ? "Pelvis" : "Hips"];
            Transform hipsTarget = targetBones["Pelvis"];
            Transform chestTarget = targetBones["Chest"];
            Transform headTarget = targetBones["Head"];
            Transform rifleShoulder = targetBones["UpperArm.R"];
            // 53% of the shoulder span in owner space, clamped to 0.2–0.43. Shoulders 0.6 apart
            // give 0.318.
            float torsoWidth = Mathf.Clamp(Mathf.Abs(owner.InverseTransformVector(
                targetBones["UpperArm.R"].position - targetBones["UpperArm.L"].position).x) * 0.53f, 0.2f, 0.43f);
            // Depth follows width, but wide-carry models get at least 61% of their clearance. With
            // width 0.318 a human gets 0.245, while clearance 0.484 raises depth to 0.295.
            float torsoDepth = Mathf.Max(torsoWidth * (human ? 0.77f : 0.84f), carryClearance * 0.61f);
            // These model-specific reductions run after depth is derived, so they scale the final
            // values.
            if (model.name == "kaportaci-neco") { torsoWidth *= 0.84f; torsoDepth *= 0.74f; }
            if (model.name == "citirti-kirpi") { torsoWidth *= 0.84f; torsoDepth *= 0.61f; }
            float toolScale = model.name switch {
                "citirti-kirpi" => 0.7f, "bekci-baykus" => 0.83f, "kaportaci-neco" => 0.83f,
                "kutuk-ayi" => 0.78f, "mahalle-serserisi-cino" => 0.88f, _ => 1f };
            var footGrounding = new WorkshopFootGrounding(owner, hipsTarget, geometry, Leg("L"), Leg("R"));
            PoseBone[] accessories = FindRigidAccessories(owner, geometry, targetBones);
            return new WorkshopRosterModel(owner, hipsSource, hipsTarget, links, digits, eyelids, eyes, face,
                arms, legChains, accessories, BindMetallicSmoothness(model.name, geometry), geometry, hasArticulatedHands, footGrounding,
                carryOffset, carryClearance, rifleShoulder, chestTarget, headTarget, torsoWidth, torsoDepth, toolScale, isMahalle);
        }
        /// <summary>
        /// Returns the grip point in wrist-local space plus a unit palm-across axis. Returning
        /// default (both zero) means no grip offset.
        /// </summary>
        private static (Vector3 offset, Vector3 palmAcross) MeasureGrip(
            Dictionary<string, Transform> bones, Transform wrist, string side, bool authored, bool wings)
        {
            if (!bones.TryGetValue("Middle.01." + side, out Transform middle)) return default;
            Vector3 offset = wrist.InverseTransformPoint(middle.position);
            // Authored hands go 70% of the way to the middle knuckle, then push along wrist +Z by
            // 32% of that distance. An offset of (0, 0.1, 0) gives (0, 0.07, 0.032).
            if (authored)
            {
                return (offset * .7f + Vector3.forward * (offset.magnitude * .32f),
                        Vector3.ProjectOnPlane(Vector3.right, offset).normalized);
            }
            if (wings)
            {
                // If wrist +X is nearly parallel to the offset, the projection collapses, so +Y is
                // projected instead.
                Vector3 wingPlane = Vector3.ProjectOnPlane(Vector3.right, offset).normalized;
                if (wingPlane.sqrMagnitude < .01f) wingPlane = Vector3.ProjectOnPlane(Vector3.up, offset).normalized;
                return (offset * .71f, wingPlane);
            }
            // The generic path needs the index base and thumb tip, plus either the little or ring
            // base.
            if (!bones.TryGetValue("Index.01." + side, out Transform index)
                || !bones.TryGetValue("Thumb.03." + side, out Transform thumb))
                return default;
            if (!bones.TryGetValue("Little.01." + side, out Transform little)
                && !bones.TryGetValue("Ring.01." + side, out little)) return default;
            // Avcun enine ve boy eksenini mevcut kemiklerden çıkarmak ölçülen avuç orta noktasının
            // tutuşun merkezi kalmasını sağlar.
            Vector3 across = Vector3.ProjectOnPlane(wrist.InverseTransformPoint(index.position)
                - wrist.InverseTransformPoint(little.position), offset);
            // With palmDepth 0.08, only widths from 0.028 to 0.132 are accepted.
            float width = across.magnitude, palmDepth = offset.magnitude;
            // .35/1.65 sınırları bozuk ya da eski kemikleri ayıklar.
            if (palmDepth < 0.0001f || width < palmDepth * 0.35f || width > palmDepth * 1.65f)
                return default;
            across /= width;
            // Palm normal, perpendicular to both the finger direction and the across axis. Its
            // sign is fixed by the thumb below.
            Vector3 normal = Vector3.Cross(offset, across).normalized;
            // Başparmağın işaret ettiği taraf seçilir; böylece aynı formül sağ/sol eller arasında işler.
            float thumbSide = Vector3.Dot(wrist.InverseTransformPoint(thumb.position), normal);
            // A thumb lying within 4% of palm depth of the palm plane gives no usable side, so the
            // grip is rejected.
            if (Mathf.Abs(thumbSide) < palmDepth * .04f) return default;
            normal *= Mathf.Sign(thumbSide);
            // The grip sits 70% toward the knuckle, lifted toward the thumb side by 32% of the
            // smaller of palm depth and width.
            return (offset * .7f + normal * (Mathf.Min(palmDepth, width) * .32f), across);
        }
        /// <summary>
        /// Captures rest data, so it must run while the rig is still in bind pose; Attach calls it
        /// right after scaling and lifting.
        /// </summary>
        private WorkshopRosterModel(Transform owner, Transform hipsSource, Transform hipsTarget,
            List<PoseBone> body, List<PoseBone> digits, List<PoseBone> eyelids, List<PoseBone> eyes, List<PoseBone> face,
            List<LimbChain> arms, List<LimbChain> legChains, PoseBone[] accessories, Material[] surfaceMaterials,
            Renderer[] geometry, bool articulatedHands, WorkshopFootGrounding footGrounding,
            Vector3 carryOffset, float carryClearance, Transform rifleShoulder, Transform chestTarget,
            Transform headTarget, float torsoWidth, float torsoDepth, float ruralToolScale, bool calibratedHands)
        {
            this.owner = owner; this.hipsSource = hipsSource; this.hipsTarget = hipsTarget;
            this.rifleShoulder = rifleShoulder; this.chestTarget = chestTarget; this.headTarget = headTarget;
            // Owner up and right are stored in head-local space, so UpdatePose can rebuild them in
            // world space as the head turns.
            headUp = headTarget.InverseTransformDirection(owner.up);
            headRight = headTarget.InverseTransformDirection(owner.right);
            this.torsoWidth = torsoWidth; this.torsoDepth = torsoDepth; RuralToolScale = ruralToolScale;
            sourceHipsRest = owner.InverseTransformPoint(hipsSource.position);
            targetHipsRest = owner.InverseTransformPoint(hipsTarget.position);
            this.body = body.ToArray(); this.digits = digits.ToArray(); this.eyelids = eyelids.ToArray();
            this.eyes = eyes.ToArray(); this.face = face.ToArray(); this.arms = arms.ToArray();
            this.articulatedHands = articulatedHands; HasCalibratedHands = calibratedHands;
            // True when any arm kept a calibrated grip after its hand frame was validated.
            UsesMeasuredGrip = arms.Exists(arm => arm.CalibratedGrip);
            this.footGrounding = footGrounding; CarryOffset = carryOffset; CarryClearance = carryClearance; this.surfaceMaterials = surfaceMaterials;
            this.accessories = accessories;
            // Each qualifying renderer adds one entry and sets the flag for its side. A renderer
            // whose name ends in neither ".L" nor ".R" is skipped even if it has a Blink shape.
            var lids = new List<(SkinnedMeshRenderer renderer, int shape, bool left)>(4);
            foreach (Renderer surface in geometry)
            {
                if (surface is not SkinnedMeshRenderer skinned || skinned.sharedMesh == null) continue;
                int shape = skinned.sharedMesh.GetBlendShapeIndex("Blink");
                bool left = skinned.name.EndsWith(".L", StringComparison.Ordinal);
                if (shape < 0 || (!left && !skinned.name.EndsWith(".R", StringComparison.Ordinal))) continue;
                lids.Add((skinned, shape, left));
                leftShape |= left;
                rightShape |= !left;
            }
            lidShapes = lids.ToArray();
            // Bind height offsets are measured now, while the rig and source still line up.
            legs = new (LimbChain, float)[legChains.Count];
            for (int i = 0; i < legs.Length; i++)
                legs[i] = (legChains[i], legChains[i].HeightOffset(owner.up));
            // The absolute remainder of the hash divided by 230 lies in 0..229, so the phase is 0
            // to 3.664 seconds.
            blinkPhase = Mathf.Abs(owner.name.GetHashCode() % 230) * .016f;
        }

        /// <summary>
        /// Both rest values include the inverse root rotation from bind time, and it cancels out.
        /// The target ends up with the source's current world rotation × the inverse of the
        /// source's bind world rotation × the target's bind world rotation. The target follows the
        /// source's change while keeping its own bind offset.
        /// </summary>
        private void Transfer(PoseBone bone)
        {
            bone.Target.rotation = bone.Source.rotation * Quaternion.Inverse(bone.SourceRest) * bone.TargetRest;
        }

        /// <summary>
        /// Shoulder shifts and stretched segments from the previous frame are undone first, so
        /// carry offsets and reach stretching never build up across frames.
        /// </summary>
        private void TransferBody()
        {
            foreach (LimbChain arm in arms) arm.ResetReach();
            hipsTarget.position = owner.TransformPoint(targetHipsRest + owner.InverseTransformPoint(hipsSource.position) - sourceHipsRest);
            foreach (PoseBone bone in body) Transfer(bone);
        }

        /// <summary>
        /// Optional first pass in a frame. It transfers the body, pushes shoulders for supported
        /// carries and places feet, then marks the pose so the next UpdatePose keeps these results.
        /// </summary>
        internal void PrepareEquipmentPose(bool supportHand, bool airborne, bool groundFeet, float gait,
            Vector2 footSupport, float reachForward, float shoulderBlend)
        {
            TransferBody();
            // Shoulder shifting needs a wide-carry model (clearance ≥ 0.4) or a noticeable
            // shoulderBlend.
            if (supportHand && (CarryClearance >= 0.4f || shoulderBlend > 0.01f))
            {
                bool wideCarry = CarryClearance >= .4f;
                // Wide carries push both shoulders forward by 0.154 (clearance above 0.45) or
                // 0.124, plus reachForward. chestNarrow maps torso width 0.23–0.35 to 0–1, so a
                // width of 0.29 gives 0.5.
                float carryForward = wideCarry ? (CarryClearance > .45f ? .154f : .124f) + reachForward : 0f,
                    chestNarrow = Mathf.InverseLerp(.23f, .35f, torsoWidth);
                foreach (LimbChain arm in arms)
                {
                    float side = wideCarry ? (arm.IsLeft ? .113f : -.07f) : 0f;
                    Vector3 local = new(side, 0f, carryForward);
                    local += shoulderBlend * (arm.IsLeft
                        ? new Vector3(.04f + chestNarrow * .066f, .007f, .058f + chestNarrow * .045f)
                        : new Vector3(-.006f - chestNarrow * .03f, 0f, .021f + chestNarrow * .115f));
                    if (wideCarry) local += shoulderBlend * (arm.IsLeft
                        ? new Vector3(.03f, 0f, .025f) : new Vector3(-.022f, 0f, .019f));
                    // The owner-local shift becomes a world offset on the upper-arm position;
                    // ResetReach undoes it in the next TransferBody.
                    arm.ReachFromShoulder(owner.TransformVector(local));
                }
            }
            PlaceFeet(airborne, groundFeet, gait, footSupport);
            equipmentPosePrepared = true;
        }

        internal void UpdatePose(
            bool alive, bool attacking, bool airborne, bool equipped, float speed,
            WorkshopGripTargets grips = default, bool groundFeet = false, float gait = 0f, Vector2 footSupport = default,
            WorkshopCharacterGesture gesture = default, float freeHandWeight = 0f)
        {
            // A dead character always transfers again and is treated as airborne, so its feet skip
            // height matching.
            if (!equipmentPosePrepared || !alive)
            {
                TransferBody();
                PlaceFeet(!alive || airborne, groundFeet, gait, footSupport);
            }
            equipmentPosePrepared = false;
            if (alive)
            {
                // Equipped arms with an active grip solve to the grip. Other arms follow the
                // source hand whenever the character is equipped or a free-hand weight is given,
                // and they also relax.
                foreach (LimbChain arm in arms)
                {
                    bool active = arm.IsLeft ? grips.LeftActive : grips.RightActive;
                    if (equipped && arm.HasGrip && active)
                        arm.MatchGrip(arm.IsLeft ? grips.LeftPoint : grips.RightPoint,
                                      arm.IsLeft ? grips.LeftAxis : grips.RightAxis,
                                      arm.IsLeft ? grips.LeftNormal : grips.RightNormal,
                                      owner, !arm.IsLeft && grips.RightStaffGrip);
                    else if (equipped || freeHandWeight > .01f)
                    {
                        arm.MatchReference(owner.up);
                        arm.RelaxHand(owner, freeHandWeight);
                    }
                }
            }

            // Curl fraction for procedural fingers: 0.9 while attacking, 0.64 when equipped, 0.11
            // otherwise. Articulated hands replace it below.
            float digitAmount = attacking
                ? .9f : equipped ? .64f : .11f;
            foreach (PoseBone bone in digits)
            {
                if (bone.Source != null)
                {
                    Transfer(bone);
                    continue;
                }
                // The stored staff curl replaces the procedural curl only while alive, equipped
                // and holding the right staff grip. It is only set on coban-ahmet's right fingers.
                if (alive && equipped && grips.RightStaffGrip && bone.StaffCurl is Quaternion curl)
                {
                    bone.Target.localRotation = curl;
                    continue;
                }
                float shape = digitAmount;
                // The hand side comes from the bone name's ".L" suffix. Calibrated hands use
                // slightly smaller curls, for example 0.78 instead of 0.87 while gripping.
                if (articulatedHands)
                {
                    bool active = bone.Target.name.EndsWith(".L", StringComparison.Ordinal)
                        ? grips.LeftActive : grips.RightActive;
                    shape = !alive ? .12f : active && equipped ? .87f : attacking && !equipped ? 1f : .23f;
                    if (HasCalibratedHands)
                        shape = !alive ? .12f : active && equipped ? .78f : attacking && !equipped ? .94f : .18f;
                }
                // Bends around the bone's local X axis from its rest rotation, so the result does
                // not accumulate. An index joint with amount 73 at 0.87 bends 63.5 degrees.
                bone.Target.localRotation = bone.TargetRest * Quaternion.AngleAxis(bone.Amount * shape, Vector3.right);
            }

            float clock = Time.time + blinkPhase;
            // The target is speed / 2.65 clamped to 0..1, reached at up to 6 units per second. At
            // speed 1.325 the target is 0.5. Death drops it to 0 at once.
            swayStrength = alive
                ? Mathf.MoveTowards(swayStrength, Mathf.Clamp01(speed / 2.65f), Time.deltaTime * 6f) : 0f;
            float sway = swayStrength * Mathf.Sin(clock * 6.5f);
            foreach (PoseBone bone in accessories) Rotate(bone, owner.right, sway);

            float blinkPeriod = gesture.BlinkPeriod > 0f ? gesture.BlinkPeriod : 3.72f;
            float blinkClock = Mathf.Repeat(clock, blinkPeriod);
            // Rises smoothly from 0 to 1 over [0, shut], then falls back to 0 over [shut, open],
            // and stays 0 until the period repeats. With shut 0.081 the lid is fully closed at
            // 0.081 s and open again by 0.21 s.
            float Closure(float time, float shut, float open) =>
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, shut, time))
                * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(shut, open, time)));
            // Dead characters keep both lids fully shut through the main closure. The extra
            // left-lid blink, on a 12.55 s cycle, is zeroed then.
            float eyelidClosure = alive ? Closure(blinkClock, .081f, .21f) : 1f;
            eyelidClosure = Mathf.Max(eyelidClosure, gesture.Laugh * .38f);
            float leftLidClosure = alive ? Closure(Mathf.Repeat(clock + 1.56f, 12.55f), .105f, .29f) : 0f;
            // Owner up and right rebuilt from the head's current rotation. They act as the eye
            // pitch and lid hinge axes.
            Vector3 worldUp = headTarget.TransformDirection(headUp);
            Vector3 lidHinge = headTarget.TransformDirection(headRight);
            foreach (PoseBone lid in eyelids)
            {
                bool left = lid.Target.name.EndsWith(".L", StringComparison.Ordinal);
                // Sides covered by a Blink blend shape skip bone rotation, so the lid does not
                // close twice.
                if (left ? leftShape : rightShape) continue;
                Rotate(lid, lidHinge, left ? Mathf.Max(eyelidClosure, leftLidClosure) : eyelidClosure);
            }
            foreach ((SkinnedMeshRenderer renderer, int shape, bool left) in lidShapes)
                renderer.SetBlendShapeWeight(shape, 100f * (left ? Mathf.Max(eyelidClosure, leftLidClosure) : eyelidClosure));
            // Eye motion drops as the lids close: full closure leaves 15% of the wander. Dead eyes
            // do not move.
            float wander = alive ? 1f - eyelidClosure * .85f : 0f;
            foreach (PoseBone eye in eyes)
            {
                Transform eyeTarget = eye.Target;
                Vector3 up = eyeTarget.parent.InverseTransformDirection(worldUp);
                Vector3 right = eyeTarget.parent.InverseTransformDirection(lidHinge);
                // Each pass rebuilds the rotation from rest: a yaw of up to eye.Amount degrees
                // (5.5) about head up, then a pitch of up to 2.8 degrees about the lid hinge.
                eyeTarget.localRotation = Quaternion.AngleAxis(wander * eye.Amount * Mathf.Sin(clock * .86f), up)
                    * Quaternion.AngleAxis(wander * 2.8f * Mathf.Sin(clock * 1.04f + .75f), right) * eye.TargetRest;
            }

            // Idle face weight swings between 0.01 and 0.15. Attacking gives 1, airborne 0.64 and
            // dead 0.26. The gesture mouth value can only raise the jaw, and the laugh value only
            // the other face bones.
            float faceWeight = alive ? (attacking ? 1f : airborne ? .64f : .08f + Mathf.Sin(clock * 1.35f) * .07f) : .26f;
            foreach (PoseBone bone in face)
                Rotate(bone, headTarget.TransformDirection(headRight),
                    Mathf.Max(faceWeight, bone.Target.name == "Jaw" ? gesture.Mouth : gesture.Laugh * .55f));

            // The world axis is converted into the parent's space and applied before the rest
            // rotation, so each call sets an absolute pose from rest.
            void Rotate(PoseBone bone, Vector3 axis, float weight)
            {
                Transform target = bone.Target;
                target.localRotation = Quaternion.AngleAxis(bone.Amount * weight,
                    target.parent.InverseTransformDirection(axis)) * bone.TargetRest;
            }
        }

        /// <summary>
        /// Height matching is skipped while airborne; the grounding component still runs every
        /// time.
        /// </summary>
        private void PlaceFeet(bool airborne, bool groundFeet, float gait, Vector2 footSupport)
        {
            if (!airborne) foreach ((LimbChain leg, float bindOffset) in legs)
            {
                leg.MatchHeight(owner.up, bindOffset);
            }
            footGrounding.Apply(groundFeet, gait, footSupport);
        }

        internal void PlaceCoffeeHands(CoffeeOkeyHand left, CoffeeOkeyHand right)
        {
            foreach (LimbChain arm in arms) arm.RestAtCoffee(arm.IsLeft ? left : right, owner);
        }

        /// <summary>
        /// Hands and feet move to traversal contacts, and zero vectors are ignored. The right leg
        /// kneels only after its foot has been placed.
        /// </summary>
        internal void PlaceTraversalContacts(Vector3 leftHand, Vector3 rightHand,
            Vector3 leftFoot, Vector3 rightFoot, Vector3 knee, float kneel)
        {
            foreach (LimbChain arm in arms) arm.TouchTraversal(arm.IsLeft ? leftHand : rightHand, owner.up, true);
            foreach ((LimbChain leg, float bindOffset) in legs)
            {
                leg.TouchTraversal(leg.IsLeft ? leftFoot : rightFoot, owner.up, false);
                if (!leg.IsLeft && kneel > 0f) leg.Kneel(knee, rightFoot, kneel);
            }
        }

        /// <summary>
        /// Maps named renderers to bone names and swing amounts. The bound set keeps a bone from
        /// being added twice when several renderers map to it, as the two Muruvvet renderers do.
        /// The "Keçe kepenek" renderer also adds the right flap with the opposite amount.
        /// </summary>
        private static PoseBone[] FindRigidAccessories(Transform owner, Renderer[] geometry, Dictionary<string, Transform> bones)
        {
            var bound = new HashSet<Transform>();
            var result = new List<PoseBone>();
            foreach (Renderer surface in geometry)
            {
                string name = surface.name;
                (string boneName, float amount) = name switch
                {
                    "Muruvvet.Legen" or "Muruvvet.File" => ("LaundryBasket", 4f),
                    _ when name.StartsWith("Stool.", StringComparison.Ordinal) => ("Stool", 4f),
                    _ when name.StartsWith("WateringCan.", StringComparison.Ordinal) => ("WateringCan", 8f),
                    "Fox.BicycleMirror" => ("Mirror", 4f),
                    "Saban.Seat_Cushion_Harness" => ("SeatCushion", 4f),
                    "Fiko.Flatbread" => ("Flatbread", 5f),
                    "Owl.AlarmClock" => ("Clock", 6f),
                    "Squirrel.PackTrim" or "Squirrel.PineconeBag" => ("PineconeBag", 6f),
                    "Neco.Dent_Puller" => ("SuctionTool", 6f),
                    "Cino.Bell_Charm" => ("BikeBell", 6f),
                    "Badger.Lantern" => ("Lantern", 8f),
                    "Neco.Shop_Rag" => ("ShopRag", 8f),
                    "Fikriye.Headscarf" => ("ScarfTail", 8f),
                    "Keçe kepenek" => ("Kepenek.L", 6f),
                    _ => (null, 0f)
                };
                if (boneName != null && bones.TryGetValue(boneName, out Transform accessory) && bound.Add(accessory))
                    result.Add(new PoseBone(owner, null, accessory, amount));
                if (name == "Keçe kepenek" && bones.TryGetValue("Kepenek.R", out Transform rightFlap) && bound.Add(rightFlap))
                    result.Add(new PoseBone(owner, null, rightFlap, -6f));
            }
            return result.ToArray();
        }

        /// <summary>
        /// Karakterin albedo malzemelerine Resources altındaki metalik/pürüzsüzlük haritalarını bağlar.
        /// Harita bulunamazsa malzeme olduğu gibi bırakılır.
        /// </summary>
        internal static Material[] BindMetallicSmoothness(string slug, Renderer[] surfaces)
        {
            // Accepts a material that has a _MetallicGlossMap property and whose main texture name
            // ends in "_diffuse" or "_recolored".
            static Texture PbrAlbedo(Material material)
            {
                return material != null && material.HasProperty("_MetallicGlossMap")
                       && material.mainTexture != null
                       && (material.mainTexture.name.EndsWith("_diffuse", StringComparison.Ordinal)
                           || material.mainTexture.name.EndsWith("_recolored", StringComparison.Ordinal))
                    ? material.mainTexture : null;
            }

            string folder = "CamlitepeRoster/" + slug + "/Textures/";
            var ownedAlbedos = new HashSet<Texture>();
            foreach (Renderer surface in surfaces)
            foreach (Material material in surface.sharedMaterials)
            {
                if (PbrAlbedo(material) is Texture albedo) ownedAlbedos.Add(albedo);
            }
            // Tek malzemeli karakterlerde önek isminden bağımsız aynı özel harita kullanılır; birden
            // çok material taşıyanlarda her material'ın kendi texture UV'si karıştırılmaz.
            Texture2D sharedMetallic = ownedAlbedos.Count == 1
                ? Resources.Load<Texture2D>(folder + "MetallicSmoothness") : null;
            // Keyed by the original material, so renderers sharing a material also share one copy.
            var converted = new Dictionary<Material, Material>();
            foreach (Renderer surface in surfaces)
            {
                Material[] materials = surface.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    Texture albedo = PbrAlbedo(material);
                    if (albedo == null) continue;
                    if (!converted.TryGetValue(material, out Material copy))
                    {
                        // A per-albedo map such as "<albedo>_MetallicSmoothness" is tried first,
                        // then the shared map. When neither exists the material is left unchanged
                        // and nothing is recorded.
                        Texture2D metallic = Resources.Load<Texture2D>(folder + albedo.name + "_MetallicSmoothness") ?? sharedMetallic;
                        if (metallic == null) continue;
                        copy = new Material(material);
                        copy.SetTexture("_MetallicGlossMap", metallic);
                        copy.SetFloat("_Smoothness", 1f);
                        copy.EnableKeyword("_METALLICSPECGLOSSMAP");
                        converted.Add(material, copy);
                    }
                    changed = true;
                    materials[i] = copy;
                }
                // sharedMaterials is assigned back only when a slot changed, because reading it
                // returns an array the renderer does not track.
                if (changed) surface.sharedMaterials = materials;
            }
            Material[] owned = new Material[converted.Count];
            converted.Values.CopyTo(owned, 0);
            return owned;
        }
        internal void Release()
        {
            foreach (Material material in surfaceMaterials) UnityEngine.Object.Destroy(material);
        }

        /// <summary>
        /// Bones listed by skinned renderers are added first, and TryAdd keeps the first name seen,
        /// so a bone wins over any other transform with the same name. Lookups are ordinal and
        /// case-sensitive.
        /// </summary>
        private static Dictionary<string, Transform> FindBones(Transform hierarchy)
        {
            var bones = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (SkinnedMeshRenderer renderer in hierarchy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                foreach (Transform bone in renderer.bones)
                    if (bone != null) bones.TryAdd(bone.name, bone);
            foreach (Transform transform in hierarchy.GetComponentsInChildren<Transform>(true))
                bones.TryAdd(transform.name, transform);
            return bones;
        }

        /// <summary>
        /// Two modes. With a source, both rest rotations are relative to the root's rotation at
        /// construction and feed Transfer. Without a source, SourceRest is identity and TargetRest
        /// is the bone's local rotation, which procedural posing rotates from.
        /// </summary>
        private readonly struct PoseBone
        {
            internal readonly Transform Source, Target;
            internal readonly Quaternion SourceRest, TargetRest;
            internal readonly float Amount;
            internal readonly Quaternion? StaffCurl;
            internal PoseBone(Transform root, Transform source, Transform target, float amount = 0f, Quaternion? staffCurl = null)
            {
                Source = source; Target = target;
                Quaternion rootInverse = Quaternion.Inverse(root.rotation);
                SourceRest = source != null ? rootInverse * source.rotation : Quaternion.identity;
                TargetRest = source != null ? rootInverse * target.rotation : target.localRotation;
                Amount = amount;
                StaffCurl = staffCurl;
            }
        }

        private readonly partial struct StaffHand
        {
            /// <summary>
            /// Frame and Offset are in right-wrist space. Offset is the staff contact point, and a
            /// zero Offset marks an unusable measurement.
            /// </summary>
            internal readonly Quaternion Frame;
            internal readonly Vector3 Offset;
            private readonly Vector3 palmSide;
            internal bool Valid => Offset.sqrMagnitude > 0f;
            private StaffHand(Quaternion frame, Vector3 offset, Vector3 palmSide)
                => (Frame, Offset, this.palmSide) = (frame, offset, palmSide);

            /// <summary>
            /// Needs the four right-hand finger bases. Forward runs from the wrist to the
            /// middle/ring midpoint, and across runs from little to index, made perpendicular to
            /// forward. The side normal is flipped to face palmFacing. With a forward length of 0.1
            /// the contact is 0.074 forward and 0.055 to the side.
            /// </summary>
            internal static StaffHand Measure(Dictionary<string, Transform> bones, Transform wrist, Vector3 palmFacing)
            {
                if (!bones.TryGetValue("Index.01.R", out Transform index)
                    || !bones.TryGetValue("Little.01.R", out Transform little)
                    || !bones.TryGetValue("Middle.01.R", out Transform middle)
                    || !bones.TryGetValue("Ring.01.R", out Transform ring))
                    return default;
                Vector3 forward = wrist.InverseTransformPoint((middle.position + ring.position) * .5f);
                Vector3 across = Vector3.ProjectOnPlane(wrist.InverseTransformVector(index.position - little.position), forward).normalized;
                if (forward.sqrMagnitude < .0001f || across.sqrMagnitude < .1f) return default;
                Vector3 side = Vector3.Cross(across, forward).normalized;
                if (Vector3.Dot(side, wrist.InverseTransformDirection(palmFacing)) < 0f) side = -side;
                return new StaffHand(Quaternion.LookRotation(forward, across),
                    forward * .74f + side * (forward.magnitude * .55f), side);
            }

            /// <summary>
            /// Curls one right-hand joint toward the palm. The bone direction points to the next
            /// joint, or from the parent for joint 3. Thumbs aim at the staff contact with a slight
            /// palm-side bias. A degenerate axis leaves the rotation unchanged. The result is a
            /// local rotation in bind pose.
            /// </summary>
            internal Quaternion Curl(Dictionary<string, Transform> bones, Transform wrist, Transform finger, string digit, int joint)
            {
                bool thumb = digit == "Thumb";
                Vector3 proximal = joint < 3 && bones.TryGetValue($"{digit}.{joint + 1:00}.R", out Transform next)
                    ? next.position - finger.position : finger.position - finger.parent.position;
                Vector3 boneSide = wrist.TransformDirection(palmSide);
                Vector3 towardHand = thumb
                    ? (wrist.TransformPoint(Offset) - finger.position).normalized + boneSide * .3f
                    : boneSide;
                Vector3 axis = Vector3.Cross(proximal, towardHand).normalized;
                if (axis.sqrMagnitude < .1f) return finger.localRotation;
                // Middle joints bend most: 66 degrees for fingers and 44 for the thumb at joint 2.
                float amount = thumb ? joint switch { 2 => 44f, 1 => 31f, _ => 26f }
                    : joint switch { 2 => 66f, 1 => 50f, _ => 36f };
                return finger.localRotation * Quaternion.AngleAxis(amount, finger.InverseTransformDirection(axis));
            }
        }

        private readonly partial struct LimbChain
        {
            /// <summary>
            /// Upper, lower and end are the three driven joints. Reference is the paired source end
            /// bone, and its position is used by MatchReference and MatchHeight. The rest local
            /// positions let ResetReach undo stretching.
            /// </summary>
            private readonly Transform upper, lower, end, reference;
            private readonly Vector3 palmOffset, palmAcross, upperRest, lowerRest, endRest;
            private readonly float allowedReach;
            private readonly StaffHand staffHand;
            private readonly CoffeeOkeyHandRig coffeeHand;
            private readonly WorkshopHandFrame handFrame;
            private readonly bool calibratedGrip;
            internal readonly bool IsLeft;
            internal bool CalibratedGrip => calibratedGrip;
            internal bool HasGrip => GripOffset(false).sqrMagnitude > 0f;
            /// <summary>
            /// Pivot is the shoulder plus the rotated grip offset, scaled by the hand's world
            /// scale. Radius is the sum of the world lengths of both segments × allowedReach minus
            /// 0.012. Segments of 0.3 and 0.28 with extension 1.1 give 0.626.
            /// </summary>
            internal (Vector3 pivot, float radius) GripReach(Vector3 point, Vector3 handleAxis, Vector3 normal, bool staff)
                => (upper.position + GripRotation(point, handleAxis, normal, staff)
                        * Vector3.Scale(GripOffset(staff), end.lossyScale),
                   (upper.TransformVector(lowerRest).magnitude + lower.TransformVector(endRest).magnitude)
                       * allowedReach - .012f);

            internal LimbChain(Transform upper, Transform lower, Transform end, Transform reference,
                Vector3 palmOffset = default, Vector3 palmAcross = default, bool left = false,
                float extension = 1f, StaffHand staffHand = default, CoffeeOkeyHandRig coffeeHand = null,
                WorkshopHandFrame handFrame = default, bool calibratedGrip = false)
            {
                this.upper = upper; this.lower = lower; this.end = end; this.reference = reference;
                this.palmOffset = palmOffset; this.palmAcross = palmAcross; this.staffHand = staffHand;
                this.coffeeHand = coffeeHand; this.handFrame = handFrame;
                // Calibration is dropped when the hand frame is not valid, whatever the caller
                // passed.
                this.calibratedGrip = calibratedGrip && handFrame.Valid;
                upperRest = upper.localPosition; lowerRest = lower.localPosition; endRest = end.localPosition;
                allowedReach = extension; IsLeft = left;
            }

            /// <summary>
            /// Signed distance along up from the source end bone to the rig end bone.
            /// </summary>
            internal float HeightOffset(Vector3 up) => Vector3.Dot(end.position - reference.position, up);

            internal void MatchReference(Vector3 up) => Match(reference.position, up);
            /// <summary>
            /// For hands, the goal moves back by the palm offset so the palm, not the wrist, lands
            /// on the point.
            /// </summary>
            internal void TouchTraversal(Vector3 point, Vector3 up, bool hand)
            {
                if (point != Vector3.zero)
                    Match(hand ? point - end.TransformVector(palmOffset) : point, up, allowedReach);
            }
            /// <summary>
            /// Does nothing at zero weight. Without a valid hand rig it falls back to a plain
            /// traversal touch. Otherwise it blends orientation and wrist position by weight and
            /// bends the elbow outward and down before posing the fingers.
            /// </summary>
            internal void RestAtCoffee(CoffeeOkeyHand target, Transform owner)
            {
                if (target.Weight <= 0f) return;
                if (coffeeHand == null || !coffeeHand.Valid)
                {
                    TouchTraversal(target.Contact, owner.up, true);
                    return;
                }
                Quaternion orientation = Quaternion.Slerp(end.rotation, coffeeHand.Orient(target), target.Weight);
                Vector3 wristTarget = coffeeHand.Wrist(target, orientation, end.lossyScale);
                end.rotation = orientation;
                Vector3 hang = owner.right * (IsLeft ? -.42f : .42f) - owner.up;
                Match(Vector3.Lerp(end.position, wristTarget, target.Weight), owner.up, 1f, hang);
                coffeeHand.PoseFingers(target);
            }

            /// <summary>
            /// Partial solve with no length constraint. The thigh turns toward the knee goal and
            /// the shin toward the ankle goal, each blended from the current pose by weight, and
            /// the foot keeps its world rotation.
            /// </summary>
            internal void Kneel(Vector3 knee, Vector3 ankle, float weight)
            {
                Quaternion endRotation = end.rotation;
                Vector3 currentKnee = lower.position, currentAnkle = end.position;
                Vector3 targetKnee = Vector3.Lerp(currentKnee, knee, weight);
                Vector3 targetAnkle = Vector3.Lerp(currentAnkle, ankle, weight);
                upper.rotation = Quaternion.FromToRotation(currentKnee - upper.position,
                    targetKnee - upper.position) * upper.rotation;
                lower.rotation = Quaternion.FromToRotation(end.position - lower.position,
                    targetAnkle - lower.position) * lower.rotation;
                end.rotation = endRotation;
            }
            internal void ReachFromShoulder(Vector3 step) => upper.position += step;
            /// <summary>
            /// Segments are stretched only when extension exceeds 1, so only those chains need
            /// their lower positions restored.
            /// </summary>
            internal void ResetReach()
            {
                upper.localPosition = upperRest;
                if (allowedReach <= 1f) return;
                lower.localPosition = lowerRest;
                end.localPosition = endRest;
            }
            /// <summary>
            /// Orients the hand, then solves so the hand plus grip offset reaches the point.
            /// Calibrated grips run both steps twice because GripRotation reads the forearm
            /// position, which the first solve moves.
            /// </summary>
            internal void MatchGrip(Vector3 point, Vector3 handleAxis, Vector3 normal, Transform owner, bool staff)
            {
                end.rotation = GripRotation(point, handleAxis, normal, staff);
                Vector3 fingerHang = calibratedGrip
                    ? owner.right * (IsLeft ? -.61f : .61f) - owner.up : Vector3.zero;
                Match(point - end.TransformVector(GripOffset(staff)), owner.up, allowedReach, fingerHang);
                if (calibratedGrip)
                {
                    end.rotation = GripRotation(point, handleAxis, normal, staff);
                    Match(point - end.TransformVector(GripOffset(staff)), owner.up, allowedReach, fingerHang);
                }
            }
            internal void RelaxHand(Transform owner, float weight)
            {
                handFrame.Relax(end, end.position - lower.position, owner, IsLeft ? -1f : 1f, weight);
            }
            /// <summary>
            /// The staff offset wins when requested and valid, then the calibrated contact, then
            /// the measured palm offset.
            /// </summary>
            private Vector3 GripOffset(bool staff) => staff && staffHand.Valid ? staffHand.Offset
                : calibratedGrip ? handFrame.Contact : palmOffset;

            /// <summary>
            /// A near-zero handle axis keeps the current rotation. A calibrated hand faces the
            /// normal, with its across axis turned 57% toward the forearm-to-grip direction. A
            /// staff hand looks along the measured finger plane. Other hands line their palm axis
            /// up with the handle, twist toward the normal by up to ±48 degrees and turn at most 79
            /// degrees from the current rotation.
            /// </summary>
            private Quaternion GripRotation(Vector3 point, Vector3 handleAxis, Vector3 normal, bool staff)
            {
                if (handleAxis.sqrMagnitude < .001f) return end.rotation;
                if (calibratedGrip)
                {
                    Vector3 wrist = (point - lower.position).normalized;
                    Vector3 facing = Vector3.ProjectOnPlane(normal, handleAxis).normalized;
                    Vector3 across = Vector3.Cross(handleAxis, facing).normalized;
                    if (Vector3.Dot(across, wrist) < 0f) across = -across;
                    across = Vector3.Slerp(across, wrist, .57f);
                    return handFrame.Orient(across, facing);
                }
                if (staff && staffHand.Valid)
                {
                    Vector3 forward = -handleAxis;
                    Vector3 fingerPlane = Vector3.ProjectOnPlane(point - lower.position, forward).normalized;
                    Vector3 normalPlane = Vector3.ProjectOnPlane(normal, forward).normalized;
                    if (fingerPlane.sqrMagnitude < .1f) fingerPlane = normalPlane;
                    else if (Vector3.Dot(fingerPlane, normalPlane) > 0f)
                        fingerPlane = (fingerPlane + normalPlane * .28f).normalized;
                    return Quaternion.LookRotation(fingerPlane, forward) * Quaternion.Inverse(staffHand.Frame);
                }
                Vector3 palmAxis = end.TransformDirection(palmAcross);
                Vector3 awayFromWrist = Vector3.Dot(palmAxis, handleAxis) < 0f ? -handleAxis : handleAxis;
                Quaternion orientation = Quaternion.FromToRotation(palmAxis, awayFromWrist) * end.rotation;
                Vector3 handForward = Vector3.ProjectOnPlane(orientation * Vector3.forward, awayFromWrist);
                Vector3 gravity = Vector3.ProjectOnPlane(normal, awayFromWrist);
                if (handForward.sqrMagnitude > .01f && gravity.sqrMagnitude > .01f)
                    orientation = Quaternion.AngleAxis(Mathf.Clamp(Vector3.SignedAngle(handForward, gravity, awayFromWrist),
                        -48f, 48f), awayFromWrist) * orientation;
                return Quaternion.RotateTowards(end.rotation, orientation, 79f);
            }

            /// <summary>
            /// With bindOffset 0.08 and a current offset of 0.02, the foot rises 0.06. Corrections
            /// are capped at ±0.15, and those of 0.015 or less are ignored.
            /// </summary>
            internal void MatchHeight(Vector3 up, float bindOffset)
            {
                float vertical = Mathf.Clamp(bindOffset - HeightOffset(up), -.15f, .15f);
                if (Mathf.Abs(vertical) > .015f) Match(end.position + up * vertical, up);
            }

            /// <summary>
            /// Two-bone solve using the law of cosines. With segments 0.3 and 0.3 and a distance of
            /// 0.4, along is 0.2 and the knee sits 0.224 off the axis toward the bend hint, which
            /// falls back to -up. The end keeps its world rotation.
            /// </summary>
            private void Match(Vector3 goal, Vector3 up, float extension = 1f, Vector3 preferredBend = default)
            {
                Vector3 origin = upper.position, delta = goal - origin;
                float d = delta.magnitude;
                float upperLength = Vector3.Distance(origin, lower.position), lowerLength = Vector3.Distance(lower.position, end.position);
                if (d < .001f || upperLength < .005f || lowerLength < .005f) return;
                Vector3 axis = delta / d;
                Vector3 swing = Vector3.ProjectOnPlane(preferredBend == Vector3.zero
                    ? lower.position - origin : preferredBend, axis);
                if (swing.sqrMagnitude < .000009f) swing = Vector3.ProjectOnPlane(-up, axis);
                if (swing.sqrMagnitude < .000009f) return;
                // Stretches only when the goal is out of reach. Lengths summing to 0.58 with a
                // goal 0.65 away and extension 1.1 stretch by 1.1, not 1.131.
                float reach = Mathf.Clamp((d + .006f) / (upperLength + lowerLength), 1f, extension);
                if (reach > 1.001f)
                {
                    lower.localPosition = lowerRest * reach;
                    end.localPosition = endRest * reach;
                    upperLength *= reach; lowerLength *= reach;
                }
                // Keeps the solved distance 4 mm short of fully straight and fully folded, so the
                // square root below stays real.
                float clampedDistance = Mathf.Clamp(d, Mathf.Abs(upperLength - lowerLength) + .004f,
                    upperLength + lowerLength - .004f);
                float along = (upperLength * upperLength - lowerLength * lowerLength + clampedDistance * clampedDistance)
                    / (2f * clampedDistance);
                Vector3 knee = origin + axis * along + swing.normalized
                    * Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
                Quaternion endRotation = end.rotation;
                upper.rotation = Quaternion.FromToRotation(lower.position - origin, knee - origin) * upper.rotation;
                lower.rotation = Quaternion.FromToRotation(end.position - lower.position,
                    origin + axis * clampedDistance - lower.position) * lower.rotation;
                end.rotation = endRotation;
            }
        }
    }
}
