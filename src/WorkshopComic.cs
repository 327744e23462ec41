/*
 * Keeps up to eight floating captions. Pop adds one with a random tilt and can play a synthesized
 * spring sound. Tick ages captions and drops those 0.84 s old. Draw renders the survivors with
 * IMGUI, so it must run inside OnGUI. Each caption swells briefly, rises with age and fades over
 * its last 0.31 s.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorbeDor.Workshop
{
    // A tiny billboard-comic layer: words pop with a screen-space stroke,
    // springs with a synthesized elastic twang, and fade while drifting up.
    internal sealed class WorkshopComic
    {
        internal static readonly Color Lemon = new Color(1f, .83f, .35f);
        internal static readonly Color Mint = new Color(.61f, .97f, .78f);
        internal static readonly Color Coral = new Color(1f, .56f, .39f);

        private const float Life = .84f;
        private const float Tau = Mathf.PI * 2f;
        private readonly AudioSource spring;
        private readonly AudioClip boing;
        private GUIStyle lettering;
        private readonly List<Caption> captions = new List<Caption>(8);

        public WorkshopComic(GameObject owner)
        {
            spring = owner.AddComponent<AudioSource>();
            spring.playOnAwake = false;
            spring.spatialBlend = .25f;
            // 7350 samples at 22050 Hz make a one-third-second clip.
            const int Rate = 22050;
            var data = new float[7350];
            for (int sample = 0; sample < data.Length; sample++)
            {
                float time = sample / (float)Rate;
                // sweep is phase in cycles: a 125 Hz tone whose pitch wobbles at first, with the
                // wobble dying out as exp(-10t).
                float sweep = time * 125f + .91f * Mathf.Sin(time * 56f) * Mathf.Exp(-time * 10f);
                // The tone decays, ramps in over the first 48 samples to avoid a click, and is
                // scaled to 0.49.
                data[sample] = Mathf.Sin(Tau * sweep) * Mathf.Exp(-time * 10.5f)
                    * Mathf.Min(1f, sample / 48f) * .49f;
            }
            boing = AudioClip.Create("Yay sesi", data.Length, 1, Rate, false);
            boing.SetData(data, 0);
        }

        public void Pop(string word, Vector3 point, Color color, bool withSpring = false)
        {
            // At the cap the oldest caption is dropped.
            if (captions.Count == 8) captions.RemoveAt(0);
            captions.Add(new Caption(word, point, color, Random.Range(-13f, 13f)));
            if (withSpring) spring.PlayOneShot(boing, .3f);
        }

        public void Tick(float dt)
        {
            // Walking backwards keeps RemoveAt from skipping entries; Caption is a struct, so the
            // aged copy must be written back.
            for (int index = captions.Count - 1; index >= 0; index--)
            {
                var caption = captions[index];
                caption.Age += dt;
                if (caption.Age >= Life) captions.RemoveAt(index);
                else captions[index] = caption;
            }
        }

        public void Draw(Camera view, float scale)
        {
            if (captions.Count == 0) return;
            // Built lazily because GUI.skin is only usable during OnGUI.
            if (lettering == null)
                lettering = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold
                };
            foreach (var caption in captions)
            {
                var screen = view.WorldToScreenPoint(caption.Point + Vector3.up * (caption.Age * .68f));
                // Skips captions behind or nearly at the camera.
                if (screen.z <= .05f) continue;
                // Fully opaque until 0.53 s, then eased to zero at 0.84 s.
                float alpha = 1f - Smooth(Mathf.InverseLerp(.53f, Life, caption.Age));
                // Scale rises to 1.26 at about 0.087 s and is back to 1 by about 0.175 s, so font
                // size goes 33 → 42 → 33 and then stays there.
                float pop = 1f + Mathf.Sin(Mathf.Min(caption.Age * 18f, Mathf.PI)) * .26f;
                lettering.fontSize = Mathf.RoundToInt(33f * pop);
                // GUI y runs downward from the top, hence the flip; dividing by scale converts
                // pixels to GUI units.
                var center = new Vector2(screen.x / scale, (Screen.height - screen.y) / scale);
                var rect = new Rect(center.x - 125f, center.y - 28f, 250f, 56f);
                var oldMatrix = GUI.matrix;
                GUIUtility.RotateAroundPivot(caption.Tilt, center);
                lettering.normal.textColor = new Color(.13f, .105f, .1f, alpha);
                // A dark copy offset by (2, 3) is drawn first as a drop shadow under the coloured
                // word.
                GUI.Label(new Rect(rect.x + 2f, rect.y + 3f, rect.width, rect.height), caption.Word, lettering);
                lettering.normal.textColor = new Color(caption.Color.r, caption.Color.g, caption.Color.b, alpha);
                GUI.Label(rect, caption.Word, lettering);
                // Restoring the matrix stops this caption's rotation from carrying into the next
                // one.
                GUI.matrix = oldMatrix;
            }
        }

        /// <summary>
        /// The generated clip is not an asset and must be destroyed explicitly, with the sound
        /// source added to the owner.
        /// </summary>
        public void Release() { Object.Destroy(boing); Object.Destroy(spring); }
        internal void Reset()
        {
            captions.Clear();
            spring.Stop();
        }

        private static float Smooth(float value) => Mathf.SmoothStep(0f, 1f, value);

        private struct Caption
        {
            public readonly string Word;
            public readonly Vector3 Point;
            public readonly Color Color;
            public readonly float Tilt;
            public float Age;

            public Caption(string word, Vector3 point, Color color, float tilt)
            { Word = word; Point = point; Color = color; Tilt = tilt; Age = 0f; }
        }
    }
}
