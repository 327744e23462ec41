/*
 * CoffeeOkeyHand is a target for one hand: a contact point, a fingers direction and a palm-down
 * direction, plus a blend weight and a pinch amount. CoffeeOkeyHandRig measures a wrist-local
 * frame from phalanx bones looked up by name. Orient and Wrist turn a hand target into a wrist
 * rotation and position. PoseFingers then blends up to fifteen phalanges between relaxed and grab
 * rotations captured relative to their localRotation at construction.
 */
using System;
using UnityEngine;

namespace TorbeDor.Workshop
{
    internal readonly struct CoffeeOkeyHand
    {
        internal readonly Vector3 Contact, Fingers, PalmDown;
        internal readonly float Weight, Pinch;
        internal CoffeeOkeyHand(Vector3 contact, Vector3 fingers, Vector3 palmDown, float weight, float pinch = 0f)
        { Contact = contact; Fingers = fingers; PalmDown = palmDown; Weight = weight; Pinch = pinch; }
    }

    /// <summary>Orients the playing hand from a frame measured at its own wrist and bends the
    /// finger phalanges between a relaxed and a grabbing pose.</summary>
    internal sealed class CoffeeOkeyHandRig
    {
        /// <summary>
        /// Wrist-local rotation whose forward points at the middle finger root and whose up is the
        /// palm normal.
        /// </summary>
        private readonly Quaternion frame;
        private readonly Vector3 palmContact;
        /// <summary>
        /// Indexed as finger times three plus joint minus one; bones not found leave entries with a
        /// null Bone, which PoseFingers skips.
        /// </summary>
        private readonly Finger[] fingers;
        private static readonly string[] Digits = { "Thumb", "Index", "Middle", "Ring", "Little" };
        /// <summary>False when no middle finger root was found, so the hand has no measured frame.</summary>
        internal bool Valid => fingers.Length > 0;

        private readonly struct Finger
        {
            internal readonly Transform Bone;
            internal readonly Quaternion Relaxed, Grab;
            internal Finger(Transform bone, Quaternion relaxed, Quaternion grab)
            { Bone = bone; Relaxed = relaxed; Grab = grab; }
        }

        internal CoffeeOkeyHandRig(Transform wrist, Func<string, Transform> find, string side, Vector3 palmHint)
        {
            Vector3 Local(Transform point) => point == null ? Vector3.zero : wrist.InverseTransformPoint(point.position);
            // A name is built as digit, two-digit joint and side, so Middle, joint 1 becomes
            // "Middle.01." followed by side.
            Transform Phalanx(string name, int joint) => find($"{name}.{joint:00}.{side}");
            var middleRoot = Local(Phalanx("Middle", 1));
            // A missing middle root reads as the zero vector and leaves the rig without fingers or
            // frame.
            if (middleRoot.sqrMagnitude < 0.000001f) { fingers = Array.Empty<Finger>(); frame = Quaternion.identity; return; }
            var span = middleRoot;
            // The knuckle line from little to index is made perpendicular to the span; if those
            // bones are missing or coincide, the wrist's local right axis is used.
            var spread = Vector3.ProjectOnPlane(Local(Phalanx("Index", 1)) - Local(Phalanx("Little", 1)), span);
            if (spread.sqrMagnitude < 0.000001f) spread = Vector3.ProjectOnPlane(Vector3.right, span);
            var normal = Vector3.Cross(span, spread).normalized;
            // The palm hint only chooses which side of the hand the normal points to.
            if (Vector3.Dot(normal, palmHint) < 0f) normal = -normal;
            frame = Quaternion.LookRotation(span, normal);
            // With a span of length 0.1 the contact lies 0.072 along the span and 0.024 out along
            // the palm normal.
            palmContact = span * 0.72f + normal * (span.magnitude * 0.24f);
            fingers = new Finger[15];
            var closeAxis = wrist.TransformDirection(normal);
            var indexTip = Phalanx("Index", 2);
            var thumbTip = Phalanx("Thumb", 2);
            for (int f = 0; f < Digits.Length; f++)
                for (int j = 1; j <= 3; j++)
                {
                    var bone = Phalanx(Digits[f], j);
                    if (bone == null) continue;
                    var next = j < 3 ? Phalanx(Digits[f], j + 1) : null;
                    // A phalanx points toward the next one; the third joint has no next, so it
                    // reuses the direction from its parent.
                    var primary = (next != null ? next.position - bone.position : bone.position - bone.parent.position).normalized;
                    if (primary.sqrMagnitude < 0.1f) primary = wrist.TransformDirection(span.normalized);
                    var grabDirection = closeAxis;
                    // The thumb curls toward the index tip and the index toward the thumb tip; the
                    // other fingers curl about the palm normal alone.
                    if (f == 0 && indexTip != null)
                        grabDirection = closeAxis * 0.34f + (indexTip.position - bone.position).normalized;
                    else if (f == 1 && thumbTip != null)
                        grabDirection = closeAxis + (thumbTip.position - bone.position).normalized * 0.2f;
                    var relaxAxis = Vector3.Cross(primary, closeAxis).normalized;
                    var grabAxis = Vector3.Cross(primary, grabDirection).normalized;
                    // The middle finger's second joint relaxes 10 × (0.68 + 0.24) = 9.2 degrees;
                    // the thumb's first joint relaxes 5 × 0.38 = 1.9 degrees.
                    float relaxAngle = (j == 2 ? 10f : 5f) * (f == 0 ? 0.38f : 0.68f + f * 0.12f);
                    float grabAngle = f switch
                    {
                        0 => j == 1 ? 21f : j == 2 ? 23f : 12f,
                        1 => j == 1 ? 14f : j == 2 ? 33f : 16f,
                        _ => j == 1 ? 22f : j == 2 ? 38f : 19f
                    };
                    var rest = bone.localRotation;
                    fingers[f * 3 + j - 1] = new Finger(bone,
                        rest * Quaternion.AngleAxis(relaxAngle, bone.InverseTransformDirection(relaxAxis)),
                        rest * Quaternion.AngleAxis(grabAngle, bone.InverseTransformDirection(grabAxis)));
                }
        }

        internal Quaternion Orient(CoffeeOkeyHand hand)
        {
            // Yields the wrist rotation R for which R times frame equals the target look rotation.
            return Quaternion.LookRotation(hand.Fingers, hand.PalmDown) * Quaternion.Inverse(frame);
        }

        internal Vector3 Wrist(CoffeeOkeyHand hand, Quaternion rotation, Vector3 scale)
        {
            // The measured contact offset is scaled to the wrist's current scale, so the scaled
            // palm point lands on Contact.
            return hand.Contact - rotation * Vector3.Scale(palmContact, scale);
        }

        internal void PoseFingers(CoffeeOkeyHand hand)
        {
            // Weight blends from the bone's current rotation, so 0 leaves the existing animation
            // pose untouched and Pinch picks the point between relaxed and grab.
            foreach (var digit in fingers)
                if (digit.Bone != null)
                    digit.Bone.localRotation = Quaternion.Slerp(digit.Bone.localRotation,
                        Quaternion.Slerp(digit.Relaxed, digit.Grab, hand.Pinch), hand.Weight);
        }
    }
}
