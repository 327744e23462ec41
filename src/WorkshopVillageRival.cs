/*
 * Drives one computer-controlled fighter each frame and ends every tick in exactly one
 * fighter.Step call, either in a solo duel against a player through Tick or inside a team through
 * TickTeam. Both modes share countdown fields decremented by dt, one cached navmesh route that
 * Follow walks corner by corner, and a loot goal that Roam, FindLoot and ReleaseLoot manage. Tick
 * switches between Combat and patrol using its own sight test and a memory window. TickTeam senses
 * enemies on a staggered timer, then tries regrouping, the current station, close fighting,
 * stones, loot, flanking, engaging, holding or cover, searching and roaming, in that order.
 * Stations and pickups are reserved through the team plan and handed back by DropStation and
 * ReleaseLoot, and TickTeam needs the plan set by ResetTactics.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace TorbeDor.Workshop
{
    sealed class WorkshopVillageRival
    {
        /// <summary>
        /// route is the path Follow moves along; lootPath is scratch space FindLoot uses to measure
        /// candidates without replacing route before a winner is chosen.
        /// </summary>
        readonly NavMeshPath route = new NavMeshPath(), lootPath = new NavMeshPath();
        /// <summary>
        /// Reused by each FindLoot call; holds every eligible pickup with its straight-line score
        /// before real paths are measured.
        /// </summary>
        readonly List<(WorkshopArmoryPickup pickup, float score)> lootCandidates = new List<(WorkshopArmoryPickup, float)>();
        readonly IReadOnlyList<WorkshopArmoryPickup> pickups;
        readonly Vector3[] patrol;
        /// <summary>
        /// Default handle when the constructor got no data; Release checks valid before removing
        /// it.
        /// </summary>
        readonly NavMeshDataInstance navigation;
        Vector3[] corners = System.Array.Empty<Vector3>();
        /// <summary>
        /// destination is the target of the cached route; observed is where Sense last saw its
        /// chosen enemy; lastSeen is the player position Tick chases; stallSample and lootSample
        /// are positions used to detect lack of progress.
        /// </summary>
        Vector3 destination, observed, lastSeen, stallSample, lootSample;
        int corner, patrolIndex, weaponsFound;
        /// <summary>
        /// reacquire, repath, cooldown, windup, blockedShot, senseIn, chooseIn, flankIn and
        /// regroupIn are countdowns or accumulators in seconds; lootAfter is compared against
        /// team.Time.
        /// </summary>
        float reacquire, repath, memory, cooldown, windup, blockedShot, senseIn, chooseIn, flankIn, regroupIn, lootAfter;
        /// <summary>
        /// stationUntil, stationArrival, stationStallIn, lootStallIn and jumpAfter are absolute
        /// team.Time stamps, with stationArrival at -1 meaning the station is not reached yet;
        /// hurtFor counts down and waitFor is a duration.
        /// </summary>
        float lastHealth, hurtFor, stationUntil, stationArrival, stationStallIn, lootStallIn, scanOffset, waitFor, jumpAfter;
        bool hasDestination;
        WorkshopArmoryPickup goal;

        internal WorkshopVillageBotRole Role { get; private set; }
        internal WorkshopVillageLane Lane { get; private set; }
        internal WorkshopVillageBotOrder Order { get; private set; }
        /// <summary>
        /// Null when no station is held.
        /// </summary>
        internal string StationName => station?.Name;
        /// <summary>
        /// The four counters are zeroed in ResetTactics and only ever incremented.
        /// </summary>
        internal int HoldsReached { get; private set; }
        internal int FlanksStarted { get; private set; }
        internal int FlanksReached { get; private set; }
        internal int RegroupsStarted { get; private set; }
        WorkshopVillageTeamPlan team;
        WorkshopVillageTeamPlan.Station station, previousStation;
        WorkshopVillageBotOrder stationOrder;
        WorkshopArmoryFighter seen;
        /// <summary>
        /// SightRange applies only to the solo sight test; SearchTime is how long Tick keeps
        /// fighting after losing sight.
        /// </summary>
        const float SightRange = 29f, SearchTime = 6f;
        /// <summary>
        /// Roam stops looking for pickups after this many collections.
        /// </summary>
        const int LootLimit = 3;

        internal WorkshopVillageRival(NavMeshData data, Vector3[] patrol, IReadOnlyList<WorkshopArmoryPickup> pickups)
        {
            if (data != null) navigation = NavMesh.AddNavMeshData(data);
            this.patrol = patrol;
            this.pickups = pickups;
        }

        /// <summary>
        /// lootDelay goes into reacquire, so the first loot search waits that long. The modulo
        /// wraps the start index, e.g. firstPatrol 5 with 3 points gives 2, and the empty check
        /// avoids a modulo by zero.
        /// </summary>
        internal void Reset(int firstPatrol = 0, float lootDelay = 0f)
        {
            ClearPath();
            reacquire = lootDelay;
            repath = memory = windup = blockedShot = 0f;
            // A half-second cooldown keeps the bot from firing on its first ready frames.
            cooldown = 0.5f;
            patrolIndex = patrol.Length == 0 ? 0 : firstPatrol % patrol.Length;
            weaponsFound = 0;
            goal = null;
            Preparing = false;
        }
        internal void Release()
        {
            if (navigation.valid) navigation.Remove();
        }
        internal void Tick(WorkshopArmoryFighter fighter, WorkshopArmoryFighter player, float dt, bool active, bool teaPause)
        {
            Vector3 position = fighter.transform.position, toward = player.transform.position - position, forward;
            Vector3 flat = Planar(toward); forward = flat.normalized; Preparing = false;
            // When inactive or either side is down, the fighter stands still aimed at the player
            // and any windup is lost.
            if (!active || !fighter.Alive || !player.Alive)
            { windup = blockedShot = 0f; fighter.Step(Vector3.zero, Vector3.zero, false, false, false, false, player.AimPoint, 0f, dt, false, false); return; }
            // Clearing memory drops the chase, so combat restarts only on a fresh sighting once
            // the pause ends.
            if (teaPause)
            { windup = blockedShot = memory = 0f; cooldown = Mathf.Max(cooldown, 0.65f); flat = Planar(toward);
              // Closer than 3.15 m on the ground plane, the bot backs away at 0.94 while still
              // facing the player; otherwise it stands.
              Vector3 retreat = flat.magnitude < 3.15f ? -forward * 0.94f : Vector3.zero;
              fighter.Step(retreat, retreat.sqrMagnitude > 0f ? forward : Vector3.zero, false, false, false, false, player.AimPoint, 0f, dt, false, false); return; }
            // Only cooldown is clamped at zero; reacquire and repath may go negative because they
            // are only tested against zero.
            reacquire -= dt; repath -= dt; cooldown = Mathf.Max(0f, cooldown - dt);
            // During memory the alert flag makes facing irrelevant, so a searching bot notices the
            // player from any direction.
            bool visible = Sees(fighter, player, toward, memory > 0f);
            // The path is cleared only on a first sighting, so Follow replans toward the new
            // lastSeen. Each visible frame resets memory to 6 s, and when it runs out the chase
            // route is dropped before patrol resumes.
            if (visible) { if (memory <= 0f) ClearPath(); lastSeen = player.transform.position; memory = SearchTime; }
            else if (memory > 0f) { memory = Mathf.Max(0f, memory - dt); if (memory <= 0f) ClearPath(); }
            if (memory > 0f) { Combat(fighter, player, visible, forward, dt); return; }
            windup = blockedShot = 0f;
            // This local shadows the patrol field and holds the movement vector from Roam.
            Vector3 patrol = Roam(fighter);
            fighter.Step(patrol, patrol, false, false, false, false, player.AimPoint, 0f, dt, false, false);
        }
        /// <summary>
        /// Range is checked squared, 841 for 29 m, before the facing test and the two line-of-sight
        /// rays.
        /// </summary>
        static bool Sees(WorkshopArmoryFighter fighter, WorkshopArmoryFighter player, Vector3 delta, bool alert)
        {
            // Within 1.5 m (2.25 = 1.5 squared) or when
            // alert, facing is ignored; otherwise the planar dot of at least .45 limits sight to a
            // cone of roughly 63 degrees to either side. Either ray to the aim point or to the
            // centre is enough.
            return delta.sqrMagnitude <= SightRange * SightRange && (alert || delta.sqrMagnitude <= 2.25f || Vector3.Dot(fighter.transform.forward, Planar(delta).normalized) >= 0.45f) &&
                (WorkshopArmoryArena.Clear(fighter.EyePoint, player.AimPoint, fighter) || WorkshopArmoryArena.Clear(fighter.EyePoint, player.Center, fighter));
        }
        /// <summary>
        /// Stands and attacks when the player is in reach with a clear line, and otherwise walks
        /// toward lastSeen.
        /// </summary>
        void Combat(WorkshopArmoryFighter fighter, WorkshopArmoryFighter player, bool visible, Vector3 facing, float dt)
        {
            SelectUsableWeapon(fighter);
            var weapon = fighter.Weapon;
            Vector3 target = player.AimPoint, muzzle = weapon.Melee ? fighter.Center : fighter.Held.transform.TransformPoint(weapon.Muzzle);
            // Melee reach is trimmed by 0.095 m, and melee distance is measured centre to centre
            // rather than from a muzzle.
            float range = weapon.Melee ? weapon.Range - 0.095f : weapon.Range;
            Vector3 aimDelta = target - muzzle;
            bool inRange = visible && (weapon.Melee ? Vector3.Distance(fighter.Center, player.Center) : aimDelta.magnitude) <= range;
            bool sightline = inRange && (weapon.Melee ?
                WorkshopArmoryArena.Clear(fighter.Center, player.Center, fighter) : WorkshopArmoryArena.Clear(muzzle, target, fighter));
            // Time in range with a blocked line builds up here. For the first 0.32 s the bot keeps
            // aiming in place, and after that it moves instead.
            blockedShot = inRange && !sightline ? blockedShot + dt : 0f;
            if (inRange && (sightline || blockedShot < .32f))
            {
                if (!weapon.Melee && fighter.Magazine((int)fighter.Slot) == 0) fighter.RequestReload();
                // A dot above 0.92 means the body faces within about 23 degrees of the player.
                bool facingRange = Vector3.Dot(fighter.transform.forward, facing) > .92f;
                bool ready = sightline && facingRange && !fighter.Reloading && !fighter.Attacking && cooldown <= 0f;
                // windup grows only on consecutive ready frames and any unready frame zeroes it,
                // so a shot needs 0.24 s (melee) or 0.34 s of unbroken readiness.
                windup = ready ? windup + dt : 0f;
                float hold = weapon.Melee ? .24f : .34f; bool fire = windup >= hold;
                Preparing = windup > .055f || fighter.Attacking;
                // After firing, the next shot waits for the weapon cycle plus 0.17 s for melee or
                // 0.25 s for guns.
                if (fire) { windup = 0f; cooldown = weapon.Cycle + (weapon.Melee ? .17f : .25f); }
                // Pitch comes from height over ground distance, negated and clamped to ±36
                // degrees.
                float pitch = -Mathf.Atan2(aimDelta.y, Planar(aimDelta).magnitude) * Mathf.Rad2Deg;
                fighter.Step(Vector3.zero, facing, false, false, true, fire, target, Mathf.Clamp(pitch, -36f, 36f), dt, false, false);
                return;
            }
            windup = 0f;
            Vector3 advance = Follow(fighter.transform.position, lastSeen, 4.32f);
            // With no movement and no sight, the bot turns by a sine-varying angle of up to 42·dt
            // degrees per frame, which scans around while memory runs down.
            Vector3 look = advance.sqrMagnitude > .001f ? advance : visible ? facing : Quaternion.AngleAxis(Mathf.Sin(memory * 3.7f) * 42f * dt, Vector3.up) * fighter.transform.forward;
            fighter.Step(advance, look, false, false, false, false, target, 0f, dt, false, false);
        }
        /// <summary>
        /// Keeps the current weapon if it is melee or has any ammo. Otherwise it equips the
        /// highest-Preference owned tool that is melee or loaded; strict &gt; keeps the earliest on
        /// ties, and Fists, scoring 0, is the floor.
        /// </summary>
        static void SelectUsableWeapon(WorkshopArmoryFighter fighter)
        {
            if (fighter.Weapon.Melee || fighter.Magazine((int)fighter.Slot) > 0 || fighter.Reserve((int)fighter.Slot) > 0) return;
            ArmoryTool fallback = ArmoryTool.Fists;
            for (int i = 0; i < ArmoryWeapon.All.Length; i++) { var tool = (ArmoryTool)i;
                if (RuralArmory.IsTool(tool) && fighter.Owns(tool) && (ArmoryWeapon.All[i].Melee || fighter.Magazine(i) + fighter.Reserve(i) > 0) && Preference(tool) > Preference(fallback)) fallback = tool; }
            fighter.Equip(fallback);
        }
        /// <summary>
        /// Returns the movement vector for this frame. plan is null in solo play; patrolWithoutLoot
        /// and seekLoot let TickTeam and TryLoot use only parts of it.
        /// </summary>
        Vector3 Roam(WorkshopArmoryFighter fighter, WorkshopVillageTeamPlan plan = null, bool patrolWithoutLoot = true, bool seekLoot = true)
        {
            Vector3 position = fighter.transform.position;
            // A goal that vanished or can no longer be carried is released so its reservation
            // frees up.
            if (goal != null && (!goal.Available || !fighter.CanCarry(goal))) { ReleaseLoot(fighter, plan); ClearPath(); }
            // Searches are throttled to one per 1.3 s.
            if (seekLoot && goal == null && weaponsFound < LootLimit && reacquire <= 0f) { reacquire = 1.3f; FindLoot(fighter, position, plan); }
            if (goal != null)
            {
                var previous = fighter.Slot;
                var previousWeapon = fighter.WeaponStyle;
                if (WorkshopArmoryArena.TryCollect(fighter, goal))
                {
                    weaponsFound++;
                    // If the pickup's weapon is liked less than the one held before, the previous
                    // slot is re-equipped, unless that slot was the Looted one.
                    if (previous != ArmoryTool.Looted && Preference(previousWeapon) > Preference(fighter.WeaponStyle))
                        fighter.Equip(previous);
                    ReleaseLoot(fighter, plan); ClearPath(); reacquire = .32f;
                    // On a collect frame the bot stands still and can search again after 0.32 s.
                    return Vector3.zero;
                }
                Vector3 pickupRoute = Follow(position, goal.Approach, 3.6f);
                if (pickupRoute.sqrMagnitude > .001f) return pickupRoute;
                // A zero route means there is no path or the bot stopped at the approach without
                // collecting, so the goal is dropped and searching pauses 1.6 s.
                ReleaseLoot(fighter, plan); reacquire = 1.6f; ClearPath();
            }
            if (!patrolWithoutLoot || patrol.Length == 0) return Vector3.zero;
            Vector3 step = Follow(position, patrol[patrolIndex], 3.24f);
            // A patrol point counts as reached when Follow stops returning movement; the index
            // then cycles and the route is cleared to plan the next leg.
            if (step.sqrMagnitude < .001f) { patrolIndex = (patrolIndex + 1) % patrol.Length; ClearPath(); }
            return step;
        }
        void ReleaseLoot(WorkshopArmoryFighter fighter, WorkshopVillageTeamPlan plan)
        { plan?.Release(goal, fighter); goal = null; }
        /// <summary>
        /// Two-phase search. Straight-line scores are computed and sorted, then real path lengths
        /// are measured in that order. Because TryPath snaps endpoints by at most 0.92 and 0.78 m,
        /// subtracting 1.7 makes the cheap score a lower bound, so the loop stops once no remaining
        /// candidate can beat the best real score.
        /// </summary>
        void FindLoot(WorkshopArmoryFighter fighter, Vector3 position, WorkshopVillageTeamPlan plan)
        {
            // Preference weighs far more in solo play. Solo, a Otomatik8 12 m away scores 12 − 1.7
            // − 6.3·6.8 = −32.54, which beats a Knife 3 m away at 3 − 1.7 − 2.2·6.8 = −13.66.
            float preferenceValue = plan == null ? 6.8f : 2.4f;
            lootCandidates.Clear();
            foreach (var candidate in pickups)
            {
                if (candidate == null || !candidate.Available || !fighter.CanCarry(candidate) || plan?.Available(candidate, fighter) == false) continue;
                float cheapDistance = Vector3.Distance(position, candidate.Approach) - 1.7f - Preference(candidate.Tool) * preferenceValue;
                lootCandidates.Add((candidate, cheapDistance));
            }
            lootCandidates.Sort((a, b) => a.score.CompareTo(b.score));
            float bestScore = float.PositiveInfinity;
            foreach (var item in lootCandidates)
            {
                var candidate = item.pickup;
                if (item.score >= bestScore) break;
                if (!TryPath(position, candidate.Approach, lootPath)) continue;
                var cornersToCheck = lootPath.corners;
                float routeLength = 0f;
                for (int i = 1; i < cornersToCheck.Length; i++) routeLength += Vector3.Distance(cornersToCheck[i - 1], cornersToCheck[i]);
                float score = routeLength - Preference(candidate.Tool) * preferenceValue;
                if (score < bestScore)
                { bestScore = score; goal = candidate; SetPath(candidate.Approach, cornersToCheck); }
            }
            if (goal != null) plan?.Reserve(goal, fighter);
        }
        /// <summary>
        /// True while the attack is winding up past a short threshold or an attack is playing;
        /// cleared at the start of every tick.
        /// </summary>
        internal bool Preparing { get; private set; }

        internal void ResetTactics(WorkshopVillageTeamPlan plan, WorkshopVillageBotRole role, WorkshopVillageLane lane, int patrolStart, int member)
        {
            Role = role; Lane = lane;
            // Roles stagger their first loot time: Support 0.13 s, Scout 0.52 s, Sentry 2.65 s,
            // other roles 3.7 s, plus 0.09 s per member index, e.g. Sentry member 2 gives 2.83 s.
            lootAfter = role == WorkshopVillageBotRole.Support ? .13f : role == WorkshopVillageBotRole.Scout ? .52f : role == WorkshopVillageBotRole.Sentry ? 2.65f : 3.7f;
            lootAfter += member * .09f;
            Reset(patrolStart, lootAfter); team = plan; station = previousStation = null; seen = null;
            // Member-based offsets spread sensing, timers and look sweeps so teammates do not act
            // in lockstep.
            Order = WorkshopVillageBotOrder.Advance; senseIn = member * .021f; chooseIn = flankIn = regroupIn = hurtFor = jumpAfter = 0f;
            stationArrival = -1f; scanOffset = member * .89f; lastHealth = 100f; FlanksReached = RegroupsStarted = FlanksStarted = HoldsReached = 0;
        }
        /// <summary>
        /// Frees the station and loot reservations so teammates can claim them.
        /// </summary>
        internal void StopTactics(WorkshopArmoryFighter actor)
        {
            DropStation(actor); ReleaseLoot(actor, team); seen = null; team = null;
        }
        /// <summary>
        /// Enemies are roster entries firstEnemy through firstEnemy + enemyCount − 1. Each branch
        /// below either returns after its own Step or falls through to the next choice.
        /// </summary>
        internal void TickTeam(WorkshopArmoryFighter actor, WorkshopArmoryFighter[] roster,
            int firstEnemy, int enemyCount, float dt, bool active)
        {
            Preparing = false;
            if (!active || !actor.Alive)
            { StopTactics(actor); actor.Step(Vector3.zero, Vector3.zero, false, false, false, false, actor.Center, 0f, dt, false, false); return; }
            Vector3 position = actor.transform.position;
            reacquire -= dt; repath -= dt; cooldown -= dt;
            senseIn -= dt; chooseIn -= dt; flankIn -= dt; regroupIn -= dt;
            // Any drop in health arms a 2.2 s hurt window, used for regrouping and for alert
            // sensing.
            hurtFor = actor.Health < lastHealth ? 2.2f : Mathf.Max(0, hurtFor - dt); lastHealth = actor.Health;
            // Sensing repeats every 0.13 s plus a member offset, e.g. 0.13 + 2.67·0.013 ≈ 0.165 s
            // for member 3.
            if (senseIn <= 0f) { senseIn = .13f + scanOffset * .013f; Sense(actor, roster, firstEnemy, enemyCount); }
            bool canSee = seen != null && seen.Alive;
            Vector3 target = observed;
            // When the target is seen, its position comes from observed, which may lag one sense
            // period. Otherwise the team's memory supplies it.
            bool known = canSee || team.TryRecall(position, out target);
            float targetDistance = known ? Planar(target - position).magnitude : Mathf.Infinity;
            Vector3 targetDirection = Planar(target - position).normalized;
            SelectUsableWeapon(actor);
            if (canSee) actor.UseSignatureGearForBot(targetDistance);
            actor.TryUseSignatureAbility(canSee && targetDistance <= 14f, true);
            int slot = (int)actor.Slot;
            bool shot = !actor.Weapon.Melee;
            // A gun needs ammo when reserve remains and the magazine is empty, or the target is
            // out of sight and the magazine is down to a quarter of capacity, at least 1 round (2
            // for capacity 8).
            bool needsAmmo = shot && actor.Reserve(slot) > 0 &&
                            (actor.Magazine(slot) == 0 || (!canSee && actor.Magazine(slot) <= Mathf.Max(1, actor.Weapon.Capacity / 4)));
            // canFight means a visible enemy within 2.7 m on the ground plane.
            bool canFight = canSee && targetDistance < 2.7f;
            // Regrouping is tried at most every 7.2 s plus an offset, when low on ammo or when
            // below 54 health and recently hurt.
            if (!canFight && regroupIn <= 0f && (needsAmmo || actor.Health < 54f && hurtFor > 0f))
            { regroupIn = 7.2f + scanOffset * .32f; if (TryStation(actor, WorkshopVillageBotOrder.Regroup, target, known, 1.4f)) RegroupsStarted++; }
            if (needsAmmo) actor.RequestReload();
            if (station != null)
            {
                // Flank and hold posts are kept unless a close fight starts; a regroup is also
                // kept while reloading.
                bool keepPost = (stationOrder == WorkshopVillageBotOrder.Flank || stationOrder == WorkshopVillageBotOrder.Hold) && !canFight;
                bool keepRegroup = stationOrder == WorkshopVillageBotOrder.Regroup && (!canFight || actor.Reloading);
                // Seeing the target with a ready gun, or a close fight, drops the station. A false
                // from TickStation means the station was given up, so later choices run.
                if (canSee && !keepPost && !keepRegroup && ((shot && !actor.Reloading) || canFight)) DropStation(actor);
                else if (TickStation(actor, targetDirection, canSee, dt)) return;
            }
            if (canFight && Engage(actor, false, dt)) return;
            // Out of close combat, a useful stone nearby is approached first.
            if (!canFight && actor.TryFindUsefulStone(out Vector3 stone))
            {
                Vector3 route = Follow(position, stone, 3.6f);
                if (route.sqrMagnitude > .0025f) { Step(actor, route, route, false, dt); return; }
            }
            // Only fist-armed bots loot, or a Support that sees nobody and has found fewer than 2
            // weapons, and only after lootAfter.
            bool mayLoot = team.Time >= lootAfter && (actor.Slot == ArmoryTool.Fists || (Role == WorkshopVillageBotRole.Support && !canSee && weaponsFound < 2));
            // A goal already chosen keeps being pursued even when mayLoot is false.
            if (!canFight && (goal != null || mayLoot && reacquire <= 0f) && TryLoot(actor, dt)) return;
            // Only flankers with a known target try a flank, at most every 8.5 s plus an offset.
            if (known && Role == WorkshopVillageBotRole.Flanker && !canFight && flankIn <= 0f && chooseIn <= 0f)
            {
                flankIn = 8.5f + scanOffset * .37f;
                if (TryStation(actor, WorkshopVillageBotOrder.Flank, target, true, 0.55f))
                {
                    FlanksStarted++;
                    if (TickStation(actor, targetDirection, canSee, dt)) return;
                }
            }
            // Sentries crouch while engaging.
            if (canSee && Engage(actor, Role == WorkshopVillageBotRole.Sentry, dt)) return;
            windup = 0f;
            if (!canFight && chooseIn <= 0f)
            {
                chooseIn = .52f + scanOffset * .105f;
                // A null previousStation compares as not equal to the default kind, so only a
                // previous station of the default kind blocks holding here. Sentries hold during
                // the first 76 s of team time when the target is unknown or beyond 7.5 m.
                bool holdPosition = (Role == WorkshopVillageBotRole.Sentry && team.Time < 76f &&
                                            (!known || targetDistance > 7.5f) &&
                                            (previousStation?.Kind != default(WorkshopVillagePointKind) || known)) ||
                                         (Role == WorkshopVillageBotRole.Support && shot && known && !canSee && targetDistance > 7.5f &&
                                            previousStation?.Kind != default(WorkshopVillagePointKind));
                var preferredOrder = holdPosition ? WorkshopVillageBotOrder.Hold : WorkshopVillageBotOrder.SeekCover;
                // Sentries wait 2.7 s plus an offset at a hold, Supports 1.65 s, and any other
                // station 0.55 s.
                float roleWait = holdPosition && Role == WorkshopVillageBotRole.Sentry ? 2.7f + scanOffset * .28f :
                                 holdPosition && Role == WorkshopVillageBotRole.Support ? 1.65f : .55f;
                // Cover is requested only when the target is unknown; a known target is searched
                // for instead.
                if ((preferredOrder == WorkshopVillageBotOrder.Hold || !known) && TryStation(actor, preferredOrder, target, known, roleWait) && TickStation(actor, targetDirection, canSee, dt)) return;
            }
            if (known)
            {
                Order = WorkshopVillageBotOrder.Search;
                // Flankers close in faster than other roles.
                float speed = Role == WorkshopVillageBotRole.Flanker ? 5.187f : 4.212f;
                Vector3 route = Follow(position, target, speed);
                Step(actor, route, route.sqrMagnitude > .0025f ? route : Sweep(targetDirection), false, dt);
                return;
            }
            Order = WorkshopVillageBotOrder.Advance;
            // Loot seeking is off here because TryLoot handles it; the look sweeps around
            // team.Forward when standing.
            Vector3 fallback = Roam(actor, team, true, false);
            Step(actor, fallback, fallback.sqrMagnitude > .001f ? fallback : Sweep(team.Forward), false, dt);
        }

        /// <summary>
        /// Picks the nearest enemy the team lets this bot see, taking 2.5 m off the current
        /// target's distance so near-equal enemies do not cause flip-flopping. Every visible enemy
        /// is reported to the team.
        /// </summary>
        void Sense(WorkshopArmoryFighter actor, WorkshopArmoryFighter[] roster, int start, int count)
        {
            WorkshopArmoryFighter best = null; float score = Mathf.Infinity;
            Vector3 position = actor.transform.position;
            for (int index = start; index < start + count; index++)
            {
                var enemy = roster[index]; bool current = enemy == seen;
                // The current target, or any enemy while hurt, is checked with the alert flag.
                if (!enemy.Alive || enemy.CoffeeProtected || !team.CanSee(actor, enemy, current || hurtFor > 0f)) continue;
                team.Report(enemy);
                float candidateScore = Vector3.Distance(enemy.transform.position, position) - (current ? 2.5f : 0f);
                if (candidateScore < score) { score = candidateScore; best = enemy; }
            }
            // Switching targets restarts the windup.
            if (seen != best) windup = 0;
            // observed keeps its old value when nothing is seen.
            seen = best; if (best != null) observed = best.transform.position;
        }

        /// <summary>
        /// Runs Roam with patrol disabled and returns false when it did nothing, with no goal, no
        /// pickup and the same slot.
        /// </summary>
        bool TryLoot(WorkshopArmoryFighter actor, float dt)
        {
            var original = actor.Slot;
            var priorGoal = goal; int priorWeapons = weaponsFound;
            Vector3 route = Roam(actor, team, false, true);
            if (goal == null && weaponsFound == priorWeapons && actor.Slot == original) return false;
            if (goal != null)
            {
                Vector3 position = actor.transform.position;
                // Every 1.6 s the position is sampled. If the goal is unchanged and the bot moved
                // under 0.36 m since the sample, the goal is abandoned and searching pauses 1.1 s.
                if (goal == priorGoal && team.Time >= lootStallIn &&
                    Planar(position - lootSample).sqrMagnitude < .36f * .36f)
                { ReleaseLoot(actor, team); ClearPath(); reacquire = 1.1f; return false; }
                if (goal != priorGoal || team.Time >= lootStallIn) { lootStallIn = team.Time + 1.6f; lootSample = position; }
            }
            Order = WorkshopVillageBotOrder.Loot; windup = 0f;
            Step(actor, route, route, false, dt);
            return true;
        }

        /// <summary>
        /// The team plan picks the post, given the current or previous station as a hint. On
        /// success any old station and loot claim are released.
        /// </summary>
        bool TryStation(WorkshopArmoryFighter actor, WorkshopVillageBotOrder wanted,
            Vector3 focus, bool contact, float wait)
        {
            var chosen = team.Reserve(actor, wanted, Lane, focus, contact, station ?? previousStation);
            if (chosen == null) return false;
            DropStation(actor); ReleaseLoot(actor, team); station = chosen; stationOrder = wanted;
            // The deadline allows travel at 1.8 m/s plus 5 s, clamped to 6–22 s, e.g. 18 m gives
            // 15 s and 40 m is capped at 22 s.
            stationArrival = -1; stationUntil = team.Time + Mathf.Clamp(Vector3.Distance(actor.transform.position, chosen.Position) / 1.8f + 5f, 6f, 22f);
            stationStallIn = team.Time + 1.5f; stallSample = actor.transform.position; waitFor = wait; return true;
        }
        /// <summary>
        /// Clears the occupant only if it is still this actor, and remembers the station for the
        /// next Reserve and the hold rule.
        /// </summary>
        void DropStation(WorkshopArmoryFighter actor)
        {
            if (station == null) return;
            if (station.Occupant == actor) station.Occupant = null;
            previousStation = station; station = null; ClearPath();
        }
        /// <summary>
        /// Returns false when the station is given up, so TickTeam falls through to other choices.
        /// </summary>
        bool TickStation(WorkshopArmoryFighter actor, Vector3 direction, bool sees, float dt)
        {
            Vector3 position = actor.transform.position;
            // A station ends at its deadline or after waitFor seconds at the post, and a regroup
            // also stays while reloading.
            if (team.Time >= stationUntil || (stationArrival >= 0 && team.Time - stationArrival >= waitFor && (stationOrder != WorkshopVillageBotOrder.Regroup || !actor.Reloading)))
            { DropStation(actor); return false; }
            Order = stationOrder;
            if (stationArrival < 0)
            {
                Vector3 delta = station.Position - position;
                // Arrival tolerance is 0.62 m on the ground plane and 0.63 m in height.
                if (Planar(delta).sqrMagnitude <= .62f * .62f && Mathf.Abs(delta.y) <= .63f) { stationArrival = team.Time; if (stationOrder == WorkshopVillageBotOrder.Hold) HoldsReached++; if (stationOrder == WorkshopVillageBotOrder.Flank) FlanksReached++; }
                else
                {
                    if (team.Time >= stationStallIn)
                    {
                        // Every 1.5 s the position is sampled; less than 0.4 m of progress
                        // abandons the station.
                        if (Planar(position - stallSample).sqrMagnitude < .4f * .4f) { DropStation(actor); return false; }
                        stationStallIn = team.Time + 1.5f; stallSample = position;
                    }
                    // A zero route means no path, so the station is dropped.
                    Vector3 route = Follow(position, station.Position, 5.13f); if (route.sqrMagnitude < .001f) { DropStation(actor); return false; }
                    windup = 0f; Step(actor, route, route, false, dt); return true;
                }
            }
            bool held = stationOrder == WorkshopVillageBotOrder.Hold;
            if (held && sees && Engage(actor, true, dt)) { Order = stationOrder; return true; }
            windup = 0f;
            Vector3 look = sees ? direction : station.Facing;
            // Unless a target is seen, a facing that points backward against team.Forward (dot
            // below −0.12) is flipped.
            if (!sees && Vector3.Dot(look, team.Forward) < -.12f) look = -look;
            // The bot crouches while holding or regrouping.
            Step(actor, Vector3.zero, Sweep(look), held || stationOrder == WorkshopVillageBotOrder.Regroup, dt);
            return true;
        }
        /// <summary>
        /// Returns false when out of reach or when the team's line check fails, leaving movement to
        /// the caller.
        /// </summary>
        bool Engage(WorkshopArmoryFighter actor, bool crouch, float dt)
        {
            var weapon = actor.Weapon;
            Vector3 target = weapon.Melee ? seen.Center : seen.AimPoint;
            Vector3 muzzle = weapon.Melee ? actor.Center : actor.Held.transform.TransformPoint(weapon.Muzzle);
            Vector3 aimDelta = target - muzzle;
            // Melee uses the fighter's reach less 0.075 m; guns use range less 0.25 m.
            float distance = weapon.Melee ? actor.MeleeReach - .075f : weapon.Range - .25f;
            if (aimDelta.sqrMagnitude > distance * distance || !team.Clear(muzzle, target, actor, seen, true)) return false;
            ReleaseLoot(actor, team); Order = WorkshopVillageBotOrder.Engage;
            Vector3 facing = Planar(target - actor.Center).normalized;
            // Facing must be within about 24.5 degrees (dot 0.91).
            bool ready = Vector3.Dot(actor.transform.forward, facing) > .91f && !actor.Reloading && !actor.Attacking && cooldown <= 0f;
            windup = ready ? windup + dt : 0f;
            // Gun windup grows with scanOffset, e.g. member 1 waits 0.28 + 0.89·0.012 ≈ 0.291 s.
            float hold = weapon.Melee ? .22f : .28f + scanOffset * .012f; bool fire = windup >= hold;
            Preparing = windup > .075f || actor.Attacking;
            if (fire) { windup = 0f; cooldown = weapon.Cycle + (weapon.Melee ? .16f : .19f + scanOffset * .018f); }
            float pitch = -Mathf.Atan2(aimDelta.y, Planar(aimDelta).magnitude) * Mathf.Rad2Deg;
            actor.Step(Vector3.zero, facing, false, crouch, true, fire, target,
                Mathf.Clamp(pitch, -36f, 36f), dt, false, false);
            return true;
        }
        /// <summary>
        /// Swings the direction ±25 degrees with a period of about 4.2 s, phase-shifted per member.
        /// </summary>
        Vector3 Sweep(Vector3 direction) => Quaternion.AngleAxis(Mathf.Sin(team.Time * 1.5f + scanOffset) * 25f, Vector3.up) * direction;
        void Step(WorkshopArmoryFighter actor, Vector3 move, Vector3 facing, bool crouch, float dt)
        {
            // Burrow forces a crouch.
            bool burrow = actor.SignatureActive && actor.Signature.Style == SignatureStyle.Burrow;
            // A Canopy jump needs ground contact, speed above 2.3 (5.29 squared), 2.3 s since the
            // last jump, and clear headroom 1.55 m up and 0.5 m ahead.
            bool jump = !crouch && actor.SignatureActive && actor.Signature.Style == SignatureStyle.Canopy &&
                                    actor.Grounded && move.sqrMagnitude > 5.29f && team.Time >= jumpAfter &&
                                    team.Clear(actor.EyePoint, actor.EyePoint + Vector3.up * 1.55f + move.normalized * .5f, actor, null, false);
            if (jump) jumpAfter = team.Time + 2.3f;
            // The aim point sits 3 m ahead along the facing.
            actor.Step(move, facing, jump, crouch || burrow, false, false, actor.Center + facing * 3f, 0, dt, false, false);
        }

        Vector3 Follow(Vector3 position, Vector3 target, float maxSpeed)
        {
            // Replans when there is no destination, when repath expired (0.72 s after success,
            // 0.48 s after failure), or when the target moved over 0.7 m across or 0.6 m
            // vertically.
            if (!hasDestination || repath <= 0f || Planar(target - destination).sqrMagnitude > .7f * .7f || Mathf.Abs(target.y - destination.y) > .6f)
            {
                if (TryPath(position, target, route)) SetPath(target, route.corners);
                else { SetPath(target, System.Array.Empty<Vector3>()); repath = .48f; }
            }
            while (corner < corners.Length)
            {
                Vector3 offset = corners[corner] - position, flat = Planar(offset);
                float distance = flat.magnitude;
                // A corner counts as reached within 0.18 m across and 0.46 m vertically. Speed is
                // 0.58 + 4.9·distance capped at maxSpeed, e.g. 0.5 m gives 3.03, slowing near
                // corners.
                if (distance > .18f || Mathf.Abs(offset.y) > .46f) return flat.normalized * Mathf.Min(maxSpeed, .58f + distance * 4.9f);
                corner++;
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Snaps both ends onto the navmesh and accepts only complete paths.
        /// </summary>
        static bool TryPath(Vector3 from, Vector3 to, NavMeshPath path)
        {
            return NavMesh.SamplePosition(from, out var start, .92f, NavMesh.AllAreas) &&
                   NavMesh.SamplePosition(to, out var end, .78f, NavMesh.AllAreas) &&
                   NavMesh.CalculatePath(start.position, end.position, NavMesh.AllAreas, path) &&
                   path.status == NavMeshPathStatus.PathComplete;
        }

        void SetPath(Vector3 target, Vector3[] points)
        {
            // Corner 0 is the snapped start, so walking begins at corner 1 when one exists.
            destination = target; corners = points; corner = points.Length > 1 ? 1 : 0; hasDestination = true;
            repath = .72f;
        }

        void ClearPath()
        {
            // Forces Follow to plan afresh on its next call.
            hasDestination = false; corners = System.Array.Empty<Vector3>(); corner = 0;
        }

        static Vector3 Planar(Vector3 value)
        {
            return new Vector3(value.x, 0f, value.z);
        }

        /// <summary>
        /// Tools not listed, Fists included, score 0, which SelectUsableWeapon uses as its floor;
        /// FindLoot scales these values by 6.8 solo or 2.4 in a team.
        /// </summary>
        static float Preference(ArmoryTool tool) => tool switch
        {
            ArmoryTool.Otomatik8 => 6.3f,
            ArmoryTool.Pompali8 => 5.8f,
            ArmoryTool.SuperPoze => 5.3f,
            ArmoryTool.TekKirma => 4.8f,
            ArmoryTool.Sapan => 3.8f,
            ArmoryTool.Kazma or ArmoryTool.Tirpan => 3.1f,
            ArmoryTool.Dirgen or ArmoryTool.Yaba or ArmoryTool.Kurek => 2.9f,
            ArmoryTool.Orak or ArmoryTool.Keser or ArmoryTool.Cekic or ArmoryTool.IngilizAnahtari => 2.6f,
            ArmoryTool.Carbine => 4.1f,
            ArmoryTool.Launcher => 4f,
            ArmoryTool.Blaster => 3.6f,
            ArmoryTool.Saw => 2.4f,
            ArmoryTool.Knife => 2.2f,
            ArmoryTool.RollingPin => 2.1f,
            ArmoryTool.Signature => 2f,
            ArmoryTool.Slipper => 4f,
            _ => 0f,
        };
    }
}
