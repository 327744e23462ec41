using UnityEngine;

namespace TorbeDor.Workshop
{
    /// <summary>
    /// The arena's breeze. Smoke, dust and footstep puffs drift with Sample; Tick shows it as dust
    /// wisps blowing past the focus and as the tea kettle's steam.
    /// </summary>
    internal sealed class WorkshopArenaWind
    {
        private readonly ParticleSystem drift;
        private readonly Material material;
        private readonly Texture2D sprite;
        /// <summary>
        /// The prevailing heading comes from the spawn point, so each arena keeps its own wind.
        /// </summary>
        private readonly float heading;
        private float time, untilWisp, untilSteam;

        internal WorkshopArenaWind(Transform owner, Material effectMaterial, Vector3 spawnPoint)
        {
            heading = Mathf.Repeat(spawnPoint.x * 0.37f + spawnPoint.z * 0.61f, Mathf.PI * 2f);
            var driftObject = new GameObject("Rüzgâr tozu ve çay buharı");
            driftObject.transform.SetParent(owner, false);
            drift = driftObject.AddComponent<ParticleSystem>();
            drift.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = drift.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 120;
            var emission = drift.emission;
            emission.enabled = false;
            var shape = drift.shape;
            shape.enabled = false;
            var size = drift.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 2f));
            var color = drift.colorOverLifetime;
            color.enabled = true;
            var fade = new Gradient();
            fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            color.color = fade;
            sprite = WorkshopProjectiles.SmokeSprite();
            material = new Material(effectMaterial) { name = "Rüzgârın taşıdığı toz", mainTexture = sprite };
            var renderer = driftObject.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            drift.Play();
        }

        /// <summary>
        /// Turns up to about 46° either side of the heading over minutes and gusts from 0.6 to 2.6
        /// m/s. Gusts travel downwind, so points along the wind feel them one after another.
        /// </summary>
        internal Vector3 Sample(Vector3 position)
        {
            float turn = heading + Mathf.Sin(time * 0.071f) * 0.6f + Mathf.Sin(time * 0.19f + 1.3f) * 0.2f;
            var direction = new Vector3(Mathf.Sin(turn), 0f, Mathf.Cos(turn));
            float along = Vector3.Dot(position, direction) * 0.12f;
            return direction * (1.6f + Mathf.Sin(time * 0.43f - along) * 0.7f + Mathf.Sin(time * 1.07f - along * 2.3f) * 0.3f);
        }

        internal void Tick(float dt, Vector3 focus, WorkshopDayiTea tea = null)
        {
            time += dt;
            untilWisp -= dt;
            untilSteam -= dt;
            if (untilWisp <= 0f)
            {
                // Stronger wind sends wisps more often. Each starts 5 m upwind of the focus, off to
                // one side, and blows past it.
                Vector3 wind = Sample(focus);
                untilWisp = 1.3f / wind.magnitude;
                Vector3 side = new Vector3(wind.z, 0f, -wind.x).normalized;
                Vector3 start = focus - wind.normalized * 5f + side * Random.Range(-4f, 4f) + Vector3.up * Random.Range(0.05f, 1.4f);
                Emit(start, Sample(start), Random.Range(0.3f, 0.6f), 5f, new Color(0.79f, 0.72f, 0.58f, 0.14f));
            }
            if (tea == null || untilSteam > 0f || !tea.TryGetSteamPoint(out Vector3 steam)) return;
            untilSteam = 0.14f;
            Emit(steam, Vector3.up * 0.3f + Sample(steam) * 0.2f, 0.05f, 1.4f, new Color(1f, 1f, 1f, 0.35f));
        }

        internal void Clear() => drift.Clear();

        internal void Release()
        {
            Object.Destroy(drift.gameObject);
            Object.Destroy(material);
            Object.Destroy(sprite);
        }

        private void Emit(Vector3 point, Vector3 velocity, float size, float lifetime, Color tint)
        {
            drift.Emit(new ParticleSystem.EmitParams
            {
                position = point, velocity = velocity, startSize = size, startLifetime = lifetime, startColor = tint
            }, 1);
        }
    }
}
