/*
 * Launches and simulates bullets, shotgun pellets, rockets, slingshot stones and thrown slippers
 * as plain GameObjects that are moved by hand, not by rigidbodies. Fire, FireShotgun, FireStone
 * and ThrowSlipper build a visual and add a record to the active list. Tick must then run every
 * frame: it integrates motion, sphere-casts each step, and on a hit calls Hit, which damages cut
 * targets (through the saw when one is given), pushes rigidbodies, applies splash and spawns
 * particles. Fading visuals and short-lived effects share a transient list so Cancel can clear
 * them. Gravity and rocket speed use one of two models, chosen by whether a wind object was
 * supplied.
 */
namespace TorbeDor.Workshop
{
    using System.Collections.Generic;
    using UnityEngine;

    internal sealed class WorkshopProjectiles
    {
        /// <summary>
        /// Per-shot flight state. Position and Velocity are advanced by Tick. Age drives the 2.6 s
        /// expiry and the slipper spin.
        /// </summary>
        private sealed class Projectile
        {
            public readonly GameObject Visual;
            public readonly bool Rocket;
            public readonly bool Slipper;
            public readonly float Damage;
            public readonly string WeaponName;
            public readonly ParticleSystem Smoke;
            /// <summary>
            /// The normalized launch velocity. When wind is present, rocket thrust keeps pushing
            /// along this fixed direction instead of along the current velocity.
            /// </summary>
            public readonly Vector3 LaunchDirection;
            public Vector3 Position;
            public Vector3 Velocity;
            public float Age;
            /// <summary>
            /// Distance left along the path before the next rocket smoke puff. Puffs are spaced
            /// every 0.23 units, so the first one falls 0.23 units after launch.
            /// </summary>
            public float ToNextPuff = 0.23f;
            public Projectile(GameObject visual, Vector3 position, Vector3 velocity, bool rocket, ParticleSystem smoke, float damage, string weaponName, bool slipper = false)
            {
                // A null weapon name is replaced by a default chosen by rocket or not, so onImpact
                // always receives a non-null name.
                Visual = visual; Position = position; Velocity = velocity; LaunchDirection = velocity.normalized; Rocket = rocket; Slipper = slipper; Damage = damage; WeaponName = weaponName ?? (rocket ? "Bazuka" : "Mermi"); Smoke = smoke;
            }
        }

        private readonly Material material;
        private readonly Material muzzleFire;
        private readonly Material smokeMaterial;
        private readonly Texture2D smokeTexture;
        private readonly WorkshopComic comic;
        private readonly WorkshopArenaWind wind;
        private readonly List<Projectile> active = new List<Projectile>();
        private readonly RaycastHit[] contacts = new RaycastHit[16];
        private readonly List<GameObject> transient = new List<GameObject>();
        private readonly Material bulletMaterial;
        private readonly Material rocketMaterial;
        private readonly Mesh bulletMesh;
        private readonly Mesh rocketMesh;
        private readonly Transform wielder;
        private readonly AudioSource audio;
        private readonly AudioClip rifleSound;
        private readonly AudioClip rocketSound;
        private readonly AudioClip impactSound;
        private readonly AudioClip reloadSound;
        private readonly WorkshopWeaponAudio spatialAudio;
        private static readonly Color Brass = new Color(1f, 0.71f, 0.25f);
        private static readonly Color Hot = new Color(1f, 0.39f, 0.13f);
        private static readonly Color SlipperFlash = new Color(0.95f, 0.51f, 0.77f);
        private const float SlipperSpeed = 17f;
        private const float StoneSpeed = 23f;
        private const float RocketThrust = 12f;
        /// <summary>
        /// Without spatialAudio, a partly spatial AudioSource is added to the owner and four clips
        /// are synthesized. With spatialAudio, audio and all four clips stay null, which is why
        /// ReloadClick, Cancel and Hit check for it.
        /// </summary>
        public WorkshopProjectiles(Transform owner, Mesh bulletMesh, Mesh rocketMesh, Material bulletMaterial, Material rocketMaterial, Material material, Material muzzleFire, WorkshopComic comic, WorkshopArenaWind wind = null, WorkshopWeaponAudio spatialAudio = null)
        {
            wielder = owner; this.material = material; this.muzzleFire = muzzleFire; this.bulletMesh = bulletMesh; this.rocketMesh = rocketMesh; this.bulletMaterial = bulletMaterial; this.rocketMaterial = rocketMaterial; this.comic = comic; this.wind = wind; this.spatialAudio = spatialAudio;
            smokeTexture = SmokeSprite();
            // Copies the base material and assigns the generated smoke sprite. Release destroys
            // this copy and the texture, since this instance created them.
            Material smoke = new Material(material); smoke.name = "Roket dumanı"; smoke.mainTexture = smokeTexture; smokeMaterial = smoke;
            if (spatialAudio == null)
            {
                audio = owner.gameObject.AddComponent<AudioSource>(); audio.playOnAwake = false; audio.spatialBlend = 0.35f;
                rifleSound = Sound("Atış", 0.085f, 108f, 0.69f); rocketSound = Sound("Roket çıkışı", 0.24f, 54f, 0.56f); impactSound = Sound("Roket çarpması", 0.38f, 40f, 0.78f); reloadSound = Sound("Şarjör sesi", 0.075f, 392f, 0.44f);
            }
        }

