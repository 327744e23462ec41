/*
 * Picks and plays footstep, crawl, landing and splash sounds for one moving character, and spawns
 * dust, spray and puddle-ring particles for the same events. WorkshopMovementAudio resolves the
 * surface under a foot, either from a given collider or by raycasting down, into one of four floor
 * kinds by keyword matches on collider and material names. That floor kind selects a clip set for
 * audio, and DustLevel turns it into the surfaceDust value that WorkshopMovementEffects.Step and
 * Land expect. Clips are loaded once into static arrays shared by every instance, while each
 * instance owns its own AudioSource, random sequence and particle systems.
 */
using System;
using UnityEngine;

namespace TorbeDor.Workshop
{
    /// <summary>
    /// Owns one child AudioSource per character and plays one-shot clips at the foot position; the
    /// clip cache is static and shared.
    /// </summary>
    internal sealed class WorkshopMovementAudio
    {
        private const string ResourceFolder = "MovementAudio/";
        private enum Floor { Soil, Clay, Wood, Stone }
        /// <summary>
        /// Indexed by the Floor enum's integer value, so its order must match Soil, Clay, Wood,
        /// Stone; it also sets the array sizes in LoadSounds.
        /// </summary>
        private static readonly string[] FloorNames = { "soil", "clay", "wood", "stone" };
        /// <summary>
        /// One array of three variants per floor, indexed as steps[(int)floor][variant].
        /// </summary>
        private static AudioClip[][] steps;
        private static AudioClip[] landings;
        private static AudioClip[] crawls;
        private static AudioClip splash;
        private readonly Transform owner;
        private readonly AudioSource source;
        private readonly System.Random variation;
        /// <summary>
        /// Reused buffer for RaycastNonAlloc; hits beyond twelve are dropped.
        /// </summary>
        private readonly RaycastHit[] groundHits = new RaycastHit[12];
        /// <summary>
        /// Index of the variant played last, or -1 when there is none, so Next can avoid an
        /// immediate repeat; it is shared by step and crawl clips.
        /// </summary>
        private int lastVariant = -1;

        internal WorkshopMovementAudio(Transform owner)
        {
            this.owner = owner;
            // Seeding from the owner's entity id gives each owner its own variant sequence and
            // pitch.
            variation = new System.Random(owner.GetEntityId().GetHashCode());
            // The sound plays from a child object so Play can move it to the foot without moving
            // the owner.
            var output = new GameObject("Ayak sesi").transform;
            output.SetParent(owner, false);
            source = output.gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.volume = 0.16f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1.4f;
            source.maxDistance = 20f;
            // Fixed per instance at a value between 0.95 and 1.05.
            source.pitch = 0.95f + (float)variation.NextDouble() * 0.1f;
            // Called by every constructor, but the static cache returns early once it holds clips.
            LoadSounds();
        }

        internal void Reset()
        {
            // Clearing lastVariant lets the next pick use any variant again.
            source.Stop();
            lastVariant = -1;
        }

        /// <summary>
        /// Wet ground wins over crawling, and crawling wins over floor-based steps. Speeds under
        /// 0.2 play nothing. Example: speed 3.175 gives effort 0.5, volume 0.605; full sprint adds
        /// 0.09 for 0.695, full crouch scales that by 0.47 to about 0.327, and Play then applies
        /// its own local or remote factor.
        /// </summary>
        internal void Step(Vector3 point, float speed, float crouch, float crawl, float sprint, bool localPlayer,
            Collider surface = null, bool wet = false)
        {
            if (speed < 0.2f) return;
            float effort = Mathf.InverseLerp(0.65f, 5.7f, speed);
            if (wet)
            {
                Play(splash, point, Mathf.Lerp(0.31f, 0.61f, effort), localPlayer);
                return;
            }
            if (crawl >= 0.6f)
            {
                // Crawl volume follows its own slower speed range, 0.25 to 1.05, rather than
                // effort.
                Play(Next(crawls), point, Mathf.Lerp(0.26f, 0.36f, Mathf.InverseLerp(0.25f, 1.05f, speed)), localPlayer);
                return;
            }
            // A supplied collider skips the raycast; if none is found either way, ResolveFloor
            // falls back to Soil.
            var floor = ResolveFloor(surface ?? FindFloor(point));
            float volume = Mathf.Lerp(0.44f, 0.77f, effort) + sprint * 0.09f;
            volume *= Mathf.Lerp(1f, 0.47f, crouch);
            Play(Next(steps[(int)floor]), point, volume, localPlayer);
        }

