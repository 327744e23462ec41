/*
 * Animates a rigged character face each frame by easing a current pose toward a target pose, then
 * writing that pose to blend-shape weights and bone transforms. Bind finds the face's skinned mesh
 * renderers and bones by name under a root, and returns null when the eyelids or the mouth's
 * opening shape are missing. Apply builds its target from the default pose, adjusted by gait,
 * wave, landing, saw effort and flight, unless a timed Preview is running, in which case the
 * preview's pose replaces it. It then drives the lids, eyes, mouth, cheeks, tongue, teeth, fur,
 * jaw and brows. Each FaceMesh resolves its shape names to indices once and silently skips any
 * shape it could not find.
 */
using System;
using UnityEngine;

namespace TorbeDor.Workshop
{
    internal sealed class WorkshopFace
    {
        readonly Transform root, jaw, browL, browR;
        readonly SkinnedMeshRenderer[] renderers;
        readonly Quaternion jawRest, browLRest, browRRest;
        readonly Vector3 browLPosition, browRPosition;
        readonly FaceMesh mouth, muzzle, lips, tongue, lowerTeeth, lowerJaw, chinFur;
        readonly FaceMesh[] incisors, cheekMeshes;
        readonly MouthCorner leftCorner, rightCorner;
        readonly FurMotion[] fur;
        readonly FaceMesh eyeL, eyeR;
        readonly Lid left, right;
        /// <summary>
        /// Happy has no case in ForExpression, so the face starts from the default pose.
        /// </summary>
        Pose current = ForExpression(WorkshopExpression.Happy);
        WorkshopExpression preview;
        /// <summary>
        /// previewTime counts down the seconds left in a preview, previewElapsed counts up since
        /// Preview was called, and elapsed is total time, used for idle drift, blinking, fur and
        /// tail motion.
        /// </summary>
        float previewTime, previewElapsed, elapsed;
        public float SawEffort { get; set; }
        public float LaughNod { get; private set; }
        /// <summary>
        /// Both tail values oscillate at 2.4 rad/s, a period of about 2.6 s. The tip lags the base
        /// by 0.8 rad and swings wider, 4.6 versus 2.6.
        /// </summary>
        public float TailSway => Mathf.Sin(elapsed * 2.4f) * 2.6f;
        public float TailTipSway => Mathf.Sin(elapsed * 2.4f - 0.8f) * 4.6f;

        WorkshopFace(Transform root, Transform jaw, Transform browL, Transform browR, SkinnedMeshRenderer[] renderers)
        {
            this.root = root;
            this.jaw = jaw;
            this.browL = browL;
            this.browR = browR;
            this.renderers = renderers;
            // Rest rotations and positions are captured once; Rotate, Brow and the helper classes
            // always apply offsets to these, so offsets never build up from frame to frame.
            jawRest = jaw.localRotation;
            browLRest = browL.localRotation;
            browRRest = browR.localRotation;
            browLPosition = browL.localPosition;
            browRPosition = browR.localPosition;
            // The Set channel numbers used later are positions in each shape-name list, so mouth
            // channel 2 means Smile and tongue channel 1 means MouthOpen.
            mouth = Mesh("CleanFace_InnerMouth", "MouthOpen", "RoundMouth", "Smile");
            muzzle = Mesh("CleanFace_Muzzle", "RoundMouth", "Smile");
            lips = Mesh("CleanFace_Lips", "RoundMouth", "Smile");
            tongue = Mesh("CleanFace_Tongue", "TongueOut", "MouthOpen", "RoundMouth");
            lowerTeeth = Mesh("CleanFace_LowerTeeth", "MouthOpen", "RoundMouth");
            lowerJaw = Mesh("CleanFace_Jaw", "RoundMouth");
            chinFur = Mesh("CleanFace_ChinFur", "RoundMouth");
            incisors = new[] { Mesh("CleanFace_IncisorL", "RoundMouth"), Mesh("CleanFace_IncisorR", "RoundMouth") };
            cheekMeshes = new[]
            {
                Mesh("CleanFace_Head", "Smile"),
                Mesh("CleanFace_CheekFurL", "Smile"),
                Mesh("CleanFace_CheekFurR", "Smile"),
                Mesh("CleanFace_WhiskersL", "Smile"),
                Mesh("CleanFace_WhiskersR", "Smile")
            };
            // Channels 0 to 3 are driven by Gaze, and channel 4 (SmileInset) takes the smile arc
            // returned by the matching lid.
            eyeL = Mesh("CleanFace_EyeL", "LookLeft", "LookRight", "LookUp", "LookDown", "SmileInset");
            eyeR = Mesh("CleanFace_EyeR", "LookLeft", "LookRight", "LookUp", "LookDown", "SmileInset");
            left = CreateLid("L");
            right = CreateLid("R");
            // Inactive children are included; a bone name that is not found gives null, and
            // MouthCorner and FurMotion then do nothing.
            var bones = root.GetComponentsInChildren<Transform>(true);
            leftCorner = new MouthCorner(root, Array.Find(bones, part => part.name == "MouthCornerL"));
            rightCorner = new MouthCorner(root, Array.Find(bones, part => part.name == "MouthCornerR"));
            // Phase offsets the fur ripple for each bone; side sets the direction and strength of
            // the gait sway and of the flight and landing tuck.
            fur = new[] { Fur("FurCheekL", 0.1f, -1f, bones), Fur("FurCheekR", 1.3f, 1f, bones), Fur("FurCrown", 0.7f, 0.55f, bones), Fur("FurChin", 2.2f, -0.55f, bones) };
        }

