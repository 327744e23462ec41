/*
 * WorkshopShepherdCompanion steers a WorkshopShepherdDog around its shepherd along NavMesh paths.
 * Start places the dog near a heel point, TryChase arms a short chase, and Tick, called each
 * frame, picks between chasing, biting and following, replans on a timer, walks the stored path
 * corners and hands the resulting velocity to the dog. Owner, target, the corner buffer and the
 * biting and returning flags are shared across these calls, and Stop clears them all. Return ends
 * a chase so the dog heads back, and it cannot be sent again until it reaches the heel point.
 */
using UnityEngine;
using UnityEngine.AI;

namespace TorbeDor.Workshop
{
        // A shepherd's dog follows at heel; only its own shepherd may send it after an enemy
        // within the leash, and after the bite the dog returns to that shepherd.
        internal sealed class WorkshopShepherdCompanion
        {
                internal const float Leash = 6f;
                // The dog's size follows the shepherd's standing height.
                private const float WaistHeightRatio = .42f;
                /// <summary>
                /// Largest muzzle-to-bite-point distance at which a bite can start or connect.
                /// </summary>
                private const float BiteDistance = .67f;
                private const float BiteDuration = .46f;

                private readonly WorkshopShepherdDog dog;
                private WorkshopArmoryFighter owner, target;
                private readonly NavMeshPath path = new NavMeshPath();
                /// <summary>
                /// Fixed buffer for path corners; a path that fills all 28 is rejected by Plan.
                /// </summary>
                private readonly Vector3[] corners = new Vector3[28];
                /// <summary>
                /// nextPath counts down to the next replan, biteTime runs through the current bite,
                /// and chaseTime caps how long a chase may last.
                /// </summary>
                private float nextPath, biteTime, chaseTime;
                private int cornerCount, corner;
                private bool biting;
                private bool returning;

                internal WorkshopShepherdCompanion(WorkshopShepherdDog dog) { this.dog = dog; }

                internal void Start(WorkshopArmoryFighter shepherd, WorkshopArmoryFighter[] roster)
                {
                        // Stop runs first so any earlier chase, route and dog state are cleared
                        // before a new shepherd is attached.
                        Stop();
                        owner = shepherd;
                        Vector3 achievable = FollowPoint();
                        // With no NavMesh within 0.68 of the heel point the dog starts at the
                        // shepherd's own position; otherwise it starts 0.04 above the sampled mesh
                        // point.
                        if (!NavMesh.SamplePosition(achievable, out NavMeshHit open, .68f, NavMesh.AllAreas))
                                achievable = shepherd.transform.position;
                        else achievable = open.position + Vector3.up * .04f;
                        // A shepherd standing 1.8 tall gives the dog a height of 0.756.
                        dog.Restart(achievable, shepherd.transform.rotation,
                                shepherd.StandingHeight * WaistHeightRatio, roster);
                }

                internal void Stop()
                {
                        owner = target = null;
                        ResetRoute();
                        biteTime = chaseTime = 0f;
                        biting = returning = false;
                        dog.Stop();
                }

                internal void Release() { dog.Release(); }

                internal bool TryChase(WorkshopArmoryFighter shepherd, WorkshopArmoryFighter enemy)
                {
                        // Only the current shepherd may order a chase, and not while the dog is
                        // still returning or already chasing.
                        if (owner != shepherd || returning || target) return false;
                        // The enemy, the dog and every corner of the planned path must all lie
                        // within the 6-unit leash of the shepherd.
                        if (!ValidEnemy(enemy) || !WithinLeash(dog.Transform.position) ||
                                !Plan(enemy.transform.position, true)) return false;
                        target = enemy;
                        // Replanning resumes after 0.15 s, and the chase ends after 2.8 s in
                        // total.
                        nextPath = .15f;
                        chaseTime = 2.8f;
                        return true;
                }

