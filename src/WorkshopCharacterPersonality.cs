/*
 * Gives one character a positional AudioSource and a per-style head motion. While the player is
 * nearby, Tick counts down timers and plays a laugh clip when the character is gesturing; for
 * style 7 only, it also cycles five speech lines in between. It then builds a gesture from a sine
 * sway scaled by the style's profile, plus a mouth value read from the playing clip. Play loads
 * each clip once, reduces it to a loudness curve of 40 frames per second, and caches it in a
 * static table shared by all characters.
 */
using UnityEngine;
using System.Collections.Generic;

namespace TorbeDor.Workshop
{
    // Each character owns a spatial voice and a motion profile:
    // style 7 is the only one who speaks; the others only laugh.
    // The RMS envelope of the playing clip drives the mouth while they talk.
    internal sealed class WorkshopCharacterPersonality
    {
        internal WorkshopCharacterPersonality(Transform owner, SignatureStyle signature)
        {
            style = (int)signature;
            // Spreads characters apart in time: phase offsets their sway and also delays the first
            // laugh.
            phase = style * 0.731f + Random.Range(0f, 2f);
            laughIn = 3.5f + style * 0.54f + phase;
            voice = owner.gameObject.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.spatialBlend = 1f;
            voice.rolloffMode = AudioRolloffMode.Linear;
            voice.minDistance = 1f;
            voice.maxDistance = 13f;
            voice.dopplerLevel = 0f;
        }

        internal WorkshopCharacterGesture Tick(bool alive, bool nearby, bool gesturing, float dt)
        {
            // style indexes Profiles, which has 18 entries, so it must lie in 0–17.
            var profile = Profiles[style];
            if (!alive)
            {
                if (voice.isPlaying) voice.Stop();
                return default;
            }

            bool speaks = style == 7;
            if (nearby)
            {
                // Both timers only run down while nearby, so a character far away keeps its
                // pending laugh or line.
                laughIn -= dt;
                speechIn -= dt;
                if (!voice.isPlaying && laughIn <= 0f && gesturing)
                {
                    Play($"gulus-{style:00}", 0.39f, true);
                    laughIn = 10f + style * 0.44f + Random.Range(0f, 5f);
                    // Speech waits until the laugh has finished plus 0.26 s; if the clip failed to
                    // load, current is null and the gap is only 0.26 s.
                    speechIn = (current?.Clip.length ?? 0f) + 0.26f;
                }
                else if (speaks && !voice.isPlaying && speechIn <= 0f)
                {
                    string[] words = { "nine-1", "nine-2", "nine-3", "nine-4", "nine-5" };
                    // Lines play in order and wrap after the fifth.
                    Play(words[spoken++ % words.Length], 0.32f, false);
                    speechIn = (current?.Clip.length ?? 0.7f) + 0.32f;
                }
            }

            float mouth = 0f;
            if (current != null && voice.isPlaying)
            {
                // The clip's loudness envelope is read once and interpolated by playback time.
                float position = voice.time * 40f;
                int first = Mathf.Clamp((int)position, 0, current.Mouth.Length - 1);
                mouth = Mathf.Lerp(current.Mouth[first], current.Mouth[Mathf.Min(first + 1, current.Mouth.Length - 1)], position - (int)position);
            }

            // Only laughs feed extra nod and tilt; speech moves the mouth alone.
            float burst = laughing && voice.isPlaying ? mouth : 0f;
            float rhythm = Time.time * profile.Tempo + phase;
            // Without a gesture the sway keeps 27% of its size.
            float stage = gesturing ? 1f : 0.27f;
            return new WorkshopCharacterGesture(
                mouth,
                burst,
                (Mathf.Sin(rhythm) * stage + burst * 0.82f) * profile.Nod,
                Mathf.Sin(rhythm * 0.58f + 0.3f) * profile.Turn * stage,
                (Mathf.Sin(rhythm * 0.73f) * stage + burst * 0.73f) * profile.Tilt,
                profile.Blink
            );
        }

        private void Play(string name, float volume, bool laugh)
        {
            // When the name is not cached, TryGetValue leaves current null, so a failed load below
            // returns with current null and nothing plays.
            if (!Lines.TryGetValue(name, out current))
            {
                var clip = Resources.Load<AudioClip>("CharacterVoices/" + name);
                if (clip == null) return;
                var data = new float[clip.samples * clip.channels];
                clip.GetData(data, 0);
                // step is the interleaved sample count in 1/40 s: 44100 Hz stereo gives 2205, so a
                // one-second clip yields 40 frames.
                int step = Mathf.Max(1, clip.frequency * clip.channels / 40);
                var mouth = new float[Mathf.Max(1, Mathf.CeilToInt((float)data.Length / step))];
                for (int frame = 0; frame < mouth.Length; frame++)
                {
                    float sum = 0f;
                    int first = frame * step;
                    int beyond = Mathf.Min(first + step, data.Length);
                    for (int sample = first; sample < beyond; sample++) sum += data[sample] * data[sample];
                    // Each frame is the RMS of its samples, boosted sevenfold and clamped to 0–1.
                    mouth[frame] = Mathf.Clamp01(Mathf.Sqrt(sum / Mathf.Max(1, beyond - first)) * 7f);
                }
                Lines[name] = current = new Line { Clip = clip, Mouth = mouth };
            }
            voice.clip = current.Clip;
            voice.volume = volume;
            laughing = laugh;
            voice.Play();
        }

        private readonly struct Profile
        {
            internal readonly float Tempo, Nod, Turn, Tilt, Blink;
            internal Profile(float tempo, float nod, float turn, float tilt, float blink)
            { Tempo = tempo; Nod = nod; Turn = turn; Tilt = tilt; Blink = blink; }
        }

        private sealed class Line
        {
            internal AudioClip Clip;
            internal float[] Mouth;
        }

        private static readonly Profile[] Profiles =
        {
            new Profile(.66f,-3.6f,2f,3.5f,4.2f), new Profile(1.62f,5f,3f,5f,2.6f),
            new Profile(.94f,-4f,5f,2f,3.8f), new Profile(1.28f,4f,3f,2f,2.94f),
            new Profile(1.52f,-2f,7f,-5f,3.32f), new Profile(.98f,2f,-4f,3.8f,3.38f),
            new Profile(.72f,-2f,-4f,-5f,4.33f), new Profile(1.16f,3f,3f,-4.8f,3.03f),
            new Profile(.57f,-2f,6f,.9f,4f), new Profile(.58f,-5f,2f,-2f,4.55f),
            new Profile(1.35f,2f,-8f,5f,2.72f), new Profile(.83f,4f,-2f,3f,3.64f),
            new Profile(1.11f,5f,3f,-3f,3.24f), new Profile(1.9f,3f,5f,4f,2.23f),
            new Profile(1.47f,4f,-3f,-4f,2.85f), new Profile(.71f,2f,10f,1f,4.8f),
            new Profile(1.32f,-5f,5f,6f,3.15f), new Profile(.69f,-4f,-5f,-1.4f,3.75f)
        };

        private static readonly Dictionary<string, Line> Lines = new Dictionary<string, Line>();
        private readonly AudioSource voice;
        private readonly int style;
        private readonly float phase;
        private float laughIn, speechIn;
        private int spoken;
        private Line current;
        private bool laughing;
    }
}
