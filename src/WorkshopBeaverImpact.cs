/*
 * Owns the procedural hit effects for one owner: blood and dust particle bursts, floor stains, and
 * three synthesized impact sounds, all created under a root object in the owner's scene. Slice
 * emits blood drops tagged with their own seeds. UpdateDrops raycasts each tracked drop's movement
 * since its previous call and kills drops that cross an acceptable floor, sometimes leaving a
 * stain. Land puffs dust and stains the floor under the torso. Clear resets the visible state so
 * the effects can be reused, while Release also destroys the generated assets and the root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TorbeDor.Workshop
{
    internal sealed class WorkshopBeaverImpact
    {
        /// <summary>
        /// DropLimit caps both particle systems and sizes the particle buffer; StainLimit caps live
        /// stains, with the oldest removed first.
        /// </summary>
        private const int DropLimit = 60, StainLimit = 56;
        private readonly Transform root;
        private readonly ParticleSystem blood, dust;
        private readonly Material bloodPaint, dustPaint, stainPaint;
        private readonly AudioSource audio;
        private readonly AudioClip hitSound, groundSound, toolSound;
        /// <summary>
        /// Incremented for each blood drop and used as its randomSeed, which doubles as the drop's
        /// key in the position dictionaries; the first id is 1.
        /// </summary>
        private uint nextSeed;
        private readonly Queue<MeshFilter> stains = new(StainLimit);
        /// <summary>
        /// Counts every stain made so far, to cycle their height offset; Clear does not reset it.
        /// </summary>
        private int stainCount;
        private readonly ParticleSystem.Particle[] droplets = new ParticleSystem.Particle[DropLimit];
        private readonly RaycastHit[] landingHits = new RaycastHit[16];
        /// <summary>
        /// These two dictionaries are swapped after each UpdateDrops, so the old map is reused as
        /// the next call's scratch space without allocating.
        /// </summary>
        private Dictionary<uint, Vector3> lastPositions = new(DropLimit), survivingDrops
            = new(DropLimit);

        internal WorkshopBeaverImpact(Transform owner)
        {
            root = new GameObject(owner.name + " · Darbe efektleri").transform;
            // The root is moved into the owner's scene rather than parented to the owner, so
            // effects do not follow the owner's transform.
            SceneManager.MoveGameObjectToScene(root.gameObject, owner.gameObject.scene);
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            bloodPaint = Paint(shader, "Kızıl damla", new(.63f, .014f, .026f), .62f);
            stainPaint = Paint(shader, "Kan lekesi", new(.3f, .01f, .017f), .24f);
            dustPaint = Paint(shader, "Zemin tozu", new(.57f, .47f, .35f), .02f);
            // A temporary primitive supplies the built-in sphere mesh for the mesh particles; the
            // sphere object is hidden and destroyed while its shared mesh stays in use.
            var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var mesh = sphere.GetComponent<MeshFilter>().sharedMesh;
            sphere.SetActive(false);
            UnityEngine.Object.Destroy(sphere);
            blood = Burst("Kan damlaları", mesh, bloodPaint, .023f, .057f, 1.02f, 1.38f, 1.12f);
            dust = Burst("Düşme tozu", mesh, dustPaint, .044f, .141f, .19f, .4f, .27f);
            var soundObject = new GameObject("Darbe sesi");
            soundObject.transform.SetParent(root, false);
            audio = soundObject.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.spatialBlend = .64f;
            hitSound = Thump("Kunduz isabeti", .13f, 124f, .64f);
            groundSound = Thump("Kunduz yere düşüş", .36f, 72f, .43f);
            toolSound = Thump("Hızarın zemine çarpması", .25f, 237f, .38f);
        }

        internal void Slice(Vector3 contact, Vector3 direction, bool fatal)
        {
            // Flattens the hit direction; a purely vertical direction normalizes to zero, leaving
            // only the spread and upward parts of the velocity.
            var horizontal = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            blood.Play();
            int count = fatal ? 25 : 14;
            for (int i = 0; i < count; i++)
            {
                var spread = UnityEngine.Random.insideUnitSphere;
                var position = contact + spread * .055f;
                // Registering the start position here is what makes UpdateDrops trace this drop;
                // particles without an entry are never raycast.
                uint id = ++nextSeed;
                lastPositions[id] = position;
                blood.Emit(new ParticleSystem.EmitParams
                {
                    randomSeed = id,
                    position = position,
                    velocity = horizontal * UnityEngine.Random.Range(.65f, 2.65f) + spread * 1.55f
                        + Vector3.up * UnityEngine.Random.Range(.72f, 2.2f),
                },1);
            }
            audio.transform.position = contact;
            audio.PlayOneShot(hitSound, .65f);
        }

        internal void UpdateDrops()
        {
            // With nothing tracked, reading the particles is skipped.
            if (lastPositions.Count == 0) return;
            int count = blood.GetParticles(droplets);
            bool changed = false;
            survivingDrops.Clear();
            for (int i = 0; i < count; i++)
            {
                var drop = droplets[i];
                if (lastPositions.TryGetValue(drop.randomSeed, out var oldPosition))
                {
                    var passage = drop.position - oldPosition;
                    // Only segments falling more than 1 mm are cast; rising drops stay tracked but
                    // cannot land.
                    if (passage.y < -.001f)
                    {
                        float length = passage.magnitude;
                        // Casts from the previous position to the current one over exactly that
                        // length, so a drop that passed through a floor between calls is still
                        // caught; at most 16 hits are considered.
                        int hitCount = Physics.RaycastNonAlloc(oldPosition, passage / length,
                            landingHits, length, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
                        if (LandingSurface(landingHits, hitCount,
                            out var surface))
                        {
                            // One drop seed in three leaves a small stain sized from the drop: a
                            // startSize of 0.04 gives radius 0.029 + 0.0324 = 0.0614.
                            if (drop.randomSeed % 3 == 0)
                                Stain(surface, .029f + drop.startSize * .81f, 1);
                            // A negative lifetime removes the particle once written back, and
                            // leaving it out of survivingDrops ends its tracking.
                            drop.remainingLifetime = -1f;
                            droplets[i] = drop;
                            changed = true;
                            continue;
                        }
                    }
                    // Tracked drops that did not land keep their current position for the next
                    // segment; drops already gone from the system are simply not copied.
                    survivingDrops[drop.randomSeed] = drop.position;
                }
            }
            // Writes back only when some drop was killed, because SetParticles replaces the whole
            // particle set.
            if (changed) blood.SetParticles(droplets, count);
            (lastPositions, survivingDrops) = (survivingDrops, lastPositions);
        }

        internal void Land(Vector3 contact, Vector3 torso)
        {
            // Falls back to the contact point itself when no floor is found below it.
            var floor = FindFloor(contact);
            dust.Play();
            // Seventeen puffs start within a disc of radius 0.29 around the floor point, 0.063
            // above it, moving outward at 0.7 to 2.1 with a small upward lift.
            for (int i = 0; i < 17; i++)
            {
                var direction = UnityEngine.Random.insideUnitCircle;
                var side = new Vector3(direction.x, 0f, direction.y);
                dust.Emit(new ParticleSystem.EmitParams
                {
                    position = floor + side *.29f + Vector3.up *.063f,
                    velocity = side * UnityEngine.Random.Range(.7f, 2.1f) + Vector3.up * .5f,
                },1);
            }
            // The large stain goes under the torso, not under the contact, and is skipped when no
            // floor is found there.
            if (CastFloor(torso, out var surface)) Stain(surface, .24f, 8);
            audio.transform.position = floor;
            audio.PlayOneShot(groundSound, .85f);
        }

        internal void EnemyContact(Vector3 point)
        {
            audio.transform.position = point;
            audio.PlayOneShot(hitSound, .67f);
        }

        /// <summary>
        /// Uses Unity's temporary one-shot source instead of the shared one, so this sound is
        /// neither moved by other calls nor stopped by Clear.
        /// </summary>
        internal void ToolLand(Vector3 point) => AudioSource.PlayClipAtPoint(toolSound, point,.7f);

        internal void Clear()
        {
            // Unity's overloaded null check also catches destroyed components, so Clear still
            // works after the scene has torn these objects down.
            if (blood != null) blood.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            lastPositions.Clear();
            survivingDrops.Clear();
            if (dust != null) dust.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (audio != null) audio.Stop();
            // Destroys each stain's mesh and object, then empties the queue so the stain limit
            // counts from zero again.
            foreach (var stain in stains) RemoveStain(stain);
            stains.Clear();
        }

        internal void Release()
        {
            Clear();
            // The clips, materials and stain meshes are runtime assets that destroying the root
            // does not remove; destroying the root takes the particle systems and the audio source
            // with it.
            UnityEngine.Object.Destroy(hitSound);
            UnityEngine.Object.Destroy(groundSound);
            UnityEngine.Object.Destroy(toolSound);
            UnityEngine.Object.Destroy(bloodPaint);
            UnityEngine.Object.Destroy(dustPaint);
            UnityEngine.Object.Destroy(stainPaint);
            if (root != null) UnityEngine.Object.Destroy(root.gameObject);
        }

        internal static Vector3 FindFloor(Vector3 point)
            => CastFloor(point, out var surface) ? surface.point : point;

        private static bool CastFloor(Vector3 point, out RaycastHit surface)
        {
            // The ray starts 0.3 above the point and reaches 3 down, covering 2.7 below it;
            // RaycastAll returns hits unordered, hence the nearest-hit search.
            var hits = Physics.RaycastAll(point + Vector3.up * .3f, Vector3.down, 3f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            return LandingSurface(hits, hits.Length, out surface);
        }

        private static bool LandingSurface(RaycastHit[] hits, int count,
            out RaycastHit surface)
        {
            surface = default;
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                var hit = hits[i];
                // Skips hits no closer than the best so far, normals with y below 0.55 (steeper
                // than about 57 degrees), character controllers, anything on a rigidbody, and
                // anything under WorkshopBeaverTarget or WorkshopCutTarget.
                if (hit.distance >= nearest || hit.normal.y < .55f ||
                    hit.collider is CharacterController ||
                    hit.collider.attachedRigidbody != null ||
                    hit.collider.GetComponentInParent<WorkshopBeaverTarget>() != null ||
                    hit.collider.GetComponentInParent<WorkshopCutTarget>() != null) continue;
                nearest = hit.distance;
                surface = hit;
            }
            // True only if some hit passed every filter; otherwise surface stays default.
            return surface.collider != null;
        }

        private ParticleSystem Burst(string name, Mesh mesh, Material paint,
            float minSize, float maxSize, float minLife, float maxLife, float gravity)
        {
            var burst = new GameObject(name);
            burst.transform.SetParent(root, false);
            var particles = burst.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before configuring, so it starts empty and
            // idle.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.playOnAwake = false;
            main.loop = false;
            main.maxParticles = DropLimit;
            // World space keeps emitted particles in place if the root moves; emission and shape
            // are disabled, so particles appear only through Emit at the given positions.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = gravity;
            main.startLifetime = new(minLife, maxLife);
            main.startSize = new(minSize, maxSize);
            var emission = particles.emission;
            emission.enabled = false;
            var shape = particles.shape;
            shape.enabled = false;
            var growth = particles.sizeOverLifetime;
            growth.enabled = true;
            // Particles keep full size for the first 58% of their life, then shrink linearly to
            // nothing.
            growth.size = new(1, new AnimationCurve(new(0, 1), new(.58f, 1), new(1, 0)));
            var renderer = burst.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            renderer.mesh = mesh;
            renderer.sharedMaterial = paint;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return particles;
        }

        private void Stain(RaycastHit surface, float radius, int flecks)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // Builds flecks + 1 fans. Fan 0 is the main blob at the center with the full radius.
            // The rest are scattered within 2.1 times the radius at 10 to 24% of its size. Each
            // fan is raised 0.00025 per index so overlapping fans do not share a height.
            for (int f = 0; f <= flecks; f++)
            {
                var positionNoise = f == 0 ? Vector2.zero
                    : UnityEngine.Random.insideUnitCircle * radius * 2.1f;
                float size = f == 0 ? radius : UnityEngine.Random.Range(.1f, .24f) * radius;
                var center = new Vector3(positionNoise.x, .00025f * f, positionNoise.y);
                int start = vertices.Count;
                vertices.Add(center);
                const int points = 12;
                for (int p = 0; p < points; p++)
                {
                    float angle = p * Mathf.PI * 2f / points;
                    // Each of the 12 rim points gets its own radius, 64 to 128% of the size, for a
                    // ragged edge; with 8 flecks the mesh holds 9 × 13 = 117 vertices.
                    float r = size * UnityEngine.Random.Range(.64f, 1.28f);
                    vertices.Add(center + new Vector3(Mathf.Cos(angle) * r, 0f,
                        Mathf.Sin(angle) * r));
                    // The order center, next, current makes the recalculated normals point along
                    // local +Y, away from the surface.
                    triangles.Add(start);
                    triangles.Add(start + (p + 1) % points + 1);
                    triangles.Add(start + p + 1);
                }
            }
            var patch = new GameObject("Zeminde kan izi");
            patch.transform.SetParent(root, false);
            // Lifts the stain 0.004 off the surface, plus 0, 0.0006, 0.0012 or 0.0018 from
            // stainCount modulo 4, so successive overlapping stains sit at different heights. It
            // is rotated so local up matches the surface normal.
            patch.transform.SetPositionAndRotation(surface.point + surface.normal
                * (.004f + stainCount++ % 4 * .0006f),
                Quaternion.FromToRotation(Vector3.up, surface.normal));
            var outline = new Mesh { name = "Kan lekesinin dış hatları" };
            outline.SetVertices(vertices);
            outline.SetTriangles(triangles, 0);
            outline.RecalculateNormals();
            var filter = patch.AddComponent<MeshFilter>();
            filter.sharedMesh = outline;
            var renderer = patch.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = stainPaint;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            // Once 56 stains exist, the oldest is removed before the new one is queued.
            if (stains.Count >= StainLimit) RemoveStain(stains.Dequeue());
            stains.Enqueue(filter);
        }

        private static void RemoveStain(MeshFilter stain)
        {
            if (stain == null) return;
            // Destroy is deferred to the end of the frame, so the stain is hidden at once; its
            // mesh belongs to it alone and is destroyed with it.
            stain.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(stain.sharedMesh);
            UnityEngine.Object.Destroy(stain.gameObject);
        }

        private static Material Paint(Shader shader, string name, Color color,
            float smoothness)
        {
            var material = new Material(shader) { name = name };
            material.SetColor("_BaseColor", color);
            material.SetFloat("_Smoothness", smoothness);
            return material;
        }

        private static AudioClip Thump(string name, float duration, float pitch,
            float texture)
        {
            const int rate = 22050;
            // Mono at 22050 Hz; a duration of 0.13 s gives ceil(2866.5) = 2867 samples.
            var samples = new float[Mathf.CeilToInt(rate * duration)];
            // The fixed seed makes each clip's noise identical every time it is built.
            var noise = new System.Random(74);
            float filtered = 0f;
            for (int index = 0; index < samples.Length; index++)
            {
                float time = index / (float)rate;
                float fade = time / duration;
                // Scaling the phase by (1 - 0.31 fade) makes the instantaneous frequency fall from
                // pitch to 38% of it by the end, so the thump drops in pitch.
                float tone = Mathf.Sin(Mathf.PI * 2 * pitch * time * (1 - .31f * fade));
                // One-pole smoothing of white noise, taking 20% of each new value.
                filtered = Mathf.Lerp(filtered, (float)noise.NextDouble() * 2 - 1, .2f);
                // texture mixes the tone toward the noise. The envelope decays to exp(-7.6), about
                // 0.0005, by the end. The first 27 samples, about 1.2 ms, ramp up from zero so the
                // clip does not start abruptly.
                samples[index] = Mathf.Lerp(tone, filtered * 2.4f, texture)
                    * Mathf.Exp(-fade * 7.6f) * Mathf.Min(1f, index / 27f) * .83f;
            }
            var clip = AudioClip.Create(name, samples.Length, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
