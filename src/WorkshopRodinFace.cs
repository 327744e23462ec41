/*
 * Drives a rigged character's face each frame from movement inputs. The constructor finds the
 * lip-corner and brow bones and the blend shapes on named skinned meshes, and throws if a required
 * shape is absent. Apply builds targets for smile, surprise, jaw angle, mouth closure and per-eye
 * gaze. It stacks idle motion, antics, timed previews, winks, attack focus and an explicit mouth
 * opening in that order, so each later layer can override the ones before it. Targets are eased
 * with a frame-rate-independent filter and then written to the jaw rotation, bone offsets and
 * blend-shape weights.
 */
using UnityEngine;

namespace TorbeDor.Workshop
{
    internal sealed class WorkshopRodinFace
    {
        /// <summary>
        /// Jaw angles are in degrees about the root's right axis. NeutralJaw is the idle pose, and
        /// ClosedJaw is the clenched pose used by attack focus and mouth opening.
        /// </summary>
        const float NeutralJaw = -14, ClosedJaw = -23;
        readonly Transform root, jaw;
        readonly Quaternion jawRest;
        readonly TransformPose[] corners, brows;
        readonly BlendShapes mouth, mouthDetails;
        readonly BlendShapes[][] eyes, lids;
        readonly BlendShapes smallEyeSclera;
        float smile, surprise, jawAngle = NeutralJaw, elapsed;
        /// <summary>
        /// mouthInput and mouthPreview use -1 to mean "not set". winkAge starts at 1 and blinkAge
        /// at .3, both past the end of their curves, so no wink or blink shows at startup.
        /// </summary>
        float blinkAge = .3f, nextBlink = 1.35f, winkAge = 1, previewTime, previewAge,
            mouthInput = -1, mouthPreview = -1, heldBlink, lastLanding, closedMouth;
        Vector2 leftGaze, rightGaze;
        int preview, winkSide;
        bool holdBlink;
        public float LaughNod { get; private set; }
        public float SawEffort { get; set; }

        public WorkshopRodinFace(Transform root, Transform jaw, Transform leftBrow, Transform rightBrow)
        {
            this.root = root;
            this.jaw = jaw;
            jawRest = jaw.localRotation;
            // Passing true includes inactive children, so bones under disabled objects are still
            // found.
            var bones = root.GetComponentsInChildren<Transform>(true);
            corners = new[] {
                new TransformPose(System.Array.Find(bones, bone => bone.name == "LipCorner_L")),
                new TransformPose(System.Array.Find(bones, bone => bone.name == "LipCorner_R"))
            };
            brows = new[] { new TransformPose(leftBrow), new TransformPose(rightBrow) };
            var meshes = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            SkinnedMeshRenderer renderer(string name) => System.Array.Find(meshes, mesh => mesh.name == name);
            var body = renderer("RodinBody");
            mouth = new BlendShapes(body, "Smile", "Surprise");
            // Only MouthClosed is checked here, so a mesh that has it but lacks either SmileLift
            // shape still throws. When MouthClosed is absent, mouthDetails stays null and every
            // later write to it is null-conditional.
            if (BlendShapes.Find(body.sharedMesh, "MouthClosed") >= 0)
                mouthDetails = new BlendShapes(body, "MouthClosed", "SmileLift_L", "SmileLift_R");
            // Each eye gets three renderers (iris, pupil and glint), all driven by the same four
            // look shapes so they move as one.
            BlendShapes[] eyeShapes(string side) => System.Array.ConvertAll(new[] { "RodinIris_", "RodinPupil_", "RodinGlint_" },
                name => new BlendShapes(renderer(name + side), "LookLeft", "LookRight", "LookUp", "LookDown"));
            eyes = new[] { eyeShapes("L"), eyeShapes("R") };
            BlendShapes lid(SkinnedMeshRenderer renderer) =>
                new BlendShapes(renderer, "LidQuarter", "LidHalf", "LidThreeQuarters", "LidClosed");
            // Returns null when either lid mesh for the side is missing, and Apply skips lids in
            // that case. Shapes are ordered from quarter to fully closed, as SetBetween expects.
            BlendShapes[] lidShapes(string side)
            {
                var upper = renderer("RodinUpperLid_" + side);
                var lower = renderer("RodinLowerLid_" + side);
                return upper == null || lower == null ? null : new[] { lid(upper), lid(lower) };
            }
            lids = new[] { lidShapes("L"), lidShapes("R") };
            var scleraPatch = renderer("RodinScleraPatch");
            // This optional patch is driven only for the right eye in Apply.
            if (scleraPatch != null && BlendShapes.Find(scleraPatch.sharedMesh, "SmallEyeShut") >= 0)
                smallEyeSclera = new BlendShapes(scleraPatch, "SmallEyeShut");
        }
        public void HoldBlink(bool held) { holdBlink = held; }
        public void SetMouthPreview(float amount) { mouthPreview = amount; }
        public void SetMouthOpening(float amount) { mouthInput = Mathf.Clamp01(amount); }
        public void ClearMouthOpening() { mouthInput = -1; }

