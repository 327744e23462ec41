/*
 * Moves one non-player okey guest from a coffeehouse entrance to a table chair, seats them, and
 * later walks them back out, using a phase machine that Tick advances each frame. The constructor
 * plans a navmesh route and builds a root object under the table. The root holds a rig instance,
 * an arm pose helper and an optional appearance model, all with colliders disabled. Tick walks the
 * route corner by corner, blends into or out of the chair, and then passes motion and the table's
 * hand targets to the view, pose and model. Yield starts the exit, and once the walk back ends
 * Release destroys the root and Gone turns true.
 */
using System;
using UnityEngine;
using UnityEngine.AI;

namespace TorbeDor.Workshop
{
    internal sealed class CoffeeOkeyGuest
    {
        /// <summary>
        /// Normal order is Approaching, Sitting, Seated, then after Yield Rising, Leaving, Gone; a
        /// one-point route starts directly at Sitting.
        /// </summary>
        private enum Phase { Approaching, Sitting, Seated, Rising, Leaving, Gone }
        private readonly Transform root;
        private readonly Transform chair;
        private readonly CoffeeOkeyTable table;
        private readonly int seat;
        private readonly WorkshopModelView view;
        private readonly WorkshopArmoryPose pose;
        private readonly WorkshopRosterModel model;
        private readonly Vector3[] route;
        /// <summary>
        /// Index of the route point Travel is heading for; it rises while approaching and falls
        /// while leaving.
        /// </summary>
        private int corner;
        private Phase phase;
        /// <summary>
        /// Progress from 0 to 1 through the current sit or rise blend.
        /// </summary>
        private float transition;
        /// <summary>
        /// Seconds still to wait before Tick moves the guest; it keeps counting down below zero
        /// once expired.
        /// </summary>
        private float delay;
        /// <summary>
        /// Start pose for the sit blend and for the rise blend.
        /// </summary>
        private Pose riseFrom;
        private bool disposed;
        internal int Patron { get; }
        internal string Name { get; }
        internal bool Seated => phase == Phase.Seated;
        internal bool Gone => phase == Phase.Gone;
        /// <summary>
        /// False when FindRoute found no navmesh path and returned its single fallback point in
        /// front of the chair.
        /// </summary>
        internal bool HasRoute => route.Length > 1;

        internal CoffeeOkeyGuest(CoffeeOkeyTable table, int seat, WorkshopModelView rig,
            GameObject appearance, int patron, string name, float bodyRadius, float delay)
        {
            this.table = table; this.seat = seat; Patron = patron; Name = name; chair = table.Seat(seat);
            this.delay = delay;
            route = FindRoute(table, seat);
            root = new GameObject(name + " · Okey oyuncusu").transform;
            root.SetParent(table.transform, false);
            root.SetPositionAndRotation(route[0], chair.rotation);
            view = UnityEngine.Object.Instantiate(rig, root, false);
            DisableModelColliders(view.transform);
            pose = new WorkshopArmoryPose(root, view, true, bodyRadius);
            if (appearance != null) model = WorkshopRosterModel.Attach(root, view.transform, appearance, true, 1.66f);
            // A second pass over the whole root also reaches colliders on the attached appearance
            // model.
            DisableModelColliders(root);
            corner = 1;
            phase = route.Length > 1 ? Phase.Approaching : Phase.Sitting;
            riseFrom = new Pose(root.position, root.rotation);
        }

        internal void Yield()
        {
            if (phase is Phase.Rising or Phase.Leaving or Phase.Gone) return;
            // An approaching guest turns back mid-walk: stepping corner down aims at the point
            // just passed, so the walk reverses toward route[0] at once, even if the start delay
            // had not run out.
            if (phase == Phase.Approaching)
            {
                delay = 0;
                phase = Phase.Leaving;
                corner--;
                return;
            }
            // A sitting or seated guest rises from wherever the blend currently has them.
            riseFrom = new Pose(root.position, root.rotation);
            transition = 0f;
            phase = Phase.Rising;
        }

