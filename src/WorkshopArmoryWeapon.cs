/*
 * Poses the moving parts of one weapon model and measures points that other code uses around the
 * grip. Awake records the rest poses of an optional spinning disc and a magazine. BindRuralParts
 * finds a hinge and a pump slide by name prefix, records their rest poses and measures clearance
 * probes. Apply and AnimateRuralParts then set those parts from a spin angle, a reload fraction
 * and a phase, always relative to the recorded rest poses. ForeEndContact moves a weapon-space
 * point by whatever the slide or hinge has done since rest.
 */
using System.Collections.Generic;
using UnityEngine;

#nullable disable
namespace TorbeDor.Workshop
{
  public sealed class WorkshopArmoryWeapon : MonoBehaviour
  {
    [SerializeField]
    private Transform disc;
    [SerializeField]
    private Transform axle;
    [SerializeField]
    private Transform magazine;
    [SerializeField]
    private Texture2D inventoryImage;
    /// <summary>
    /// discHome and spinAxis are set only when both disc and axle exist, and Apply checks the same
    /// pair before using them.
    /// </summary>
    private Quaternion discHome;
    private Vector3 spinAxis;
    [SerializeField]
    private Transform ruralHinge;
    [SerializeField]
    private Transform ruralSlide;
    [SerializeField]
    private Quaternion ruralHingeHome;
    [SerializeField]
    private Vector3 ruralSlideHome;
    [SerializeField]
    private Vector3[] gripClearancePoints;
    private Vector3 magazinePosition;
    private Quaternion magazineRotation;

    internal Texture2D InventoryImage => this.inventoryImage;

    internal Transform Magazine => this.magazine;

        private void Awake()
    {
      if (this.disc != null && this.axle != null)
      {
        this.discHome = this.disc.localRotation;
        // The axis runs from the disc toward the axle. It is expressed in the disc parent's space
        // so that Apply rotates in the same space as localRotation. This step needs the disc to
        // have a parent.
        this.spinAxis = this.disc.parent.InverseTransformDirection((this.axle.position - this.disc.position).normalized);
      }
      if (this.magazine == null)
        return;
      this.magazinePosition = this.magazine.localPosition;
      this.magazineRotation = this.magazine.localRotation;
    }

    internal void BindRuralParts(Transform visual)
    {
      // Inactive children are searched too. If several names match a prefix, the last one found
      // wins.
      foreach (Transform part in visual.GetComponentsInChildren<Transform>(true))
      {
        if (part.name.StartsWith("ReloadHinge", System.StringComparison.Ordinal))
          this.ruralHinge = part;
        if (part.name.StartsWith("PumpSlide", System.StringComparison.Ordinal))
          this.ruralSlide = part;
      }
      // The rest pose is whatever the part holds at bind time, so a part bound mid-animation keeps
      // that offset as its home.
      if (this.ruralHinge != null)
        this.ruralHingeHome = this.ruralHinge.localRotation;
      if (this.ruralSlide != null)
        this.ruralSlideHome = this.ruralSlide.localPosition;
      this.gripClearancePoints = this.MeasureClearance();
    }

    internal Vector3[] GripClearancePoints
    {
            get
      {
        // Computed once on first use (a loaded weapon holds an empty array, not null). Later mesh
        // changes are ignored until BindRuralParts runs again.
        return this.gripClearancePoints is { Length: > 0 } ? this.gripClearancePoints : (this.gripClearancePoints = this.MeasureClearance());
      }
    }

    /// <summary>
    /// Takes and returns a point in this weapon's local space. When a slide is bound, the hinge is
    /// ignored.
    /// </summary>
    internal Vector3 ForeEndContact(Vector3 point)
    {
      if (this.ruralSlide != null)
        return point + this.transform.InverseTransformVector(this.ruralSlide.parent.TransformVector(this.ruralSlide.localPosition - this.ruralSlideHome));
      if (this.ruralHinge == null)
        return point;
      Vector3 pivot = this.transform.InverseTransformPoint(this.ruralHinge.position);
      // turn is the hinge rotation relative to its rest pose. Conjugating it with toWeapon
      // expresses it in weapon space before the point is rotated about the hinge pivot.
      Quaternion turn = this.ruralHinge.localRotation * Quaternion.Inverse(this.ruralHingeHome);
      Quaternion toWeapon = Quaternion.Inverse(this.transform.rotation) * this.ruralHinge.parent.rotation;
      return pivot + toWeapon * turn * Quaternion.Inverse(toWeapon) * (point - pivot);
    }

