/*
 * RuralArmory sorts ArmoryTool values into categories by fixed integer ranges of the enum and maps
 * loot slots to tools, while WorkshopSaw runs a powered saw each frame. Tick spins the motor
 * toward the trigger state, turns the blade and drives the motor audio. It then casts from the
 * viewport centre, confirms the hit with a second ray from the saw body, and feeds work into the
 * aimed WorkshopCutTarget once the motor is fast enough. AimedTarget, the contact data and Cutting
 * are cleared at the start of every Tick, so they describe only the latest frame. CutCount counts
 * targets finished by sawing or by ProjectileImpact, and ResetTargets zeroes it.
 */
using UnityEngine;

namespace TorbeDor.Workshop
{
        internal static class RuralArmory
        {
                /// <summary>
                /// Inclusive bounds of the tool range; most checks below are sub-ranges of 11..24
                /// plus single named members, so renumbering the enum changes their meaning.
                /// </summary>
                internal const int First = 11,
                        Last = 24;

                internal static bool IsTool(ArmoryTool tool)
                {
                        return (int)tool >= First && (int)tool <= Last;
                }

                internal static bool IsRifle(ArmoryTool tool)
                {
                        // Rifles are the last four values, 21 through 24, so every rifle also
                        // passes IsTool.
                        return (int)tool >= 21 && (int)tool <= Last;
                }

                internal static bool IsStock(ArmoryTool tool)
                {
                        // Stock values 2..5 lie outside First..Last, so IsTool is false for every
                        // stock.
                        return (int)tool >= 2 && (int)tool <= 5;
                }

                internal static bool IsLongMelee(ArmoryTool tool)
                {
                        // The first four tools, 11..14, count as long melee, plus Tirpan wherever
                        // it sits in the enum.
                        return ((int)tool >= First && (int)tool <= First + 3) || tool == ArmoryTool.Tirpan;
                }

                internal static bool IsEdged(ArmoryTool tool)
                {
                        return ((int)tool >= 15 && (int)tool <= 16) || tool == ArmoryTool.Keser;
                }

                internal static bool IsThrust(ArmoryTool tool)
                {
                        return (int)tool >= First && (int)tool <= First + 1;
                }

                internal static bool IsOverhead(ArmoryTool tool)
                {
                        // Values 13 and 14 fall in both this range and IsLongMelee, so a tool can
                        // belong to several categories at once.
                        return tool == ArmoryTool.RollingPin ||
                                ((int)tool >= 13 && (int)tool <= 14) ||
                                ((int)tool >= 18 && (int)tool <= 20);
                }

                // Sixteen loot slots: fourteen tools in order, then two scopes.
                internal static ArmoryTool LootAt(int index)
                {
                        // Wraps the index into sixteen slots: index 17 gives slot 1 and tool value
                        // 12, and slots 14 and 15 both give Durbun, so Durbun appears twice in
                        // every sixteen.
                        int slot = index % 16;
                        return slot == 14 || slot == 15 ? ArmoryTool.Durbun : (ArmoryTool)(First + slot);
                }
        }

        public sealed class WorkshopSaw : MonoBehaviour
        {
                /// <summary>
                /// Furthest the contact may be from the saw origin, 1.08 units above this
                /// transform, for TryReachTarget to accept it.
                /// </summary>
                [SerializeField][Min(0.1f)] private float reach = 1.9f;
                [SerializeField] private Camera eyes;
                [SerializeField] private AudioSource motorAudio;
                [SerializeField] private ParticleSystem sawdust;
                [SerializeField] private WorkshopCutTarget[] targets;

                /// <summary>
                /// Seconds left before the next small dust puff; counted down in Tick and held at
                /// zero or above.
                /// </summary>
                private float nextDust;

                public float Motor { get; private set; }
                public float BladeAngle { get; private set; }
                public WorkshopCutTarget AimedTarget { get; private set; }
                internal Vector3 ContactPoint { get; private set; }
                internal Vector3 ContactNormal { get; private set; }
                public bool Cutting { get; private set; }
                public int CutCount { get; private set; }
                public int TargetCount => targets.Length;

