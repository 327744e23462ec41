/*
 * Tracks how far a crate has been cut as a 0–1 Progress that slices and impacts add to; reaching 1
 * hides the crate and spawns physics shards. Every slice also throws six small slivers. An impact
 * that does not finish the cut pushes the crate through a Rigidbody added on first use. Spawned
 * pieces are tracked so ResetCut can remove them and restore the crate's stored local pose,
 * progress and active state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorbeDor.Workshop
{
    // A crate that the saw wears down: enough progress breaks it into shards.
    public sealed class WorkshopCutTarget : MonoBehaviour
    {
        public float Progress { get; private set; }
        public bool IsCut => Progress >= 1f;

        [SerializeField, Min(.1f)] private float cutSeconds = .95f;
        private Vector3 home;
        private Quaternion homeRotation;
        private readonly List<GameObject> fragments = new List<GameObject>();
        private Rigidbody body;

        private void Awake()
        {
            // Saved once so ResetCut can return a crate that has been knocked around.
            home = transform.localPosition;
            homeRotation = transform.localRotation;
        }

        internal void ApplyCut(float workSeconds)
        {
            // Work is in seconds of sawing: with cutSeconds 0.95, a 0.36 slice adds about 0.38, so
            // the third slice clamps progress to 1.
            Progress = Mathf.Clamp01(Progress + workSeconds / cutSeconds);
            if (IsCut) gameObject.SetActive(false);
        }

        // Each slice sprays wood slivers.
        internal bool ReceiveSlice(float work, Vector3 point, Vector3 direction)
        {
            var surface = GetComponentInChildren<MeshRenderer>()?.sharedMaterial;
            // Material and bounds are read before ApplyCut, which may deactivate the crate.
            var bounds = GetComponentInChildren<Collider>().bounds;
            ApplyCut(work);
            for (int index = 0; index < 6; index++)
            {
                var sliver = Fragment("Tahta kıymığı", surface, point + Random.insideUnitSphere * .033f,
                    Random.rotation, new Vector3(Random.Range(.085f, .145f), .018f, Random.Range(.022f, .048f)),
                    .025f, 1.35f);
                sliver.linearVelocity = direction * 1.3f + (Random.insideUnitSphere + Vector3.up) * 1.5f;
                sliver.angularVelocity = Random.insideUnitSphere * 13f;
            }
            if (IsCut) BreakApart(bounds, surface, direction * 1.25f, 6);
            return IsCut;
        }

        internal bool ReceiveImpact(float work, Vector3 point, Vector3 impulse, bool scatter)
        {
            // A finished crate ignores further impacts and reports false.
            if (IsCut) return false;
            var collider = GetComponentInChildren<Collider>();
            // Without a collider, shards spread over a 0.6-unit box around the crate's position.
            var bounds = collider != null ? collider.bounds : new Bounds(transform.position, Vector3.one * .6f);
            var surface = GetComponentInChildren<MeshRenderer>()?.sharedMaterial;
            ApplyCut(work);
            // Returns true only for the impact that completes the cut.
            if (IsCut)
            {
                BreakApart(bounds, surface, impulse, scatter ? 8 : 4);
                return true;
            }
            // The Rigidbody is created on the first uncut impact and reused afterwards.
            if (body == null)
            {
                body = gameObject.AddComponent<Rigidbody>();
                body.mass = 1.7f;
                body.linearDamping = 1.7f;
                body.angularDamping = 1.4f;
                body.interpolation = RigidbodyInterpolation.Interpolate;
            }
            body.isKinematic = false;
            body.AddForceAtPosition(impulse, point, ForceMode.Impulse);
            return false;
        }

        internal void ResetCut()
        {
            // Stops and freezes a pushed crate so it stays at its home pose.
            if (body != null && !body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
            }
            transform.SetLocalPositionAndRotation(home, homeRotation);
            foreach (var fragment in fragments)
            {
                if (fragment == null) continue;
                // Deactivating first hides fragments at once, since Destroy only takes effect at
                // the end of the frame.
                fragment.SetActive(false);
                Destroy(fragment);
            }
            fragments.Clear();
            Progress = 0f;
            gameObject.SetActive(true);
        }

        private void BreakApart(Bounds bounds, Material surface, Vector3 impulse, int count)
        {
            for (int index = 0; index < count; index++)
            {
                // Shapes alternate: even shards are flat slabs, odd ones tall narrow slats, both
                // sized from the crate's bounds.
                bool lengthwise = index % 2 == 0;
                // Shards start within 72% of the crate's extents, tilted up to about 43° from its
                // rotation.
                var shard = Fragment("Kasa parçası", surface, bounds.center +
                    Vector3.Scale(Random.insideUnitSphere, bounds.extents * .72f),
                    transform.rotation * Quaternion.Euler(Random.insideUnitSphere * 43f),
                    Vector3.Scale(bounds.size, lengthwise
                        ? new Vector3(.32f, .11f, .23f)
                        : new Vector3(.19f, .43f, .09f)), .18f, 3.1f);
                shard.linearVelocity = impulse * .72f + (Random.insideUnitSphere + Vector3.up * .51f) * 2.3f;
                shard.angularVelocity = Random.insideUnitSphere * 7.5f;
            }
        }

        private Rigidbody Fragment(string label, Material surface, Vector3 point, Quaternion rotation,
            Vector3 scale, float mass, float life)
        {
            // Destroyed fragments compare equal to null in Unity, so pruning keeps the list from
            // growing with expired pieces.
            fragments.RemoveAll(item => item == null);
            var fragment = GameObject.CreatePrimitive(PrimitiveType.Cube);
            fragment.name = label;
            fragment.layer = 2; // Ignored by the saw sweep.
            fragment.transform.SetPositionAndRotation(point, rotation);
            fragment.transform.localScale = scale;
            if (surface != null) fragment.GetComponent<MeshRenderer>().sharedMaterial = surface;
            var body = fragment.AddComponent<Rigidbody>();
            body.mass = mass;
            // Continuous detection keeps small fast pieces from passing through colliders.
            body.collisionDetectionMode = CollisionDetectionMode.Continuous;
            fragments.Add(fragment);
            // Each piece removes itself after life seconds; ResetCut can remove it sooner.
            Object.Destroy(fragment, life);
            return body;
        }
    }
}