        /// <summary>
        /// Each call adds exactly one projectile. A secondary shot returns right after being
        /// queued, so it gets no launch smoke, comic pop, flash, light or sound; FireShotgun relies
        /// on this to play those once per blast.
        /// </summary>
        public void Fire(Vector3 origin, Vector3 direction, bool rocket, float damage = 0f, ArmoryTool? style = null, string weaponName = null, bool secondary = false)
        {
            Color flashColor = rocket ? Hot : Brass;
            GameObject projectile = new GameObject(rocket ? "Atölye roketi" : "Atölye mermisi");
            projectile.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(direction));
            projectile.AddComponent<MeshFilter>().sharedMesh = rocket ? rocketMesh : bulletMesh;
            Renderer renderer = projectile.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = rocket ? rocketMaterial : bulletMaterial; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            TrailRenderer trail = projectile.AddComponent<TrailRenderer>(); trail.sharedMaterial = material; trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; trail.time = rocket ? 0.96f : 0.062f; trail.minVertexDistance = 0.04f; trail.startWidth = rocket ? 0.08f : 0.021f; trail.endWidth = rocket ? 0.16f : 0.004f; trail.startColor = rocket ? new Color(0.98f, 0.82f, 0.67f, 0.80f) : Brass; trail.endColor = rocket ? new Color(0.49f, 0.48f, 0.46f, 0f) : new Color(1f, 0.80f, 0.40f, 0f);
            float speed = LaunchSpeed(rocket);
            // Rockets get a world-space smoke emitter as a child of the visual. SmokePuff and
            // LeaveSmoke only run for rockets, so other kinds never touch the null Smoke field.
            active.Add(new Projectile(projectile, origin, direction * speed, rocket, rocket ? AttachSmoke(projectile.transform) : null, damage, weaponName, false));
            if (secondary) return;
            if (rocket) { SmokePuff(active[active.Count - 1], origin, direction); comic.Pop("FİŞŞ!", origin + Vector3.up * 0.49f, WorkshopComic.Lemon, false); }
            Vector3 flash = origin + direction * 0.08f;
            Emit("Namlu alevi", flash, direction, flashColor, rocket ? 0.53f : 0.30f, 0.12f, 0f, rocket ? 7 : 4, 1.55f, 0.49f, muzzleFire);
            // The light comes from Transient so Cancel can remove it before its 0.063 s
            // self-destroy runs out.
            GameObject light = Transient("Namlu ışığı"); Light flashLight = light.AddComponent<Light>(); flashLight.transform.position = flash; flashLight.color = new Color(1f, 0.57f, 0.25f); flashLight.intensity = rocket ? 9.2f : 4.8f; flashLight.range = rocket ? 1.8f : 1.2f; Object.Destroy(flashLight.gameObject, 0.063f);
            if (spatialAudio != null) spatialAudio.Shot(style ?? (rocket ? ArmoryTool.Launcher : ArmoryTool.Blaster), origin);
            else audio.PlayOneShot(rocket ? rocketSound : rifleSound, rocket ? 0.73f : 0.44f);
        }

