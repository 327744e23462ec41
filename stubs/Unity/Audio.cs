// Stand-in for Unity's audio (AudioClip, AudioSource, AudioSettings, AudioLowPassFilter): samples are kept, play state follows Time.time; nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear = 1 }
    public enum AudioSpeakerMode { Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6 }
    public struct AudioConfiguration { public AudioSpeakerMode speakerMode; }

    public sealed class AudioSettings
    {
        static AudioConfiguration config = new() { speakerMode = AudioSpeakerMode.Stereo };
        /// <summary>
        /// Always stereo in this stub, whereas Unity reports what the output driver supports.
        /// </summary>
        public static AudioSpeakerMode driverCapabilities => AudioSpeakerMode.Stereo;
        /// <summary>
        /// Unity's dspTime is the audio system's clock, counted in processed samples; this stub
        /// returns unscaled game time.
        /// </summary>
        public static double dspTime => Time.unscaledTime;
        public static AudioConfiguration GetConfiguration() => config;
        public static bool Reset(AudioConfiguration config) { AudioSettings.config = config; return true; }
    }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        internal AudioClip() { }
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => samples / (float)frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples) => Copy(data, 0, this.data, offsetSamples * channels);
        public bool GetData(float[] data, int offsetSamples) => Copy(this.data, offsetSamples * channels, data, 0);
        static bool Copy(float[] from, int at, float[] to, int to0)
        {
            Array.Copy(from, at, to, to0, Math.Max(0, Math.Min(from.Length - at, to.Length - to0)));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip source;
        bool playing;
        float start, oneShotEnd = float.NegativeInfinity;
        public AudioClip clip { get => source; set { source = value; playing = false; } }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1;
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        float Duration(AudioClip c) => c.length / Math.Abs(pitch);
        bool ClipPlaying => playing && (loop || Time.time < start + Duration(source));
        public bool isPlaying => ClipPlaying || Time.time < oneShotEnd;
        public float time => ClipPlaying && source.length > 0 ? Math.Max(0, Time.time - start) * Math.Abs(pitch) % source.length : 0;
        public void Play() { start = Time.time; playing = source; }
        public void PlayScheduled(double time) { start = Time.time + (float)(time - AudioSettings.dspTime); playing = source; }
        public void PlayOneShot(AudioClip clip, float volumeScale) => oneShotEnd = Math.Max(oneShotEnd, Time.time + Duration(clip));
        public void Stop() { playing = false; oneShotEnd = float.NegativeInfinity; }
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var s = go.AddComponent<AudioSource>();
            s.clip = clip; s.volume = volume; s.spatialBlend = 1; s.Play();
            Destroy(go, clip.length);
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000;
        public float lowpassResonanceQ { get; set; } = 1;
    }
}