        public static WorkshopFace Bind(Transform root, Transform jaw, Transform browL, Transform browR)
        {
            var renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            // Cheap early-out before building anything: without a left upper lid renderer, the rig
            // is not treated as this face.
            if (!Array.Exists(renderers, part => part.name == "UpperLid_L"))
            {
                return null;
            }

            var face = new WorkshopFace(root, jaw, browL, browR, renderers);
            // HasShapes checks only a mesh's first name, so this needs the Squint shape on all
            // four lids and MouthOpen on the inner mouth; other meshes may be absent.
            if (!face.left.IsAvailable || !face.right.IsAvailable || !face.mouth.HasShapes)
            {
                return null;
            }

            return face;
        }

        public void Preview(WorkshopExpression expression)
        {
            preview = expression;
            // A preview lasts 2.15 s for Laugh, 0.7 s for Wink and 1.85 s for anything else;
            // calling Preview again restarts the timer.
            previewTime = expression == WorkshopExpression.Laugh ? 2.15f : expression == WorkshopExpression.Wink ? 0.7f : 1.85f;
            previewElapsed = 0f;
        }

        public void Apply(float flight, float gait, float wave, float landing, float dt)
        {
            elapsed += dt;
            // previewTime stops at zero, so the previewTime > 0 tests below switch cleanly to idle
            // behaviour.
            previewTime = Mathf.Max(0f, previewTime - dt);
            previewElapsed += dt;
            var target = ForExpression(WorkshopExpression.Happy);
            // Jaw is in degrees: gait alone adds its own value, and a full wave raises that to 1.8
            // times gait, plus half of landing.
            target.Jaw += gait * (1f + .8f * wave) + landing * .5f;
            target.LookX += .095f * Mathf.Sin(elapsed * 2.1f) - gait * wave * .036f;
            target.LookY += .05f * Mathf.Sin(elapsed * 2.7f + .4f);
            // Unity's Lerp and SmoothStep clamp t, so effort and flight act as 0 to 1 blend
            // weights; flight is blended last, so it wins over saw effort.
            if (SawEffort > 0f) target = Pose.Lerp(target, ForExpression(WorkshopExpression.Angry), Mathf.SmoothStep(0f, 1f, SawEffort));
            target = Pose.Lerp(target, ForExpression(WorkshopExpression.Surprised), flight);
            var previewNod = 0f;
            if (previewTime > 0f)
            {
                // A running preview replaces the target entirely, dropping the gait, effort and
                // flight adjustments.
                target = ForExpression(preview);
                if (preview == WorkshopExpression.Laugh)
                {
                    // Pulse swings between 0 and 1 at 2.6 cycles per second and fades out over the
                    // last 0.55 s of the preview. At pulse 1 it adds 9° of jaw and sets the nod to
                    // 1.5 − 4.8 = −3.3.
                    var pulse = (.5f + .5f * Mathf.Sin(previewElapsed * Mathf.PI * 5.2f)) * Mathf.SmoothStep(0f, 1f, previewTime / .55f);
                    target.Jaw += pulse * 9f;
                    target.CloseL += pulse * .17f;
                    target.CloseR += pulse * .13f;
                    previewNod = 1.5f - pulse * 4.8f;
                }
            }
            // Frame-rate-independent easing: at dt = 1/60, response = 1 − e^(−0.317) ≈ 0.27, so
            // each frame closes about 27% of the remaining gap.
            var response = 1f - Mathf.Exp(-19f * dt);
            LaughNod = Mathf.Lerp(LaughNod, previewNod, response);
            current = Pose.Lerp(current, target, response);
            // Triangle blink: the value peaks at 1 when elapsed mod 4.1 equals 3.71 and is zero
            // more than 0.102 s away from that point. At 3.66 it is 1 − 0.05/0.102 ≈ 0.51. No
            // blinking happens during a preview.
            var blinkWindow = previewTime <= 0f ? Mathf.Max(0f, 1f - Mathf.Abs(Mathf.Repeat(elapsed, 4.1f) - 3.71f) / .102f) : 0f;
            // Max lets the blink only close the lid further than the pose does.
            var l = left.Apply(Mathf.Max(blinkWindow, current.CloseL), current.Anger, current.Smile);
            var r = right.Apply(Mathf.Max(blinkWindow, current.CloseR), current.Anger, current.Smile);
            eyeL.Set(4, l);
            eyeR.Set(4, r);
            eyeL.Gaze(current.LookX, current.LookY);
            eyeR.Gaze(current.LookX, current.LookY);
            // Maps jaw degrees to a 0 to 1 openness: 3° or less gives 0, 25° or more gives 1, and
            // the Surprised pose's 23° gives about 0.91.
            var open = Mathf.InverseLerp(3f, 25f, current.Jaw);
            mouth.Set(0, open);
            mouth.Set(1, current.Round);
            muzzle.Set(0, current.Round);
            lips.Set(0, current.Round);
            mouth.Set(2, current.Smile);
            lips.Set(1, current.Smile);
            muzzle.Set(1, current.Smile);
            leftCorner.Apply(root, current.Smile);
            rightCorner.Apply(root, current.Smile);
            foreach (var part in cheekMeshes) part.Set(0, current.Smile);
            tongue.Set(0, current.Tongue);
            // The open-mouth tongue shape gives way as the tongue-out and round shapes rise, so
            // they do not stack.
            tongue.Set(1, open * (1f - current.Tongue) * (1f - current.Round));
            tongue.Set(2, current.Round);
            lowerTeeth.Set(0, open);
            lowerTeeth.Set(1, current.Round);
            lowerJaw.Set(0, current.Round);
            chinFur.Set(0, current.Round);
            foreach (var part in incisors) part.Set(0, current.Round);
            foreach (var motion in fur) motion.Apply(root, elapsed, gait, wave, flight, landing);
            // The jaw swings about the root's right axis by the pose's Jaw angle in degrees.
            Rotate(jaw, jawRest, root.right, current.Jaw);
            Brow(browL, browLRest, browLPosition, current.BrowL, current.TiltL);
            Brow(browR, browRRest, browRPosition, current.BrowR, current.TiltR);
        }