        /// <summary>
        /// Fires five pellets, each with a fifth of the damage; for example, 10 damage gives 2 per
        /// pellet. Pellet 0 flies straight and carries the flash and sound. The other four are
        /// marked secondary and scattered.
        /// </summary>
        internal void FireShotgun(Vector3 origin, Vector3 direction, float damage, ArmoryTool style, string label)
        {
            Quaternion rotation = Quaternion.LookRotation(direction);
            for (int pellet = 0; pellet < 5; pellet++)
            {
                Vector2 scatter = pellet == 0 ? Vector2.zero : Random.insideUnitCircle * 0.054f;
                // The scatter lies in the plane perpendicular to direction, because rotation maps
                // local x/y onto it. A radius of at most 0.054 around a unit direction gives a
                // cone of about 3 degrees.
                Vector3 shot = (direction + rotation * new Vector3(scatter.x, scatter.y, 0f)).normalized;
                Fire(origin, shot, false, damage / 5f, style, label, pellet != 0);
            }
        }
        /// <summary>
        /// Object.Destroy only takes effect at the end of the frame, so the primitive's collider is
        /// disabled first. This keeps the stone's own sphere out of this frame's sphere casts.
        /// Stones have no trail, so Retire destroys them immediately.
        /// </summary>
        internal void FireStone(Vector3 origin, Vector3 direction, float damage, string label)
        { GameObject stone = GameObject.CreatePrimitive(PrimitiveType.Sphere); stone.name = "Sapan taşı"; stone.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(direction)); stone.transform.localScale = new Vector3(0.064f,0.049f,0.069f); Collider c = stone.GetComponent<Collider>(); c.enabled = false; Object.Destroy(c); stone.GetComponent<MeshRenderer>().sharedMaterial = material; active.Add(new Projectile(stone, origin, direction * StoneSpeed, false, null, damage, label, false)); spatialAudio?.Slipper(origin); }
        internal void ThrowSlipper(Vector3 origin, Vector3 direction, float damage, Color32 tint)
        {
            // Slippers fly like bullets but are flagged Slipper. Hit then treats them as
            // explosions, with splash damage and the pink effects, and they use the widest
            // sphere-cast radius.
            GameObject slipper = WorkshopSignatureEquipment.CreateSlipperVisual(null, tint);
            slipper.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(direction));
            TrailRenderer trail = slipper.AddComponent<TrailRenderer>(); trail.sharedMaterial = material; trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; trail.time = .30f; trail.minVertexDistance = .04f; trail.startWidth = .12f; trail.endWidth = .02f; trail.startColor = SlipperFlash; trail.endColor = new Color(1f, .64f, .86f, 0f);
            active.Add(new Projectile(slipper, origin, direction * SlipperSpeed, false, null, damage, "Uçan terlik", true));
            spatialAudio?.Slipper(origin);
            comic.Pop("VİYY!", origin + Vector3.up * .35f, SlipperFlash, spatialAudio == null);
        }
        /// <summary>
        /// Returns a point to aim at so that, under the gravity model Tick uses, the shot lands on
        /// target. Flight time is refined three times from a straight-line guess. Rocket time
        /// solves d = s t + 6 t², matching RocketThrust of 12: for s = 16.5 and d = 10, t = 20 /
        /// (16.5 + 22.63) ≈ 0.51 s.
        /// </summary>
        internal Vector3 AimAboveDrop(Vector3 origin, Vector3 target, bool rocket, bool slipper = false, bool stone = false)
        {
            float speed = slipper ? SlipperSpeed : stone ? StoneSpeed : LaunchSpeed(rocket); Vector3 delta = target - origin; Vector3 gravity = wind == null ? Vector3.down * (rocket ? 0.52f : 2.35f) : Physics.gravity; float time = delta.magnitude / speed;
            for (int i = 0; i < 3; i++) { float distance = (delta - gravity * (0.5f * time * time)).magnitude; time = rocket ? 2f * distance / (speed + Mathf.Sqrt(speed * speed + 24f * distance)) : distance / speed; }
            // The aim point is raised by the expected drop under the gravity Tick applies. With
            // gravity (0, -9.81, 0) and t = 0.5 s it sits 1.23 units above the target.
            return target - gravity * (0.5f * time * time);
        }

        /// <summary>
        /// Bullets fly at 31. Rockets start slower and rely on thrust to gain speed; with wind they
        /// start at 16.5 because they also have to fight full Physics.gravity.
        /// </summary>
        private float LaunchSpeed(bool rocket)
        {
            if (!rocket) return 31f;
            return wind == null ? 9f : 16.5f;
        }

        /// <summary>
        /// Runs once per frame. It walks the list backwards so that RemoveAt(i) does not skip the
        /// next entry. A projectile ends either on its first hit, which also calls onImpact with
        /// its damage and weapon name, or silently after 2.6 s.
        /// </summary>
        public void Tick(WorkshopSaw saw, float dt, System.Action<Collider, Vector3, Vector3, float, string> onImpact = null)
        {
            for (int i = active.Count - 1; i >= 0; i--)
            {
                Projectile projectile = active[i]; projectile.Age += dt;
                // Without wind, a weak custom gravity is used (0.52 for rockets, 2.35 otherwise);
                // with wind, the scene's Physics.gravity applies. Rocket thrust is added on top as
                // an acceleration.
                Vector3 gravity = wind == null ? Vector3.down * (projectile.Rocket ? 0.52f : 2.35f) : Physics.gravity;
                if (projectile.Rocket) gravity += (wind == null ? projectile.Velocity.normalized : projectile.LaunchDirection) * RocketThrust;
                // The exact displacement under constant acceleration over dt, computed from the
                // velocity before this frame's update. The sweep therefore follows the real arc
                // segment.
                Vector3 step = (projectile.Velocity + gravity * (0.5f * dt)) * dt;
                float distance = step.magnitude;
                RaycastHit hit; if (distance > 0f && FirstHit(projectile, step / distance, distance, out hit))
                {
                    LeaveSmoke(projectile, step / distance, hit.distance); Vector3 direction = projectile.Velocity.normalized;
                    // A hit distance near zero means the sphere already overlapped the collider
                    // when the sweep started. For that case a contact point is rebuilt with
                    // ClosestPoint, which only supports these collider types, with the
                    // projectile's position as the fallback. The normal is set to face back along
                    // the flight.
                    if (hit.distance <= 0.001f) {hit.point = (hit.collider is BoxCollider || hit.collider is SphereCollider || hit.collider is CapsuleCollider || hit.collider is MeshCollider mesh && mesh.convex) ? hit.collider.ClosestPoint(projectile.Position) : projectile.Position; hit.normal = -direction;}
                    active.RemoveAt(i);
                    // Rockets and slippers count as explosions. The slipper flag is passed
                    // separately so Hit can pick the slipper effects.
                    Retire(projectile); Hit(saw, projectile.Rocket || projectile.Slipper, projectile.Slipper, hit, direction);
                    if (onImpact != null) onImpact(hit.collider, hit.point, direction, projectile.Damage, projectile.WeaponName);
                    continue;
                }
                if (distance > 0.0001f) LeaveSmoke(projectile, step / distance, distance);
                projectile.Position += step; projectile.Velocity += gravity * dt;
                Quaternion rotation = Quaternion.LookRotation(projectile.Velocity);
                // Slippers tumble at a rate tied to Age, so the spin does not depend on the frame
                // rate.
                if (projectile.Slipper) rotation *= Quaternion.Euler(projectile.Age * 690f, 0f, projectile.Age * 340f);
                projectile.Visual.transform.SetPositionAndRotation(projectile.Position, rotation);
                if (projectile.Age > 2.6f) { active.RemoveAt(i); Retire(projectile); }
            }
        }

        /// <summary>
        /// Sweeps a sphere sized to the projectile (0.092 slipper, 0.044 rocket, 0.013 otherwise),
        /// ignoring triggers, and keeps the nearest contact. Any collider under the wielder is
        /// ignored so shots never hit their shooter. At most 16 contacts fit in the shared buffer.
        /// </summary>
        private bool FirstHit(Projectile shot, Vector3 direction, float length, out RaycastHit nearest)
        {
            int count = Physics.SphereCastNonAlloc(shot.Position, shot.Slipper ? 0.092f : (shot.Rocket ? 0.044f : 0.013f), direction, contacts, length, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            nearest = new RaycastHit(); float best = float.PositiveInfinity;
            for (int i = 0; i < count; i++) if (contacts[i].distance < best && !contacts[i].collider.transform.IsChildOf(wielder)) { nearest = contacts[i]; best = contacts[i].distance; }
            return best < float.PositiveInfinity;
        }

        /// <summary>
        /// Removes everything at once: live projectiles, fading trails, flashes and particle
        /// effects. Effects are deactivated first so they disappear this frame, even though their
        /// destruction is deferred.
        /// </summary>
        public void Cancel()
        {
            foreach (Projectile projectile in active) Object.Destroy(projectile.Visual);
            active.Clear();
            foreach (GameObject effect in transient) if (effect != null) { effect.SetActive(false); Object.Destroy(effect); }
            transient.Clear();
            if (audio != null) audio.Stop();
        }

        public void Release()
        {
            // Release cancels first, then destroys the sound source, clips, material and texture
            // this instance created.
            Cancel();
            Object.Destroy(audio); Object.Destroy(rifleSound); Object.Destroy(rocketSound); Object.Destroy(impactSound); Object.Destroy(reloadSound);
            Object.Destroy(smokeMaterial); Object.Destroy(smokeTexture);
        }

        /// <summary>
        /// Plays only with the built-in audio source. When spatialAudio is in use, nothing is
        /// heard.
        /// </summary>
        public void ReloadClick() { if (audio != null) audio.PlayOneShot(reloadSound, 0.58f); }
        /// <summary>
        /// Visuals without a trail, such as stones, are destroyed at once. Trailed visuals are
        /// hidden and stop emitting but stay alive, so the trail and any rocket smoke can fade out.
        /// Rockets stay for 1.6 s, long enough for smoke particles that live up to 1.48 s; other
        /// trails stay for their own trail time.
        /// </summary>
        private void Retire(Projectile projectile)
        {
            if (!projectile.Visual.TryGetComponent(out TrailRenderer trail)) { projectile.Visual.SetActive(false); Object.Destroy(projectile.Visual); return; }
            foreach (MeshRenderer projectilePaint in projectile.Visual.GetComponentsInChildren<MeshRenderer>())
                projectilePaint.enabled = false;
            trail.emitting = false;
            transient.Add(projectile.Visual); Object.Destroy(projectile.Visual, projectile.Rocket ? 1.6f : trail.time);
        }

        /// <summary>
        /// Drops puffs at fixed distance intervals, not per frame. With ToNextPuff = 0.1 and a
        /// 0.5-unit step, puffs land at 0.1 and 0.33, and 0.06 carries over to the next step.
        /// </summary>
        private void LeaveSmoke(Projectile projectile, Vector3 direction, float distance)
        { if (!projectile.Rocket) return; for (; projectile.ToNextPuff <= distance; projectile.ToNextPuff += 0.23f) SmokePuff(projectile, projectile.Position + direction * projectile.ToNextPuff, direction); projectile.ToNextPuff -= distance; }
        private void SmokePuff(Projectile projectile, Vector3 point, Vector3 direction)
        {
            Vector3 windVelocity = wind == null ? Vector3.zero : wind.Sample(point) * 0.64f;
            // The particle starts 0.17 units behind the point and drifts backwards and upwards
            // with random jitter, plus 64% of the local wind.
            projectile.Smoke.Emit(new ParticleSystem.EmitParams { position = point - direction * 0.17f, velocity = -direction * 0.31f + Vector3.up * 0.27f + Random.insideUnitSphere * 0.13f + windVelocity }, 1);
        }

        /// <summary>
        /// The system has emission and shape turned off, so it only shows particles sent by
        /// SmokePuff. World simulation space leaves each puff where it was emitted while the rocket
        /// moves on.
        /// </summary>
        private ParticleSystem AttachSmoke(Transform parent)
        {
            GameObject smoke = new GameObject("Roketin duman izi"); smoke.transform.SetParent(parent, false);
            ParticleSystem system = smoke.AddComponent<ParticleSystem>(); var main = system.main;
            main.loop = true; main.simulationSpace = ParticleSystemSimulationSpace.World; main.startLifetime = new ParticleSystem.MinMaxCurve(0.94f,1.48f); main.startSize = new ParticleSystem.MinMaxCurve(0.23f,0.33f); main.startColor = new ParticleSystem.MinMaxGradient(new Color(.77f,.76f,.72f,.87f),new Color(.94f,.92f,.85f,.81f)); main.startRotation = new ParticleSystem.MinMaxCurve(-Mathf.PI,Mathf.PI); main.maxParticles = 190;
            var emission = system.emission; emission.enabled = false; var shape = system.shape; shape.enabled = false;
            var size = system.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1.8f, AnimationCurve.EaseInOut(0,.5f,1,1));
            var color = system.colorOverLifetime; color.enabled = true; Gradient fade = new Gradient(); fade.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(new Color(.69f,.68f,.65f),1)}, new[]{new GradientAlphaKey(.88f,0),new GradientAlphaKey(.74f,.29f),new GradientAlphaKey(0,1)}); color.color = fade;
            Renderer paint = system.GetComponent<ParticleSystemRenderer>(); paint.sharedMaterial = smokeMaterial; paint.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return system;
        }

        /// <summary>
        /// Builds a 72×72 soft cloud out of five overlapping round blobs. Each pixel is mapped to
        /// the range -1..1, and its alpha is the strongest blob falloff: fully opaque within 0.22
        /// of a blob center, fading to zero at 0.66. Brightness rises from 0.82 toward the top.
        /// Apply(false, true) uploads the texture and drops the CPU copy.
        /// </summary>
        internal static Texture2D SmokeSprite()
        {
            const int size = 72; Texture2D result = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Yumuşak duman bulutu" };
            Color[] pixels = new Color[size * size];
            Vector2[] blobs = {new Vector2(-.26f,.2f), new Vector2(.21f,.24f), new Vector2(.27f,-.23f), new Vector2(-.26f,-.25f), Vector2.zero};
            for (int i = 0; i < pixels.Length; i++)
            {
                Vector2 p = new Vector2(((i % size) + .5f) * 2f / size - 1f, ((i / size) + .5f) * 2f / size - 1f);
                float density = 0f; foreach (Vector2 blob in blobs) density = Mathf.Max(density, 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.22f, .66f, (p - blob).magnitude)));
                float light = .82f + .18f * Mathf.Clamp01(p.y + .35f); pixels[i] = new Color(light, light, light, density);
            }
            result.SetPixels(pixels); result.Apply(false, true); return result;
        }
        /// <summary>
        /// Applies the impact, then spawns effects. The point is pushed 0.024 units off the surface
        /// so particles are not buried in it. A cut target is routed through the saw when one is
        /// given. Without a target, a non-kinematic rigidbody gets an impulse, which is much
        /// stronger for explosions.
        /// </summary>
        private void Hit(WorkshopSaw saw, bool explosion, bool slipper, RaycastHit hit, Vector3 incoming)
        {
            Vector3 impactPoint = hit.point + hit.normal * 0.024f; WorkshopCutTarget target = hit.collider.GetComponentInParent<WorkshopCutTarget>();
            Vector3 force = incoming * (explosion ? 3.1f : 0.48f) + Vector3.up * (explosion ? 0.94f : 0.055f);
            if (target != null) { if (saw != null) saw.ProjectileImpact(target, explosion ? 1.65f : 0.21f, hit.point, force, explosion); else target.ReceiveImpact(explosion ? 1.65f : 0.21f, hit.point, force, explosion); }
            else if (hit.rigidbody != null && !hit.rigidbody.isKinematic) hit.rigidbody.AddForceAtPosition(force, hit.point, ForceMode.Impulse);
            if (explosion)
            {
                // Splash within 1.12 units. The set, seeded with the direct target, makes sure
                // each cut target is hurt once. A region is skipped when a line to its closest
                // point is blocked by a collider belonging to something else. Survivors take 0.43
                // and are pushed outward and slightly upward.
                HashSet<WorkshopCutTarget> hurt = new HashSet<WorkshopCutTarget> { target }; foreach (Collider nearby in Physics.OverlapSphere(impactPoint, 1.12f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) { WorkshopCutTarget region = nearby.GetComponentInParent<WorkshopCutTarget>(); if (region == null || hurt.Contains(region)) continue; if (Physics.Linecast(impactPoint, nearby.ClosestPoint(impactPoint), out RaycastHit wall, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) && wall.collider.GetComponentInParent<WorkshopCutTarget>() != region) continue; hurt.Add(region); Vector3 splash = (nearby.bounds.center - impactPoint).normalized * 1.75f + Vector3.up * 0.42f; if (saw != null) saw.ProjectileImpact(region, 0.43f, nearby.ClosestPoint(impactPoint), splash, true); else region.ReceiveImpact(0.43f, nearby.ClosestPoint(impactPoint), splash, true); }
                if (spatialAudio == null) audio.PlayOneShot(impactSound, 0.66f);
                comic.Pop(slipper ? "ŞLAP!" : "GÜM!", impactPoint + Vector3.up * 0.57f, slipper ? SlipperFlash : WorkshopComic.Coral, slipper && spatialAudio == null);
            }
            spatialAudio?.Impact(impactPoint, explosion, slipper);
            // Every impact gets a burst of sparks. Explosions use larger, longer-lived particles
            // with more count and spread, and a second fireball burst follows below.
            Emit(slipper ? "Terlik çarpma efekti" : explosion ? "Roket çarpma efekti" : "Mermi çarpma efekti", impactPoint, hit.normal, slipper ? SlipperFlash : explosion ? Hot : Brass, explosion ? 0.15f : 0.045f, explosion ? 0.43f : 0.23f, explosion ? 0.27f : 0.68f, explosion ? 28 : 7, explosion ? 1.35f : 0.9f, explosion ? 4.8f : 2.7f, muzzleFire);
            if (explosion) Emit(slipper ? "Terlik yıldızları" : "Roket alev topu", impactPoint, hit.normal, slipper ? SlipperFlash : Hot, 0.69f, 0.32f, 0f, 12, 0.85f, 1.57f, muzzleFire);
        }

        /// <summary>
        /// Creates a one-shot particle burst. All count particles are emitted at once from center
        /// along forward, with random spread. Lifetime varies between 48% and 100% of the given
        /// value and size between 35% and 100%. The object is destroyed 0.18 s after the longest
        /// lifetime.
        /// </summary>
        private void Emit(string label, Vector3 center, Vector3 forward, Color color, float size, float lifetime, float gravity, int count, float force, float scatter, Material paint)
        {
            GameObject effect = Transient(label); effect.transform.position = center;
            ParticleSystem system = effect.AddComponent<ParticleSystem>(); var main = system.main;
            main.loop = false; main.simulationSpace = ParticleSystemSimulationSpace.World; main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * .48f, lifetime); main.startSize = new ParticleSystem.MinMaxCurve(size * .35f, size); main.gravityModifier = gravity; main.startColor = color;
            var emission = system.emission; emission.enabled = false; var shape = system.shape; shape.enabled = false;
            Renderer renderer = system.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = paint; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var colorOverLifetime = system.colorOverLifetime; colorOverLifetime.enabled = true; Gradient fade = new Gradient(); fade.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(color, 0.25f) }, new[] { new GradientAlphaKey(1,0), new GradientAlphaKey(0,1) });
            colorOverLifetime.color = fade;
            system.Play();
            for (int i = 0; i < count; i++) system.Emit(new ParticleSystem.EmitParams { position = center, velocity = forward * force + Random.insideUnitSphere * scatter }, 1);
            Object.Destroy(effect, lifetime + 0.18f);
        }

        /// <summary>
        /// Before adding a new object, entries already destroyed are pruned (they compare equal to
        /// null in Unity), so the list stays small.
        /// </summary>
        private GameObject Transient(string name) { transient.RemoveAll(effect => effect == null); GameObject result = new GameObject(name); transient.Add(result); return result; }

        /// <summary>
        /// Synthesizes a mono 22050 Hz clip: 0.085 s gives ceil(1874.25) = 1875 samples. A sine
        /// whose phase term shrinks by up to 37% is blended with noise by noiseMix, ramped in over
        /// 18 samples and decayed exponentially. The fixed seed makes every clip the same on each
        /// run.
        /// </summary>
        private static AudioClip Sound(string name, float duration, float pitch, float noiseMix)
        {
            float[] data = new float[Mathf.CeilToInt(duration * 22050)]; System.Random random = new System.Random(19);
            for (int i = 0; i < data.Length; i++)
            {
                float time = i / 22050f, t = time / duration; float attack = Mathf.Min(1f, i / 18f), decay = Mathf.Exp(-t * 7f);
                float sweep = Mathf.Sin(Mathf.PI * 2f * pitch * time * (1f - t * 0.37f)); float noise = (float)random.NextDouble() * 2f - 1f;
                data[i] = attack * decay * Mathf.Lerp(sweep, noise, noiseMix) * 0.78f;
            }
            AudioClip clip = AudioClip.Create(name, data.Length, 1, 22050, false); clip.SetData(data, 0); return clip;
        }
    }
}
