/*
 * Holds one team's shared map memory for its bots: an array of stations snapped to the navmesh,
 * the last seen positions of opponents, and claims on pickups, all timed by a clock that the
 * caller advances through AdvanceClock. ReadStations builds the station array from tactical point
 * components in a scene before construction. Reserve scores the stations for a bot's order and
 * lane, computes a full navmesh path only for candidates that could still win, and marks the
 * winner occupied. CanSee and Clear answer sight and firing-line queries through a shared raycast
 * buffer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace TorbeDor.Workshop
{
    internal enum WorkshopVillageBotOrder { Loot, Advance, Hold, Flank, Search, Regroup, Engage, SeekCover }
    internal enum WorkshopVillageBotRole { Scout, Sentry, Flanker, Support }

    /// <summary>
    /// Ekibin harita belleğidir: taktik noktaları, karşı takımla son temasları ve ganimet ayırmalarını tutar.
    /// </summary>
    internal sealed class WorkshopVillageTeamPlan
    {
        /// <summary>
        /// A navmesh-snapped copy of one tactical point; Occupant is set by Reserve and blocks the
        /// station for other bots while that fighter is alive.
        /// </summary>
        internal sealed class Station
        {
            internal string Name;
            internal WorkshopVillagePointKind Kind;
            internal WorkshopVillageLane Lane;
            internal Vector3 Position;
            internal Vector3 Facing;
            internal WorkshopArmoryFighter Occupant;
        }
        /// <summary>
        /// Where an opponent was seen and at what plan time, so TryRecall can age the sighting.
        /// </summary>
        private readonly struct Contact
        {
            internal readonly Vector3 Position;
            internal readonly float Time;
            internal Contact(Vector3 position, float time) { Position = position; Time = time; }
        }
        /// <summary>
        /// Sightings older than this many seconds of plan time are ignored by TryRecall but are not
        /// removed from the dictionary.
        /// </summary>
        private const float ContactLifetime = 5.2f;
        private readonly Station[] stations;
        /// <summary>
        /// One entry per opponent; Report overwrites it, so only the latest sighting is kept.
        /// </summary>
        private readonly Dictionary<WorkshopArmoryFighter, Contact> contacts = new Dictionary<WorkshopArmoryFighter, Contact>();
        /// <summary>
        /// Maps each claimed pickup to the fighter that claimed it.
        /// </summary>
        private readonly Dictionary<WorkshopArmoryPickup, WorkshopArmoryFighter> loot = new Dictionary<WorkshopArmoryPickup, WorkshopArmoryFighter>();
        /// <summary>
        /// Shared buffer for Clear; a query that fills all 24 slots is treated as blocked.
        /// </summary>
        private readonly RaycastHit[] rays = new RaycastHit[24];
        /// <summary>
        /// Reused path object for Reserve, so each candidate station does not allocate a new path.
        /// </summary>
        private readonly NavMeshPath candidate = new NavMeshPath();
        internal float Time { get; private set; }
        internal Vector3 Origin { get; }
        internal Vector3 Forward { get; }
        internal int StationCount => stations.Length;

        internal WorkshopVillageTeamPlan(Station[] stations, Vector3 origin, Vector3 opponentOrigin)
        {
            this.stations = stations;
            Origin = origin;
            // Forward is the flat direction from this team's origin toward the opponent's; if both
            // origins share the same x and z, it is the zero vector and every progress value
            // becomes zero.
            Forward = Flat(opponentOrigin - origin).normalized;
        }
        /// <summary>
        /// Builds stations from the tactical points in the given scene only, dropping points that
        /// have no navmesh within 1.05 m or that sit more than 0.64 m above or below the sampled
        /// surface.
        /// </summary>
        internal static Station[] ReadStations(UnityEngine.SceneManagement.Scene scene)
        {
            List<Station> found = new List<Station>();
            foreach (WorkshopVillageTacticalPoint point in Object.FindObjectsByType<WorkshopVillageTacticalPoint>())
            {
                if (point.gameObject.scene != scene) continue;
                if (!NavMesh.SamplePosition(point.transform.position, out NavMeshHit hit, 1.05f, NavMesh.AllAreas)) continue;
                if (Mathf.Abs(point.transform.position.y - hit.position.y) > 0.64f) continue;
                found.Add(new Station
                {
                    Name = point.name,
                    Kind = point.Kind,
                    Lane = point.Lane,
                    Position = hit.position,
                    Facing = Flat(point.transform.forward).normalized
                });
            }
            // Ordinal sorting by name gives a fixed station order regardless of find order; this
            // matters because Reserve keeps the first station found on equal cost.
            found.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return found.ToArray();
        }

        internal void AdvanceClock(float dt) => Time += dt;

        /// <summary>
        /// Stores the opponent's current position stamped with the plan clock, replacing any
        /// earlier sighting of the same opponent.
        /// </summary>
        internal void Report(WorkshopArmoryFighter opponent) => contacts[opponent] = new Contact(opponent.transform.position, Time);

        /// <summary>
        /// Picks the live, fresh sighting with the lowest score, where score is flat distance plus
        /// 1.4 per second of age, and returns false when no sighting qualifies.
        /// </summary>
        internal bool TryRecall(Vector3 from, out Vector3 location)
        {
            float best = float.PositiveInfinity;
            location = default;
            foreach (KeyValuePair<WorkshopArmoryFighter, Contact> entry in contacts)
            {
                float age = Time - entry.Value.Time;
                if (!entry.Key.Alive || age > ContactLifetime) continue;
                // Example: a sighting 10 m away and 2 s old scores 12.8, while one 8 m away and 4
                // s old scores 13.6, so the first wins.
                float score = Flat(entry.Value.Position - from).magnitude + age * 1.4f;
                if (score < best) { best = score; location = entry.Value.Position; }
            }
            return !float.IsPositiveInfinity(best);
        }

        /// <summary>
        /// A pickup is available when it is unclaimed, already claimed by this actor, or claimed by
        /// a fighter who is no longer alive.
        /// </summary>
        internal bool Available(WorkshopArmoryPickup pickup, WorkshopArmoryFighter actor)
            => !loot.TryGetValue(pickup, out WorkshopArmoryFighter owner) || owner == actor || !owner.Alive;

        /// <summary>
        /// Overwrites any existing claim, so call Available first if claims should not be taken
        /// over.
        /// </summary>
        internal void Reserve(WorkshopArmoryPickup pickup, WorkshopArmoryFighter actor) => loot[pickup] = actor;

        /// <summary>
        /// Removes the claim only when this actor owns it; a null pickup or someone else's claim
        /// leaves the dictionary unchanged.
        /// </summary>
        internal void Release(WorkshopArmoryPickup pickup, WorkshopArmoryFighter actor)
        {
            if (pickup != null && loot.TryGetValue(pickup, out WorkshopArmoryFighter owner) && owner == actor) loot.Remove(pickup);
        }

        /// <summary>
        /// Emre uyumlu, boş ve yolla ulaşılabilen en ucuz varış noktasını seçip savaşçıya ayırır.
        /// </summary>
        internal Station Reserve(WorkshopArmoryFighter actor, WorkshopVillageBotOrder order,
            WorkshopVillageLane lane, Vector3 focus, bool contact, Station previous)
        {
            Vector3 origin = actor.transform.position;
            // Returns null when the actor stands more than 0.94 m from the navmesh, since no path
            // could be computed from there.
            if (!NavMesh.SamplePosition(origin, out NavMeshHit start, 0.94f, NavMesh.AllAreas)) return null;
            // Hold and Regroup orders look for stations of the same kind; every other order uses
            // transit stations.
            WorkshopVillagePointKind kind = order switch
            {
                WorkshopVillageBotOrder.Hold => WorkshopVillagePointKind.Hold,
                WorkshopVillageBotOrder.Regroup => WorkshopVillagePointKind.Regroup,
                _ => WorkshopVillagePointKind.Transit
            };
            // How far the actor has advanced from the team origin toward the opponent, measured
            // along Forward.
            float progress = Vector3.Dot(origin - Origin, Forward);
            Vector3 target = Flat(focus - origin);
            // Horizontal unit vector perpendicular to the direction toward focus; Flank uses it to
            // measure sideways offset.
            Vector3 side = Vector3.Cross(Vector3.up, target.normalized);
            float best = float.PositiveInfinity;
            Station chosen = null;
            foreach (var station in stations)
            {
                Vector3 delta = Flat(station.Position - origin);
                float distance = delta.magnitude;
                // While regrouping under contact, a hold station within 13 m may stand in for a
                // regroup station, with a 2.5 penalty added later.
                bool borrowedHold = order == WorkshopVillageBotOrder.Regroup && contact && station.Kind == WorkshopVillagePointKind.Hold && distance <= 13f;
                if (station.Kind != kind && !borrowedHold) continue;
                if (station == previous) continue;
                // Stations claimed by a live fighter are skipped, and so is the station the actor
                // just left.
                if (station.Occupant != null && station.Occupant.Alive) continue;
                // Stations closer than 1.8 m or farther than 60 m are never chosen.
                if (distance < 1.8f || distance > 60f) continue;
                float stationProgress = Vector3.Dot(delta, Forward);
                float playerProgress = progress + stationProgress;
                // Base cost is half the flat distance plus 8 per lane step; for example, a station
                // 20 m away in the next lane costs 20 * 0.5 + 8 = 18.
                float cost = distance * 0.5f + Mathf.Abs((int)station.Lane - (int)lane) * 8f;
                if (order == WorkshopVillageBotOrder.Regroup)
                {
                    // Positive when the station lies farther from focus than the actor does; with
                    // contact it must exceed 1.8 m, and without contact the station may not lie
                    // more than 0.6 m further forward than the actor.
                    float playerGap = Flat(station.Position - focus).magnitude - target.magnitude;
                    // Geride kalan veya temastan uzaklaşan bir nokta seçilir.
                    if (distance > 22f || (contact && playerGap < 1.8f) || (!contact && playerProgress > progress + 0.6f)) continue;
                    // Each metre of added gap lowers the cost by 0.45, with a gap of 8 m giving
                    // the full 3.6 reduction.
                    cost -= Mathf.Clamp(playerGap, 0f, 8f) * 0.45f;
                    if (borrowedHold) cost += 2.5f;
                }
                else if (order == WorkshopVillageBotOrder.Flank && contact)
                {
                    // Flank stations must lie at least 3.4 m to the side of the line toward focus,
                    // within 31 m, and at least 2.7 m from focus.
                    float sideSeparation = Mathf.Abs(Vector3.Dot(delta, side));
                    if (sideSeparation < 3.4f || distance > 31f) continue;
                    float playerGap = Flat(station.Position - focus).magnitude;
                    // The cost is lowest for stations about 9 m from focus, and each metre of
                    // sideways offset up to 10 m lowers it by 0.64.
                    if (playerGap < 2.7f) continue;
                    // Gerçekten yana açılsın.
                    cost += Mathf.Abs(playerGap - 9f) * 0.82f - Mathf.Min(sideSeparation, 10f) * 0.64f;
                }
                else if (contact)
                {
                    // Under contact, stations closer than 3.6 m to focus or farther than 27 m from
                    // the actor are skipped, and the cost is lowest for stations about 8 m from
                    // focus.
                    if (Flat(station.Position - focus).magnitude < 3.6f || distance > 27f) continue;
                    cost += Mathf.Abs(Flat(station.Position - focus).magnitude - 8f) * 0.65f;
                }
                else
                {
                    // Without contact, stations less than 1.4 m ahead along Forward are skipped
                    // during the first 24 s of plan time, and about 12 m ahead is preferred.
                    if (stationProgress < 1.4f && Time < 24f) continue;
                    cost += Mathf.Abs(stationProgress - 12f) * 0.6f;
                }
                // Path length can only add cost, so any station whose cost already matches or
                // exceeds the best so far is skipped before the costly path query.
                if (cost >= best) continue;
                if (!NavMesh.CalculatePath(start.position, station.Position, NavMesh.AllAreas, candidate)
                    || candidate.status != NavMeshPathStatus.PathComplete) continue;
                Vector3[] path = candidate.corners;
                float length = 0f;
                for (int i = 1; i < path.Length; i++) length += Vector3.Distance(path[i - 1], path[i]);
                // Penalises detours: 0.44 per metre by which the path corners exceed the straight
                // flat distance.
                cost += Mathf.Max(0f, length - distance) * 0.44f;
                if (cost >= best) continue;
                best = cost;
                chosen = station;
            }
            // Claims the winning station for the actor; a null result leaves every station
            // unchanged.
            if (chosen != null) chosen.Occupant = actor;
            return chosen;
        }

        /// <summary>
        /// Sight needs three things: being within range, being inside a view cone once more than
        /// 2.4 m away, and a clear line to either the target's aim point or its centre.
        /// </summary>
        internal bool CanSee(WorkshopArmoryFighter actor, WorkshopArmoryFighter target, bool alerted)
        {
            Vector3 delta = target.Center - actor.Center;
            // Base range is 29 m, scaled by the viewer's sight multiplier and the target's
            // visibility multiplier.
            float range = 29f * actor.SignatureSightRange * target.SignatureVisibility;
            if (delta.sqrMagnitude > range * range) return false;
            // An alerted viewer has a wider cone, with a dot threshold of 0.12 against 0.37 when
            // calm.
            if (delta.sqrMagnitude > 5.76f && Vector3.Dot(actor.transform.forward, Flat(delta).normalized) < (alerted ? 0.12f : 0.37f)) return false;
            return Clear(actor.EyePoint, target.AimPoint, actor, target, false) || Clear(actor.EyePoint, target.Center, actor, target, false);
        }

        /// <summary>
        /// Any collider that has no fighter in its parents blocks the line; other fighters block it
        /// only when shot is true, and the actor and the target never block it.
        /// </summary>
        internal bool Clear(Vector3 from, Vector3 to, WorkshopArmoryFighter actor, WorkshopArmoryFighter target, bool shot)
        {
            Vector3 line = to - from;
            float range = line.magnitude;
            // A segment shorter than 1 mm counts as clear and skips the raycast.
            if (range < 0.001f) return true;
            int hits = Physics.RaycastNonAlloc(from, line / range, rays, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            // Tampon dolduysa hattın açık olup olmadığı bilinmez; kapalı sayılır.
            if (hits == rays.Length) return false;
            // Every hit is examined, so the unsorted order returned by RaycastNonAlloc does not
            // change the result.
            for (int h = 0; h < hits; h++)
            {
                WorkshopArmoryFighter fighter = rays[h].collider.GetComponentInParent<WorkshopArmoryFighter>();
                if (fighter == null) return false;
                if (fighter != actor && fighter != target && shot) return false;
            }
            return true;
        }

        /// <summary>
        /// Drops the vertical component so that distances and directions are measured on the ground
        /// plane.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