        internal void Tick(float dt)
        {
            if (disposed || Gone) return;
            delay -= dt;
            if (delay > 0) return;

            var before = root.position;
            float seatedWeight = 0f;
            if (phase == Phase.Approaching || phase == Phase.Leaving)
            {
                bool leaving = phase == Phase.Leaving;
                // Travel returns false once every corner has been passed; a leaving guest is then
                // released, an approaching one begins the 0.49 s sit blend from the route's end.
                if (!Travel(dt, leaving))
                {
                    if (leaving) { phase = Phase.Gone; Release(); return; }
                    riseFrom = new Pose(root.position, root.rotation);
                    phase = Phase.Sitting;
                    transition = 0f;
                }
            }
            else if (phase == Phase.Sitting)
            {
                // With dt 0.1 the transition reaches about 0.204 per tick, and SmoothStep eases
                // the weight at both ends.
                transition = Mathf.Min(1f, transition + dt / 0.49f);
                seatedWeight = Mathf.SmoothStep(0f, 1f, transition);
                root.SetPositionAndRotation(
                    Vector3.Lerp(riseFrom.position, chair.position, seatedWeight),
                    Quaternion.Slerp(riseFrom.rotation, chair.rotation, seatedWeight));
                if (transition >= 1f) phase = Phase.Seated;
            }
            else if (phase == Phase.Rising)
            {
                transition = Mathf.Min(1f, transition + dt / 0.39f);
                float rising = Mathf.SmoothStep(0f, 1f, transition);
                seatedWeight = 1f - rising;
                // Only position moves, back to the standing point at the route's end; afterward
                // Leaving walks back from the second-to-last point, and with a one-point route
                // corner is -1 so the next Tick ends as Gone.
                root.position = Vector3.Lerp(riseFrom.position, route[^1], rising);
                if (transition >= 1f) { phase = Phase.Leaving; corner = route.Length - 2; }
            }
            else seatedWeight = 1f;

            var motion = root.position - before;
            // Motion is zeroed whenever any seated weight applies, so the rig gets no travel
            // motion while blending into or out of the chair.
            view.SetMotion(seatedWeight > 0 ? Vector3.zero : motion, false, 0f, 0f, dt, 0f,
                default, false, default, default, default, phase == Phase.Approaching ? 0.88f : 0.12f);

            CoffeeOkeyHand left = default, right = default;
            if (seatedWeight > 0)
            {
                view.SitAtCoffee(seatedWeight);
                table.PlaceHands(root, seat, seatedWeight, out left, out right);
                pose.PlaceCoffeeHands(left, right);
            }
            else pose.PlaceFists(0f, 0f, 0.82f, 0.72f, 0f);
            // Speed is this tick's displacement over dt, with dt floored at 0.001 to avoid
            // dividing by zero.
            model?.UpdatePose(true, false, false, false, motion.magnitude / Mathf.Max(dt, 0.001f),
                default, seatedWeight <= 0f, view.GaitWeight, view.FootSupport);
            if (seatedWeight > 0) model?.PlaceCoffeeHands(left, right);
        }

        /// <summary>
        /// Spends dt times the walk speed (4.45 approaching, 3.25 leaving) across as many corners
        /// as it reaches; with dt 0.02 while approaching, 0.089 is available, so a corner 0.05 away
        /// is reached and 0.039 carries on toward the next one.
        /// </summary>
        private bool Travel(float dt, bool leaving)
        {
            float remaining = dt * (leaving ? 3.25f : 4.45f);
            while (corner >= 0 && corner < route.Length)
            {
                var target = route[corner];
                var delta = target - root.position; var planar = Vector3.ProjectOnPlane(delta, Vector3.up);
                // Turns only when the flat offset exceeds 0.05 (0.0025 squared), at up to 740
                // degrees per second.
                if (planar.sqrMagnitude > 0.0025f) root.rotation = Quaternion.RotateTowards(root.rotation, Quaternion.LookRotation(planar), dt * 740f);
                float distance = delta.magnitude;
                if (distance > remaining)
                {
                    root.position += delta * (remaining / distance);
                    return true;
                }
                root.position = target;
                remaining -= distance;
                corner += leaving ? -1 : 1;
            }
            return false;
        }

        internal void Release()
        {
            // The disposed flag makes repeated calls harmless and stops further Ticks.
            if (disposed) return;
            disposed = true;
            model?.Release();
            if (root != null) UnityEngine.Object.Destroy(root.gameObject);
        }

        private static void DisableModelColliders(Transform root)
        {
            foreach (var collider in root.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        }

        /// <summary>
        /// Tries twelve standing spots behind the chair at three distances, each turned by 49 and
        /// 98 degrees either way, with the nearest spots first. A spot must lie within 0.39 of the
        /// navmesh and within 1.65 (square root of 2.7225) of the chair. The first complete path of
        /// at least two corners from the seat's entrance is returned. Seat 0's entrance, for
        /// example, is at local (-6.1, 0, -8.6).
        /// </summary>
        private static Vector3[] FindRoute(CoffeeOkeyTable table, int seat)
        {
            var chair = table.Seat(seat);
            var house = table.Coffeehouse;
            var path = new NavMeshPath();
            var entrance = house.TransformPoint((seat - 2) * 3.05f, 0f, -8.6f - seat * 0.41f);
            foreach (var distance in new[] { 0.62f, 0.94f, 1.22f })
                foreach (var turn in new[] { 1, -1, 2, -2 })
                {
                    var direction = Quaternion.AngleAxis(turn * 49f, Vector3.up) * -chair.forward;
                    if (!NavMesh.SamplePosition(chair.position + direction * distance, out var standing,
                            0.39f, NavMesh.AllAreas) ||
                        (standing.position - chair.position).sqrMagnitude > 2.7225f) continue;
                    if (!NavMesh.SamplePosition(entrance, out var source, 3.1f, NavMesh.AllAreas) ||
                        !NavMesh.CalculatePath(source.position, standing.position, NavMesh.AllAreas, path) ||
                        path.status != NavMeshPathStatus.PathComplete || path.corners.Length < 2) continue;
                    return path.corners;
                }
            return new[] { chair.position - chair.forward * 0.4f };
        }
    }
}