    /// <summary>
    /// Returns an empty array when no mesh is found, and the GripClearancePoints getter then
    /// measures again on its next read.
    /// </summary>
    private Vector3[] MeasureClearance()
    {
      List<Vector3> corners = new List<Vector3>(96);
      float minZ = float.PositiveInfinity;
      float maxZ = float.NegativeInfinity;
      foreach (MeshFilter filter in this.GetComponentsInChildren<MeshFilter>(true))
      {
        if (filter.sharedMesh != null)
        {
          Bounds bounds = filter.sharedMesh.bounds;
          Matrix4x4 toWeapon = this.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
          for (int x = -1; x <= 1; x += 2)
          {
            for (int y = -1; y <= 1; y += 2)
            {
              for (int z = -1; z <= 1; z += 2)
              {
                Vector3 point = toWeapon.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents, new Vector3(x, y, z)));
                corners.Add(point);
                minZ = Mathf.Min(minZ, point.z);
                maxZ = Mathf.Max(maxZ, point.z);
              }
            }
          }
        }
      }
      Bounds[] slices = new Bounds[7];
      bool[] filled = new bool[7];
      foreach (Vector3 corner in corners)
      {
        // Splits the z range into seven equal bands, and Min(6, …) keeps the corner at maxZ in
        // band 6 instead of 7. Example: minZ −0.5, maxZ 0.9 and z 0.2 give 0.5 × 7 = 3.5, which is
        // band 3. If every corner has the same z, all of them land in band 0.
        int index = Mathf.Min(6, (int) ((double) Mathf.InverseLerp(minZ, maxZ, corner.z) * 7.0));
        if (filled[index])
          slices[index].Encapsulate(corner);
        else
          slices[index] = new Bounds(corner, Vector3.zero);
        filled[index] = true;
      }
      List<Vector3> probes = new List<Vector3>(35);
      for (int index = 0; index < 7; ++index)
      {
        if (filled[index])
        {
          Bounds bounds = slices[index];
          Vector3 center = bounds.center;
          // Each filled band gives five probes: the centre of its rear (lowest z) face and of its
          // left, right, bottom and top faces, so at most 35 in all.
          probes.Add(new Vector3(center.x, center.y, bounds.min.z));
          probes.Add(new Vector3(bounds.min.x, center.y, center.z));
          probes.Add(new Vector3(bounds.max.x, center.y, center.z));
          probes.Add(new Vector3(center.x, bounds.min.y, center.z));
          probes.Add(new Vector3(center.x, bounds.max.y, center.z));
        }
      }
      return probes.ToArray();
    }

    internal void AnimateRuralParts(float reload, float phase)
    {
      if (this.ruralHinge != null)
        this.ruralHinge.localRotation = this.ruralHingeHome * Quaternion.Euler(Mathf.Sin(Mathf.PI * reload) * 38f, 0.0f, 0.0f);
      if (this.ruralSlide == null)
        return;
      float pump = Mathf.InverseLerp(0.44f, 0.93f, phase);
      // During a reload the slide travels at most 0.05. Otherwise phase 0.44–0.93 drives a pump
      // stroke that peaks at 0.105 at phase 0.685, and outside that window the slide stays home.
      float travel = reload > 0.0f ? Mathf.Sin(Mathf.PI * reload) * 0.05f : Mathf.Sin(pump * Mathf.PI) * 0.105f;
      this.ruralSlide.localPosition = this.ruralSlideHome - Vector3.forward * travel;
    }

    internal void Apply(float spin, float reload)
    {
      if (this.disc != null && this.axle != null)
        this.disc.localRotation = Quaternion.AngleAxis(spin, this.spinAxis) * this.discHome;
      if (this.magazine == null)
        return;
      // d goes from 0 at reload 0 to 1 at 0.5 and back to 0 at 1. At 0.5 the magazine sits 0.2
      // lower and is tilted 15°.
      float d = Mathf.SmoothStep(0.0f, 1f, Mathf.Sin(reload * Mathf.PI));
      this.magazine.SetLocalPositionAndRotation(this.magazinePosition + Vector3.down * (d * 0.2f), this.magazineRotation * Quaternion.AngleAxis(15f * d, Vector3.right));
      // The magazine is hidden while reload is between 0.46 and 0.55 inclusive, around the bottom
      // of its drop.
      this.magazine.gameObject.SetActive(reload < 0.46f || reload > 0.55f);
    }
  }
}