                internal void Tick(bool triggerHeld, float deltaTime)
                {
                        // The motor spins up at 4.8 per second and down at 2.6, so from rest it
                        // reaches full speed in about 0.21 s and stops from full in about 0.38 s.
                        float speed = triggerHeld ? 4.8f : 2.6f;
                        Motor = Mathf.MoveTowards(Motor, triggerHeld ? 1f : 0f, speed * deltaTime);
                        // At full motor the blade turns 1560 degrees per second; Repeat keeps the
                        // angle within 0..360.
                        BladeAngle = Mathf.Repeat(BladeAngle + Motor * 1560f * deltaTime, 360f);
                        UpdateSound();

                        // Cleared before any early return, so a frame with no valid contact
                        // reports nothing aimed and no cutting.
                        AimedTarget = null;
                        Cutting = false;
                        nextDust = Mathf.Max(0f, nextDust - deltaTime);
                        Ray aim = eyes.ViewportPointToRay(new Vector3(.5f, .5f));
                        // The 40-unit aim ray only finds what the crosshair rests on; reach is
                        // checked separately in TryReachTarget.
                        if (!Physics.Raycast(aim, out RaycastHit aimHit, 40f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                                return;
                        if (!TryReachTarget(aimHit, out RaycastHit contact, out WorkshopCutTarget target))
                                return;

                        AimedTarget = target;
                        ContactPoint = contact.point;
                        ContactNormal = contact.normal;
                        // Contact is published even while idle, but cutting needs the trigger and
                        // at least 0.38 motor, reached about 0.08 s after pressing from rest.
                        if (!triggerHeld || Motor < .38f)
                                return;

                        Cutting = true;
                        // Work scales with motor speed, so a half-spun blade does half the work
                        // per second; the frame that finishes a cut gets a 24-particle burst and
                        // stops reporting the target as aimed or cutting.
                        if (ApplyWork(AimedTarget, deltaTime * Motor))
                        {
                                EmitDust(contact, 24);
                                AimedTarget = null;
                                Cutting = false;
                                return;
                        }
                        // Otherwise a 5-particle puff is emitted at most once every 0.048 s,
                        // however short the frames are.
                        if (nextDust <= 0f)
                        {
                                EmitDust(contact, 5);
                                nextDust = .048f;
                        }
                }

                internal bool ApplyWork(WorkshopCutTarget target, float seconds)
                {
                        // Missing or already-cut targets take no work, so this path cannot count
                        // one target twice.
                        if (target == null || target.IsCut)
                                return false;
                        target.ApplyCut(seconds);
                        // True only on the call where ApplyCut turns IsCut from false to true;
                        // later calls stop at the guard above.
                        if (!target.IsCut)
                                return false;
                        CutCount++;
                        return true;
                }

                // A jammed blade, drill bit, or pebble is a heavier physical event than steady saw contact.
                internal void ProjectileImpact(WorkshopCutTarget target, float work, Vector3 point, Vector3 impulse, bool scatter)
                {
                        // CutCount rises only when ReceiveImpact reports true; a null target is
                        // ignored.
                        if (target != null && target.ReceiveImpact(work, point, impulse, scatter))
                                CutCount++;
                }

                internal void ResetTargets()
                {
                        // Every entry in targets must be assigned, since each is dereferenced;
                        // clearing AimedTarget and Cutting keeps a stale target from showing until
                        // the next Tick.
                        foreach (WorkshopCutTarget target in targets)
                                target.ResetCut();
                        CutCount = 0;
                        AimedTarget = null;
                        Cutting = false;
                }

                // The crosshair may rest on a ring or cast shadow in the same part, nearby dust, or
                // even another part. Keep the work model's own precise contact so cuts need not
                // hit the camera-centre pixel. A perfectly clear nearer contact still wins; it
                // cannot work another part or any non-saw surface behind clutter or through a wall.
                private bool TryReachTarget(RaycastHit aimHit, out RaycastHit contact, out WorkshopCutTarget target)
                {
                        target = aimHit.collider.GetComponentInParent<WorkshopCutTarget>();
                        contact = default;
                        if (target == null)
                                return false;
                        // With the aim hit 1.5 away and reach 1.9, the check ray runs 1.56; the
                        // 0.06 margin lets it land on the same surface just past the aim point,
                        // and distances of 0.001 or less are rejected before dividing.
                        Vector3 origin = transform.position + Vector3.up * 1.08f,
                                offset = aimHit.point - origin;
                        float distance = offset.magnitude;
                        return distance <= reach && distance > .001f &&
                                Physics.Raycast(origin, offset / distance, out contact,
                                        Mathf.Min(reach, distance + .06f), Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) &&
                                contact.collider.GetComponentInParent<WorkshopCutTarget>() == target;
                }

                private void UpdateSound()
                {
                        // At zero motor the audio is stopped instead of being left playing
                        // silently.
                        if (Motor <= 0f)
                        {
                                if (motorAudio.isPlaying)
                                        motorAudio.Stop();
                                return;
                        }

                        // Volume rises linearly to 0.32 and pitch from 0.62 to 1.27; at motor 0.5
                        // that gives volume 0.16 and pitch about 0.945.
                        motorAudio.volume = Motor * .32f;
                        motorAudio.pitch = Mathf.Lerp(.62f, 1.27f, Motor);
                        if (!motorAudio.isPlaying)
                                motorAudio.Play();
                }

                private void EmitDust(RaycastHit hit, int count)
                {
                        // Particles start 0.035 off the surface along its normal and fly outward
                        // and upward with a random spread of radius 0.68, so each burst scatters
                        // differently.
                        var at = new ParticleSystem.EmitParams
                        {
                                position = hit.point + hit.normal * .035f,
                                velocity = hit.normal * 1f + Vector3.up * 1.4f + Random.insideUnitSphere * .68f
                        };
                        sawdust.Emit(at, count);
                }
        }
}
