/*
 * Poses a rigged model for a fall by writing bone transforms directly. The constructor looks up
 * bones by name once. For each bone it records the rest rotation and the model's axes in that
 * bone's own space. It also stores the rest hip position and the rest scales of three spine bones.
 * ReleaseGrip sets absolute rotations measured from the rest pose, so it can be called every frame
 * with a changing progress. CompressAfterLanding applies a decaying squash to the spine, chest and
 * neck, driven by the time since touchdown.
 */
using System;
using System.Linq;
using UnityEngine;

namespace TorbeDor.Workshop
{
    internal sealed class WorkshopBeaverFallPose
    {
        private readonly Joint hips, spine, chest, neck, leftArm, rightArm,
            leftForearm, rightForearm;
        private readonly Joint[] fingers;
        private readonly Vector3 hipsPosition, down, spineScale, chestScale, neckScale;

        public WorkshopBeaverFallPose(Transform model)
        {
            // Every child is included, inactive ones too; Find's Single throws if a required bone
            // name is absent or appears more than once.
            var bones = model.GetComponentsInChildren<Transform>(true).ToLookup(bone => bone.name);
            Joint Find(string name) => new(bones[name].Single(), model);
            hips = Find("Hips"); spine = Find("Spine1"); chest = Find("Spine2"); neck = Find("Neck");
            leftArm = Find("LeftArm"); rightArm = Find("RightArm"); leftForearm = Find("LeftForeArm");
            rightForearm = Find("RightForeArm");
            // Builds thirty finger joints: left hand first, then right, each finger's joints 1 to
            // 3 in turn. So indices 0 to 14 are left, and i % 3 == 0 marks the first joint of a
            // finger.
            fingers = new[] { "Left", "Right" }.SelectMany(side =>
                new[] { "Thumb", "Index", "Middle", "Ring", "Pinky" }.SelectMany(finger =>
                    Enumerable.Range(1, 3).Select(joint => Find(side + "Hand" + finger + joint)))).ToArray();
            hipsPosition = hips.Bone.localPosition;
            // The model's down direction in the hips parent's space, so adding it to localPosition
            // lowers the hips along the model however that parent is turned.
            down = hips.Bone.parent.InverseTransformVector(-model.up);
            (spineScale, chestScale, neckScale) = (spine.Bone.localScale, chest.Bone.localScale,
                neck.Bone.localScale);
        }

        internal void ReleaseGrip(float progress, float side)
        {
            // SmoothStep clamps progress to 0..1 and eases it; at progress 0.5, t is 0.5 and the
            // hips sit 0.0355 lower.
            float t = Mathf.SmoothStep(0f, 1f, progress);
            hips.Bone.localPosition = hipsPosition + down * (0.071f * t);
            hips.Turn(-7f * t, -7f * side * t);
            spine.Turn(-6f * t, 5f * side * t);
            leftArm.Turn(-7f * t, -13f * t);
            rightArm.Turn(-8f * t, 14f * t);
            leftForearm.Turn(12f * t, 0f);
            rightForearm.Turn(15f * t, 0f);
            for (int i = 0; i < fingers.Length; i++)
                fingers[i].Turn((i % 3 == 0 ? -12f : -23f) *t, (i < 15 ? -1f : 1f) * 3f * t);
        }

        internal void CompressAfterLanding(float age)
        {
            // Worked case at age 0.035: ramp sin(pi/4) is 0.707, decay exp(-0.59) is 0.553,
            // cos(0.63) is 0.808 and the tail (1 - phase) is 0.879. That gives squash about 0.278
            // and a spine z factor near 0.971. From age 0.29 on, squash is zero and all three
            // bones return to rest scale.
            float phase = Mathf.Clamp01(age / 0.29f);
            float squash = Mathf.Sin(Mathf.Clamp01(age / 0.07f) *Mathf.PI * .5f)
                * Mathf.Exp(-phase * 4.9f) * Mathf.Cos(age * 18f) * (1f - phase);
            var first = new Vector3(1f + .061f * squash, 1f + .039f * squash, 1f - .103f * squash);
            var second = new Vector3(1f + .036f * squash, 1f + .024f * squash, 1f - .082f * squash);
            spine.SetVolume(spineScale, first);
            // Chest and neck divide by the factor set above them, so if each inherits its parent's
            // scale, the chest's net factor is second and the neck's nets back to one.
            chest.SetVolume(chestScale, Ratio(second, first));
            neck.SetVolume(neckScale, Ratio(Vector3.one, second));
        }

        private static Vector3 Ratio(Vector3 value, Vector3 baseValue) => new(value.x / baseValue.x,
            value.y / baseValue.y, value.z / baseValue.z);

        /// <summary>
        /// Stores the rest rotation plus the model's right, up and forward expressed in the bone's
        /// own space at construction, so turns happen about model axes whatever the bone's local
        /// orientation.
        /// </summary>
        private readonly struct Joint
        {
            internal readonly Transform Bone;
            private readonly Quaternion home;
            private readonly Vector3 right, up, forward;

            internal Joint(Transform bone, Transform model)
            {
                Bone = bone;
                home = bone.localRotation;
                right = bone.InverseTransformDirection(model.right);
                up = bone.InverseTransformDirection(model.up);
                forward = bone.InverseTransformDirection(model.forward);
            }

            /// <summary>
            /// Rolls about model forward, then pitches about model right, both on top of the rest
            /// rotation; repeated calls replace the pose rather than accumulate.
            /// </summary>
            internal void Turn(float pitch, float roll)
                => Bone.localRotation = home * Quaternion.AngleAxis(roll, forward)
                    * Quaternion.AngleAxis(pitch, right);

            /// <summary>
            /// Each model axis is a unit vector in bone space, so summing its squared components
            /// per local axis maps value.x, y and z onto the bone's local axes. A value of all ones
            /// gives exactly the rest scale.
            /// </summary>
            internal void SetVolume(Vector3 rest, Vector3 value) => Bone.localScale = Vector3.Scale(rest,
                Vector3.Scale(right, right) * value.x + Vector3.Scale(up, up) * value.y
                    + Vector3.Scale(forward, forward) * value.z);
        }
    }
}
