/*
 * Each enabled ladder adds itself to a shared static list and stores its bottom, top, lip and
 * cover points in local space, so they follow the object when it moves. Nearby searches that list
 * for the closest ladder end the character stands near and faces, and reports whether that end is
 * the top, which means a descent.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorbeDor.Workshop
{
    public sealed class WorkshopRoofLadder : MonoBehaviour
    {
        [SerializeField] Vector3 lower, upper, edge, coverPosition, coverFacing;
        /// <summary>
        /// Kept up to date by OnEnable and OnDisable, so only enabled ladders are searched.
        /// </summary>
        static readonly List<WorkshopRoofLadder> Active = new List<WorkshopRoofLadder>();
        public Vector3 Lower => transform.TransformPoint(lower);
        public Vector3 Upper => transform.TransformPoint(upper);
        public Vector3 Edge => transform.TransformPoint(edge);
        public Vector3 Facing => transform.forward;
        public Vector3 CoverPosition => transform.TransformPoint(coverPosition);
        public Vector3 CoverFacing => transform.TransformDirection(coverFacing);
        /// <summary>
        /// Takes world-space points and stores them relative to the transform's pose at the moment
        /// of the call.
        /// </summary>
        public void Configure(Vector3 bottom, Vector3 top, Vector3 lip)
        {
            lower = transform.InverseTransformPoint(bottom);
            upper = transform.InverseTransformPoint(top);
            edge = transform.InverseTransformPoint(lip);
        }
        public void ConfigureCover(Vector3 position, Vector3 direction)
        {
            coverPosition = transform.InverseTransformPoint(position);
            coverFacing = transform.InverseTransformDirection(direction);
        }
        void OnEnable() => Active.Add(this);
        void OnDisable() => Active.Remove(this);

        internal static WorkshopRoofLadder Nearby(Vector3 feet, Vector3 toward, out bool descend)
        {
            WorkshopRoofLadder best = null;
            bool down = false;
            // The 1.24 search radius is compared squared, which avoids a square root.
            float nearest = 1.24f * 1.24f;
            void find(WorkshopRoofLadder ladder, Vector3 point, Vector3 direction, bool fromTop)
            {
                float distance = (point - feet).sqrMagnitude;
                // A candidate is skipped if it is no closer than the best so far, more than .43
                // off vertically, or faced with alignment below .3. The bottom must be faced along
                // Facing and the top against it, and ties keep the earlier ladder.
                if (distance >= nearest || Mathf.Abs(feet.y - point.y) > .43f ||
                    Vector3.Dot(toward, direction) < .3f)
                    return;
                nearest = distance;
                best = ladder;
                down = fromTop;
            }
            foreach (var ladder in Active)
            {
                find(ladder, ladder.Lower, ladder.Facing, false);
                find(ladder, ladder.Upper, -ladder.Facing, true);
            }
            // When no ladder qualifies, the method returns null and descend is false.
            descend = down;
            return best;
        }
    }
}
