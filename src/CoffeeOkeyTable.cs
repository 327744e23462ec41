/*
 * Holds a table's four chair transforms and its match, which is created on first use with an
 * unseeded random source. It works out where seated actors' hands go. PlaceHands rests both hands
 * on the tabletop in front of a chair, and once the actor is fully seated it lets the right hand
 * reach toward a target set with SetHandTarget. ChairHands gives a simpler pose measured from the
 * actor alone. CanReach tells whether a foot position is close enough, and clear enough, to use
 * the table.
 */
using System;
using UnityEngine;

namespace TorbeDor.Workshop
{
    // A café table with four chairs. It owns the match and places the
    // hands of actors seated around it.
    public sealed class CoffeeOkeyTable : MonoBehaviour
    {
        /// <summary>
        /// Per-seat reach target. A zero blend, which is the default, means no reach.
        /// </summary>
        readonly (Vector3 point, float blend)[] handTargets = new (Vector3, float)[4];
        [SerializeField] Transform coffeehouse;
        [SerializeField] Transform[] chairs;

        CoffeeOkeyMatch match;
        internal CoffeeOkeyMatch Match => match ?? (match = new CoffeeOkeyMatch(new System.Random()));

        internal bool IsFurnished => chairs?.Length == 4;
        internal Transform Seat(int seat) => chairs[seat];
        internal Transform Coffeehouse => coffeehouse;
        /// <summary>
        /// Passing null clears the seat's target.
        /// </summary>
        internal void SetHandTarget(int seat, Vector3? point, float blend = 0f) =>
            handTargets[seat] = point is Vector3 target ? (target, blend) : default;

        internal void PlaceHands(Transform actor, int seat, float weight,
                out CoffeeOkeyHand left, out CoffeeOkeyHand right)
        {
            // Uses the chair's facing when seat indexes a chair, and the actor's own facing
            // otherwise.
            Quaternion yaw = seat >= 0 && seat < chairs.Length ? chairs[seat].rotation : actor.rotation;
            Vector3 outward = yaw * Vector3.forward, across = yaw * Vector3.right;
            // middle lies 0.453 back from the table centre along the chair's facing, at height
            // 0.794.
            Vector3 down = -Vector3.up, middle = transform.position - outward * .453f + Vector3.up * .794f;
            // weight blends each hand from a pose in the actor's own space at 0 to its spot on the
            // table at 1.
            Vector3 restingLeft = Vector3.Lerp(actor.TransformPoint(-.23f, .855f, .18f),
                    middle - across * .304f, weight);
            Vector3 restingRight = Vector3.Lerp(actor.TransformPoint(.23f, .855f, .18f),
                    middle + across * .311f + outward * .009f, weight);
            left = new CoffeeOkeyHand(restingLeft, (outward - across * .19f + down * .09f).normalized,
                    down, weight);
            right = new CoffeeOkeyHand(restingRight, (outward + across * .16f + down * .10f).normalized,
                    down, weight);
            // A reach starts only above weight 0.92, for a valid seat with a target. The blend
            // then ramps with weight, so a weight of 0.96 halves the target blend.
            if (weight < .92f || seat is < 0 or >= 4 || handTargets[seat].blend <= 0f) return;
            float blend = handTargets[seat].blend * Mathf.InverseLerp(.92f, 1f, weight);
            Vector3 offset = Vector3.ProjectOnPlane(handTargets[seat].point - restingRight, Vector3.up);
            // Offsets under about 0.077 (squared 0.006) give no turn. Otherwise the horizontal
            // angle from the facing is clamped to −44°…29°.
            float bearing = offset.sqrMagnitude < .006f
                    ? 0f : Mathf.Clamp(Vector3.SignedAngle(outward, offset, Vector3.up), -44f, 29f);
            // The fingers turn by 79% of that bearing and tilt downward.
            Vector3 fingers = (Quaternion.AngleAxis(bearing * .79f, Vector3.up) * outward
                    + down * .23f).normalized;
            // The hand stops 0.03 short of the point along the fingers and arcs up by
            // sin(blend·π)·0.073. The arc peaks at blend 0.5 and is flat at 0 and 1.
            Vector3 slide = Vector3.Lerp(restingRight, handTargets[seat].point - fingers * .03f,
                    blend) + Vector3.up * (Mathf.Sin(blend * Mathf.PI) * .073f);
            right = new CoffeeOkeyHand(slide,
                    Vector3.Slerp(right.Fingers, fingers, blend), down, weight, blend);
        }

        // Hands resting on the table in front of a seated actor.
        internal static void ChairHands(Transform actor, float weight,
                out CoffeeOkeyHand left, out CoffeeOkeyHand right)
        {
            Vector3 fingers = (actor.forward - actor.up * .2f).normalized;
            left = new CoffeeOkeyHand(actor.TransformPoint(-.26f, .793f, .29f), fingers, -actor.up, weight);
            right = new CoffeeOkeyHand(actor.TransformPoint(.26f, .793f, .29f), fingers, -actor.up, weight);
        }

        public void Configure(Transform house, Transform[] seats)
        { coffeehouse = house; chairs = seats; }

        internal bool CanReach(Vector3 feet, out float distance)
        {
            Vector3 delta = feet - transform.position;
            // distance is reported squared, and it is set even when the check fails.
            distance = delta.sqrMagnitude;
            // The position is not reachable if it is farther than 1.65 (compared squared), more
            // than 0.65 apart in height, or if the table lacks four chairs.
            if (!IsFurnished || distance > 1.65f * 1.65f || Mathf.Abs(delta.y) > .65f) return false;

            Vector3 from = feet + Vector3.up * .99f;
            Vector3 to = transform.position + Vector3.up * .99f;
            return !Physics.Linecast(from, to, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore);
        }
    }
}