                internal void Tick(float dt, bool activeRound)
                {
                        if (!owner) return;
                        // A dead shepherd ends the chase, the route and the dog's activity.
                        if (!owner.Alive) { Stop(); return; }
                        nextPath -= dt;
                        if (target)
                        {
                                chaseTime -= dt;
                                // The chase ends when the round is inactive, the enemy stops
                                // qualifying, the dog leaves the leash or 2.8 s run out; this test
                                // comes before biting, so a timeout cuts a bite short.
                                if (!activeRound || !ValidEnemy(target) || !WithinLeash(dog.Transform.position) ||
                                        chaseTime <= 0f)
                                { Return(); }
                                else if (biting || InBiteRange()) { Bite(dt); return; }
                                else if (nextPath <= 0f)
                                {
                                        // While chasing, the path is refreshed every 0.15 s toward
                                        // the enemy's current position, and a failed plan ends the
                                        // chase; once biting starts, Bite drives the dog and the
                                        // movement below is skipped.
                                        nextPath = .15f;
                                        if (!Plan(target.transform.position, true)) Return();
                                }
                        }
                        // Also runs on the frame a chase ends, so the dog starts heading back at
                        // once.
                        if (!target)
                        {
                                Vector3 followPoint = FollowPoint();
                                // Within 0.4 units of the heel point on the ground plane the dog
                                // is home: returning clears and the route is dropped, so it stands
                                // still.
                                if (Planar(followPoint - dog.Transform.position).sqrMagnitude < .4f * .4f)
                                {
                                        returning = false;
                                        ResetRoute();
                                }
                                else if (nextPath <= 0f)
                                {
                                        // Following replans every 0.19 s; the result is ignored
                                        // and the next try comes 0.19 s later.
                                        nextPath = .19f;
                                        Plan(followPoint, false);
                                }
                        }

                        // Corners closer than 0.24 on the ground plane count as reached; with no
                        // corners left the dog has no heading.
                        while (corner < cornerCount &&
                                Planar(corners[corner] - dog.Transform.position).sqrMagnitude < .24f * .24f) corner++;
                        Vector3 to = corner < cornerCount ? Planar(corners[corner] - dog.Transform.position) : Vector3.zero;
                        // Chasing runs at 6.4, while following scales with the distance to the
                        // next corner, from 1.7 up to 6.25 at two units or more; a corner 1 unit
                        // away gives about 3.98.
                        float maxSpeed = target ? 6.4f :
                                Mathf.Lerp(1.7f, 6.25f, to.magnitude / 2f);
                        // Dividing by dt turns the offset into the velocity that would reach the
                        // corner in one frame, which the speed cap then limits; the 0.001 floor
                        // avoids dividing by zero.
                        to = Vector3.ClampMagnitude(to / Mathf.Max(dt, .001f), maxSpeed);
                        // A step that would carry a chasing dog past the leash ends the chase and
                        // keeps the dog still this frame.
                        if (target && !WithinLeash(dog.Transform.position + to * dt)) { Return(); to = Vector3.zero; }
                        // With no real motion the dog faces the shepherd's forward direction.
                        dog.Step(to, to.sqrMagnitude > .01f ? to : owner.transform.forward, 0f, dt);
                }

                private void Bite(float dt)
                {
                        // The first bite frame starts the timer; the third Step argument then runs
                        // from 0 to 1 over BiteDuration.
                        if (!biting) { biting = true; biteTime = 0f; }
                        float previous = biteTime;
                        biteTime += dt;
                        Vector3 to = target.transform.position - dog.Transform.position;
                        dog.Step(Vector3.zero, to, Mathf.Clamp01(biteTime / BiteDuration), dt);
                        // Hit fires once, with 25, on the frame the timer crosses 0.22 s, and only
                        // if the enemy is still in reach then; a miss is not retried, and the dog
                        // returns at 0.46 s.
                        if (previous < .22f && biteTime >= .22f && InBiteRange())
                                target.Hit(25f, BitePoint(), to.normalized, true, owner, "Kangal ısırığı");
                        if (biteTime >= BiteDuration) Return();
                }

