/*
 * Animates a fountain's falling stream and basin ripples and plays its flow sound. Awake builds
 * one shared transparent material, one open line for the stream and three closed rings as child
 * LineRenderers in local space, plus a child audio source. Update rewrites every line's points
 * each frame from the time and the outlet and pool points. Configure can move those points later
 * and keeps the sound centred between them. The material is destroyed with the component.
 */
using UnityEngine;

namespace TorbeDor.Workshop
{
    /// <summary>
    /// Water stream from the spout down to the basin, with expanding ripples in the basin and a
    /// looping flow sound.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WorkshopFountainWater : MonoBehaviour
    {
        [SerializeField] Vector3 outlet, pool;
        const int StreamSegments = 15, RippleSegments = 32;
        Material water;
        LineRenderer stream;
        readonly LineRenderer[] ripples = new LineRenderer[3];
        AudioSource sound;

        /// <summary>
        /// The sound exists only after Awake. Before Awake, Awake places it from the stored points
        /// instead.
        /// </summary>
        public void Configure(Vector3 start, Vector3 end) { outlet = start; pool = end; if (sound) sound.transform.localPosition = (outlet + pool) * 0.5f; }

        void Awake()
        {
            var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Sprites/Default");
            water = new Material(shader) { name = "Çeşme · akan su", renderQueue = 3000 };
            // Only shaders that have this property are switched to transparent blending; the
            // fallback shader is left as is.
            if (water.HasProperty("_Surface"))
            {
                water.SetFloat("_Surface", 1f); water.SetFloat("_SrcBlend", 5f);
                water.SetFloat("_DstBlend", 10f); water.SetFloat("_ZWrite", 0f);
                water.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            }
            stream = Line("Musluktan akan su", StreamSegments, false);
            stream.startWidth = 0.038f; stream.endWidth = 0.023f;
            stream.startColor = new Color(.58f, .82f, .87f, .80f);
            stream.endColor = new Color(.86f, .97f, 1f, .76f);
            for (int i = 0; i < ripples.Length; i++)
            {
                // Three rings sharing the pool centre, staggered in phase in Update.
                ripples[i] = Line("Yalakta su halkası", RippleSegments, true);
                ripples[i].widthMultiplier = 0.013f;
            }

            // Looping, spatially placed flow sound at the midpoint between spout and basin.
            sound = new GameObject("Akan çeşme sesi").AddComponent<AudioSource>();
            sound.transform.SetParent(transform, false);
            sound.transform.localPosition = (outlet + pool) * 0.5f;
            sound.clip = Resources.Load<AudioClip>("MovementAudio/fountain_stream");
            sound.loop = true;
            sound.volume = 0.38f;
            sound.spatialBlend = 1f;
            sound.dopplerLevel = 0f;
            sound.minDistance = 1.5f;
            sound.maxDistance = 15f;
            sound.rolloffMode = AudioRolloffMode.Linear;
            // Nothing plays when the clip is not found in Resources.
            if (sound.clip) sound.Play();
        }

        LineRenderer Line(string label, int count, bool loop)
        {
            var line = new GameObject(label).AddComponent<LineRenderer>();
            line.transform.SetParent(transform, false);
            // Local-space points let the fountain's transform move the whole effect.
            line.sharedMaterial = water; line.useWorldSpace = false; line.positionCount = count;
            line.loop = loop; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
            return line;
        }

        void Update()
        {
            float time = Time.time;
            for (int i = 0; i < StreamSegments; i++)
            {
                // Dividing by 14 spreads the 15 points over t from 0 to 1.
                float t = i / 14f;
                Vector3 point = Vector3.Lerp(outlet, pool, t);
                // Height uses t², so the stream falls slowly near the spout and faster lower down.
                point.y = Mathf.Lerp(outlet.y, pool.y, t * t);
                // The sideways wave grows with t, so the spout end stays still.
                point.x += Mathf.Sin(t * 26f - time * 15f) * 0.013f * t;
                stream.SetPosition(i, point);
            }
            for (int r = 0; r < ripples.Length; r++)
            {
                // Each ring cycles 1.7 times a second and is offset by a third of a cycle.
                // Example: at time 0 ring 1 has phase 0.333, radius 0.165 and alpha 0.333.
                float phase = Mathf.Repeat(time * 1.7f + r / (float)ripples.Length, 1f);
                float radius = Mathf.Lerp(.032f, .43f, phase);
                Color color = new(.64f, .88f, .88f, .50f * (1f - phase));
                var ring = ripples[r];
                ring.startColor = ring.endColor = color;
                for (int i = 0; i < RippleSegments; i++)
                {
                    float angle = i * Mathf.PI * 2f / RippleSegments;
                    // Each ring sits 1 mm above the previous one, just over the pool point.
                    ring.SetPosition(i, pool + new Vector3(Mathf.Cos(angle) * radius, .008f + r * .001f, Mathf.Sin(angle) * radius));
                }
            }
        }

        void OnDestroy() { Destroy(water); }
    }
}
