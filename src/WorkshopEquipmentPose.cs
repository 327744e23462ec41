/*
 * Poses a held equipment mount each frame for one of three tools (saw, rifle, launcher) and bends
 * two arm chains so the hands follow it. The constructor records rest poses and converts
 * player-relative anchor points into the mount parent's space. It also creates a hidden rocket
 * mesh under the mount and, when both upper-arm bones exist, builds a right and a left Arm solver.
 * Apply runs every frame: it eases the mount toward a target rotation and position, animates the
 * magazine and rocket from the reload phase, then has each Arm reach for a grip or support point.
 * DropMagazine and ClearRocket are separate calls made outside Apply.
 */
using System;
using UnityEngine;

namespace TorbeDor.Workshop
{
    internal sealed class WorkshopEquipmentPose
    {
        /// <summary>
        /// The transform being posed; every stored home position and rest rotation below is
        /// expressed in its parent's local space.
        /// </summary>
        private readonly Transform mount;
        private readonly Transform muzzle;
        private readonly Transform rocket;
        private readonly Transform magazine;
        private readonly Arm right;
        private readonly Arm left;
        /// <summary>
        /// Captured once at construction, so later changes to the player's offset from mount.parent
        /// are not reflected here.
        /// </summary>
        private readonly Vector3 sawHome;
        private readonly Vector3 riflePocket;
        private readonly Vector3 launcherShoulder;
        private readonly Vector3 magazineHome;
        private readonly Quaternion sawRest;
        private readonly Quaternion rifleRest;
        private readonly Quaternion launcherRest;
        private readonly Quaternion magazineRest;
        /// <summary>
        /// Eased weight for arm IK: it heads to 0 while the saw is held and to 1 for either gun.
        /// </summary>
        private float armBlend;

        public WorkshopEquipmentPose(Transform player, Transform mount, Transform rifle, Transform launcher, Transform muzzle, Mesh rocketModel, Material rocketMaterial)
        {
            this.mount = mount;
            this.muzzle = muzzle;
            // Created inactive with local defaults under the mount; MoveRocket decides each frame
            // whether it is shown and where.
            rocket = new GameObject("Bazuka ucundaki roket").transform;
            rocket.SetParent(mount, false);
            rocket.gameObject.AddComponent<MeshFilter>().sharedMesh = rocketModel;
            rocket.gameObject.AddComponent<MeshRenderer>().sharedMaterial = rocketMaterial;
            rocket.localScale = Vector3.one * 0.86f;
            rocket.gameObject.SetActive(false);
            // The magazine is optional; when it is absent, magazineHome and magazineRest keep
            // their defaults and MoveMagazine and DropMagazine return early.
            magazine = rifle.Find("RifleMagazine");
            if (magazine != null)
            {
                magazineHome = magazine.localPosition;
                magazineRest = magazine.localRotation;
            }
            // Passing true also collects inactive children, so bones on disabled objects can still
            // be found.
            var skeleton = player.GetComponentsInChildren<Transform>(true);
            var rightUpper = Find("EquipRUpper", skeleton);
            var leftUpper = Find("EquipLUpper", skeleton);
            // Arms are built only when both upper bones are found; otherwise right stays null and
            // Apply skips all IK.
            if (rightUpper != null && leftUpper != null)
            {
                // The vector is a palm-center point in player-local space; side is +1 for the
                // right arm and -1 for the left, which mirrors the sideways offsets inside Arm.
                right = new Arm(rightUpper, Find("EquipRLower", skeleton), Find("EquipRPalm", skeleton), new Vector3(0.169f, 0.822f, 0.357f), 1f, player);
                left = new Arm(leftUpper, Find("EquipLLower", skeleton), Find("EquipLPalm", skeleton), new Vector3(-0.343f, 0.901f, 0.363f), -1f, player);
            }
            sawHome = mount.localPosition;
            sawRest = mount.localRotation;
            riflePocket = PointIn(new Vector3(0.271f, 1.064f, 0.118f), player);
            launcherShoulder = PointIn(new Vector3(0.424f, 1.168f, 0.075f), player);
            rifleRest = YawIn(-46f, player);
            launcherRest = YawIn(-47f, player);
            // The grip, support, stock and pad offsets are all multiplied by these same constants,
            // so they match the scaled models.
            rifle.localScale = Vector3.one * RifleScale;
            launcher.localScale = Vector3.one * LauncherScale;
        }

