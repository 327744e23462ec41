/*
 * Drives one melee enemy. Each Tick finds the player, walks toward them around obstacles, turns to
 * face them and runs a timed attack whose hit is tested once, at the strike moment. attackAge
 * holds the state: −1 means idle, and any other value counts seconds into the 0.96-second attack.
 * A cooldown and a smoothed steering angle are also kept. The owner calls Tick, which returns the
 * displacement it applied, then ApplyAttackPose, and uses Interrupt or Reset to cancel.
 */
using System.Linq;
using UnityEngine;

namespace TorbeDor.Workshop
{
  internal sealed class WorkshopBeaverBrain
  {
    private const float WalkingSpeed = 1.78f;
    private const float AttackRange = 1.17f;
    private const float StrikeTime = 0.49f;
    private const float AttackDuration = 0.96f;
    /// <summary>
    /// Headings Step tries, in degrees from the direction to the player: straight ahead first, then
    /// pairs further out, up to 101° either side.
    /// </summary>
    private static readonly float[] SteeringAngles = new float[7]{ 0.0f, -34f, 34f, -66f, 66f, -101f, 101f };
    private readonly Transform owner;
    private readonly CapsuleCollider capsule;
    private readonly Transform chest;
    private readonly Transform head;
    private readonly Transform leftArm;
    private readonly Transform rightArm;
    private readonly Quaternion leftRest;
    private readonly Quaternion rightRest;
    private WorkshopPlayer player;
    private float steer;
    private readonly RaycastHit[] obstacles = new RaycastHit[12];
    private float attackAge = -1f;
    /// <summary>
    /// A new enemy waits this long before its first attack, and Reset restores the same value.
    /// </summary>
    private float cooldown = 0.64f;

    internal bool IsAttacking => this.attackAge >= 0f;

    /// <summary>
    /// Reaches 1 at the strike, 0.49 s into the attack. It reads 0 while idle, because −1 clamps to
    /// 0.
    /// </summary>
    internal float AttackProgress => Mathf.Clamp01(this.attackAge / StrikeTime);

    /// <summary>
    /// Progress here is measured over the full 0.96 s, not over StrikeTime. The focus is a point
    /// 1.4 above the player's position.
    /// </summary>
    internal WorkshopAttackMotion AttackMotion => !this.IsAttacking || this.player == null ? new WorkshopAttackMotion() : WorkshopAttackMotion.Sample(this.attackAge / AttackDuration, WorkshopAttackMotion.FocusOn(this.owner, this.head, this.player.transform.position + Vector3.up * 1.4f));

    internal WorkshopBeaverBrain(
      Transform owner,
      WorkshopModelView model,
      CapsuleCollider capsule)
    {
      this.owner = owner;
      this.capsule = capsule;
      // Single throws unless exactly one bone carries each of the four names.
      ILookup<string, Transform> lookup = model.GetComponentsInChildren<Transform>(true).ToLookup(bone => bone.name);
      this.chest = lookup["Spine2"].Single();
      this.head = lookup["Head"].Single();
      this.leftArm = lookup["LeftArm"].Single();
      this.rightArm = lookup["RightArm"].Single();
      this.leftRest = this.leftArm.localRotation;
      this.rightRest = this.rightArm.localRotation;
    }