        /// <summary>
        /// Height moves the bone along the root's up axis, converted into the parent's space and
        /// added to the rest position; tilt then turns it about the root's forward axis.
        /// </summary>
        void Brow(Transform bone, Quaternion rest, Vector3 position, float height, float tilt)
        {
            bone.localPosition = position + bone.parent.InverseTransformVector(root.up * height);
            Rotate(bone, rest, root.forward, tilt);
        }

        /// <summary>
        /// The axis is converted into the parent's space so the angle composes onto the rest
        /// rotation in local terms, whatever the parent's orientation.
        /// </summary>
        static void Rotate(Transform bone, Quaternion rest, Vector3 axis, float angle)
        {
            bone.localRotation = Quaternion.AngleAxis(angle, bone.parent.InverseTransformDirection(axis)) * rest;
        }

        /// <summary>
        /// Closures, openness-style weights and Smile run from 0 to 1; Jaw and the tilts are
        /// degrees; brow heights are distances along the root's up axis; Look values are signed,
        /// and Gaze splits them by sign.
        /// </summary>
        struct Pose
        {
            internal float CloseL, CloseR, Jaw, BrowL, BrowR, TiltL, TiltR, LookX, LookY, Tongue, Round, Anger, Smile;
            internal Pose(float closeL, float closeR, float jaw, float browL, float browR, float tiltL, float tiltR,
                float lookX = 0f, float lookY = 0f, float tongue = 0f, float round = 0f, float anger = 0f, float smile = 0f)
            {
                CloseL = closeL; CloseR = closeR; Jaw = jaw; BrowL = browL; BrowR = browR; TiltL = tiltL; TiltR = tiltR;
                LookX = lookX; LookY = lookY; Tongue = tongue; Round = round; Anger = anger; Smile = smile;
            }
            internal static Pose Lerp(Pose a, Pose b, float t) => new Pose(Mathf.Lerp(a.CloseL, b.CloseL, t), Mathf.Lerp(a.CloseR, b.CloseR, t),
                Mathf.Lerp(a.Jaw, b.Jaw, t), Mathf.Lerp(a.BrowL, b.BrowL, t), Mathf.Lerp(a.BrowR, b.BrowR, t),
                Mathf.Lerp(a.TiltL, b.TiltL, t), Mathf.Lerp(a.TiltR, b.TiltR, t), Mathf.Lerp(a.LookX, b.LookX, t),
                Mathf.Lerp(a.LookY, b.LookY, t), Mathf.Lerp(a.Tongue, b.Tongue, t), Mathf.Lerp(a.Round, b.Round, t), Mathf.Lerp(a.Anger, b.Anger, t), Mathf.Lerp(a.Smile, b.Smile, t));
        }