        /// <summary>
        /// The reload phase is read as running from 0 to 1: sin(reload·π) peaks at 0.5, and every
        /// threshold below lies in that range.
        /// </summary>
        public void Apply(WorkshopLoadout.Tool tool, Vector3 sawAngles, float aim, float lookPitch, Vector3 forward, float recoil, float reload, bool loaded, float dt)
        {
            bool saw = tool == WorkshopLoadout.Tool.Saw, rifle = tool == WorkshopLoadout.Tool.Rifle, launcher = tool == WorkshopLoadout.Tool.Launcher;
            Quaternion shoulder = saw ? sawRest : rifle ? rifleRest : launcherRest;
            // Frame-rate independent smoothing factor; at dt = 1/60 it is 1 − e^−0.283 ≈ 0.25, so
            // about a quarter of the remaining gap closes each frame.
            float speed = 1f - Mathf.Exp(-dt * 17f);
            armBlend = Mathf.Lerp(armBlend, saw ? 0f : 1f, speed);
            // For guns, pitch is lookPitch scaled by aim, minus a recoil kick (7.8° rifle, 4.8°
            // launcher), plus a reload tilt of up to 17° at mid-reload. Example: rifle, aim 1,
            // lookPitch 10, recoil 1, reload 0 gives pitch 2.2°, yaw 5.5°, roll 0.
            Quaternion local = saw ? Quaternion.Euler(sawAngles) : Quaternion.Euler(lookPitch * aim - recoil * (rifle ? 7.8f : 4.8f) + Mathf.Sin(reload * Mathf.PI) * 17f, rifle ? aim * 5.5f : -Mathf.Sin(reload * Mathf.PI) * 10f, (rifle ? -2f : -7f) * (1f - aim));
            Quaternion target = shoulder * local;
            // While aiming, the launcher turns toward the world forward vector converted into
            // parent space. Its pitch is clamped, so lookPitch 30 gives 10.8 and is clamped to 7.
            if (launcher && aim > 0f && forward.sqrMagnitude > .001f)
            {
                Quaternion aimRotation = Quaternion.Inverse(mount.parent.rotation) * Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(Mathf.Clamp(lookPitch * .36f, -6f, 7f) - recoil * 4.8f, 0f, 0f);
                target = Quaternion.Slerp(target, aimRotation, aim);
            }
            mount.localRotation = Quaternion.Slerp(mount.localRotation, target, speed);
            Vector3 targetPosition = sawHome;
            if (!saw)
            {
                Vector3 pocket = rifle ? riflePocket : launcherShoulder;
                // Stock or pad contact point, taken through the mount's current rotation into
                // parent space; subtracting it from the pocket puts that point on the shoulder.
                Vector3 contact = mount.parent.InverseTransformVector(mount.TransformVector(rifle ? RifleStock : LauncherPad));
                targetPosition = pocket - contact;
            }
            float backDistance = rifle ? .064f : .033f;
            // The recoil shove is added after the lerp and scaled by speed, so it acts as a
            // per-frame nudge that the lerp pulls back out.
            Vector3 back = mount.parent.InverseTransformVector(-mount.forward * (recoil * backDistance));
            mount.localPosition = Vector3.Lerp(mount.localPosition, targetPosition, speed) + back * speed;
            // Passing 0 for other tools keeps the magazine home and visible; the rocket stays
            // hidden unless the launcher is held.
            MoveMagazine(rifle ? reload : 0f);
            MoveRocket(launcher && loaded, launcher ? reload : 0f);
            if (right == null)
                return;
            float gripScale = rifle ? RifleScale : LauncherScale;
            Vector3 gripOffset = new Vector3(rifle ? .005f : .004f, rifle ? -.036f : -.064f, rifle ? -.071f : .016f);
            // Grip and support are world points on the tool, so the hands follow the mount after
            // its smoothing above.
            Vector3 grip = mount.TransformPoint(gripScale * gripOffset);
            Vector3 supportOffset = new Vector3(rifle ? -.052f : -.058f, rifle ? .117f : -.025f, rifle ? .221f : .351f);
            Vector3 support = mount.TransformPoint(gripScale * supportOffset);
            if (rifle && magazine != null && reload > 0)
            {
                // Hand-to-magazine envelope: it rises between phases 0.026 and 0.22, holds at 1,
                // and falls between 0.82 and 0.99. At reload 0.5 it is 1, so the support hand sits
                // fully on the magazine seat.
                float reach = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.026f, .22f, reload)) * (1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.82f, .99f, reload)));
                Vector3 seat = magazine.position + mount.TransformVector(new Vector3(-.029f, -.058f, .027f));
                support = Vector3.Lerp(support, seat, reach);
            }
            else if (launcher && reload > 0)
            {
                // Same kind of envelope, starting later (0.08 to 0.31); the support hand moves to
                // a point behind and below the rocket.
                float reach = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.08f, .31f, reload)) * (1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.82f, .99f, reload))); Vector3 throat = rocket.position - rocket.forward * .14f - mount.up * .046f; support = Vector3.Lerp(support, throat, reach);
            }
            // Both reaches are weighted by armBlend, so with the saw the arms settle back to their
            // rest pose.
            right.Reach(grip, armBlend);
            left.Reach(support, armBlend);
        }

        /// <summary>
        /// Only hides the rocket; the next Apply shows it again if loaded is true or the reload
        /// phase is past 0.12.
        /// </summary>
        public void ClearRocket() { rocket.gameObject.SetActive(false); }

        private void MoveRocket(bool loaded, float phase)
        {
            rocket.gameObject.SetActive(loaded || phase > .12f);
            if (!rocket.gameObject.activeSelf)
                return;
            // The seat sits just ahead of the muzzle; backSeat is the mount-local point where a
            // reloaded rocket starts.
            Vector3 seat = muzzle.position + mount.forward * .052f, backSeat = mount.TransformPoint(new Vector3(-.30f, -.31f, .39f));
            // A loaded rocket sits at the seat (slide 1). Otherwise slide eases from 0.14 to 0.85,
            // and lift arcs through sin(π·slide). Phase 0.495 gives slide 0.5 and lift 1, the full
            // raised offset.
            float slide = loaded ? 1 : Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.14f, .85f, phase)), lift = Mathf.Sin(Mathf.PI * slide);
            Vector3 guideOffset = mount.right * -.15f + mount.up * .23f;
            Vector3 rise = guideOffset * lift;
            float forwardDelta = .018f;
            // Between phases 0.85 and 0.96 the rocket is pushed up to 0.018 forward and back
            // again.
            float chamberLock = Mathf.InverseLerp(.85f, .96f, phase);
            float chamberSet = Mathf.Sin(Mathf.PI * chamberLock) * forwardDelta;
            // At slide 0 the rocket is tilted −53° pitch and 18° yaw; the tilt shrinks to none at
            // the seat.
            rocket.SetPositionAndRotation(Vector3.Lerp(backSeat, seat, slide) + rise + mount.forward * chamberSet, mount.rotation * Quaternion.Euler((1 - slide) * -53f, (1 - slide) * 18f, 0));
        }

        public void DropMagazine()
        {
            if (magazine == null)
                return;
            // The clone has no parent, so it is given lossyScale as its local scale to keep the
            // on-screen size.
            var dropped = UnityEngine.Object.Instantiate(magazine.gameObject, magazine.position, magazine.rotation);
            dropped.name = "Çıkarılan şarjör";
            dropped.transform.localScale = magazine.lossyScale;
            dropped.layer = 2;
            var hit = dropped.AddComponent<BoxCollider>();
            hit.size = new Vector3(.076f, .24f, .125f);
            hit.center = new Vector3(0, -.10f, .06f);
            var body = dropped.AddComponent<Rigidbody>();
            // Thrown toward the mount's left with a spin about its forward axis, and destroyed
            // after 1.9 seconds.
            body.linearVelocity = -mount.right * .24f;
            body.angularVelocity = mount.forward * 2.3f;
            UnityEngine.Object.Destroy(dropped, 1.9f);
        }

        private void MoveMagazine(float phase)
        {
            if (magazine == null)
                return;
            // Pull rises from 0.20 to 0.45. Past 0.48 it follows the return curve, which stays at
            // 1 until 0.57 and then falls to 0 by 0.83.
            float pull = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.20f, .45f, phase));
            if (phase > .48f) pull = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.57f, .83f, phase));
            // The exit line is defined in mount space and converted into the magazine parent's
            // space, so it follows the mount's current pose.
            Vector3 exitLine = new Vector3(-.05f, -.214f, -.018f), direction = magazine.parent.InverseTransformVector(mount.TransformVector(exitLine));
            magazine.localPosition = magazineHome + direction * pull;
            magazine.localRotation = Quaternion.AngleAxis(-18f * pull, magazine.parent.InverseTransformDirection(mount.right)) * Quaternion.AngleAxis(11f * pull, magazine.parent.InverseTransformDirection(mount.forward)) * magazineRest;
            // Hidden from 0.46 up to 0.57 while fully pulled, so the magazine seems to leave and a
            // new one slides back in.
            magazine.gameObject.SetActive(phase < .46f || phase >= .57f);
        }

        private static Transform Find(string name, Transform[] skeleton)
        {
            // Returns the first bone with that exact name, or null.
            return Array.Find(skeleton, part => part.name == name);
        }

        /// <summary>
        /// Two-bone arm IK with optional stretch, plus aiming of the palm toward its center point.
        /// </summary>
        private sealed class Arm
        {
            private readonly Transform upper;
            private readonly Transform lower;
            private readonly Transform palm;
            private readonly Transform player;
            private readonly Quaternion upperRest;
            private readonly Quaternion lowerRest;
            private readonly Quaternion palmRest;
            private readonly Vector3 lowerRestPosition;
            private readonly Vector3 palmRestPosition;
            private readonly Vector3 upperAxis;
            private readonly Vector3 lowerAxis;
            private readonly Vector3 palmAxis;
            private readonly Vector3 palmCenter;
            private readonly float upperLength;
            private readonly float lowerLength;
            private readonly float palmLength;
            private readonly float side;

            public Arm(Transform upper, Transform lower, Transform palm, Vector3 center, float side, Transform player)
            {
                this.upper = upper;
                this.lower = lower;
                this.palm = palm;
                this.player = player;
                this.side = side;
                upperRest = upper.localRotation;
                lowerRest = lower.localRotation;
                palmRest = palm.localRotation;
                lowerRestPosition = lower.localPosition;
                palmRestPosition = palm.localPosition;
                // Bone lengths and the local axes pointing to the next joint are measured once
                // from the bind pose.
                upperLength = Vector3.Distance(upper.position, lower.position);
                lowerLength = Vector3.Distance(lower.position, palm.position);
                upperAxis = upper.InverseTransformDirection((lower.position - upper.position).normalized);
                lowerAxis = lower.InverseTransformDirection((palm.position - lower.position).normalized);
                Vector3 worldCenter = player.TransformPoint(center);
                // The palm center is converted from player space into palm-local space, so Reach
                // can find it again after the palm rotates.
                palmCenter = palm.InverseTransformVector(worldCenter - palm.position);
                palmLength = Vector3.Distance(worldCenter, palm.position);
                palmAxis = palm.InverseTransformDirection((worldCenter - palm.position).normalized);
            }

            public void Reach(Vector3 target, float weight)
            {
                // Kemik rotasyonları her karede yeniden kurulur.
                upper.localRotation = upperRest;
                lower.localRotation = lowerRest;
                palm.localRotation = palmRest;
                lower.localPosition = lowerRestPosition;
                palm.localPosition = palmRestPosition;
                // Near-zero weight leaves the rest pose just restored.
                if (weight < .002f)
                    return;
                Vector3 shoulder = upper.position;
                // The goal moves from the resting palm center toward the target by weight.
                Vector3 goal = Vector3.Lerp(palm.position + palm.TransformVector(palmCenter), target, weight);
                Vector3 palmForward = palm.TransformDirection(palmAxis);
                // The palm aims from the shoulder, offset sideways by side·0.12, and keeps 32% of
                // its current direction through the slerp.
                Vector3 wantedPalm = goal - shoulder - player.right * (side * .12f);
                wantedPalm = Vector3.Slerp(palmForward, wantedPalm.normalized, .68f);
                Vector3 palmDirection = wantedPalm.normalized;
                Vector3 wrist = goal - palmDirection * palmLength - shoulder;
                Vector3 toWrist = wrist.normalized;
                // Stretch ratio, padded by 2.5% and clamped to [1, 1.23]. A wrist 0.6 away on a
                // 0.55 chain gives 1.118, and the lower and palm bones shift outward by that
                // factor. A short wrist never shrinks the arm.
                float reach = Mathf.Clamp(wrist.magnitude / (upperLength + lowerLength) * 1.025f, 1f, 1.23f);
                lower.localPosition = lowerRestPosition * reach;
                palm.localPosition = palmRestPosition * reach;
                float chainUpper = upperLength * reach;
                float chainLower = lowerLength * reach;
                // The clamp keeps distance inside the triangle inequality with a 0.002 margin, so
                // the square root below stays real.
                float distance = Mathf.Clamp(wrist.magnitude, Mathf.Abs(chainUpper - chainLower) + .002f, chainUpper + chainLower - .002f);
                // The elbow prefers down, outward on its own side and slightly back; projecting
                // onto the plane normal to toWrist makes it a bend direction.
                Vector3 preferred = -player.up + player.right * (.68f * side) - player.forward * .14f;
                Vector3 elbowHint = Vector3.ProjectOnPlane(preferred.normalized, toWrist);
                Vector3 elbowDirection = elbowHint.normalized;
                // Law of cosines: the elbow's distance along the shoulder-wrist line. For 0.3 and
                // 0.25 bones at distance 0.5, along is 0.2775 and the elbow rises about 0.114 off
                // that line.
                float along = (chainUpper * chainUpper - chainLower * chainLower + distance * distance) / (2f * distance);
                Vector3 elbow = shoulder + toWrist * along + elbowDirection * Mathf.Sqrt(Mathf.Max(0, chainUpper * chainUpper - along * along));
                // Order matters: the upper bone is set first so that lower.position, used next,
                // already sits at the new elbow.
                Align(upper, upperRest, upperAxis, elbow - shoulder);
                Align(lower, lowerRest, lowerAxis, shoulder + toWrist * distance - lower.position);
                Align(palm, palmRest, palmAxis, palmDirection);
            }

            private static void Align(Transform bone, Quaternion rest, Vector3 axis, Vector3 target)
            {
                // Starts from the rest rotation under the parent's current rotation, so parents
                // must be aligned before their children.
                Quaternion before = bone.parent.rotation * rest;
                bone.rotation = Quaternion.FromToRotation(before * axis, target) * before;
            }
        }

        /// <summary>
        /// Converts a player-local point into mount-parent space.
        /// </summary>
        private Vector3 PointIn(Vector3 point, Transform player) { return mount.parent.InverseTransformPoint(player.TransformPoint(point)); }
        /// <summary>
        /// Player yaw rotated into mount-parent space.
        /// </summary>
        private Quaternion YawIn(float yaw, Transform player) { return Quaternion.Inverse(mount.parent.rotation) * player.rotation * Quaternion.Euler(0, yaw, 0); }
        /// <summary>
        /// Shoulder contact points in mount-local space, scaled to match each model.
        /// </summary>
        private static readonly Vector3 RifleStock = RifleScale * new Vector3(0, .184f, -.493f);
        private static readonly Vector3 LauncherPad = LauncherScale * new Vector3(0, .048f, -.267f);
        private const float RifleScale = .91f;
        private const float LauncherScale = .9f;
    }
}