    internal Vector3 Tick(float dt, bool staggered, WorkshopBeaverImpact effects)
    {
      if (this.player == null)
        this.player = Object.FindAnyObjectByType<WorkshopPlayer>();
      // Without an active, controllable player that has a Dayi, or while staggered, nothing
      // happens and the attack timer does not advance.
      if (this.player == null || !this.player.isActiveAndEnabled || !this.player.HasControl || this.player.Dayi == null || staggered)
        return Vector3.zero;
      if (this.player.Dayi.IsDefeated)
      {
        // A defeated target cancels any attack in progress and leaves the cooldown untouched.
        this.attackAge = -1f;
        return Vector3.zero;
      }
      Vector3 toPlayer = this.player.transform.position - this.owner.position;
      Vector3 flat = Vector3.ProjectOnPlane(toPlayer, Vector3.up);
      float distance = flat.magnitude;
      if (distance <= 0.01f)
        return Vector3.zero;
      Vector3 direction = flat / distance;
      // The cooldown also counts down during an attack, but it is set to 0.84 when the attack
      // ends, so it only matters between attacks.
      this.cooldown = Mathf.Max(0.0f, this.cooldown - dt);
      if (this.IsAttacking)
      {
        float age = this.attackAge + dt;
        // The hit is tested only on the frame where age crosses 0.49, and CanStrike must pass
        // again. A player who moved out of reach or behind cover during the wind-up is missed.
        if (this.attackAge < StrikeTime && age >= StrikeTime && this.CanStrike(distance, toPlayer.y, direction) && this.player.Dayi.TakeBeaverHit())
          effects.EnemyContact(this.player.transform.position + Vector3.up * 0.9f);
        this.attackAge = age <= AttackDuration ? age : -1f;
        if (!this.IsAttacking)
          this.cooldown = 0.84f;
        return Vector3.zero;
      }
      // Within 1.17 and with a clear line, the enemy stops and turns at 540°/s. It starts an
      // attack only when CanStrike also passes, including its 1.25 reach and facing test.
      if (distance <= AttackRange && this.ClearLine())
      {
        this.Face(direction, 540f * dt);
        if (this.cooldown <= 0.0f && this.CanStrike(distance, toPlayer.y, direction))
          this.attackAge = 0.0f;
        return Vector3.zero;
      }
      // Walking stops 0.89 from the player. At dt 0.02 a distant enemy covers 0.0356; at distance
      // 0.9 it covers only 0.01.
      float travel = Mathf.Min(WalkingSpeed * dt, Mathf.Max(0.0f, distance - 0.89f));
      Vector3 motion = this.Step(direction, travel);
      this.Face(motion.sqrMagnitude > 1E-05f ? motion.normalized : direction, 480f * dt);
      this.owner.position += motion;
      // Syncing right after the move lets later casts this frame see the new position.
      if (motion.sqrMagnitude > 1E-06f)
        Physics.SyncTransforms();
      return motion;
    }

    internal void ApplyAttackPose()
    {
      // Restoring the arms to rest first keeps the twists below from piling up across frames.
      this.leftArm.localRotation = this.leftRest;
      this.rightArm.localRotation = this.rightRest;
      if (!this.IsAttacking)
        return;
      // Reads attackAge in seconds: wind-up over 0–0.3, swing over 0.32–0.49 ending at the strike,
      // fade over 0.58–0.96.
      float windUp = this.Ease(0.0f, 0.3f);
      float swing = this.Ease(0.32f, 0.49f);
      float fade = 1f - this.Ease(0.58f, 0.96f);
      // At the strike, yaw is 34° and degrees is 19 − 28 = −9. So the chest pitches −4.05°, the
      // left arm 9° and the right arm 6.48°.
      float yaw = Mathf.Lerp(-27f * windUp, 34f, swing) * fade;
      float degrees = (19f * windUp - 28f * swing) * fade;
      WorkshopBeaverBrain.Twist(this.chest, this.owner.up, yaw);
      WorkshopBeaverBrain.Twist(this.chest, this.owner.right, degrees * 0.45f);
      WorkshopBeaverBrain.Twist(this.leftArm, this.owner.right, -degrees);
      WorkshopBeaverBrain.Twist(this.rightArm, this.owner.right, -degrees * 0.72f);
    }

    internal void Interrupt()
    {
      this.attackAge = -1f;
      // After an interruption the next attack can come after 0.48, sooner than the 0.84 that
      // follows a finished attack.
      this.cooldown = 0.48f;
      this.leftArm.localRotation = this.leftRest;
      this.rightArm.localRotation = this.rightRest;
    }

    internal void Reset()
    {
      this.Interrupt();
      // Overrides the cooldown that Interrupt just set.
      this.cooldown = 0.64f;
      this.steer = 0.0f;
    }

