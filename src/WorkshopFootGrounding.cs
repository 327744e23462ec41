/*
 * Grounds a character's two legs on walkable colliders each frame. The constructor measures each
 * foot's sole from the visible mesh vertices and stores heel and toe points in ankle space. Apply
 * then works in a fixed order for each foot: Target raycasts under the heel and toe, tilts the
 * ankle and builds a goal. DropNeeded finds how far the pelvis must sink for the farther goal to
 * be reachable, and after that drop Place bends thigh and shin toward the goal. One shared hit
 * buffer serves every ground sample, and each Foot keeps a planted anchor between frames.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TorbeDor.Workshop
{
    /// <summary>
    /// Keeps both feet on walkable floor. Each leg is solved as a two-bone chain from its hip toward
    /// the sampled ground. The pelvis drops only as far as the foot that needs the most reach, and an
    /// ankle may separately tilt for a slope or step.
    /// </summary>
    internal sealed class WorkshopFootGrounding
    {
        /// <summary>
        /// Small gap added above the highest contact so the sole sits just over the floor.
        /// </summary>
        const float SoleClearance = 0.008f;
        readonly Transform owner, pelvis;
        readonly Foot left, right;
        /// <summary>
        /// One hit buffer shared by every Sample call; hits past its 12 slots are dropped by the
        /// raycast.
        /// </summary>
        readonly RaycastHit[] contacts = new RaycastHit[12];

        internal WorkshopFootGrounding(Transform owner, Transform pelvis, Renderer[] renderers,
            (Transform Thigh, Transform Shin, Transform Ankle, Transform Toe) leftBones,
            (Transform Thigh, Transform Shin, Transform Ankle, Transform Toe) rightBones)
        {
            this.owner = owner;
            this.pelvis = pelvis;
            left = new Foot(owner, leftBones);
            right = new Foot(owner, rightBones);
            // Runs once at construction, so the soles are fitted to the pose the rig has at that
            // moment.
            FitSoles(renderers);
        }

        /// <summary>
        /// Returns the contact chosen in the last Target call, or a default hit when the foot found
        /// nothing or the character was airborne.
        /// </summary>
        internal RaycastHit Contact(bool leftFoot) { return (leftFoot ? left : right).Ground; }

        internal void Apply(bool grounded, float gait, Vector2 support)
        {
            // Airborne: forget plant anchors and contacts and leave the legs as animated.
            if (!grounded) { left.ClearPlant(); right.ClearPlant(); left.Ground = right.Ground = default; return; }
            Vector3 leftGoal = Target(left, support.x, gait), rightGoal = Target(right, support.y, gait);
            // Both goals are measured before the pelvis moves. The larger shortfall wins, so one
            // pelvis height lets either leg reach.
            float drop = Mathf.Max(left.DropNeeded(leftGoal), right.DropNeeded(rightGoal));
            // Drops under 2 mm are ignored and larger ones are capped at 0.29. Place reads the
            // thigh positions when it is called, so it runs after this move.
            if (drop > 0.002f) pelvis.position -= Vector3.up * Mathf.Min(drop, 0.29f);
            left.Place(leftGoal); right.Place(rightGoal);
        }

        Vector3 Target(Foot foot, float support, float gait)
        {
            // The plant shift holds a supporting foot near where it landed instead of sliding with
            // the animation.
            Vector3 current = foot.Ankle.position, shift = foot.PlantShift(gait, support);
            Vector3 heel = foot.Ankle.TransformPoint(foot.Heel), toe = foot.Ankle.TransformPoint(foot.Toe);
            bool heelHit = Sample(heel + shift, out var heelGround);
            bool toeHit = Sample(toe + shift, out var toeGround);
            // With neither heel nor toe on ground the goal is the current ankle position, so Place
            // makes no change.
            if (!heelHit && !toeHit) { foot.ClearPlant(); foot.Ground = default; return current; }

            // A height gap over 0.105 between heel and toe counts as a step edge, where averaging
            // the two normals would give a wrong tilt.
            bool crossedStep = heelHit && toeHit && Mathf.Abs(heelGround.point.y - toeGround.point.y) > 0.105f;
            Vector3 normal = heelHit && toeHit && !crossedStep ? (heelGround.normal + toeGround.normal).normalized
                : toeHit && !(heelHit && heelGround.point.y >= toeGround.point.y) ? toeGround.normal : heelGround.normal;
            // The tilt is capped at 25 degrees and then scaled by support, so a foot carrying full
            // weight takes at most 82% of it.
            Quaternion tilt = Quaternion.RotateTowards(Quaternion.identity, Quaternion.FromToRotation(Vector3.up, normal), 25f);
            foot.Ankle.rotation = Quaternion.Slerp(Quaternion.identity, tilt, support * 0.82f)
                * foot.Ankle.rotation;

            // Heel and toe are transformed again after the tilt. A missed end gets negative
            // infinity so it can never win the Max below.
            float heelLift = heelHit ? heelGround.point.y - foot.Ankle.TransformPoint(foot.Heel).y : float.NegativeInfinity;
            float toeLift = toeHit ? toeGround.point.y - foot.Ankle.TransformPoint(foot.Toe).y : float.NegativeInfinity;
            foot.Ground = heelLift >= toeLift ? heelGround : toeGround;
            float lift = Mathf.Max(heelLift, toeLift) + SoleClearance;
            lift = Mathf.Clamp(lift, -0.42f, 0.27f);
            // A foot hanging above ground reaches down only in proportion to its support. Example:
            // the higher end is 0.05 below, so lift is -0.042, and at support 0.5 the foot moves
            // down 0.021.
            if (lift < 0f) lift *= support;
            return current + shift + Vector3.up * lift;
        }

        bool Sample(Vector3 position, out RaycastHit ground)
        {
            // The ray starts 0.34 above the point and runs 1.02, so it finds surfaces from 0.34
            // above to 0.68 below.
            int hits = Physics.RaycastNonAlloc(position + Vector3.up * 0.34f, Vector3.down, contacts,
                1.02f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            ground = default;
            float best = float.PositiveInfinity;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = contacts[i];
                // Keeps the nearest hit whose normal is within about 55 degrees of up and which
                // lies within 0.32 of the owner's height. Character controllers, rigidbody
                // colliders and the owner's own colliders are skipped.
                if (hit.distance >= best || hit.normal.y < 0.57f
                    || Mathf.Abs(hit.point.y - owner.position.y) > 0.32f
                    || hit.collider is CharacterController || hit.collider.attachedRigidbody
                    || hit.collider.transform.IsChildOf(owner)) continue;
                ground = hit; best = hit.distance;
            }
            // Converts to true only when some hit passed the filter.
            return ground.collider;
        }

        void FitSoles(Renderer[] renderers)
        {
            // One mesh is reused for every skinned renderer's bake and destroyed after the loop.
            var vertices = new List<Vector3>(); Mesh baked = new();
            foreach (Renderer renderer in renderers)
            {
                if (!renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                Mesh mesh;
                if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh)
                {
                    // Baking captures the current skinned pose, so the sole follows the character
                    // as posed, not the bind mesh.
                    skinned.BakeMesh(baked, true);
                    mesh = baked;
                }
                else mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                // Meshes that cannot be read on the CPU are skipped, and their feet fall back to
                // default sole points.
                if (!mesh || !mesh.isReadable) continue;
                mesh.GetVertices(vertices);
                Matrix4x4 matrix = renderer.transform.localToWorldMatrix;
                foreach (Vector3 vertex in vertices)
                {
                    Vector3 world = matrix.MultiplyPoint3x4(vertex);
                    left.Measure(world); right.Measure(world);
                }
            }
            UnityEngine.Object.Destroy(baked);
            // The owner's height is taken as the floor level, and only feet with too few measured
            // vertices use it.
            left.SetSole(owner.position.y); right.SetSole(owner.position.y);
        }

        /// <summary>
        /// Per-leg state: thigh, shin and ankle bones, a horizontal forward and side frame fixed at
        /// construction, the fitted sole points and the plant anchor.
        /// </summary>
        sealed class Foot
        {
            internal readonly Transform Ankle;
            internal Vector3 Heel { get; private set; }
            internal Vector3 Toe { get; private set; }
            internal RaycastHit Ground;
            readonly Transform thigh, shin;
            readonly Vector3 forward, side;
            readonly float footLength;
            readonly List<Vector3> outline = new();
            Vector3 anchor;
            bool planted;

            internal Foot(Transform owner, (Transform Thigh, Transform Shin, Transform Ankle, Transform Toe) bones)
            {
                thigh = bones.Thigh; shin = bones.Shin; Ankle = bones.Ankle;
                // With no toe bone the foot points along the owner's forward and is taken as 0.13
                // long.
                Vector3 footAxis = bones.Toe == null ? owner.forward * 0.13f
                    : Vector3.ProjectOnPlane(bones.Toe.position - Ankle.position, Vector3.up);
                footLength = Mathf.Clamp(footAxis.magnitude, 0.065f, 0.23f);
                forward = footAxis.sqrMagnitude > 0.001f ? footAxis.normalized : owner.forward;
                // In Unity's left-handed space this points to the right of forward.
                side = Vector3.Cross(Vector3.up, forward);
            }

            internal void Measure(Vector3 point)
            {
                Vector3 delta = point - Ankle.position;
                // Keeps vertices from 0.23 below to 0.018 above the ankle and within a lateral
                // band tied to foot length. The band is clamped to 0.073–0.147 either side.
                if (delta.y < -0.23f || delta.y > 0.018f || Mathf.Abs(Vector3.Dot(delta, side))
                    > Mathf.Clamp(footLength * 0.87f, 0.073f, 0.147f)) return;
                float along = Vector3.Dot(delta, forward);
                if (along < -Mathf.Max(0.075f, footLength * 0.62f) || along > footLength * 1.75f) return;
                // Stored as (side, height, along), relative to the ankle in the foot's horizontal
                // frame.
                outline.Add(new Vector3(Vector3.Dot(delta, side), delta.y, along));
            }

            internal void SetSole(float ground)
            {
                // Fallback sole depth is the ankle's height above the floor, kept within
                // 0.027–0.183.
                float height = -Mathf.Clamp(Ankle.position.y - ground, 0.027f, 0.183f);
                // Fallback heel and toe sit at -0.36 and 0.92 foot lengths. For a 0.2 foot that is
                // -0.072 and 0.184.
                float min = -footLength * 0.36f, max = footLength * 0.92f, offset = 0f;
                if (outline.Count >= 12)
                {
                    outline.Sort((a, b) => a.y.CompareTo(b.y));
                    // The vertex about 4% of the way up the sorted list is the sole height, so a
                    // few stray low vertices do not set it.
                    height = outline[outline.Count / 24].y;
                    var sole = outline.FindAll(point => point.y <= height + 0.042f);
                    sole.Sort((a, b) => a.z.CompareTo(b.z));
                    // The 1/6 and 5/6 points along the sorted sole give heel and toe, trimming
                    // outliers at both ends. The lateral offset is the mean side value.
                    min = sole[sole.Count / 6].z;
                    max = sole[sole.Count * 5 / 6].z;
                    foreach (Vector3 point in sole) offset += point.x / sole.Count;
                }
                // Stored as ankle-local vectors, so heel and toe follow later ankle rotations.
                Heel = Ankle.InverseTransformVector(forward * min + side * offset + Vector3.up * height);
                Toe = Ankle.InverseTransformVector(forward * max + side * offset + Vector3.up * height);
                // The vertex list is only needed during fitting, so its memory is released.
                outline.Clear(); outline.TrimExcess();
            }

            internal void ClearPlant() { planted = false; }

            internal Vector3 PlantShift(float gait, float support)
            {
                // Only a foot with real gait and at least half support is held. Otherwise the
                // anchor is dropped.
                if (gait < 0.18f || support < 0.5f) { ClearPlant(); return Vector3.zero; }
                Vector3 current = Ankle.TransformPoint((Heel + Toe) * 0.5f);
                // The first held frame records the sole centre as the anchor.
                if (!planted) { planted = true; anchor = current; }
                float limb = Vector3.Distance(thigh.position, shin.position) + Vector3.Distance(shin.position, Ankle.position);
                // The horizontal pull back to the anchor is limited to 0.123 or a fifth of leg
                // length, whichever is smaller. Resetting the anchor to the clamped point makes it
                // trail the foot rather than snap back.
                Vector3 shift = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(anchor - current, Vector3.up),
                    Mathf.Min(0.123f, limb * 0.2f));
                anchor = current + shift;
                // The shift fades in as support rises from 0.5 to 0.9 and scales by gait. At
                // support 0.7 and gait 1 the smoothstep gives 0.5, so half the shift applies.
                return shift * (Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 0.9f, support)) * gait);
            }

            internal float DropNeeded(Vector3 goal)
            {
                Vector3 delta = goal - thigh.position;
                float span = Vector3.Distance(thigh.position, shin.position) + Vector3.Distance(shin.position, Ankle.position) - 0.006f;
                float horizontal = Vector3.ProjectOnPlane(delta, Vector3.up).sqrMagnitude;
                // Vertical reach is sqrt(span² − horizontal²). Example: span 0.8 and 0.6 across
                // give 0.529, so a goal 0.6 below the thigh needs a 0.071 drop.
                return Mathf.Max(0f, -delta.y - Mathf.Sqrt(Mathf.Max(0f, span * span - horizontal)));
            }

            internal void Place(Vector3 goal)
            {
                // Moves under 2 mm are skipped.
                if ((goal - Ankle.position).sqrMagnitude < 4e-6f) return;
                Vector3 a = thigh.position;
                float l1 = Vector3.Distance(a, shin.position), l2 = Vector3.Distance(shin.position, Ankle.position);
                Vector3 delta = goal - a;
                if (l1 < .006f || l2 < .006f || delta.sqrMagnitude < 1e-6f) return;
                // The pole keeps the knee bending the way it already bends. The foot's forward is
                // used when the shin lies on the thigh–goal line.
                Vector3 direction = delta.normalized, pole = Vector3.ProjectOnPlane(shin.position - a, direction);
                if (pole.sqrMagnitude < 1e-6f) pole = Vector3.ProjectOnPlane(forward, direction);
                // The distance is kept 3 mm inside the triangle's reachable range so the square
                // root below stays real.
                float distance = Mathf.Clamp(delta.magnitude, Mathf.Abs(l1 - l2) + .003f, l1 + l2 - .003f);
                // Law of cosines. Example: l1 = l2 = 0.4 and distance 0.6 give along 0.3 and a
                // knee offset of 0.265.
                float along = (l1 * l1 - l2 * l2 + distance * distance) / (2f * distance);
                Vector3 knee = a + direction * along + pole.normalized * Mathf.Sqrt(Mathf.Max(0f, l1 * l1 - along * along));
                // Rotating thigh and shin would carry the ankle's world rotation with them, so it
                // is saved and restored to keep the slope tilt.
                Quaternion sole = Ankle.rotation;
                thigh.rotation = Quaternion.FromToRotation(shin.position - a, knee - a) * thigh.rotation;
                shin.rotation = Quaternion.FromToRotation(Ankle.position - shin.position, a + direction * distance - shin.position) * shin.rotation;
                Ankle.rotation = sole;
            }
        }
    }
}
