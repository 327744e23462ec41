// Stand-in for UnityEngine.ParticleSystem: particles are kept in a list and age, move and fall lazily with Time.time; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCullingMode { AlwaysSimulate = 3 }
    public enum ParticleSystemRenderMode { HorizontalBillboard = 2, Mesh = 4 }
    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh { get; set; }
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal readonly List<Particle> live = new();
        float simulated = Time.time;
        internal bool loop = true, playOnAwake = true, emitting = true, shaped = true, sizing, coloring;
        internal int maxParticles = 1000;
        internal MinMaxCurve gravity = 0, lifetime = 5, size = 1, speed = 5, rotation = 0, sizeCurve = 1;
        internal MinMaxGradient startColor = Color.white, colorGradient = Color.white;
        internal ParticleSystemSimulationSpace space;
        internal ParticleSystemCullingMode culling;

        public bool isPlaying { get; private set; } = true;
        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public SizeOverLifetimeModule sizeOverLifetime => new(this);
        public ColorOverLifetimeModule colorOverLifetime => new(this);

        /// <summary>
        /// Play only flags the systems as playing. This stub never emits on its own, so particles
        /// appear only through Emit, unlike Unity, where a playing system emits at its emission
        /// rate.
        /// </summary>
        public void Play() { foreach (var s in GetComponentsInChildren<ParticleSystem>(true)) s.isPlaying = true; }
        public void Clear() { foreach (var s in GetComponentsInChildren<ParticleSystem>(true)) s.live.Clear(); }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var s in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                s.isPlaying = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.live.Clear();
            }
        }

        /// <summary>
        /// This runs only when Emit or GetParticles is called, not every frame as in Unity. Size,
        /// color and rotation over lifetime are stored but never applied here.
        /// </summary>
        void Simulate()
        {
            float dt = Time.time - simulated; simulated = Time.time;
            Vector3 g = Physics.gravity * gravity.Value;
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var p = live[i];
                p.remainingLifetime -= dt;
                p.position += p.velocity * dt + g * (.5f * dt * dt);
                p.velocity += g * dt;
                if (p.remainingLifetime <= 0) live.RemoveAt(i); else live[i] = p;
            }
        }

        /// <summary>
        /// The shape module is ignored here: each particle starts at the transform (or the origin)
        /// and heads along forward, whereas Unity spreads emission over the shape.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            Simulate();
            bool world = space == ParticleSystemSimulationSpace.World;
            for (int i = 0; i < count && live.Count < maxParticles; i++)
            {
                float life = emitParams.lifetime ?? lifetime.Value;
                live.Add(new Particle
                {
                    position = emitParams.pos ?? (world ? transform.position : Vector3.zero),
                    velocity = emitParams.vel ?? (world ? transform.forward : Vector3.forward) * speed.Value,
                    remainingLifetime = life, startLifetime = life,
                    startSize = emitParams.size ?? size.Value,
                    color = emitParams.color ?? startColor.Value,
                    randomSeed = emitParams.seed ?? (uint)Random.Range(1, int.MaxValue),
                });
            }
        }

        public int GetParticles(Particle[] particles)
        {
            Simulate();
            int n = System.Math.Min(particles.Length, live.Count);
            live.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            live.Clear(); live.AddRange(particles[..size]); simulated = Time.time;
            live.RemoveAll(p => p.remainingLifetime <= 0);
        }

        public struct Particle
        {
            internal Vector3 velocity;
            internal float startLifetime;
            internal Color color;
            public Vector3 position { get; set; }
            public uint randomSeed { get; set; }
            public float remainingLifetime { get; set; }
            public float startSize { get; set; }
        }

        public struct EmitParams
        {
            internal Vector3? pos, vel;
            internal float? lifetime, size;
            internal Color? color;
            internal uint? seed;
            public Vector3 position { set => pos = value; }
            public Vector3 velocity { set => vel = value; }
            public float startLifetime { set => lifetime = value; }
            public float startSize { set => size = value; }
            public Color32 startColor { set => color = value; }
            public uint randomSeed { set => seed = value; }
        }

        public struct MinMaxCurve
        {
            internal float min, max;
            internal AnimationCurve curve;
            public MinMaxCurve(float min, float max) { this.min = min; this.max = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { min = max = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new(constant, constant);
            /// <summary>
            /// In curve mode only the multiplier is returned and the curve is never evaluated,
            /// unlike Unity.
            /// </summary>
            internal float Value => min == max ? min : Random.Range(min, max);
        }

        public struct MinMaxGradient
        {
            internal Color min, max;
            internal Gradient gradient;
            public MinMaxGradient(Color min, Color max) { this.min = min; this.max = max; gradient = null; }
            public static implicit operator MinMaxGradient(Color color) => new(color, color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new(Color.white, Color.white) { gradient = gradient };
            /// <summary>
            /// A gradient is never sampled here, so a value built from a gradient always gives
            /// white, unlike Unity.
            /// </summary>
            internal Color Value => Color.Lerp(min, max, Random.Range(0f, 1f));
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) => this.s = s;
            public ParticleSystemCullingMode cullingMode { set => s.culling = value; }
            public MinMaxCurve gravityModifier { set => s.gravity = value; }
            public bool loop { set => s.loop = value; }
            public int maxParticles { set => s.maxParticles = value; }
            public bool playOnAwake { set => s.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { set => s.space = value; }
            public MinMaxGradient startColor { set => s.startColor = value; }
            public MinMaxCurve startLifetime { set => s.lifetime = value; }
            public MinMaxCurve startRotation { set => s.rotation = value; }
            public MinMaxCurve startSize { set => s.size = value; }
            public MinMaxCurve startSpeed { set => s.speed = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) => this.s = s;
            public bool enabled { set => s.emitting = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) => this.s = s;
            public bool enabled { set => s.shaped = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) => this.s = s;
            public bool enabled { set => s.sizing = value; }
            public MinMaxCurve size { set => s.sizeCurve = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) => this.s = s;
            public bool enabled { set => s.coloring = value; }
            public MinMaxGradient color { set => s.colorGradient = value; }
        }
    }
}