    private bool CanStrike(float distance, float height, Vector3 direction)
    {
      // A dot of at least 0.64 allows about 50° between facing and the direction to the player.
      // height is the raw vertical gap between the two positions.
      return distance <= 1.25f && Mathf.Abs(height) < 0.64f && Vector3.Dot(this.owner.forward, direction) >= 0.64f && this.ClearLine();
    }

    private bool ClearLine()
    {
      Vector3 point0 = this.owner.position + Vector3.up * 0.84f;
      Vector3 point1 = this.player.transform.position + Vector3.up * 0.84f;
      RaycastHit hitInfo;
      // The mask covers every layer but 2. Any first hit that is not part of this player blocks.
      return !Physics.Linecast(point0, point1, out hitInfo, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) || hitInfo.collider.GetComponentInParent<WorkshopPlayer>() == this.player;
    }

    private Vector3 Step(Vector3 heading, float travel)
    {
      if (travel <= 0.0f)
        return Vector3.zero;
      Vector3 start = this.owner.TransformPoint(this.capsule.center);
      // The cast capsule is 0.027 thinner than the collider, and its end spheres sit 0.022 further
      // in.
      float radius = this.capsule.radius - 0.027f;
      Vector3 halfSpan = Vector3.up * (this.capsule.height * 0.5f - this.capsule.radius - 0.022f);
      float bestScore = float.NegativeInfinity;
      float bestAngle = 0.0f;
      Vector3 bestStep = Vector3.zero;
      foreach (float angle in WorkshopBeaverBrain.SteeringAngles)
      {
        Vector3 probe = Quaternion.AngleAxis(angle, Vector3.up) * heading;
        // Each probe looks 0.34 beyond this frame's travel.
        float reach = travel + 0.34f;
        int hitCount = Physics.CapsuleCastNonAlloc(start - halfSpan, start + halfSpan, radius, probe, this.obstacles, reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        int index = 0;
        for (; index < hitCount; ++index)
        {
          RaycastHit obstacle = this.obstacles[index];
          if (obstacle.collider != this.capsule)
            reach = Mathf.Min(reach, Mathf.Max(0.0f, obstacle.distance - 0.037f));
        }
        if (reach >= 0.003f)
        {
          // Score = alignment + clearance (capped at 0.3) × 2.8 − 0.0034 per degree away from the
          // smoothed steer. Example: a clear straight probe scores 1 + 0.84 = 1.84. If the
          // straight probe is blocked at 0.05 it scores 1.14, so a clear 34° probe scoring about
          // 0.83 + 0.84 − 0.12 = 1.55 (with steer at 0) wins.
          float score = Vector3.Dot(heading, probe) + Mathf.Min(0.3f, reach) * 2.8f - Mathf.Abs(this.steer - angle) * 0.0034f;
          if (score > bestScore)
          {
            bestScore = score;
            bestStep = probe * Mathf.Min(reach, travel);
            bestAngle = angle;
          }
        }
      }
      // If every probe is blocked below 0.003, no step is taken and steer eases toward 0.
      // Otherwise steer moves 18% of the way to the winning angle on each call.
      this.steer = Mathf.Lerp(this.steer, bestAngle, 0.18f);
      return bestStep;
    }

    private void Face(Vector3 direction, float turn)
    {
      this.owner.rotation = Quaternion.RotateTowards(this.owner.rotation, Quaternion.LookRotation(direction, Vector3.up), turn);
    }

    private float Ease(float from, float to)
    {
      return Mathf.SmoothStep(0.0f, 1f, Mathf.InverseLerp(from, to, this.attackAge));
    }

    private static void Twist(Transform bone, Vector3 axis, float degrees)
    {
      // The world axis is converted into the parent's space and applied before the current local
      // rotation, so the bone turns about that world axis.
      bone.localRotation = Quaternion.AngleAxis(degrees, bone.parent.InverseTransformDirection(axis)) * bone.localRotation;
    }
  }
}