        /// <summary>
        /// Arguments are positional up to TiltR, and some cases go on positionally after it. For
        /// example, Surprised sets LookY to 0.46 and Round to 1, and Victory sets Smile to 0.52.
        /// </summary>
        static Pose ForExpression(WorkshopExpression expression)
        {
            switch (expression)
            {
                case WorkshopExpression.Smile: return new Pose(.99f, .99f, 7.5f, .009f, .017f, -10f, 12f, smile: 1f);
                case WorkshopExpression.Laugh: return new Pose(.32f, .59f, 15f, .024f, .018f, -11f, 13f, .12f, smile: 1f);
                case WorkshopExpression.Sly: return new Pose(.62f, .49f, -3f, -.015f, .01f, 20f, -8f, -.55f, anger: .56f);
                case WorkshopExpression.Angry: return new Pose(.7f, .67f, -8f, -.024f, -.018f, 27f, -29f, lookY: -.24f, anger: 1f);
                case WorkshopExpression.Surprised: return new Pose(0f, 0f, 23f, .041f, .052f, -10f, 8f, 0f, .46f, 0f, 1f);
                case WorkshopExpression.TongueOut: return new Pose(.04f, .14f, 13f, .019f, .031f, -7f, 14f, .1f, tongue: 1f);
                case WorkshopExpression.Wink: return new Pose(.02f, 1f, 11f, .023f, .011f, -6f, 13f, smile: .33f);
                case WorkshopExpression.Thoughtful: return new Pose(.2f, .42f, -5f, .018f, -.01f, -8f, -18f, .8f, .65f, 0f, .24f);
                case WorkshopExpression.Worried: return new Pose(.23f, .22f, -6f, .014f, .019f, -23f, 28f, -.18f);
                case WorkshopExpression.Relaxed: return new Pose(.71f, .62f, -3f, -.009f, .004f, 6f, 3f, 0f, -.32f);
                case WorkshopExpression.Victory: return new Pose(.3f, .37f, 21f, 0f, .016f, 19f, -16f, .22f, 0f, 0f, 0f, .52f);
                default:
                    return new Pose(0f, .07f, 3f, 0f, .004f, -3f, 5f, smile: .1f);
            }
        }

        /// <summary>
        /// Renderers are matched by exact name; a missing one gives a FaceMesh with no shapes, and
        /// every Set on it is ignored.
        /// </summary>
        FaceMesh Mesh(string name, params string[] shapes) => new FaceMesh(Array.Find(renderers, part => part.name == name), shapes);

        Lid CreateLid(string side)
        {
            return new Lid(Mesh("UpperLid_" + side, "Squint", "Close", "Anger", "SmileArc"), Mesh("LowerLid_" + side, "Squint", "Close", "SmileArc"));
        }

        static FurMotion Fur(string name, float phase, float side, Transform[] bones) => new FurMotion(Array.Find(bones, part => part.name == name), phase, side);

