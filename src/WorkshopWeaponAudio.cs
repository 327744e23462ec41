/*
 * Plays positional weapon sounds from a pool of at most 32 reusable audio sources under one root
 * object, plus one looping source per running saw. Shots and explosions blend near, middle and far
 * clip layers by listener distance and may start late to mimic sound travel, while other one-shots
 * use a single clip. Every one-shot goes through Play or PlayLayers, which attenuate by distance
 * and test for walls, and then through Emit, which borrows a voice, sets filtering and priority,
 * and starts playback. Saw must be called every frame while a saw runs, and Tick must run every
 * frame to fade, filter and retire the saw loops.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TorbeDor.Workshop
{
    internal enum ArmoryTool
    {
        Knife,
        Saw,
        Rifle,
        Launcher,
        Blaster,
        Carbine,
        Fists,
        Signature,
        RollingPin,
        Slipper,
        Looted,
        Dirgen,
        Yaba,
        Kurek,
        Kazma,
        Orak,
        Tirpan,
        Sapan,
        Keser,
        Cekic,
        IngilizAnahtari,
        TekKirma,
        SuperPoze,
        Otomatik8,
        Pompali8,
        Durbun,
    }

    internal sealed class WorkshopWeaponAudio
    {
        /// <summary>
        /// Resource folder prefix that Load puts in front of each clip name.
        /// </summary>
        private const string Path = "WeaponAudio/";
        /// <summary>
        /// Cap on pooled one-shot voices; once reached, Borrow steals the voice that finishes
        /// soonest.
        /// </summary>
        private const int VoiceLimit = 32;

        /// <summary>
        /// The three distance layers of one sound, sharing a cutoff range and a base volume.
        /// </summary>
        private sealed class SoundLayers
        {
            internal readonly AudioClip Near, Middle, Far;
            internal readonly float Range, Volume;
            internal SoundLayers(string name, float range, float volume)
            {
                Range = range; Volume = volume;
                Near = Load(name + "_near"); Middle = Load(name + "_mid"); Far = Load(name + "_far");
            }
        }
        /// <summary>
        /// A pooled audio object: a fully 3D source with linear rolloff, a 2.4 m minimum distance,
        /// no doppler, and a low-pass filter that stays off until needed.
        /// </summary>
        private sealed class Voice
        {
            internal readonly AudioSource Source; internal readonly AudioLowPassFilter Filter;
            /// <summary>
            /// DSP time at which the current clip is expected to end; Borrow treats the voice as
            /// free once this has passed and the source has stopped.
            /// </summary>
            internal double Until;
            internal Voice(Transform root, string label)
            {
                GameObject obj = new GameObject(label); obj.transform.SetParent(root, false);
                Source = obj.AddComponent<AudioSource>(); Source.playOnAwake = false;
                Source.spatialBlend = 1f; Source.rolloffMode = AudioRolloffMode.Linear;
                Source.minDistance = 2.4f; Source.dopplerLevel = 0f;
                Filter = obj.AddComponent<AudioLowPassFilter>(); Filter.enabled = false;
                Filter.lowpassResonanceQ = 1f;
            }
        }
        private sealed class SawChannel
        {
            /// <summary>
            /// Level is the 0 to 1 spin-up amount faded by Tick, and Refresh holds the last frame
            /// the saw was reported running, with -1 meaning stopped.
            /// </summary>
            internal readonly Voice Voice; internal float Level; internal int Refresh = -1;
            internal SawChannel(Voice voice) => Voice = voice;
        }

        private readonly Transform listener, root;
        private readonly bool stereoOutput;
        private readonly List<Voice> voices = new List<Voice>(VoiceLimit);
        private readonly Dictionary<Transform, SawChannel> saws = new Dictionary<Transform, SawChannel>();
        private readonly List<Transform> finishedSaws = new List<Transform>();
        private readonly RaycastHit[] barriers = new RaycastHit[10];
        private readonly System.Random variation = new System.Random();

        private readonly SoundLayers rifle = new SoundLayers("rifle", 118f, 0.90f);
        private readonly SoundLayers carbine = new SoundLayers("carbine", 103f, 0.83f);
        private readonly SoundLayers sidearm = new SoundLayers("sidearm", 86f, 0.78f);
        private readonly SoundLayers launch = new SoundLayers("launch", 134f, 0.93f);
        private readonly SoundLayers blast = new SoundLayers("blast", 150f, 0.91f);
        private readonly AudioClip reload = Load("reload_out"), seat = Load("reload_in");
        private readonly AudioClip sawLoop = Load("saw_motor");
        private readonly AudioClip ricochet = Load("bullet_impact"), slipper = Load("slipper_impact");
        private readonly AudioClip fling = Load("slipper_throw");
        private readonly AudioClip sweep = Load("blade_swing"), cut = Load("blade_impact"), thump = Load("melee_impact");

        /// <summary>
        /// If the device reports a quad, surround, 5.1 or 7.1 speaker mode that differs from the
        /// current configuration, audio is reset to that mode; stereoOutput is then true only when
        /// the final mode is stereo.
        /// </summary>
        internal WorkshopWeaponAudio(Transform owner, Transform listener)
        {
            this.listener = listener;
            AudioConfiguration configuration = AudioSettings.GetConfiguration();
            AudioSpeakerMode device = AudioSettings.driverCapabilities;
            if (device is AudioSpeakerMode.Quad or AudioSpeakerMode.Surround or AudioSpeakerMode.Mode5point1 or AudioSpeakerMode.Mode7point1 &&
                configuration.speakerMode != device)
            {
                configuration.speakerMode = device; AudioSettings.Reset(configuration);
                configuration = AudioSettings.GetConfiguration();
            }
            stereoOutput = configuration.speakerMode == AudioSpeakerMode.Stereo;
            root = new GameObject("Konumsal silah sesleri").transform; root.SetParent(owner, false);
        }

        /// <summary>
        /// Chooses the layer set for a shot; any tool not listed here, melee tools included, uses
        /// the carbine layers.
        /// </summary>
        internal void Shot(ArmoryTool tool, Vector3 point)
        {
            switch (tool)
            {
                case ArmoryTool.Otomatik8: PlayLayers(carbine, point); break;
                case ArmoryTool.Launcher: PlayLayers(launch, point); break;
                case ArmoryTool.Blaster: PlayLayers(sidearm, point); break;
                case ArmoryTool.Rifle:
                case ArmoryTool.TekKirma:
                case ArmoryTool.SuperPoze:
                case ArmoryTool.Pompali8:
                    PlayLayers(rifle, point);
                    break;
                default: PlayLayers(carbine, point); break;
            }
        }

        /// <summary>
        /// Seating plays the reload_in clip at 0.64, otherwise reload_out plays at 0.53; both carry
        /// 25 m, and the launcher's clips are pitched down to 0.8.
        /// </summary>
        internal void Reload(ArmoryTool tool, Vector3 point, bool seating)
            => Play(seating ? seat : reload, point, 25f, seating ? 0.64f : 0.53f, tool == ArmoryTool.Launcher ? 0.80f : 1f);

        internal void Slipper(Vector3 point) => Play(fling, point, 28f, 0.58f);

        /// <summary>
        /// Slipper impacts take precedence over explosions, and explosions use the full layered
        /// blast, which carries up to 150 m.
        /// </summary>
        internal void Impact(Vector3 point, bool explosive, bool isSlipper)
        {
            if (isSlipper) Play(slipper, point, 56f, 0.81f);
            else if (explosive) PlayLayers(blast, point);
            else Play(ricochet, point, 33f, 0.34f);
        }

        /// <summary>
        /// A saw makes no swing sound and plays only the cut clip, pitched down, on a hit; other
        /// misses play a 13 m swing, pitched up for the knife, and hits play either a cut for the
        /// knife or a thump.
        /// </summary>
        internal void Melee(ArmoryTool tool, Vector3 point, bool hit)
        {
            if (tool == ArmoryTool.Saw) { if (hit) Play(cut, point, 26f, 0.53f, 0.78f); return; }
            if (!hit) Play(sweep, point, 13f, 0.32f, tool == ArmoryTool.Knife ? 1.14f : 0.87f);
            else if (tool == ArmoryTool.Knife) Play(cut, point, 20f, 0.55f);
            else Play(thump, point, 21f, 0.53f);
        }

        // Hızar sesi, her karede yenilenen döngülü bir kaynaktan çalar; yenilenmeyince söner.
        internal void Saw(Transform actor, Vector3 point, bool running)
        {
            if (!saws.TryGetValue(actor, out SawChannel channel))
            {
                // A stop report, or a missing loop clip, never creates a channel.
                if (!running || sawLoop == null) return;
                Voice voice = new Voice(root, "Hızar motoru");
                voice.Source.loop = true; voice.Source.maxDistance = 42f;
                voice.Source.clip = sawLoop; voice.Source.volume = 0f;
                saws.Add(actor, channel = new SawChannel(voice));
            }
            channel.Voice.Source.transform.position = point;
            // The position is updated even on a stop report, so the fade-out plays where the saw
            // last was.
            channel.Refresh = running ? Time.frameCount : -1;
        }

        /// <summary>
        /// Call once per frame after the Saw reports; removal of finished channels waits until
        /// after the loop because the dictionary cannot change during enumeration.
        /// </summary>
        internal void Tick(float dt)
        {
            finishedSaws.Clear();
            foreach (KeyValuePair<Transform, SawChannel> item in saws)
            {
                SawChannel channel = item.Value; AudioSource source = channel.Voice.Source;
                // A channel is live when its actor still exists and was refreshed this frame or
                // the previous one.
                bool live = item.Key != null && channel.Refresh >= 0 && Time.frameCount - channel.Refresh <= 1;
                // Spins up at 7.5 per second, about 0.13 s from silence to full, and winds down at
                // 4.2 per second, about 0.24 s.
                channel.Level = Mathf.MoveTowards(channel.Level, live ? 1f : 0f, dt * (live ? 7.5f : 4.2f));
                if (channel.Level <= 0f && !live)
                {
                    source.Stop(); UnityEngine.Object.Destroy(source.gameObject); finishedSaws.Add(item.Key); continue;
                }
                Vector3 point = source.transform.position;
                float distance = (listener.position - point).magnitude;
                source.volume = channel.Level * 0.59f * DistanceGain(distance);
                // Lower numbers mean higher priority in Unity, so a saw goes from 80 at 1 m or
                // less to 182 at 42 m or more.
                source.priority = Mathf.RoundToInt(Mathf.Lerp(80f, 182f, Mathf.InverseLerp(1f, 42f, distance)));
                source.pitch = Mathf.Lerp(0.78f, 1.03f, channel.Level);
                channel.Voice.Filter.enabled = true;
                float behindCutoff = BehindListener(point, distance) ? 4500f : 7900f;
                // The cutoff starts at 7900 Hz, or 4500 Hz when the saw is behind the listener,
                // and falls to 1500 Hz between 10 m and 42 m.
                channel.Voice.Filter.cutoffFrequency = Mathf.Lerp(behindCutoff, 1500f, Mathf.InverseLerp(10f, 42f, distance));
                if (!source.isPlaying) source.Play();
            }
            foreach (Transform actor in finishedSaws) saws.Remove(actor);
        }

        internal void Clear()
        {
            // Pooled voices are stopped and marked free but kept, while saw voices are destroyed.
            foreach (Voice voice in voices) { voice.Source.Stop(); voice.Until = 0d; }
            foreach (SawChannel channel in saws.Values) { channel.Voice.Source.Stop(); UnityEngine.Object.Destroy(channel.Voice.Source.gameObject); }
            saws.Clear();
        }
        /// <summary>
        /// Destroying the root also removes every pooled voice object, so this instance should not
        /// be used afterwards.
        /// </summary>
        internal void Release() { Clear(); UnityEngine.Object.Destroy(root.gameObject); }

        // Yakın katman 7 m içinde tam, 19 m'de sönmüş olur; uzak katman 32-65 m arasında açılır,
        // orta katman aradaki payı doldurur.
        private void PlayLayers(SoundLayers profile, Vector3 point)
        {
            // Example: at 25 m both near and far are 0, so only the middle layer plays; at 48.5 m
            // far is 0.5 and mid is 0.5.
            float distance = (listener.position - point).magnitude;
            if (distance >= profile.Range) return;
            float near = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(7f, 19f, distance));
            float far = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(32f, 65f, distance));
            float mid = 1f - near - far;
            bool muffled = BehindWall(point, distance);
            float level = profile.Volume * DistanceGain(distance) * (muffled ? 0.63f : 1f);
            // One random pitch between 0.94 and 1.06 is shared by all layers so that they stay
            // aligned.
            float pitch = 0.94f + (float)variation.NextDouble() * 0.12f;
            // İlk 7 m'den sonrası ses hızıyla (343 m/s) gecikir.
            float delay = Mathf.Max(0f, distance - 7f) / 343f;
            // Layers with weight at or below 0.01, or with no clip, are skipped; the square root
            // keeps the summed power even, so two layers at 0.5 each play at about 0.71 of the
            // level.
            void Layer(AudioClip clip, float weight)
            {
                if (weight > 0.01f && clip != null)
                    Emit(clip, point, profile.Range, level * Mathf.Sqrt(weight), pitch, distance, delay, muffled);
            }
            Layer(profile.Near, near); Layer(profile.Middle, mid); Layer(profile.Far, far);
        }

        /// <summary>
        /// Single-clip path: there is no delay, pitch varies by plus or minus 8 percent around the
        /// given value, and a wall cuts the gain to 0.56.
        /// </summary>
        private void Play(AudioClip clip, Vector3 point, float range, float gain, float pitch = 1f)
        {
            float distance = (listener.position - point).magnitude;
            if (clip == null || distance >= range) return;
            bool muffled = BehindWall(point, distance);
            float actual = pitch * (0.92f + (float)variation.NextDouble() * 0.16f);
            Emit(clip, point, range, gain * DistanceGain(distance) * (muffled ? 0.56f : 1f), actual, distance, 0f, muffled);
        }

        /// <summary>
        /// Sources within 2.5 m are never muffled. The ray starts 0.2 m in front of the listener
        /// and runs distance - 0.42, stopping 0.22 m short of the source.
        /// </summary>
        private bool BehindWall(Vector3 point, float distance)
        {
            if (distance < 2.5f) return false;
            Vector3 direction = (point - listener.position) / distance;
            // Işın kaynağın biraz önünde sonlanır.
            int hitCount = Physics.RaycastNonAlloc(listener.position + direction * 0.2f, direction, barriers, distance - 0.42f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++)
            {
                Collider barrier = barriers[i].collider;
                // Character controllers, colliders with a rigidbody and fighters are passed over;
                // any other hit counts as a wall.
                if (barrier is CharacterController || barrier.attachedRigidbody != null ||
                    barrier.GetComponentInParent<WorkshopArmoryFighter>() != null) continue;
                return true;
            }
            return false;
        }

        private void Emit(AudioClip clip, Vector3 point, float range, float level, float pitch, float distance, float delay, bool muffled)
        {
            // Proximity runs from 0 at 2 m or less to 1 at the sound's range, and drives both
            // priority and the muffled cutoff.
            Voice voice = Borrow(); float proximity = Mathf.InverseLerp(2f, range, distance);
            AudioSource source = voice.Source;
            source.transform.position = point; source.clip = clip; source.maxDistance = range;
            source.pitch = pitch; source.volume = Mathf.Clamp01(level); source.priority = Mathf.RoundToInt(Mathf.Lerp(36f, 156f, proximity));
            bool behind = BehindListener(point, distance);
            voice.Filter.enabled = muffled || behind;
            // A wall's cutoff, from 2170 Hz nearby to 1050 Hz far away, takes precedence over the
            // 5600 Hz behind-listener cutoff.
            if (muffled) voice.Filter.cutoffFrequency = Mathf.Lerp(2170f, 1050f, proximity);
            else if (behind) voice.Filter.cutoffFrequency = 5600f;
            // Playback length is divided by pitch because a higher pitch plays the clip faster.
            double start = AudioSettings.dspTime + delay; voice.Until = start + clip.length / pitch;
            // Delays of 9 ms or less start immediately instead of being scheduled.
            if (delay > 0.009f) source.PlayScheduled(start); else source.Play();
        }

        /// <summary>
        /// Returns the first idle voice, otherwise grows the pool, and only at the cap interrupts a
        /// playing voice.
        /// </summary>
        private Voice Borrow()
        {
            double now = AudioSettings.dspTime; Voice soonest = null;
            foreach (Voice voice in voices)
            {
                if (voice.Until <= now && !voice.Source.isPlaying) return voice;
                if (soonest == null || voice.Until < soonest.Until) soonest = voice;
            }
            if (voices.Count < VoiceLimit)
            {
                Voice voice = new Voice(root, "Silah sesi kaynağı"); voices.Add(voice); return voice;
            }
            // The pool is full here, so soonest holds the voice with the earliest end.
            soonest.Source.Stop(); return soonest;
        }

        /// <summary>
        /// Gain is 1 up to 2 m and then falls off as a power of -0.77; at 13 m it is 2^-0.77, about
        /// 0.59, and at 24 m it is about 0.43.
        /// </summary>
        private static float DistanceGain(float distance) => Mathf.Pow(1f + Mathf.Max(0f, distance - 2f) / 11f, -0.77f);

        /// <summary>
        /// Only on stereo output and beyond 1 m: a source counts as behind when it lies more than
        /// about 104 degrees from the listener's forward direction.
        /// </summary>
        private bool BehindListener(Vector3 point, float distance)
            => stereoOutput && distance > 1f && Vector3.Dot(listener.forward, point - listener.position) < distance * -0.25f;

        /// <summary>
        /// A missing resource gives null, and Play, the layer helper and Saw all check for null
        /// before playing.
        /// </summary>
        private static AudioClip Load(string name) => Resources.Load<AudioClip>(Path + name);

    }
}