        /// <summary>
        /// Fall speeds under 1.5 stay silent. Example: 4.3 maps to 0.5 on the 1.5–7.1 range, giving
        /// an impact volume of 0.69. Landing uses one clip per floor, so it does not go through
        /// Next or change lastVariant.
        /// </summary>
        internal void Land(Vector3 point, float fallSpeed, bool localPlayer, Collider surface = null, bool wet = false)
        {
            if (fallSpeed < 1.5f) return;
            var floor = ResolveFloor(surface ?? FindFloor(point));
            float impact = Mathf.Lerp(0.47f, 0.91f, Mathf.InverseLerp(1.5f, 7.1f, fallSpeed));
            Play(wet ? splash : landings[(int)floor], point, impact, localPlayer);
        }

        /// <summary>
        /// Soil gives 1 and Clay 0.22. Wood and Stone give 0, which is below the 0.09 cutoff in
        /// WorkshopMovementEffects, so those floors raise no dust.
        /// </summary>
        internal static float DustLevel(Collider surface)
        {
            switch (ResolveFloor(surface))
            {
                case Floor.Soil: return 1f;
                case Floor.Clay: return 0.22f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Casts from 0.26 above the point for 0.89, so it reaches 0.63 below the foot. Returns
        /// null when no hit qualifies.
        /// </summary>
        private Collider FindFloor(Vector3 point)
        {
            int count = Physics.RaycastNonAlloc(point + Vector3.up * 0.26f, Vector3.down,
                groundHits, 0.89f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            Collider best = null;
            float bestDistance = float.PositiveInfinity;
            // Non-alloc hits come in no set order, so the loop keeps the nearest qualifying hit
            // itself.
            for (int index = 0; index < count; index++)
            {
                var hit = groundHits[index];
                var candidate = hit.collider;
                // Skips surfaces steeper than a normal y of 0.54, character controllers, the
                // owner's own hierarchy and colliders on rigidbodies.
                if (hit.distance >= bestDistance || hit.normal.y < 0.54f
                    || candidate is CharacterController || candidate.transform.IsChildOf(owner)
                    || candidate.attachedRigidbody != null) continue;
                best = candidate;
                bestDistance = hit.distance;
            }
            return best;
        }

        /// <summary>
        /// The order of checks decides ties. Stone keywords in the collider name win first, then
        /// wood by name or material, then stone by material, then clay, with Soil as the default.
        /// </summary>
        private static Floor ResolveFloor(Collider surface)
        {
            // A null value makes the lifted comparison false, so a missing material name simply
            // matches nothing.
            bool Has(string value, string keyword) => value?.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
            if (surface == null) return Floor.Soil;
            string name = surface.name;
            var renderer = surface.GetComponent<Renderer>();
            var material = renderer != null ? renderer.sharedMaterial : null;
            string materialName = material != null ? material.name : null;
            if (Has(name, "eşik") || Has(name, "taş döşeme") || Has(name, "beton") || Has(name, "karo")
                || Has(name, "concrete")) return Floor.Stone;
            if (Has(name, "ahşap") || Has(name, "tahta") || Has(materialName, "ahşap")
                || Has(materialName, "tahta") || Has(materialName, "kavak") || Has(materialName, "wood")
                || Has(materialName, "timber")) return Floor.Wood;
            if (Has(materialName, "taş") || Has(materialName, "stone") || Has(materialName, "beton")) return Floor.Stone;
            if (Has(name, "döşeme") || Has(materialName, "kerpiç") || Has(materialName, "clay")) return Floor.Clay;
            return Floor.Soil;
        }

        private AudioClip Next(AudioClip[] variants)
        {
            // After a previous pick this draws from one fewer slot and then shifts past the last
            // index. Example: with three variants and lastVariant 1, Next(2) yields 0 or 1, and 1
            // becomes 2, so the result is 0 or 2.
            int value = variation.Next(lastVariant < 0 ? variants.Length : variants.Length - 1);
            if (value >= lastVariant && lastVariant >= 0) value++;
            lastVariant = value;
            return variants[value];
        }

        private void Play(AudioClip clip, Vector3 point, float volume, bool localPlayer)
        {
            // A null clip, such as one that failed to load, or a disabled source makes the call a
            // no-op.
            if (clip == null || !source.isActiveAndEnabled) return;
            source.transform.position = point + Vector3.up * 0.07f;
            // The local player's sound is only partly spatial and gets a lower priority number,
            // which Unity treats as more important, so it is less likely to be cut.
            source.spatialBlend = localPlayer ? 0.55f : 1f;
            source.priority = localPlayer ? 76 : 151;
            // Final volume is the caller's volume times 0.83 for the local player or 0.6 for
            // others, on top of the source's base volume of 0.16.
            source.PlayOneShot(clip, volume * (localPlayer ? 0.83f : 0.6f));
        }

        private static void LoadSounds()
        {
            // The cache counts as filled only when the first soil step clip exists, so a missing
            // clip leads to another load on the next construction.
            if (steps != null && steps[0][0] != null) return;
            // Every variant set is expected to have exactly three clips, suffixed _1 to _3.
            AudioClip[] LoadVariants(string name) => new[]
            {
                Resources.Load<AudioClip>(ResourceFolder + name + "_1"),
                Resources.Load<AudioClip>(ResourceFolder + name + "_2"),
                Resources.Load<AudioClip>(ResourceFolder + name + "_3")
            };
            steps = new AudioClip[FloorNames.Length][];
            landings = new AudioClip[FloorNames.Length];
            for (int index = 0; index < FloorNames.Length; index++)
            {
                steps[index] = LoadVariants("step_" + FloorNames[index]);
                landings[index] = Resources.Load<AudioClip>(ResourceFolder + "land_" + FloorNames[index]);
            }
            crawls = LoadVariants("crawl");
            splash = Resources.Load<AudioClip>(ResourceFolder + "step_water");
        }
    }

    /// <summary>
    /// Owns two world-space particle systems, dust and puddle rings. Each has emission turned off,
    /// so particles appear only through explicit Emit calls from Step, Land and Splash.
    /// </summary>
    internal sealed class WorkshopMovementEffects
    {
        private readonly ParticleSystem dust;
        private readonly ParticleSystem ripples;
        private readonly Material material;
        private readonly Material water;
        private readonly Texture2D sprite;
        private readonly Texture2D rippleSprite;
        /// <summary>
        /// A fixed seed gives every instance the same jitter sequence.
        /// </summary>
        private readonly System.Random variation = new System.Random(27487);

        internal WorkshopMovementEffects(Transform parent, Material particlePaint)
        {
            var dustObject = new GameObject("Adım ve iniş tozu");
            dustObject.transform.SetParent(parent, false);
            dust = dustObject.AddComponent<ParticleSystem>();
            // Stopped and cleared before its modules are set; Play at the end restarts it so that
            // manual emits are simulated.
            dust.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = dust.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // AlwaysSimulate keeps emitted dust moving even while the system is off screen.
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            main.maxParticles = 164;
            main.startRotation = new ParticleSystem.MinMaxCurve(-Mathf.PI, Mathf.PI);
            main.gravityModifier = 0.018f;
            var emission = dust.emission;
            emission.enabled = false;
            var shape = dust.shape;
            shape.enabled = false;
            var size = dust.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.7f, 1f, 1.85f));
            var color = dust.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.68f, 0f), new GradientAlphaKey(1f, 0.14f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            sprite = WorkshopProjectiles.SmokeSprite();
            sprite.wrapMode = TextureWrapMode.Clamp;
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
            // Without the URP particle shader, the material is copied from the supplied
            // particlePaint and the transparency setup below is skipped.
            material = shader != null ? new Material(shader) : new Material(particlePaint);
            material.name = "Ayakların kaldırdığı toprak";
            material.mainTexture = sprite;
            if (shader != null)
            {
                material.SetFloat("_Surface", 1f);
                material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                material.SetFloat("_ZWrite", 0f);
                material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.renderQueue = 3000;
            }
            var renderer = dustObject.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            dust.Play();

            rippleSprite = WaterRing();
            // Copying after the dust material is fully configured lets the ring material inherit
            // the same blend and queue settings; only the texture differs.
            water = new Material(material);
            water.name = "Suya basınca oluşan halka";
            water.mainTexture = rippleSprite;
            var ringObject = new GameObject("Su birikintisi temas halkaları");
            ringObject.transform.SetParent(parent, false);
            ripples = ringObject.AddComponent<ParticleSystem>();
            ripples.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            var ringMain = ripples.main;
            ringMain.playOnAwake = false;
            ringMain.loop = true;
            ringMain.simulationSpace = ParticleSystemSimulationSpace.World;
            ringMain.maxParticles = 30;
            ringMain.gravityModifier = 0f;
            var ringEmission = ripples.emission;
            ringEmission.enabled = false;
            var ringShape = ripples.shape;
            ringShape.enabled = false;
            var ringSize = ripples.sizeOverLifetime;
            ringSize.enabled = true;
            ringSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.25f, 1f, 1f));
            var ringColor = ripples.colorOverLifetime;
            ringColor.enabled = true;
            var ringGradient = new Gradient();
            ringGradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.3f, 0f), new GradientAlphaKey(0.85f, 0.17f), new GradientAlphaKey(0f, 1f) });
            ringColor.color = ringGradient;
            var waterRenderer = ringObject.GetComponent<ParticleSystemRenderer>();
            // Horizontal billboards lay the rings flat on the ground.
            waterRenderer.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            waterRenderer.sharedMaterial = water;
            waterRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            waterRenderer.receiveShadows = false;
            ripples.Play();
        }

        /// <summary>
        /// Builds two soft concentric rings by alpha. Pixel centres map to the range -1 to 1. The
        /// outer ring peaks at radius 0.77 with alpha 0.82 and fades out 1/18 away; the inner ring
        /// peaks at 0.64 with alpha 0.25 and fades out 1/25 away.
        /// </summary>
        private static Texture2D WaterRing()
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, true)
            {
                name = "İnce su halkası", wrapMode = TextureWrapMode.Clamp
            };
            var pixels = new Color32[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    var position = new Vector2((x + 0.5f) / 64f * 2f - 1f, (y + 0.5f) / 64f * 2f - 1f);
                    float radius = position.magnitude;
                    float outer = Mathf.Clamp01(1f - Mathf.Abs(radius - 0.77f) * 18f);
                    float inner = Mathf.Clamp01(1f - Mathf.Abs(radius - 0.64f) * 25f);
                    float alpha = outer * 0.82f + inner * 0.25f;
                    pixels[y * 64 + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
                }
            }
            texture.SetPixels32(pixels);
            // Mipmaps are generated, and the texture is then made non-readable, so its pixels
            // cannot be changed afterwards.
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// surfaceDust is expected in the 0–1 range that WorkshopMovementAudio.DustLevel returns;
        /// values are clamped. Example: full exertion on soil gives intensity 1 and 1 + round(3.25)
        /// = 4 puffs, while on clay (0.22) intensity is 0.22 and 2 puffs.
        /// </summary>
        internal void Step(Vector3 point, Vector3 normal, Vector3 movement, float exertion, float surfaceDust,
            Vector3 airflow)
        {
            exertion = Mathf.Clamp01(exertion);
            surfaceDust = Mathf.Clamp01(surfaceDust);
            if (exertion < 0.07f || surfaceDust < 0.09f) return;
            normal = SurfaceNormal(normal);
            var forward = SurfaceDirection(movement, normal);
            var side = Vector3.Cross(normal, forward);
            float intensity = Mathf.Lerp(0.22f, 1f, exertion) * surfaceDust;
            int count = 1 + Mathf.RoundToInt(intensity * 3.25f);
            var tint = DustColor(surfaceDust, Mathf.Lerp(0.115f, 0.35f, intensity));
            var drift = Vector3.ProjectOnPlane(airflow, normal) * 0.16f;
            for (int index = 0; index < count; index++)
            {
                float lateral = Between(-1f, 1f);
                // Puffs start slightly above the ground and behind the foot, spread sideways
                // within 0.063.
                var origin = point + normal * 0.042f + side * (lateral * 0.063f) - forward * Between(0.005f, 0.11f);
                // Sharing lateral with the origin makes each puff fly out on the side where it
                // started.
                var velocity = -forward * Between(0.18f, 0.42f) * Mathf.Lerp(0.62f, 1.8f, exertion)
                    + side * (lateral * 0.18f) + normal * Between(0.1f, 0.24f) + drift;
                float size = Between(0.09f, 0.16f) * Mathf.Lerp(0.6f, 1.46f, intensity);
                Emit(origin, velocity, size, Between(0.24f, 0.47f), tint);
            }
        }

        /// <summary>
        /// Impacts below 1.45 raise nothing. Example: 5.7 on soil gives strength 1 and 15 puffs; a
        /// weak clay landing gives round(5 × 0.22) = 1, which is raised to the minimum of 2.
        /// </summary>
        internal void Land(Vector3 point, Vector3 normal, Vector3 movement, float impactSpeed,
            float surfaceDust, Vector3 airflow)
        {
            surfaceDust = Mathf.Clamp01(surfaceDust);
            if (impactSpeed < 1.45f || surfaceDust < 0.09f) return;
            normal = SurfaceNormal(normal);
            var forward = SurfaceDirection(movement, normal);
            var side = Vector3.Cross(normal, forward);
            // Carry-over from the character's movement is capped at 0.47 so fast landings do not
            // fling the dust far.
            var drift = Vector3.ClampMagnitude(Vector3.ProjectOnPlane(movement, normal) * 0.11f, 0.47f)
                + Vector3.ProjectOnPlane(airflow, normal) * 0.15f;
            float strength = Mathf.InverseLerp(1.45f, 5.7f, impactSpeed);
            float start = Between(0f, Mathf.PI * 2f);
            int count = Mathf.Max(2, Mathf.RoundToInt(Mathf.Lerp(5f, 15f, strength) * surfaceDust));
            var tint = DustColor(surfaceDust, Mathf.Lerp(0.23f, 0.58f, strength) * surfaceDust);
            for (int index = 0; index < count; index++)
            {
                // Puffs are spread evenly around a ring from a random start angle, each jittered
                // by up to 0.23 of its slot.
                float angle = start + Mathf.PI * 2f * (index + Between(-0.23f, 0.23f)) / count;
                var direction = forward * Mathf.Cos(angle) + side * Mathf.Sin(angle);
                var origin = point + normal * 0.043f + direction * Between(0.055f, Mathf.Lerp(0.13f, 0.29f, strength));
                var velocity = drift + direction * Between(0.36f, 0.72f) * Mathf.Lerp(0.84f, 1.65f, strength)
                    + normal * Between(0.14f, 0.32f);
                Emit(origin, velocity, Between(0.14f, 0.23f) * Mathf.Lerp(0.75f, 1.38f, strength), Between(0.4f, 0.74f), tint);
            }
        }

        internal void Splash(Vector3 point, Vector3 normal, Vector3 movement, float strength)
        {
            normal = SurfaceNormal(normal);
            var forward = SurfaceDirection(movement, normal);
            var side = Vector3.Cross(normal, forward);
            strength = Mathf.Clamp01(strength);
            // The point is replaced by the position the call returns, after the directions have
            // already been taken from the original point; a ring is drawn only when the reported
            // puddle radius exceeds 0.085.
            WorkshopWetGround.TrySurface(point, out point, out float puddleRadius);
            if (puddleRadius > 0.085f)
            {
                ripples.Emit(new ParticleSystem.EmitParams
                {
                    position = point + Vector3.up * 0.019f,
                    velocity = Vector3.zero, startLifetime = Mathf.Lerp(0.33f, 0.59f, strength),
                    startSize = Mathf.Min(puddleRadius * 2f, Mathf.Lerp(0.225f, 0.63f, strength)),
                    startColor = new Color(0.7f, 0.86f, 0.87f, 0.54f)
                }, 1);
            }
            var tint = new Color(0.7f, 0.86f, 0.92f, Mathf.Lerp(0.31f, 0.58f, strength));
            // From 4 droplets at strength 0 to 11 at strength 1; droplets go through the dust
            // system with a blue tint.
            int count = 4 + Mathf.RoundToInt(strength * 7f);
            for (int index = 0; index < count; index++)
            {
                // Spray leans slightly forward and spreads mostly sideways.
                var spray = forward * Between(-0.25f, 0.31f) + side * Between(-0.72f, 0.72f);
                var rise = normal * Between(0.2f, 0.55f) * (1f + strength);
                Emit(point + normal * 0.022f + spray * 0.11f, spray + rise,
                    Between(0.022f, 0.062f), Between(0.13f, 0.27f), tint);
            }
        }

        internal void Clear()
        {
            // Removes live particles only; both systems keep playing for later emits.
            dust.Clear();
            ripples.Clear();
        }

        /// <summary>
        /// Destroys the objects and assets this instance holds, including the smoke sprite it got
        /// from WorkshopProjectiles; do not call Step, Land, Splash or Clear afterwards.
        /// </summary>
        internal void Release()
        {
            UnityEngine.Object.Destroy(dust.gameObject);
            UnityEngine.Object.Destroy(material);
            UnityEngine.Object.Destroy(sprite);
            UnityEngine.Object.Destroy(ripples.gameObject);
            UnityEngine.Object.Destroy(water);
            UnityEngine.Object.Destroy(rippleSprite);
        }

        private float Between(float minimum, float maximum) =>
            Mathf.Lerp(minimum, maximum, (float)variation.NextDouble());

        private void Emit(Vector3 point, Vector3 velocity, float size, float lifetime, Color tint)
        {
            dust.Emit(new ParticleSystem.EmitParams
            {
                position = point, velocity = velocity, startSize = size,
                startLifetime = lifetime, startColor = tint
            }, 1);
        }

        private static Vector3 SurfaceNormal(Vector3 normal)
        {
            // A near-zero normal falls back to world up.
            return normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
        }

        private static Vector3 SurfaceDirection(Vector3 movement, Vector3 normal)
        {
            // Movement is flattened onto the surface; when it is nearly zero, world forward
            // projected onto the surface is used instead so side vectors stay defined.
            var direction = Vector3.ProjectOnPlane(movement, normal);
            return direction.sqrMagnitude > 0.0001f
                ? direction.normalized : Vector3.ProjectOnPlane(Vector3.forward, normal).normalized;
        }

        private static Color DustColor(float soil, float opacity)
        {
            // Blends from a grey tone toward a warmer tone as soil rises; opacity is set
            // separately.
            var color = Color.Lerp(new Color(0.68f, 0.64f, 0.54f), new Color(0.79f, 0.67f, 0.49f), soil);
            color.a = opacity;
            return color;
        }
    }
}