        sealed class Lid
        {
            readonly FaceMesh upper, lower;
            public bool IsAvailable => upper.HasShapes && lower.HasShapes;
            public Lid(FaceMesh upper, FaceMesh lower)
            {
                this.upper = upper;
                this.lower = lower;
            }
            /// <summary>
            /// Closure below 0.52 builds squint; above that, close rises and squint fades. At 0.76,
            /// close = 0.5 and squint = 0.5. Anger fades out between closure 0.73 and 1, and the
            /// smile arc overrides the other shapes; at closure 0.99 it equals the full smile.
            /// </summary>
            public float Apply(float closure, float anger, float smile)
            {
                var close = Mathf.InverseLerp(.52f, 1f, closure);
                var squint = Mathf.InverseLerp(0f, .52f, closure) * (1f - close);
                var angerStrength = anger * (1f - Mathf.InverseLerp(.73f, 1f, closure));
                var smileArc = smile * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.24f, .97f, closure));
                upper.Set(0, squint * (1f - angerStrength) * (1f - smileArc));
                upper.Set(1, close * (1f - angerStrength) * (1f - smileArc));
                upper.Set(2, angerStrength * (1f - smileArc));
                upper.Set(3, smileArc);
                lower.Set(0, squint * (1f - smileArc));
                lower.Set(1, close * (1f - smileArc));
                lower.Set(2, smileArc);
                return smileArc;
            }
        }

        sealed class MouthCorner
        {
            readonly Transform bone;
            readonly Vector3 rest;
            readonly float side;
            public MouthCorner(Transform root, Transform bone)
            {
                this.bone = bone;
                if (bone == null) return;
                rest = bone.localPosition;
                // Mathf.Sign returns 1 for zero, so a corner lying exactly on the centre line
                // counts as the right-hand side.
                side = Mathf.Sign(root.InverseTransformPoint(bone.position).x);
            }
            public void Apply(Transform root, float smile)
            {
                if (bone == null) return;
                // The offset is up, outward and forward in the root's axes, scaled by smile and
                // converted into the parent's space, so a full smile moves the corner by this
                // whole vector.
                var target = root.up * .047f + root.right * (.026f * side) + root.forward * .014f;
                bone.localPosition = rest + bone.parent.InverseTransformVector(target * smile);
            }
        }

        sealed class FurMotion
        {
            readonly Transform bone;
            readonly Quaternion rest;
            readonly float phase;
            readonly float side;
            public FurMotion(Transform bone, float phase, float side)
            {
                this.bone = bone;
                this.phase = phase;
                this.side = side;
                rest = bone != null ? bone.localRotation : Quaternion.identity;
            }
            public void Apply(Transform root, float time, float gait, float wave, float flight, float landing)
            {
                if (bone == null) return;
                // Ripple is in degrees: two sines add up to about ±2.4°, plus a sway from gait
                // times wave that flips with side.
                var ripple = Mathf.Sin(time * 3.2f - phase) * 1.65f + Mathf.Sin(time * 5.7f + phase) * .72f + gait * wave * side * 2.2f;
                var tuck = side * (flight * 3.1f - landing * 3.7f);
                var forward = bone.parent.InverseTransformDirection(root.forward);
                var up = bone.parent.InverseTransformDirection(root.up);
                bone.localRotation = Quaternion.AngleAxis(ripple, forward) * Quaternion.AngleAxis(tuck, up) * rest;
            }
        }

        sealed class FaceMesh
        {
            readonly SkinnedMeshRenderer renderer;
            readonly int[] indices;
            /// <summary>
            /// Only the first name's index is checked; later shapes may still be missing, and Set
            /// skips them.
            /// </summary>
            public bool HasShapes => indices.Length > 0 && indices[0] >= 0;
            public FaceMesh(SkinnedMeshRenderer renderer, params string[] names)
            {
                this.renderer = renderer;
                var mesh = renderer != null ? renderer.sharedMesh : null;
                // Indices follow the order of names, with −1 for each name that is not found,
                // which keeps channel numbers aligned even when shapes are missing.
                indices = mesh == null ? Array.Empty<int>() : Array.ConvertAll(names, name => FindShape(mesh, name));
            }
            static int FindShape(Mesh mesh, string name)
            {
                for (var index = 0; index < mesh.blendShapeCount; index++)
                {
                    var shape = mesh.GetBlendShapeName(index);
                    // Matches the exact name or any name ending in "." plus the name, and returns
                    // the first match by index.
                    if (shape == name || shape.EndsWith("." + name, StringComparison.Ordinal)) return index;
                }
                return -1;
            }
            public void Set(int channel, float amount)
            {
                // Amount 0 to 1 becomes a weight of 0 to 100; channels past the list or without a
                // shape are skipped. A non-negative index exists only when the renderer was found.
                if (channel < indices.Length && indices[channel] >= 0) renderer.SetBlendShapeWeight(indices[channel], 100f * amount);
            }
            /// <summary>
            /// Negative x drives LookLeft and positive x drives LookRight; positive y drives LookUp
            /// and negative y drives LookDown. The opposite shape is set to zero.
            /// </summary>
            public void Gaze(float x, float y)
            {
                Set(0, Mathf.Max(0f, -x));
                Set(1, Mathf.Max(0f, x));
                Set(2, Mathf.Max(0f, y));
                Set(3, Mathf.Max(0f, -y));
            }
        }
    }
}
