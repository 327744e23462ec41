/*
 * Keeps a static registry of enabled elliptical wet patches and answers whether a world point lies
 * on one. OnEnable and OnDisable add and remove instances, and Contains is TrySurface with its
 * outputs discarded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorbeDor.Workshop
{
    /// <summary>
    /// Elips biçimli ıslak zemin alanı; bir noktanın su yüzeyinde olup olmadığını bildirir.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WorkshopWetGround : MonoBehaviour
    {
        private static readonly List<WorkshopWetGround> active = new List<WorkshopWetGround>();

        [SerializeField] private Vector2 halfSize;
        public void Configure(Vector2 size) => halfSize = size;
        private void OnEnable() => active.Add(this);
        private void OnDisable() => active.Remove(this);

        internal static bool Contains(Vector3 point) => TrySurface(point, out _, out _);

        /// <summary>
        /// The point must lie within 0.22 local units of the patch plane and inside the ellipse
        /// whose semi-axes are halfSize; the first match in enable order wins. Example: with
        /// halfSize (4, 2) and local point (2, 0, 0), the plane point is (0.5, 0) and clearance is
        /// 0.5 * 2 = 1.
        /// </summary>
        internal static bool TrySurface(Vector3 point, out Vector3 surface, out float clearance)
        {
            foreach (WorkshopWetGround pool in active)
            {
                Vector3 local = pool.transform.InverseTransformPoint(point);
                // Patches with a half size under 0.01 are skipped, which also avoids dividing by a
                // near-zero axis.
                if (Mathf.Abs(local.y) > 0.22f || pool.halfSize.x < 0.01f || pool.halfSize.y < 0.01f) continue;
                Vector2 plane = new Vector2(local.x / pool.halfSize.x, local.z / pool.halfSize.y);
                if (plane.sqrMagnitude <= 1f)
                {
                    surface = pool.transform.TransformPoint(local.x, 0f, local.z);
                    clearance = (1f - plane.magnitude) * Mathf.Min(pool.halfSize.x, pool.halfSize.y);
                    return true;
                }
            }
            // On a miss, surface returns the input point and clearance is zero.
            surface = point;
            clearance = 0f;
            return false;
        }
    }
}
