/*
 * Manages weapon pickups in the workshop and holds the geometry used to place hands on a grip. A
 * pickup is either a placed item with a floating display model, or a thrown drop that only becomes
 * available once its collider lands on an upward-facing surface. PlaceScopeOnFloor must run before
 * Prepare, because it can switch the pickup to village placement. Village placements build their
 * display lazily and show it only within 37 units of a viewpoint. WorkshopGripReach works with
 * reach spheres around each shoulder, WorkshopHandFrame gets a wrist's finger and palm axes from
 * its bones, and WorkshopGripClearance pushes grip points forward, out of ellipses that stand in
 * for the torso and head.
 */
namespace TorbeDor.Workshop
{
	using TorbeDor;
	using UnityEngine;
	using UnityEngine.InputSystem;

	public sealed class WorkshopArmoryPickup : MonoBehaviour
	{
		/// <summary>
		/// When villagePlacement is true, Prepare skips the display, ShowVillageLootNear creates it
		/// later, and Approach uses villageApproach as a local point.
		/// </summary>
		[SerializeField] private ArmoryTool tool; [SerializeField] private bool villagePlacement;
		[SerializeField] private Vector3 villageApproach;
		private Transform display; private WorkshopArmoryWeapon displayTemplate;
		/// <summary>
		/// A non-null dropCollider marks a drop; landed becomes true only in OnCollisionEnter.
		/// </summary>
		private Collider dropCollider; private bool landed;
		/// <summary>
		/// Phase offset for the bob, taken from world x so pickups placed side by side bob out of
		/// step.
		/// </summary>
		private float offset;
		internal ArmoryTool Tool => tool;
		internal bool IsDrop => dropCollider != null;
		internal bool Available => gameObject.activeInHierarchy && (!IsDrop || landed);
		internal Vector3 Point => IsDrop ? dropCollider.bounds.center : transform.position;
		internal Vector3 Center => Point;
		/// <summary>
		/// For a drop this is the collider's center; otherwise it is a local point turned into
		/// world space.
		/// </summary>
		internal Vector3 Approach => IsDrop ? Point : transform.TransformPoint(villagePlacement ? villageApproach : new Vector3(0f, -0.88f, -1.08f));
		/// <summary>
		/// Indexes ArmoryWeapon.All by the enum's integer value, so the enum order must match that
		/// list.
		/// </summary>
		internal string ItemName => IsDrop ? DroppedWeapon.Name : ArmoryWeapon.All[(int)tool].Name;
		internal ArmoryWeapon DroppedWeapon { get; private set; }
		internal WorkshopArmoryWeapon DroppedModel { get; private set; }
		internal int Magazine { get; private set; }
		internal int Reserve { get; private set; }
		internal void AssignScenarioTool(ArmoryTool item) => tool = item;
		/// <summary>
		/// Tries offsets of 0.39, 0.25, 0.12 and 0 from the approach point toward the pickup, and
		/// takes the first floor hit whose normal is within about 45 degrees of up. Each ray starts
		/// 0.29 above and runs 0.52 down. If no offset works, the pickup stays where it is.
		/// </summary>
		internal void PlaceScopeOnFloor()
		{
			Vector3 approach = Approach, offset = Vector3.ProjectOnPlane(transform.position - approach, Vector3.up).normalized;
			foreach (float distance in new[] { 0.39f, 0.25f, 0.12f, 0f })
				if (Physics.Raycast(approach + offset * distance + Vector3.up * 0.29f, Vector3.down, out RaycastHit hit, 0.52f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.7f)
				{
					Vector3 point = hit.point + Vector3.up * 0.047f;
					// Skips spots that geometry hides from a point 0.9 above the approach, and
					// falls back to a closer offset.
					if (Physics.Linecast(approach + Vector3.up * 0.9f, point, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) continue;
					transform.position = point;
					// villageApproach is computed after the move, so Approach still returns the
					// same world point.
					villagePlacement = true; villageApproach = transform.InverseTransformPoint(approach); return;
				}
		}
		/// <summary>
		/// Needs displayTemplate before ShowVillageLootNear can call CreateDisplay.
		/// </summary>
		internal void Prepare(WorkshopArmoryWeapon template) { displayTemplate = template; if (!villagePlacement) CreateDisplay(); }
		internal void ShowVillageLootNear(Vector3 viewpoint)
		{
			if (!villagePlacement || !Available) return;
			// Compares squared lengths, so the radius is 37 units and no square root is taken.
			bool show = (Point - viewpoint).sqrMagnitude < 37f * 37f;
			if (show && display == null) CreateDisplay();
			if (display != null && display.gameObject.activeSelf != show) display.gameObject.SetActive(show);
		}
		private void CreateDisplay()
		{
			var model = Instantiate(displayTemplate, transform, false); display = model.transform;
			display.SetLocalPositionAndRotation(Vector3.up * 0.05f, Quaternion.Euler(tool == ArmoryTool.Durbun ? 0f : -8f, 32f, 0f));
			// Example: a weapon with Scale 1 that is a long melee tool ends up at 0.6 size.
			display.localScale = Vector3.one * ArmoryWeapon.All[(int)tool].Scale * (RuralArmory.IsLongMelee(tool) ? 0.6f : 0.76f);
			model.gameObject.SetActive(true); offset = transform.position.x * 0.32f;
		}
		/// <summary>
		/// Setting dropCollider makes IsDrop true; landed stays false until a collision counts as a
		/// landing.
		/// </summary>
		internal void PrepareDrop(ArmoryTool style, ArmoryWeapon weapon, WorkshopArmoryWeapon model, Collider body, int rounds, int spare)
		{ tool = style; DroppedWeapon = weapon; DroppedModel = model; dropCollider = body; Magazine = rounds; Reserve = spare; }
		private void OnCollisionEnter(Collision collision)
		{
			// Hits on other pickups never count, so drops resting on each other stay unavailable.
			if (!IsDrop || landed || collision.collider.GetComponentInParent<WorkshopArmoryPickup>() != null) return;
			// Any contact whose normal has y above 0.4 counts as ground.
			for (int i = 0; i < collision.contactCount; i++) if (collision.GetContact(i).normal.y > 0.4f) { landed = true; return; }
		}
		private void Update()
		{
			if (display == null || !display.gameObject.activeSelf) return;
			float wave = Mathf.Sin(Time.time * 2.7f + offset);
			// Durbun bobs between 0.008 and 0.028 above the pickup; every other tool bobs between
			// 0.028 and 0.122.
			display.localPosition = Vector3.up * (tool == ArmoryTool.Durbun ? 0.018f + wave * 0.01f : 0.075f + wave * 0.047f);
		}
	}

	/// <summary>
	/// Each arm is a sphere of radius reach around its shoulder; a reach of zero or less leaves
	/// that arm out.
	/// </summary>
	internal readonly struct WorkshopGripReach
	{
		private readonly Vector3 rightShoulder, leftShoulder; private readonly float rightReach, leftReach;
		internal bool Active => rightReach > 0f || leftReach > 0f;
		internal WorkshopGripReach(Vector3 rightShoulder, float rightReach, Vector3 leftShoulder, float leftReach)
		{ this.rightShoulder = rightShoulder; this.rightReach = rightReach; this.leftShoulder = leftShoulder; this.leftReach = leftReach; }
		internal float Scale(bool twoHanded, float bodyScale)
		{
			// Example: two-handed with reaches 0.3 and 0.34 gives a span of 0.32, and with
			// bodyScale 1 the result is 0.8. The result is clamped to between 0.55 and 1, and is 1
			// when no arm has reach.
			float span = twoHanded && leftReach > 0f && rightReach > 0f ? (leftReach + rightReach) * 0.5f : Mathf.Max(leftReach, rightReach);
			return span <= 0f ? 1f : Mathf.Clamp(span / (0.40f * bodyScale), 0.55f, 1f);
		}
		/// <summary>
		/// Example: shoulders 0.9 apart with reaches of 0.4 each gives 0.9 − 0.8 + 0.038 = 0.138.
		/// </summary>
		internal float MinimumSupportSpan => leftReach <= 0f || rightReach <= 0f ? 0f :
			Mathf.Max(0f, Vector3.Distance(leftShoulder, rightShoulder) - leftReach - rightReach + 0.038f);
		/// <summary>
		/// Returns one shift for both grip points that puts each inside its shoulder sphere. right
		/// and left run from grip to shoulder, so Solve works with the grips at the origin.
		/// </summary>
		internal Vector3 Correction(Vector3 rightPoint, Vector3 leftPoint, bool useLeft, Vector3 forward, float minimumShift)
		{
			Vector3 right = rightShoulder - rightPoint, left = leftShoulder - leftPoint;
			bool hasRight = rightReach > 0f, hasLeft = useLeft && leftReach > 0f;
			Vector3 shift = Solve(right, rightReach, hasRight, left, leftReach, hasLeft);
			// If the shift is not far enough forward, the forward part is fixed at minimumShift
			// and the rest is solved in the plane across forward, using each sphere's slice at
			// that depth.
			if (Vector3.Dot(shift, forward) >= minimumShift) return shift;
			// Example: radius 0.5 at depth 0.3 gives a circle of radius 0.4; a plane that misses
			// the sphere gives 0.
			static float Slice(float radius, float depth) => Mathf.Sqrt(Mathf.Max(0f, radius * radius - depth * depth));
			float rightDepth = Vector3.Dot(right, forward) - minimumShift, leftDepth = Vector3.Dot(left, forward) - minimumShift;
			return forward * minimumShift + Solve(Vector3.ProjectOnPlane(right, forward), Slice(rightReach, rightDepth), hasRight,
				Vector3.ProjectOnPlane(left, forward), Slice(leftReach, leftDepth), hasLeft);
		}
		/// <summary>
		/// The largest distance by which either point lies outside its reach, or 0 when both are
		/// inside.
		/// </summary>
		internal float Miss(Vector3 right, Vector3 left, bool useLeft)
		{
			float rightMiss = rightReach > 0f ? Vector3.Distance(right, rightShoulder) - rightReach : 0f;
			float leftMiss = useLeft && leftReach > 0f ? Vector3.Distance(left, leftShoulder) - leftReach : 0f;
			return Mathf.Max(0f, Mathf.Max(rightMiss, leftMiss));
		}
		/// <summary>
		/// Finds a shift from the origin into both spheres. ClosestShift is the shortest move into
		/// one sphere and is zero when the origin is already inside it.
		/// </summary>
		private static Vector3 Solve(Vector3 rightCenter, float rightRadius, bool rightValid, Vector3 leftCenter, float leftRadius, bool leftValid)
		{
			Vector3 ClosestShift(Vector3 center, float radius) => center - Vector3.ClampMagnitude(center, radius);
			bool Inside(Vector3 point, Vector3 center, float radius) => (point - center).sqrMagnitude <= radius * radius;
			Vector3 single = rightValid ? ClosestShift(rightCenter, rightRadius) : Vector3.zero;
			if (!leftValid || Inside(single, leftCenter, leftRadius)) return single;
			Vector3 other = ClosestShift(leftCenter, leftRadius);
			if (!rightValid || Inside(other, rightCenter, rightRadius)) return other;
			Vector3 axis = leftCenter - rightCenter; float distance = axis.magnitude;
			// For almost concentric spheres it returns the answer for the smaller one.
			if (distance < 0.001f) return rightRadius < leftRadius ? single : other;
			Vector3 direction = axis / distance;
			// When the spheres do not meet, it returns a point on the axis 36% of the way across
			// the gap. Example: distance 1 with radii 0.3 and 0.4 gives a point 0.408 from
			// rightCenter.
			if (distance >= rightRadius + leftRadius) return rightCenter + direction * (rightRadius + (distance - rightRadius - leftRadius) * 0.36f);
			// The distance from rightCenter to the plane of the intersection circle. Example:
			// radii 0.5 and 0.5 at distance 0.6 give along 0.3 and height 0.4.
			float along = (rightRadius * rightRadius - leftRadius * leftRadius + distance * distance) / (2f * distance);
			Vector3 centerSpot = rightCenter + direction * along;
			float height = Mathf.Sqrt(Mathf.Max(0f, rightRadius * rightRadius - along * along));
			// Moves from the circle's center toward the origin to reach the circle's nearest
			// point; with the origin on the axis, the projection is zero and centerSpot is
			// returned.
			return centerSpot + Vector3.ProjectOnPlane(-centerSpot, direction).normalized * height;
		}
		/// <summary>
		/// Returns a signed turn in degrees about up that brings the grip span toward the shoulder
		/// span, or 0 when both hands can already reach.
		/// </summary>
		internal float SupportTurn(Vector3 gripSpan, Vector3 up)
		{
			if (leftReach <= 0f || rightReach <= 0f) return 0f;
			Vector3 shoulderSpan = leftShoulder - rightShoulder;
			float gripRadius = leftReach + rightReach - 0.014f;
			if ((shoulderSpan - gripSpan).sqrMagnitude <= gripRadius * gripRadius) return 0f;
			Vector3 wanted = Vector3.ProjectOnPlane(shoulderSpan, up), current = Vector3.ProjectOnPlane(gripSpan, up);
			float length = wanted.magnitude * current.magnitude;
			if (length < 0.001f) return 0f;
			float height = Vector3.Dot(shoulderSpan - gripSpan, up);
			// Uses the law of cosines to find the turn at which the gap between the spans equals
			// gripRadius; only the turn beyond it is returned, capped at 56 degrees.
			float wraparound = Mathf.Acos(Mathf.Clamp((wanted.sqrMagnitude + current.sqrMagnitude + height * height - gripRadius * gripRadius) / (2f * length), -1f, 1f)) * Mathf.Rad2Deg;
			float angle = Vector3.SignedAngle(current, wanted, up);
			return Mathf.Sign(angle) * Mathf.Clamp(Mathf.Abs(angle) - wraparound, 0f, 56f);
		}
	}

	internal readonly struct WorkshopGripTargets
	{
		internal readonly Vector3 RightPoint, RightAxis, RightNormal, LeftPoint, LeftAxis, LeftNormal;
		internal readonly bool RightActive, LeftActive, RightStaffGrip;
		/// <summary>
		/// The constructor always sets RightActive; a default instance has every flag false.
		/// </summary>
		internal WorkshopGripTargets(Vector3 rightPoint, Vector3 rightAxis, Vector3 rightNormal, Vector3 leftPoint, Vector3 leftAxis, Vector3 leftNormal, bool leftActive, bool rightStaffGrip = false)
		{ RightPoint = rightPoint; RightAxis = rightAxis; RightNormal = rightNormal; LeftPoint = leftPoint; LeftAxis = leftAxis; LeftNormal = leftNormal; RightActive = true; LeftActive = leftActive; RightStaffGrip = rightStaffGrip; }
	}

	internal readonly partial struct WorkshopHandFrame
	{
		/// <summary>
		/// basis is the hand's rest orientation in wrist space, and Contact is the grip point.
		/// Valid relies on a default instance having a zero Contact.
		/// </summary>
		private readonly Quaternion basis; internal readonly Vector3 Contact;
		internal bool Valid => Contact.sqrMagnitude > 0f;
		private WorkshopHandFrame(Vector3 length, Vector3 palm) { basis = Quaternion.LookRotation(length, palm); Contact = length * 0.78f + palm * (length.magnitude * 0.32f); }
		/// <summary>
		/// length points to the midpoint of the middle and ring bones, and the palm normal is the
		/// cross with the index-to-little span, flipped to agree with palmHint. It returns default
		/// when a finger bone is missing or the two vectors are parallel.
		/// </summary>
		internal static WorkshopHandFrame Measure(Transform wrist, Transform middle, Transform ring, Transform index, Transform little, Vector3 palmHint)
		{
			if (middle == null || ring == null || index == null || little == null) return default;
			Vector3 length = wrist.InverseTransformPoint((middle.position + ring.position) * 0.5f), span = wrist.InverseTransformVector(index.position - little.position);
			if (Vector3.Cross(length, span).sqrMagnitude < 1e-8f) return default;
			Vector3 palm = Vector3.Cross(length, span).normalized;
			if (Vector3.Dot(palm, palmHint) < 0f) palm = -palm;
			return new WorkshopHandFrame(length, palm);
		}
		internal static WorkshopHandFrame FromDirection(Vector3 length, Vector3 palm)
		{
			Vector3 across = Vector3.ProjectOnPlane(palm, length).normalized;
			// Rejects a zero length, or a palm parallel to it, whose normalized projection is
			// zero.
			return length.sqrMagnitude > 1e-6f && across.sqrMagnitude > .1f ? new WorkshopHandFrame(length, across) : default;
		}

		/// <summary>
		/// Returns the wrist rotation that points the measured fingers and palm along the given
		/// world directions.
		/// </summary>
		internal Quaternion Orient(Vector3 fingers, Vector3 palm) => Quaternion.LookRotation(fingers, palm) * Quaternion.Inverse(basis);
		/// <summary>
		/// Blends the wrist toward a pose along the forearm, turned inward; the sign of side
		/// chooses which of the actor's sides counts as inward.
		/// </summary>
		internal void Relax(Transform wrist, Vector3 forearm, Transform actor, float side, float weight)
		{
			if (!Valid || weight <= 0f || forearm.sqrMagnitude < 1e-6f) return;
			Vector3 inward = -side * actor.right, hand = (forearm.normalized + inward * 0.075f + actor.forward * 0.04f).normalized;
			Quaternion relaxed = Orient(hand, inward + actor.forward * 0.14f + actor.up * 0.21f);
			wrist.rotation = Quaternion.Slerp(wrist.rotation, relaxed, weight);
		}
	}

	internal readonly struct WorkshopGripClearance
	{
		private readonly Vector3 waist, chest, head;
		private readonly float width, depth, torsoHeight;
		internal WorkshopGripClearance(Transform actor, Vector3 hips, Vector3 upper, Vector3 skull, float width, float depth)
		{
			// Moves the points into actor space, so z is the actor's forward axis.
			hips = actor.InverseTransformPoint(hips); upper = actor.InverseTransformPoint(upper); skull = actor.InverseTransformPoint(skull);
			waist = Vector3.Lerp(hips, upper, 0.36f) + new Vector3(0f, -0.022f, 0.021f);
			chest = Vector3.Lerp(upper, skull, 0.12f) + Vector3.forward * 0.013f;
			head = skull + Vector3.up * 0.048f;
			// Example: hips and upper 0.4 apart give a half-height of 0.256, clamped to between
			// 0.19 and 0.31.
			torsoHeight = Mathf.Clamp(Vector3.Distance(hips, upper) * 0.64f, 0.19f, 0.31f);
			this.width = width; this.depth = depth;
		}
		internal float ForwardShift(Vector3 point, float margin) => Mathf.Max(
			Surface(point, waist, width, torsoHeight, depth, margin),
			Surface(point, chest, width * 0.91f, torsoHeight * 0.85f, depth * 0.76f, margin),
			Surface(point, head, width * 0.73f, 0.197f, depth * 0.68f, margin));
		private static float Surface(Vector3 point, Vector3 center, float x, float y, float z, float margin)
		{
			// shape is positive only inside the ellipse in x and y, and the front surface sits at
			// center.z + z·√shape. Points more than z + 0.16 behind the center are ignored.
			// Example: a point at the center gets a push of z + margin.
			float left = (point.x - center.x) / x, up = (point.y - center.y) / y, shape = 1f - left * left - up * up;
			return shape <= 0f || point.z < center.z - z - 0.16f ? 0f :
				Mathf.Max(0f, center.z + z * Mathf.Sqrt(shape) + margin - point.z);
		}
	}
}
