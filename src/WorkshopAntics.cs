/*
 * Produces a short cartoon pose for an idle character. While idle it counts down a wait, then
 * starts a 1.22 s antic that cycles hop, giggle and wiggle and pops a matching comic word. Sample
 * turns the remaining time into a Pose each frame. Non-idle frames run the antic out quickly and
 * keep the next one at least 4.5 s away.
 */
using UnityEngine;

namespace TorbeDor.Workshop
{
    // Gameplay is untouched: idle time (or a preview) can trigger cartoonish
    // body jazz. Interaction delays the next antic and damps the pose to zero.
    internal sealed class WorkshopAntics
    {
        private float waiting = 6f;
        private float time;
        /// <summary>
        /// Starts at -1 so the first antic picked is variation 0.
        /// </summary>
        private int variation = -1;

        public Pose Tick(bool idle, bool preview, WorkshopComic comic, Vector3 center, float dt)
        {
            if (!idle)
            {
                // Shrinking time pushes progress toward 1, where the sine envelope is zero, so a
                // running antic plays out at 4.8× speed and ends within about 0.25 s instead of
                // snapping off.
                time = Mathf.MoveTowards(time, 0f, dt * 4.8f);
                waiting = Mathf.Max(waiting, 4.5f);
                return Sample();
            }
            if (time <= 0f)
            {
                waiting -= dt;
                // Preview skips the wait, so a new antic starts as soon as the previous one ends.
                if (preview || waiting <= 0f)
                {
                    variation = (variation + 1) % 3;
                    time = 1.22f;
                    waiting = Random.Range(7.5f, 12.5f);
                    comic.Pop(variation == 0 ? "HOP!" : variation == 1 ? "Hİ Hİ!" : "BIRR!",
                        center, variation == 1 ? WorkshopComic.Coral : WorkshopComic.Mint, true);
                }
            }
            else time = Mathf.Max(0f, time - dt);
            return Sample();
        }

        private Pose Sample()
        {
            // Between antics the pose is all zeros.
            if (time <= 0f) return default;
            // progress runs 0→1 over the antic's 1.22 s; the sine envelope peaks halfway.
            float progress = 1f - time / 1.22f;               // hop / giggle / wiggle
            float envelope = Mathf.Sin(progress * Mathf.PI);
            float shake = Mathf.Sin(progress * Mathf.PI * (variation == 2 ? 8f : 4f));
            return new Pose(
                envelope * (variation == 0 ? .036f + .036f * shake : .028f),
                envelope * (variation == 0 ? 13f * shake : variation == 1 ? 15f : 10f * shake),
                envelope * shake * (variation == 2 ? 27f : 16f),
                envelope, variation);
        }

        internal readonly struct Pose
        {
            public readonly float Dip, HeadTilt, TailWag, Strength;
            public readonly int Variation;
            public Pose(float dip, float headTilt, float tailWag, float strength, int variation)
            { Dip = dip; HeadTilt = headTilt; TailWag = tailWag; Strength = strength; Variation = variation; }
        }
    }
}