                private void Return()
                {
                        target = null;
                        returning = true;
                        biting = false;
                        ResetRoute();
                }

                private bool Plan(Vector3 destination, bool bounded)
                {
                        // Corners are reset before the checks, so a plan that fails sampling or
                        // path finding leaves no route.
                        corner = cornerCount = 0;
                        // Both ends are snapped to the NavMesh, within 0.55 of the dog and 0.62 of
                        // the destination, and only complete paths are accepted.
                        if (!NavMesh.SamplePosition(dog.Transform.position, out NavMeshHit from, .55f, NavMesh.AllAreas) ||
         !NavMesh.SamplePosition(destination, out NavMeshHit to, .62f, NavMesh.AllAreas) ||
                                !NavMesh.CalculatePath(from.position, to.position, NavMesh.AllAreas, path) ||
                                path.status != NavMeshPathStatus.PathComplete) return false;
                        cornerCount = path.GetCornersNonAlloc(corners);
                        // A chase path is rejected if any corner leaves the leash, even when both
                        // ends lie inside it.
                        if (bounded)
                                for (int i = 0; i < cornerCount; i++)
                                        if (!WithinLeash(corners[i])) { cornerCount = 0; return false; }
                        // A count equal to the buffer length means the path may have been cut
                        // short, so it counts as failure.
                        return cornerCount > 0 && cornerCount < corners.Length;
                }

                /// <summary>
                /// A nextPath of 0 makes the next Tick replan at once.
                /// </summary>
                private void ResetRoute() { cornerCount = corner = 0; nextPath = 0f; }

                private bool ValidEnemy(WorkshopArmoryFighter enemy)
                {
                        // Enemies marked IsDayi are never chased, and the enemy itself must stand
                        // within the leash.
                        return enemy && enemy.Alive && !enemy.IsDayi && enemy.isActiveAndEnabled && WithinLeash(enemy.transform.position);
                }

                private bool InBiteRange()
                {
                        Vector3 muzzle = dog.Muzzle, chest = BitePoint();
                        // The muzzle must be within 0.67 of the bite point, and the line between
                        // them must be clear or first blocked by the target itself.
                        return Vector3.Distance(muzzle, chest) <= BiteDistance &&
                                (!Physics.Linecast(muzzle, chest, out RaycastHit hit, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) ||
                                hit.collider.GetComponentInParent<WorkshopArmoryFighter>() == target);
                }

                // The bite lands on the target's body at the dog's muzzle height, kept between
                // just above the feet and the target's centre.
                private Vector3 BitePoint()
                {
                        Vector3 point = target.transform.position;
                        // With feet at height 0 and a centre at 0.9, a muzzle at 0.5 bites at 0.5,
                        // one at 1.2 at 0.9, and one at 0.1 at 0.28; the 0.29 floor keeps the
                        // range valid when the centre sits low.
                        float up = Mathf.Max(point.y + .29f, target.Center.y);
                        point.y = Mathf.Clamp(dog.Muzzle.y, point.y + .28f, up);
                        return point;
                }

                private bool WithinLeash(Vector3 point)
                {
                        // Compared squared against 36, so the leash is a 6-unit sphere around the
                        // shepherd, height included.
                        return (point - owner.transform.position).sqrMagnitude <= Leash * Leash;
                }

                // The heel point to the right of and behind the shepherd.
                private Vector3 FollowPoint()
                { return owner.transform.TransformPoint(.98f, 0f, -.72f); }

                /// <summary>
                /// Drops the vertical part so closeness checks and steering ignore height
                /// differences.
                /// </summary>
                private static Vector3 Planar(Vector3 value) { return Vector3.ProjectOnPlane(value, Vector3.up); }
        }
}