        /// <summary>
        /// Poses 8 and 9 start a wink on side 0 or side 1. Any other value starts a 3.4 s preview,
        /// and 0 ends the current one at once.
        /// </summary>
        public void Preview(int pose)
        {
            if (pose is 8 or 9)
            {
                winkSide = pose - 8;
                winkAge = 0;
                // Setting blinkAge to .3 ends any blink in progress. Pushing nextBlink to at least
                // .68 s keeps the timer from starting a blink during the .326 s wink.
                blinkAge = .3f;
                nextBlink = Mathf.Max(nextBlink, .68f);
                return;
            }

            preview = pose;
            previewAge = 0;
            // Poses 1 to 3 reshape the mouth and brows, while poses 4 to 7 only aim the eyes.
            previewTime = pose == 0 ? 0 : 3.4f;
        }
        /// <summary>
        /// Call once per frame, since Apply advances every timer, including the blink and wink
        /// timers through UpdateBlink.
        /// </summary>
        public void Apply(float flight, float gait, float wave, float landing, float dt, WorkshopAntics.Pose antic = default,
            WorkshopAttackMotion attack = default)
        {
            elapsed += dt;
            previewTime = Mathf.Max(0, previewTime - dt);
            previewAge += dt;
            UpdateBlink(landing, gait, dt);
            float wink = Wink(winkAge);
            float leftWink = winkSide == 0 ? wink : 0;
            float rightWink = winkSide == 1 ? wink : 0;
            // Walking smiles in proportion to gait, and the smile fades as flight rises while
            // surprise takes over. For example, gait 1, wave 0 and flight 0 give a smile of .42
            // and a jaw of -14 + 5 × .42 = -11.9.
            float smileTarget = gait * (.42f + wave * .08f) * (1 - flight), surpriseTarget = flight;
            float jawTarget = NeutralJaw + 15 * flight + 5 * smileTarget + 3 * landing,
                closedTarget = .14f * (1 - flight) * (1 - gait * .7f);
            // A 31 rad/s sine adds a jaw tremor of up to ±1.2 degrees per unit of SawEffort.
            jawTarget += Mathf.Sin(elapsed * 31) * SawEffort * 1.2f;
            float eyeDawdle = Mathf.Sin(elapsed * 1.4f) * .12f + wave * gait * .12f;
            var gazeTarget = new Vector2(eyeDawdle, .52f * flight);
            // The right eye wanders only 84% as far as the left, so the two eyes drift slightly
            // apart.
            var rightGazeTarget = new Vector2(eyeDawdle * .84f, .52f * flight);
            // This is reset every frame, and the laugh preview overwrites the antic's laugh.
            LaughNod = 0;
            if (antic.Strength > 0)
            {
                // Variation 1 is a laugh that follows LaughPulse. Any other variation is a startle
                // that turns the two eyes in different directions.
                if (antic.Variation == 1)
                {
                    smileTarget = Mathf.Max(smileTarget, antic.Strength);
                    float pulse = LaughPulse(elapsed);
                    jawTarget += antic.Strength * (3 + 24 * pulse);
                    closedTarget = Mathf.Lerp(closedTarget, .03f, antic.Strength * pulse);
                    // Subtracting .3 lets the nod swing below zero. At full strength it ranges
                    // from (0 - .3) × 7 = -2.1 to (1 - .3) × 7 = 4.9.
                    LaughNod = antic.Strength * (pulse - .3f) * 7;
                }
                else
                {
                    surpriseTarget = Mathf.Max(surpriseTarget, antic.Strength * .74f);
                    jawTarget += antic.Strength * 10;
                    gazeTarget += new Vector2(.74f, .22f) * antic.Strength;
                    rightGazeTarget += new Vector2(-.62f, -.1f) * antic.Strength;
                }
            }
            if (previewTime > 0)
            {
                // The envelope fades in over the first .17 s after Preview and out over the last
                // .29 s of the hold, so previews blend in rather than snap.
                float envelope = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0, .17f, previewAge)) *
                    Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0, .29f, previewTime));
                if (preview == 1)
                {
                    smileTarget = Mathf.Lerp(smileTarget, .89f, envelope);
                    jawTarget = Mathf.Lerp(jawTarget, -19, envelope);
                    closedTarget = Mathf.Lerp(closedTarget, .73f, envelope);
                }
                else if (preview == 2)
                {
                    float pulse = LaughPulse(previewAge);
                    smileTarget = Mathf.Lerp(smileTarget, .76f + .22f * pulse, envelope);
                    jawTarget = Mathf.Lerp(jawTarget, -20 + 31 * pulse, envelope);
                    closedTarget = Mathf.Lerp(closedTarget, .62f * (1 - pulse), envelope);
                    LaughNod = (pulse - .3f) * envelope * 7;
                }
                else if (preview == 3)
                {
                    surpriseTarget = Mathf.Lerp(surpriseTarget, 1, envelope);
                    jawTarget = Mathf.Lerp(jawTarget, 5, envelope);
                    closedTarget *= 1 - envelope;
                }
                // Gaze is replaced outright, not blended by the envelope. Pose 4 sends both eyes
                // to -1, pose 5 sends both to +1, pose 6 moves only the left eye to -1, and pose 7
                // moves only the right eye to +1; vertical gaze follows surprise.
                gazeTarget = new Vector2(preview is 4 or 6 ? -1 : preview == 5 ? 1 : 0, .56f * surpriseTarget);
                rightGazeTarget = new Vector2(preview == 4 ? -1 : preview is 5 or 7 ? 1 : 0, .56f * surpriseTarget);
            }
            // A wink also pulls the mouth into a smirk by adding smile, partly closing the mouth
            // and lowering the jaw.
            if (wink > 0)
            {
                smileTarget = Mathf.Max(smileTarget, wink * .75f);
                closedTarget = Mathf.Lerp(closedTarget, .68f, wink * .84f);
                jawTarget = Mathf.Lerp(jawTarget, -19, wink * .86f);
            }
            // attackLid is computed outside the Attention check, so Load and Effort alone can
            // narrow the eyes and tilt the brows.
            float attackLid = Mathf.Clamp01(attack.Load * .74f + attack.Effort * .54f);
            if (attack.Attention > 0)
            {
                smileTarget = Mathf.Lerp(smileTarget, .12f, attack.Attention);
                // At full attention the jaw moves from clenched (-23) at zero effort to +7 at full
                // effort, and mouth closure moves from .86 to .18.
                jawTarget = Mathf.Lerp(jawTarget, ClosedJaw + attack.Effort * 30, attack.Attention);
                closedTarget = Mathf.Lerp(closedTarget, Mathf.Lerp(.86f, .18f, attack.Effort), attack.Attention);
                surpriseTarget = Mathf.Lerp(surpriseTarget, .31f * attack.Effort, attack.Attention);
                gazeTarget = Vector2.Lerp(gazeTarget, attack.Focus, attack.Attention);
                rightGazeTarget = Vector2.Lerp(rightGazeTarget, attack.Focus * .87f, attack.Attention);
            }
            // A preview value of zero or more beats the input value. Either one overrides every
            // earlier jaw and closure target and damps smile and surprise.
            float openMouth = mouthPreview >= 0 ? mouthPreview : mouthInput;
            if (openMouth >= 0)
            {
                // Closure reaches zero at an opening of .66, while the jaw keeps opening linearly
                // to 12. For example, an opening of .33 gives closure .5 and a jaw of -23 + 35 ×
                // .33 ≈ -11.5.
                closedTarget = 1 -
                    Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0, .66f, openMouth));
                jawTarget = Mathf.Lerp(ClosedJaw, 12, openMouth);
                surpriseTarget *= .18f;
                smileTarget *= .4f;
            }
            // This is exponential smoothing that behaves the same at any frame rate. At 60 fps,
            // response ≈ 1 - e^-0.28 ≈ .25, so each value closes about a quarter of its gap per
            // frame.
            float response = 1 - Mathf.Exp(-dt * 17);
            smile = Mathf.Lerp(smile, smileTarget, response);
            surprise = Mathf.Lerp(surprise, surpriseTarget, response);
            jawAngle = Mathf.Lerp(jawAngle, jawTarget, response);
            closedMouth = Mathf.Lerp(closedMouth, closedTarget, response);
            leftGaze = Vector2.Lerp(leftGaze, gazeTarget, response);
            rightGaze = Vector2.Lerp(rightGaze, rightGazeTarget, response);

            // The hinge axis is recomputed in the jaw parent's space every frame, so it stays
            // along the root's right axis even when parent bones move.
            var jawAxis = jaw.parent.InverseTransformDirection(root.right);
            jaw.localRotation = Quaternion.AngleAxis(jawAngle, jawAxis) * jawRest;
            // Closing the mouth flattens the smile and surprise shapes rather than stacking on top
            // of them.
            mouth.Set(0, smile * (1 - .53f * closedMouth));
            mouth.Set(1, surprise * (1 - .75f * closedMouth));
            mouthDetails?.Set(0, closedMouth);
            mouthDetails?.Set(1, Mathf.Clamp01(smile * .58f + leftWink * .52f) * (1 - .32f * closedMouth));
            mouthDetails?.Set(2, Mathf.Clamp01(smile * .75f + rightWink * .52f) * (1 - .32f * closedMouth));
            for (int side = 0; side < 2; side++)
            {
                float sign = side == 0 ? 1 : -1;
                float sideWink = side == 0 ? leftWink : rightWink;
                float otherWink = side == 0 ? rightWink : leftWink;
                // The strongest closing source wins: attack squint (capped at .58), wink, held
                // blink or the automatic blink. The right eye samples the blink .014 s earlier, so
                // it trails the left slightly.
                float blink = Mathf.Max(.58f * attackLid, Mathf.Max(sideWink, Mathf.Max(heldBlink,
                    Blink(blinkAge - side * .014f))));
                float cornerPull = smile * (side == 0 ? .91f : 1.06f);
                // sign mirrors the x offset, so both corners move symmetrically outward or inward.
                corners[side].Offset(root, new Vector3(
                    sign * (.013f * cornerPull - .023f * surprise + .009f * sideWink),
                    .02f * cornerPull - .008f * surprise + .016f * sideWink + .0018f * blink,
                    .006f * cornerPull));
                brows[side].Offset(root, new Vector3(sign * (-.007f * sideWink + .004f * attackLid),
                    .01f * cornerPull + .031f * surprise - .008f * blink - .01f * sideWink + .018f * otherWink - .018f * attackLid,
                    .009f * surprise), sign * (8 * sideWink - 5 * otherWink + 12 * attackLid));
                var gaze = side == 0 ? leftGaze : rightGaze;
                float gazeSum = Mathf.Abs(gaze.x) + Mathf.Abs(gaze.y);
                // Gaze is limited to the diamond |x| + |y| ≤ 1 so diagonal looks don't drive two
                // shapes at full weight. For example, (1, 1) becomes (.5, .5).
                if (gazeSum > 1)
                    gaze /= gazeSum;
                if (lids[side] != null)
                {
                    // Smiling and sawing squint the lids, surprise removes the squint, and a wink
                    // on the other eye relaxes it.
                    float lidSquint = Mathf.Clamp01(.96f * cornerPull + .48f * SawEffort) *
                        (1 - surprise) * (1 - otherWink * .72f);
                    // The lower lid squints almost twice as much as the upper one, and a blink of
                    // 1 closes both fully.
                    lids[side][0].SetBetween(Mathf.Lerp(.15f * lidSquint, 1, blink));
                    lids[side][1].SetBetween(Mathf.Lerp(.28f * lidSquint, 1, blink));
                }
                if (side == 1)
                {
                    float shut = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.46f, .88f, blink));
                    smallEyeSclera?.Set(0, shut);
                }
                // Set clamps negative values to zero, so only one shape of each left/right and
                // up/down pair is ever active.
                foreach (var shape in eyes[side])
                {
                    shape.Set(0, -gaze.x);
                    shape.Set(1, gaze.x);
                    shape.Set(2, gaze.y);
                    shape.Set(3, -gaze.y);
                }
            }
        }
        void UpdateBlink(float landing, float gait, float dt)
        {
            blinkAge += dt;
            winkAge += dt;
            nextBlink -= dt;
            // A held blink closes in about .08 s (1/13) and reopens in about .12 s (1/8.2).
            heldBlink = Mathf.MoveTowards(heldBlink, holdBlink ? 1 : 0, dt * (holdBlink ? 13 : 8.2f));
            // A landing triggers a blink only on the frame its value crosses .45 upward.
            bool landed = lastLanding < .45f && landing >= .45f;
            if (nextBlink <= 0 || landed)
            {
                // A new blink waits until the last blink and any wink have finished. A blocked
                // timer trigger stays pending because nextBlink remains at or below zero, but a
                // blocked landing trigger is dropped.
                if (blinkAge > .26f && winkAge > .34f)
                {
                    blinkAge = 0;
                    // The next blink comes 2.9 to 5.2 s later, shortened by up to .31 s at full
                    // gait.
                    nextBlink = Random.Range(2.9f, 5.2f) - gait * .31f;
                }
            }
            lastLanding = landing;
        }
        static float LaughPulse(float time) =>
            Mathf.Pow(.5f + .5f * Mathf.Sin(time * 14.2f + Mathf.Sin(time * 3.8f) * .45f), 1.35f);
        static float Wink(float age)
        {
            // A wink closes over .096 s, stays shut for .075 s and reopens over .155 s, ending at
            // .326 s.
            const float close = .096f, begin = close + .075f, reopen = begin + .155f;
            float shut = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0, close, age));
            float opening = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(begin, reopen, age));
            return shut * opening;
        }
        static float Blink(float age)
        {
            // A blink closes over .075 s, stays shut until .108 s and is fully open again at .235
            // s.
            float close = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0, .075f, age));
            float open = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.108f, .235f, age));
            return close * open;
        }
        /// <summary>
        /// The rest pose is captured once at construction, so each Offset is applied relative to
        /// rest and offsets never accumulate.
        /// </summary>
        readonly struct TransformPose
        {
            readonly Transform bone;
            readonly Vector3 rest;
            readonly Quaternion restRotation;
            public TransformPose(Transform bone)
            {
                this.bone = bone;
                rest = bone.localPosition;
                restRotation = bone.localRotation;
            }
            public void Offset(Transform root, Vector3 local, float roll = 0)
            {
                // The offset is given in root space and converted through world space into the
                // parent's space, so the same numbers work for any parent orientation. The roll
                // turns the bone about the root's forward axis.
                bone.localPosition = rest + bone.parent.InverseTransformVector(root.TransformVector(local));
                bone.localRotation = Quaternion.AngleAxis(roll, bone.parent.InverseTransformDirection(root.forward)) * restRotation;
            }
        }
        /// <summary>
        /// Resolves shape names to indices once, so each per-frame write is a direct index lookup.
        /// </summary>
        sealed class BlendShapes
        {
            readonly SkinnedMeshRenderer renderer;
            readonly int[] indices;
            public BlendShapes(SkinnedMeshRenderer renderer, params string[] names)
            {
                this.renderer = renderer;
                var mesh = renderer.sharedMesh;
                indices = System.Array.ConvertAll(names, name =>
                {
                    int index = Find(mesh, name);
                    if (index >= 0)
                        return index;
                    throw new System.InvalidOperationException($"Missing Rodin blend shape {name} on {renderer.name}.");
                });
            }
            public static int Find(Mesh mesh, string name)
            {
                for (int index = 0; index < mesh.blendShapeCount; index++)
                {
                    string candidate = mesh.GetBlendShapeName(index);
                    // Matches either the exact name or a name ending in "." plus the name, so
                    // prefixed shape names still resolve.
                    if (candidate == name || candidate.EndsWith("." + name, System.StringComparison.Ordinal))
                        return index;
                }
                return -1;
            }
            /// <summary>
            /// Weights from 0 to 1 are scaled to the 0 to 100 range that SetBlendShapeWeight uses.
            /// </summary>
            public void Set(int index, float value) => renderer.SetBlendShapeWeight(indices[index], Mathf.Clamp01(value) * 100);
            public void SetBetween(float fraction)
            {
                // Gives neighbouring shapes triangular weights. With four shapes, a fraction of .5
                // gives position 2, so LidHalf is at full weight; .375 gives position 1.5, so
                // LidQuarter and LidHalf are each at .5; and 0 leaves every shape at zero.
                float position = Mathf.Clamp01(fraction) * indices.Length;
                for (int index = 0; index < indices.Length; index++)
                    Set(index, 1 - Mathf.Abs(position - (index + 1)));
            }
        }
    }
}
