/*
 * Turns an attack's progress into three overlapping 0–1 curves plus a 2D aim point, and gives the
 * progress at which each tool style lands its hit. The default value has every curve and the focus
 * at zero.
 */
using UnityEngine;

namespace TorbeDor.Workshop
{
  internal readonly struct WorkshopAttackMotion
  {
    internal readonly float Load;
    internal readonly float Effort;
    internal readonly float Attention;
    internal readonly Vector2 Focus;
    internal const float ThrustImpact = 0.51f;
    internal const float OverheadImpact = 0.57f;

    private WorkshopAttackMotion(float load, float effort, float attention, Vector2 focus)
    {
      this.Load = load;
      this.Effort = effort;
      this.Attention = attention;
      this.Focus = focus;
    }

    internal static WorkshopAttackMotion Sample(float progress, Vector2 target)
    {
      // load peaks at progress 0.31 and is gone by 0.52. effort rises over 0.34–0.59 and falls
      // over 0.65–0.95. attention covers almost the whole attack.
      float load = WorkshopAttackMotion.Ease(0.0f, 0.31f, progress) * (1f - WorkshopAttackMotion.Ease(0.31f, 0.52f, progress));
      float effort = WorkshopAttackMotion.Ease(0.34f, 0.59f, progress) * (1f - WorkshopAttackMotion.Ease(0.65f, 0.95f, progress));
      float attention = WorkshopAttackMotion.Ease(0.0f, 0.25f, progress) * (1f - WorkshopAttackMotion.Ease(0.77f, 1f, progress));
      return new WorkshopAttackMotion(load, effort, attention, target);
    }

    internal static float ImpactPhase(ArmoryTool style)
    {
      // Thrust styles hit at 0.51, overhead styles at 0.57 and all others at 0.47.
      return RuralArmory.IsThrust(style) ? ThrustImpact : (RuralArmory.IsOverhead(style) ? OverheadImpact : 0.47f);
    }

    internal static Vector2 FocusOn(Transform root, Transform head, Vector3 point)
    {
      Vector3 offset = root.InverseTransformDirection(point - head.position);
      // A point less than 0.02 ahead of the head, in root space, gives no focus.
      if (offset.z <= 0.02f)
        return Vector2.zero;
      // Depth is floored at 0.56 so that very near points do not swing the result. The result is
      // then clamped to ±0.86 sideways and ±0.66 vertically.
      float depth = Mathf.Max(0.56f, offset.z);
      return new Vector2(Mathf.Clamp(offset.x / depth, -0.86f, 0.86f), Mathf.Clamp(offset.y / depth, -0.66f, 0.66f));
    }

    internal static float Ease(float start, float end, float progress)
    {
      return Mathf.SmoothStep(0.0f, 1f, Mathf.InverseLerp(start, end, progress));
    }
  }
}
