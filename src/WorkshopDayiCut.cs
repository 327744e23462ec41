/*
 * Turns the blade's motion into hits. Awake finds the blade's two ends in mesh space and
 * BeginSwing clears per-swing memory. AfterPose, called once the frame's pose is set, sweeps
 * capsules between last frame's blade and this one to find crates and the beaver. Each crate and
 * the beaver can be struck at most once per swing. CratesCut counts crates finished, while Hits
 * counts every crate slice and is not cleared by ResetTargets.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorbeDor.Workshop
{
    // The only prop with gameplay: the blade's mesh ends are sampled after the
    // pose is applied, and the swept capsule between frames cuts the targets.
    public sealed class WorkshopDayiCut : MonoBehaviour
    {
        public int CratesCut { get; private set; }
        public int Crates => targets.Length;
        internal int Hits { get; private set; }
        internal WorkshopBeaverTarget Beaver => beaver;

        [SerializeField] private MeshFilter blade;
        [SerializeField] private AudioClip woodCut;
        [SerializeField] private WorkshopCutTarget[] targets;
        [SerializeField] private WorkshopBeaverTarget beaver;
        private readonly Collider[] overlaps = new Collider[24];
        private readonly HashSet<WorkshopCutTarget> hitThisSwing = new HashSet<WorkshopCutTarget>();
        private bool hitBeaver;
        private Vector3 heel, tip, lastHeel, lastTip;

        private void Awake()
        {
            var bounds = blade.sharedMesh.bounds;
            // The blade is taken to run along its mesh's local z axis, from min z (heel) to max z
            // (tip).
            heel = new Vector3(bounds.center.x, bounds.center.y, bounds.min.z);
            tip = new Vector3(bounds.center.x, bounds.center.y, bounds.max.z);
            ReadBlade(out lastHeel, out lastTip);
        }

        internal void BeginSwing()
        {
            hitThisSwing.Clear();
            hitBeaver = false;
            ReadBlade(out lastHeel, out lastTip);
        }

        internal void AfterPose(float progress, bool active)
        {
            ReadBlade(out var heelPoint, out var tipPoint);
            // Only the middle of the swing, 24%–77% of its progress, can cut.
            if (active && progress >= .24f && progress <= .77f)
            {
                // One capsule per 0.045 units of the larger end travel: a tip moving 0.3 gives
                // ceil(6.67) = 7 capsules, capped at 36.
                int samples = Mathf.Clamp(Mathf.CeilToInt(
                    Mathf.Max(Vector3.Distance(lastHeel, heelPoint), Vector3.Distance(lastTip, tipPoint)) / .045f), 1, 36);
                var direction = tipPoint - lastTip;
                // If the tip barely moved (under 0.01 units), the slice direction falls back to
                // this component's forward axis.
                direction = direction.sqrMagnitude > .0001f ? direction.normalized : transform.forward;
                // Starting at step 1 skips last frame's position, which was already tested then.
                for (int step = 1; step <= samples; step++)
                {
                    float amount = step / (float)samples;
                    var a = Vector3.Lerp(lastHeel, heelPoint, amount);
                    var b = Vector3.Lerp(lastTip, tipPoint, amount);
                    // DefaultRaycastLayers leaves out the Ignore Raycast layer that fragments use;
                    // hits beyond the 24-slot buffer are not reported.
                    int found = Physics.OverlapCapsuleNonAlloc(a, b, .031f, overlaps, Physics.DefaultRaycastLayers,
                        QueryTriggerInteraction.Ignore);
                    var contact = Vector3.Lerp(a, b, .56f);
                    for (int index = 0; index < found; index++)
                    {
                        var collider = overlaps[index];
                        if (beaver != null && collider == beaver.Hurtbox)
                        {
                            if (!hitBeaver)
                            {
                                hitBeaver = true;
                                beaver.ReceiveSlice(collider.ClosestPoint(contact), direction);
                            }
                            continue;
                        }
                        var target = collider.GetComponentInParent<WorkshopCutTarget>();
                        // HashSet.Add returns false for a crate already hit, keeping one slice per
                        // crate per swing.
                        if (target == null || target.IsCut || !hitThisSwing.Add(target)) continue;
                        var impact = collider.ClosestPoint(contact);
                        if (target.ReceiveSlice(.36f, impact, direction)) CratesCut++;
                        Hits++;
                        AudioSource.PlayClipAtPoint(woodCut, impact, .76f);
                    }
                }
            }
            // Updated even when inactive, so the next cutting frame sweeps from a current
            // position.
            lastHeel = heelPoint;
            lastTip = tipPoint;
        }

        internal void ResetTargets()
        {
            foreach (var target in targets) target.ResetCut();
            beaver?.ResetTarget();
            CratesCut = 0;
        }

        private void ReadBlade(out Vector3 heelPoint, out Vector3 tipPoint)
        {
            heelPoint = blade.transform.TransformPoint(heel);
            tipPoint = blade.transform.TransformPoint(tip);
        }
    }
}
