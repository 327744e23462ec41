/*
 * Runs a timed two-team deathmatch inside the arena, keeping one score record per seat with kills,
 * deaths, a respawn countdown and spawn protection, plus a seat ranking in matchOrder.
 * StartDeathmatch resets that state and gathers respawn sites. TickDeathmatch then counts down the
 * clock, the protection timers and the respawn timers each frame, and calls TryRespawn to place
 * dead fighters at a weighted random navmesh point. RecordTeamDeath scores deaths only on the
 * authoritative side; online clients overwrite their scores and death feed through
 * ReadOnlineScores. When the clock ends, FinishTeamMatch stops the bots and builds a three-step
 * podium (placed by FindPodiumSite, removed by ClearTeamPodium), while the IMGUI methods draw the
 * clock, the kill feed and the standings card.
 */
using System;
using UnityEngine;
using UnityEngine.AI;

namespace TorbeDor.Workshop
{
    public sealed partial class WorkshopArmoryArena : MonoBehaviour
    {
        /// <summary>
        /// Acts only when seat 7 holds the fighter labelled ShepherdName and a companion model is
        /// assigned. The companion is created once and reused on later calls; if
        /// WorkshopShepherdDog.Create returns null, nothing starts. TryRespawn calls this again
        /// after seat 7 respawns, so the dog restarts with the new body.
        /// </summary>
        private void StartShepherdCompanion()
        {
            WorkshopArmoryFighter shepherd = teamFighters[7];
            if (shepherd.Label != ShepherdName || companionModel == null)
            {
                return;
            }

            if (shepherdDog == null)
            {
                WorkshopShepherdDog dog = WorkshopShepherdDog.Create(transform, companionModel);
                if (dog == null)
                {
                    return;
                }
                shepherdDog = new WorkshopShepherdCompanion(dog);
            }
            shepherdDog.Start(shepherd, teamFighters);
        }

        /// <summary>
        /// Returns true only in a running round with an existing companion, and only when the
        /// companion accepts a chase on the target that FindSignatureFighter picks (with argument
        /// 6f). A successful command ends the shepherd's spawn protection.
        /// </summary>
        internal bool CommandShepherdDog(WorkshopArmoryFighter shepherd)
        {
            if (!TeamRoundActive || shepherdDog == null)
            {
                return false;
            }

            WorkshopArmoryFighter target = FindSignatureFighter(shepherd, false, 6f);
            if (!shepherdDog.TryChase(shepherd, target)) { return false; }
            LoseSpawnGrace(shepherd);
            return true;
        }

        private bool TeamStandingsVisible
        {
            // Standings show while the selection screen is closed and either the match has a
            // result or, outside online warmup, the local user is dead. `user?.Alive == false` is
            // false for a null user, so without a user the board waits for the result.
            get { return TeamRoundActive && !selection && (result || (!OnlineWarmup && user?.Alive == false)); }
        }

        private void StartDeathmatch(WorkshopVillageTeamPlan.Station[] stations)
        {
            // The path object is allocated once and reused by every TryRespawn query.
            respawnPath ??= new NavMeshPath();
            // Scores, respawn sites and the death feed are wiped so a restart begins from zero;
            // with deathNumber at 0 the next feed id is 1.
            Array.Clear(matchScores, 0, matchScores.Length);
            respawnSites.Clear();
            recentDeaths.Clear(); matchRemaining = TeamMatchSeconds; deathNumber = 0;
            // -1 means no winner yet; TickDeathmatch later sets 0, 1, or 2 for a draw. With all
            // scores equal, UpdateStandings puts matchOrder back into plain seat order.
            matchWinner = -1; UpdateStandings();
            // Sites are each fighter's current position, plus, for every station, its position and
            // two points 3.8 m ahead of and behind it along its facing. A station at the origin
            // facing +z adds (0,0,0), (0,0,3.8) and (0,0,-3.8).
            foreach (WorkshopArmoryFighter fighter in teamFighters) { AddRespawnSite(fighter.transform.position); }
            foreach (WorkshopVillageTeamPlan.Station station in stations)
            {
                AddRespawnSite(station.Position);
                AddRespawnSite(station.Position + station.Facing * 3.8f);
                AddRespawnSite(station.Position - station.Facing * 3.8f);
            }
        }

        /// <summary>
        /// A team owns a contiguous seat block: team 0 is seats 0 to TeamSize-1 and team 1 the next
        /// TeamSize seats.
        /// </summary>
        private int TeamKills(int team)
        {
            int kills = 0;
            for (int seat = team * TeamSize; seat < team * TeamSize + TeamSize; seat++) { kills += matchScores[seat].Kills; }
            return kills;
        }

        /// <summary>
        /// Outside a team round nothing is blocked. Once the match has a result, all damage is
        /// blocked; before that, only a seated fighter with protection time left is shielded. A
        /// fighter that is not in teamFighters (seat -1) never gets protection.
        /// </summary>
        internal bool BlockTeamDamage(WorkshopArmoryFighter fighter)
        {
            if (!TeamRoundActive) { return false; }
            int seat = Array.IndexOf(teamFighters, fighter);
            return result || seat >= 0 && matchScores[seat].ProtectedFor > 0f;
        }

        /// <summary>
        /// Drops any remaining spawn protection at once, for example when the shepherd commands the
        /// dog.
        /// </summary>
        private void LoseSpawnGrace(WorkshopArmoryFighter fighter)
        {
            if (!TeamRoundActive) { return; }
            int seat = Array.IndexOf(teamFighters, fighter);
            if (seat >= 0) { matchScores[seat].ProtectedFor = 0f; }
        }

        internal void RecordTeamDeath(WorkshopArmoryFighter victim, WorkshopArmoryFighter attacker, string method)
        {
            // Only the authoritative side scores: an active, unfinished round, not in warmup, and
            // online only on the host. Clients receive deaths through ReadOnlineScores instead.
            if (!TeamRoundActive || result || OnlineWarmup || (OnlineLive && !OnlineHost)) { return; }
            int victimSeat = Array.IndexOf(teamFighters, victim);
            // A victim whose respawn countdown is already running is ignored, so a repeated death
            // report for one body counts once.
            if (victimSeat < 0 || matchScores[victimSeat].RespawnIn > 0f) { return; }
            int killer = attacker == null ? -1 : Array.IndexOf(teamFighters, attacker);
            // The team is seat / TeamSize, so a teammate kill credits nobody and is recorded like
            // a death with no killer.
            if (killer >= 0 && killer / TeamSize == victimSeat / TeamSize) { killer = -1; }
            matchScores[victimSeat].Deaths++;
            // TickDeathmatch counts RespawnIn down; protection is cleared so the downed fighter is
            // not shielded.
            matchScores[victimSeat].RespawnIn = RespawnDelay;
            matchScores[victimSeat].ProtectedFor = 0f;
            // Only a credited kill adds to the killer's score and drops kill stones from the
            // victim.
            if (killer >= 0)
            {
                matchScores[killer].Kills++;
                DropKillStones(victim);
            }
            // Each entry stores the clock value at death so KillFeedVisible can age it. The method
            // is empty for uncredited deaths; for credited ones it falls back to the attacker's
            // weapon name when none is passed.
            recentDeaths.Add(new TeamDeath
            {
                id = ++deathNumber,
                killer = killer,
                victim = victimSeat,
                remaining = matchRemaining,
                method = killer >= 0 ? method ?? attacker.Weapon.Name : string.Empty,
            });
            // The feed keeps only the newest 8 entries; the oldest is removed first.
            if (recentDeaths.Count > 8) { recentDeaths.RemoveAt(0); }
            // An open inventory closes when the local user dies.
            if (victim == user && inventory) { SetInventory(false); }
            UpdateStandings();
        }

        /// <summary>
        /// Ranks seats by Difference (highest first), then by Kills (highest first), then by the
        /// lower seat number, so the order is total and does not flicker between frames. Example:
        /// two seats with equal Difference and 4 vs 2 kills put the 4-kill seat first; if kills
        /// also tie, seat 2 comes before seat 9.
        /// </summary>
        private void UpdateStandings()
        {
            for (int seat = 0; seat < matchOrder.Length; seat++) { matchOrder[seat] = seat; }
            Array.Sort(matchOrder, (leftSeat, rightSeat) =>
            {
                int difference = matchScores[rightSeat].Difference.CompareTo(matchScores[leftSeat].Difference);
                if (difference != 0) { return difference; }
                int kills = matchScores[rightSeat].Kills.CompareTo(matchScores[leftSeat].Kills);
                return kills == 0 ? leftSeat.CompareTo(rightSeat) : kills;
            });
        }

        /// <summary>
        /// Frozen once a result exists or during online warmup. The clock is clamped at zero; at
        /// zero the side with more total kills wins (0 for team 0, 1 for team 1), equal totals give
        /// 2, and the match ends before any timers tick that frame.
        /// </summary>
        private void TickDeathmatch(float dt)
        {
            if (result || OnlineWarmup) { return; }
            matchRemaining = Mathf.Max(0f, matchRemaining - dt);
            if (matchRemaining <= 0f)
            {
                int settlers = TeamKills(0), defenders = TeamKills(1);
                matchWinner = settlers == defenders ? 2 : settlers > defenders ? 0 : 1;
                FinishTeamMatch();
                return;
            }
            for (int seat = 0; seat < teamFighters.Length; seat++)
            {
                ref MatchScore score = ref matchScores[seat];
                // Protection drains for every seat, alive or dead.
                score.ProtectedFor = Mathf.Max(0f, score.ProtectedFor - dt);
                // Only dead fighters with a positive countdown progress toward respawn.
                if (teamFighters[seat].Alive || score.RespawnIn <= 0f) { continue; }
                score.RespawnIn = Mathf.Max(0f, score.RespawnIn - dt);
                if (score.RespawnIn > 0f) { continue; }
                // When the countdown reaches zero a respawn is tried. Success grants SpawnGrace
                // protection; failure (no valid site) tries again after 0.42 s.
                if (TryRespawn(seat)) { score.ProtectedFor = SpawnGrace; }
                else { score.RespawnIn = .42f; }
            }
        }

        /// <summary>
        /// The result flag makes this run once and is set before the bots, the dog, the okey table
        /// and the coffee are shut down. The podium is built last, from the final matchOrder.
        /// </summary>
        private void FinishTeamMatch()
        {
            if (result) { return; }
            if (inventory) { SetInventory(false); }
            result = true;
            foreach (TeamBot bot in teamBots.Values) { bot.Shots.Cancel(); bot.Brain.StopTactics(bot.Fighter); }
            shepherdDog?.Stop();
            if (activeOkeyTable != null) { EndOkey(false, false); }
            if (OnlineLive) { ClearOnlineCoffee(); }
            SetCursor(false);
            CreateTeamPodium();
        }

        /// <summary>
        /// Each respawn site is jittered by a random offset of up to 2.2 m and snapped to the
        /// navmesh within 1.5 m. The point is kept only if its height stays within 0.72 m of the
        /// site and a complete navmesh path leads back to the site. Survivors are filtered by space
        /// and distance, weighted, and one is drawn at random; the method returns false when none
        /// qualifies.
        /// </summary>
        private bool TryRespawn(int slot)
        {
            WorkshopArmoryFighter fighter = teamFighters[slot];
            // The fallen body's position counts as the death point for the distance-from-fall
            // check.
            Vector3 origin = fighter.transform.position;
            spawnChoices.Clear();
            for (int index = 0; index < respawnSites.Count; index++)
            {
                Vector3 near = respawnSites[index];
                Vector2 ring = UnityEngine.Random.insideUnitCircle * 2.2f;
                if (!NavMesh.SamplePosition(near + new Vector3(ring.x, 0f, ring.y), out NavMeshHit hit, 1.5f, NavMesh.AllAreas) ||
                    Mathf.Abs(hit.position.y - near.y) > .72f || !NavMesh.CalculatePath(hit.position, near, NavMesh.AllAreas, respawnPath) ||
                    respawnPath.status != NavMeshPathStatus.PathComplete) { continue; }

                // The feet sit 5.5 cm above the navmesh. A capsule of radius 0.39 from 0.46 m up
                // to max(0.54, StandingHeight - 0.43) must touch no non-trigger collider; for
                // StandingHeight 1.8 its top is at 1.37 m.
                Vector3 feet = hit.position + Vector3.up * .055f;
                if (Physics.CheckCapsule(feet + Vector3.up * .46f, feet + Vector3.up * Mathf.Max(.54f, fighter.StandingHeight - .43f), .39f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                { continue; }
                // Distances are horizontal only and start at 45 m, which stands when no living
                // fighter, or no living enemy, is found.
                float hostileNear = 45f, anyoneNear = 45f, fromFall;
                for (int seat = 0; seat < teamFighters.Length; seat++)
                {
                    WorkshopArmoryFighter other = teamFighters[seat];
                    if (!other.Alive) { continue; }
                    Vector3 flat = Vector3.ProjectOnPlane(feet - other.transform.position, Vector3.up);
                    float meters = flat.magnitude;
                    anyoneNear = Mathf.Min(anyoneNear, meters);
                    // Sides are compared by IsDayi, so hostility follows that flag and not the
                    // seat block.
                    if (other.IsDayi != fighter.IsDayi) { hostileNear = Mathf.Min(hostileNear, meters); }
                }
                Vector3 drift = Vector3.ProjectOnPlane(feet - origin, Vector3.up);
                fromFall = drift.magnitude;
                // Rejects points within 2.7 m of any living fighter, 5.5 m of a living enemy, or
                // 4.5 m of where this fighter died.
                if (anyoneNear < 2.7f || hostileNear < 5.5f || fromFall < 4.5f) { continue; }
                // Sites far from enemies and far from where the fighter fell weigh more. Example:
                // hostileNear 11.5 m gives .52 and fromFall 10 m gives .675, so the weight is
                // about .35. The lowest possible weight is .04 × .35 = .014, so every weight is
                // positive.
                float choice = Mathf.Lerp(.04f, 1f, Mathf.InverseLerp(4f, 19f, hostileNear)) *
                    Mathf.Lerp(.35f, 1f, Mathf.InverseLerp(4f, 16f, fromFall));
                spawnChoices.Add((feet, choice));
            }
            // With no candidate, TickDeathmatch schedules another attempt.
            if (spawnChoices.Count == 0) { return false; }
            float total = 0f;
            foreach (var choice in spawnChoices) { total += choice.weight; }
            // Roulette draw: weights are subtracted in list order until the draw reaches zero or
            // less. With weights .2, .5, .3 and a draw of .6: .6-.2=.4, then .4-.5=-.1, so the
            // second site wins. The last site is preset in case float rounding leaves the draw
            // positive after the loop.
            float draw = UnityEngine.Random.Range(0f, total);
            Vector3 chosen = spawnChoices[spawnChoices.Count - 1].site;
            foreach (var choice in spawnChoices)
            {
                draw -= choice.weight;
                if (draw > 0f) { continue; }
                chosen = choice.site;
                break;
            }

            // Pending shots and tactics from the previous life are cancelled. Tactics are then
            // reset with the plan that matches IsDayi, the same role and lane, and teamSeat +
            // tacticalRound as the first seat argument.
            TeamBot bot = teamBots[fighter];
            bot.Shots.Cancel(); bot.Brain.StopTactics(fighter);
            WorkshopVillageTeamPlan plan = fighter.IsDayi ? villagePlan : forestPlan;
            int teamSeat = slot % TeamSize;
            bot.Brain.ResetTactics(plan, bot.Brain.Role, bot.Brain.Lane, teamSeat + tacticalRound, teamSeat);
            // The fighter faces horizontally toward the midpoint between the two plan origins. If
            // that vector is nearly zero (squared length under .01), the plan's forward is used
            // and then world forward, so LookRotation never gets a zero vector.
            Vector3 inward = Vector3.ProjectOnPlane((villagePlan.Origin + forestPlan.Origin) * .5f - chosen, Vector3.up);
            if (inward.sqrMagnitude < .01f) { inward = plan.Forward; }
            if (inward.sqrMagnitude < .01f) { inward = Vector3.forward; }
            Quaternion heading = Quaternion.LookRotation(inward);
            fighter.RespawnForTeam(chosen, heading);
            // The teleport is pushed into physics at once, so later queries this frame see the
            // fighter at the new spot.
            Physics.SyncTransforms();
            if (slot == 7) { StartShepherdCompanion(); }
            // For the local player, tea, posture, the nearby target and queued equipment are
            // reset, and the camera takes the new heading with pitch level.
            if (fighter == user)
            {
                EndTea(); posture = Posture.Standing; nearby = null; queuedEquipment = null;
                yaw = heading.eulerAngles.y; pitch = 0f; RefreshCamera(1f);
            }
            return true;
        }

        /// <summary>
        /// Copies one seat's score into an online actor record; ReadOnlineScores does the reverse
        /// on receiving peers.
        /// </summary>
        private void WriteOnlineScore(OnlineActor actor, int seat)
        {
            MatchScore score = matchScores[seat];
            actor.kills = score.Kills;
            actor.deaths = score.Deaths;
            actor.respawn = score.RespawnIn;
            actor.protection = score.ProtectedFor;
        }

        private void ReadOnlineScores(OnlineRound round)
        {
            // Applied only when the round carries exactly PlayerCount actors, which are read by
            // seat index.
            if (round?.actors == null || round.actors.Length != PlayerCount) { return; }
            matchRemaining = round.match_remaining;
            matchWinner = round.winner;
            for (int seat = 0; seat < matchScores.Length; seat++)
            {
                OnlineActor actor = round.actors[seat];
                matchScores[seat].Kills = actor.kills;
                matchScores[seat].Deaths = actor.deaths;
                // A living actor has no countdown. A dead one keeps at least .01 even if the
                // sender reports 0, so the seat still counts as waiting to respawn.
                matchScores[seat].RespawnIn = actor.health > 0f ? 0f : Mathf.Max(.01f, actor.respawn);
                matchScores[seat].ProtectedFor = actor.protection;
            }
            if (round.death_feed != null)
            {
                foreach (TeamDeath entry in round.death_feed)
                {
                    // An entry is taken once, in id order: ids at or below deathNumber are already
                    // known, and entries whose victim or killer seat is out of range (-1 meaning
                    // no killer) are dropped before they could index teamFighters while drawing.
                    if (entry.id <= deathNumber || entry.victim < 0 || entry.victim >= matchScores.Length || entry.killer < -1 || entry.killer >= matchScores.Length) { continue; }
                    deathNumber = entry.id;
                    recentDeaths.Add(entry);
                    if (recentDeaths.Count > 8) { recentDeaths.RemoveAt(0); }
                }
            }
            UpdateStandings();
        }

        /// <summary>
        /// The clock counts down, so entry.remaining - matchRemaining is the time since the death;
        /// an entry shows while that is under KillFeedSeconds. A negative stored clock hides it.
        /// </summary>
        private bool KillFeedVisible(TeamDeath entry)
        {
            return entry.remaining >= 0f && entry.remaining - matchRemaining < KillFeedSeconds;
        }

        private void DrawTeamLiveHud(float width)
        {
            // Ceiling rounding: 125.3 s becomes 126 and shows "02:06".
            int seconds = Mathf.CeilToInt(matchRemaining);
            Rect safe = WorkshopTouchControls.Safe(uiScale);
            Rect clock = new Rect(safe.center.x - 52f, safe.yMin + 16f, 104f, 38f);
            GUI.DrawTexture(clock, panel);
            GUIStyle clockText = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 17 };
            WorkshopHudIcons.Draw(new Rect(clock.x + 7f, clock.y + 9f, 20f, 20f), "clock");
            GUI.Label(new Rect(clock.x + 27f, clock.y, 71f, clock.height), $"{seconds / 60:00}:{seconds % 60:00}", clockText);

            GUIStyle feed = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip, fontStyle = FontStyle.Bold, wordWrap = false };
            float feedWidth = Mathf.Min(436f, width * .42f);
            Color previous = GUI.color;
            int shown = 0;
            // The feed is walked newest first, with at most 4 rows. It stops at the first expired
            // entry, since every earlier one is older. Alpha fades over the last 0.75 s; 0.3 s
            // before expiry it is .4.
            for (int index = recentDeaths.Count - 1; index >= 0 && shown < 4; index--)
            {
                TeamDeath entry = recentDeaths[index];
                if (!KillFeedVisible(entry)) { break; }
                float alpha = Mathf.Clamp01((KillFeedSeconds - (entry.remaining - matchRemaining)) / .75f);
                Rect row = new Rect(safe.xMax - feedWidth - 18f, safe.yMin + 17f + shown++ * 36f, feedWidth, 31f);
                GUI.color = new Color(1f, 1f, 1f, alpha);
                GUI.DrawTexture(row, panel);
                // An uncredited death shows the knockout icon and the victim only; the colour is
                // restored before skipping to the next row.
                if (entry.killer < 0)
                {
                    WorkshopHudIcons.Draw(new Rect(row.x + 5f, row.y + 4f, 23f, 23f), "knockout");
                    GUI.Label(new Rect(row.x + 32f, row.y, row.width - 35f, row.height), DisplayName(teamFighters[entry.victim]), feed);
                    GUI.color = previous;
                    continue;
                }
                // A credited death shows the killer name on the left and the victim on the right,
                // each coloured by its seat block (below TeamSize is SettlerColor), with the
                // method icon in a 41 px middle gap.
                float side = (row.width - 41f) * .5f;
                Color killerColor = entry.killer < TeamSize ? SettlerColor : DefenderColor;
                Color victimColor = entry.victim < TeamSize ? SettlerColor : DefenderColor;
                GUI.color = new Color(killerColor.r, killerColor.g, killerColor.b, alpha);
                GUI.Label(new Rect(row.x + 4f, row.y, side - 6f, row.height), DisplayName(teamFighters[entry.killer]), feed);
                GUI.color = new Color(1f, 1f, 1f, alpha);
                WorkshopHudIcons.Draw(new Rect(row.center.x - 17f, row.y + 1f, 34f, row.height - 2f), WorkshopHudIcons.ForMethod(entry.method));
                GUI.color = new Color(victimColor.r, victimColor.g, victimColor.b, alpha);
                GUI.Label(new Rect(row.xMax - side, row.y, side - 4f, row.height), DisplayName(teamFighters[entry.victim]), feed);
            }
            GUI.color = previous;
        }

        private void DrawTeamStandings(float width, float height)
        {
            if (!TeamStandingsVisible) { return; }
            // After the result, the card sits near the bottom with a translucent tint and a row
            // for buttons; before it, it uses the panel texture about 39% down the screen. Its
            // height fits 8 rows plus the header.
            float cardWidth = Mathf.Min(width - 38f, result ? 790f : 760f);
            float rowHeight = Mathf.Clamp(height * .029f, 16f, 23f);
            float cardHeight = 66f + rowHeight * 8f + (result ? 43f : 10f);
            float top = result ? height - cardHeight - 22f : Mathf.Max(70f, (height - cardHeight) * .39f);
            Rect card = new Rect((width - cardWidth) * .5f, top, cardWidth, cardHeight);
            Color previous = GUI.color;
            if (result)
            {
                GUI.color = new Color(.034f, .074f, .075f, .50f);
                GUI.DrawTexture(card, Texture2D.whiteTexture);
                GUI.color = previous;
            }
            else { GUI.DrawTexture(card, panel); }

            // If the user has no seat, mine is -1 and the rank text reads "0 / N".
            int mine = Array.IndexOf(teamFighters, user);
            string headline = result ? TeamResultLabel() + $"   ·   {TeamKills(0)} – {TeamKills(1)}" : "Öldürme ve ölüm sıralaması";
            GUIStyle title = new GUIStyle(text) { clipping = TextClipping.Clip, fontSize = 20, wordWrap = false };
            GUI.Label(new Rect(card.x + 14f, card.y + 6f, cardWidth - 28f, 29f), headline, title);
            GUIStyle rank = new GUIStyle(small) { alignment = TextAnchor.MiddleRight, clipping = TextClipping.Clip, wordWrap = false };
            GUI.Label(new Rect(card.x + cardWidth * .57f, card.y + 7f, cardWidth * .43f - 14f, 27f), $"{Array.IndexOf(matchOrder, mine) + 1} / {matchOrder.Length}", rank);

            // Two columns of 8 places, places 0–7 on the left and 8–15 on the right. The kills,
            // deaths and difference cells are right-aligned, each spacing wide: 54 px on cards at
            // least 625 px wide, else 28.
            float column = (cardWidth - 32f) * .5f;
            float spacing = cardWidth >= 625f ? 54f : 28f;
            GUIStyle header = new GUIStyle(small) { fontSize = 14, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            GUIStyle number = new GUIStyle(header) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, fontSize = 12 };
            void DrawScoreHeader(float textX)
            {
                float right = textX + column - 4f - spacing * 3f;
                WorkshopHudIcons.Draw(new Rect(right, card.y + 36f, spacing, 22f), "aim");
                WorkshopHudIcons.Draw(new Rect(right + spacing, card.y + 36f, spacing, 22f), "knockout");
                WorkshopHudIcons.Draw(new Rect(right + spacing * 2f, card.y + 36f, spacing, 22f), "ratio");
            }
            void DrawScoreValues(float textX, float rowY, float valueHeight, string kills, string deaths, string difference)
            {
                float right = textX + column - 4f;
                GUI.Label(new Rect(right - spacing * 3f, rowY, spacing, valueHeight), kills, number);
                GUI.Label(new Rect(right - spacing * 2f, rowY, spacing, valueHeight), deaths, number);
                GUI.Label(new Rect(right - spacing, rowY, spacing, valueHeight), difference, number);
            }
            for (int part = 0; part < 2; part++)
            {
                float x = card.x + 10f + part * (column + 12f);
                GUI.Label(new Rect(x + 6f, card.y + 36f, column - 12f, 22f), "#", header);
                DrawScoreHeader(x);
                for (int row = 0; row < 8; row++)
                {
                    int place = part * 8 + row;
                    int seat = matchOrder[place];
                    MatchScore score = matchScores[seat];
                    Rect rowRect = new Rect(x, card.y + 61f + row * rowHeight, column, rowHeight);
                    if (seat == mine)
                    {
                        GUI.color = new Color(.69f, .86f, .76f, .23f);
                        GUI.DrawTexture(rowRect, Texture2D.whiteTexture);
                    }
                    GUI.color = seat < TeamSize ? SettlerColor : DefenderColor;
                    GUI.Label(new Rect(x + 5f, rowRect.y, column - spacing * 3f - 10f, rowRect.height), $"{place + 1,2}   {DisplayName(teamFighters[seat])}", header);
                    // The difference is shown with an explicit sign: "+3", "-2", or "0".
                    DrawScoreValues(x, rowRect.y, rowRect.height, score.Kills.ToString(), score.Deaths.ToString(), score.Difference.ToString("+0;-0;0"));
                    GUI.color = previous;
                }
            }

            if (result)
            {
                float y = card.yMax - 38f;
                // Replay is offered only offline; choosing a character leaves matchmaking before
                // the selection screen opens.
                if (!OnlineLive && IconButton(new Rect(card.x + 12f, y, column, 29f), "reload", "Yeniden oyna", false)) { RestartRound(); }
                if (IconButton(new Rect(card.x + column + 22f, y, column, 29f), "exit", "Karakter seç", false))
                {
                    DisconnectMatchmaking();
                    OpenSelection();
                }
            }
        }

        /// <summary>
        /// Builds the podium on demand if it is missing, then animates the top three seats of
        /// matchOrder.
        /// </summary>
        private void TickTeamPodium(float dt)
        {
            if (teamPodium == null) { CreateTeamPodium(); }
            for (int place = 0; place < 3; place++) { teamFighters[matchOrder[place]].Preview(dt); }
        }

        /// <summary>
        /// The podium goes 2.5 m across and 8.3 m behind the named map object (turned 35°) when
        /// that map is loaded, else 6 m ahead of the spawn point. It is built from cube primitives
        /// sharing two new materials (URP Lit, or Standard as fallback). First place stands 0.81 m
        /// high in the centre, second 0.56 m at +1.56 m and third 0.37 m at -1.56 m, each step with
        /// a numeral in its rank colour.
        /// </summary>
        private void CreateTeamPodium()
        {
            Transform misti = IsMisafirli ? GameObject.Find("MISTI'NIN YERİ")?.transform : null;
            Vector3 toward = misti != null ? -misti.forward : villageArrival.forward;
            Vector3 site = misti != null ? misti.TransformPoint(2.5f, 0f, -8.3f) : SpawnPoint + villageArrival.forward * 6f;
            if (misti != null)
            {
                toward = Quaternion.Euler(0f, -35f, 0f) * toward;
            }
            Quaternion facing = Quaternion.LookRotation(toward, Vector3.up);
            site = FindPodiumSite(site, facing);
            teamPodium = new GameObject("Köy meydanı · maç kürsüsü").transform;
            teamPodium.SetParent(transform, true);
            teamPodium.SetPositionAndRotation(site, facing);
            Shader shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            podiumWood = new Material(shader) { color = new Color(.29f, .18f, .105f) };
            podiumPaint = new Material(shader) { color = new Color(.20f, .39f, .35f) };
            podiumWood.SetFloat("_Smoothness", .16f);
            podiumPaint.SetFloat("_Smoothness", .21f);
            Block("Ortak ahşap taban", new Vector3(0f, .038f, 0f), new Vector3(4.79f, .18f, 1.86f), podiumWood);
            Font lettering = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            void Place(int rank, float x, float height, Color color)
            {
                Block($"{rank + 1}. basamak", new Vector3(x, height * .5f, 0f), new Vector3(1.48f, height, 1.58f), podiumPaint);
                Block("Ahşap üst tabla", new Vector3(x, height - .015f, 0f), new Vector3(1.54f, .064f, 1.63f), podiumWood);
                TextMesh numeral = new GameObject($"{rank + 1}. sıra numarası").AddComponent<TextMesh>();
                numeral.transform.SetParent(teamPodium, false);
                numeral.transform.SetLocalPositionAndRotation(new Vector3(x, height * .55f, .799f), Quaternion.Euler(0f, 180f, 0f));
                numeral.text = (rank + 1).ToString();
                numeral.font = lettering;
                numeral.anchor = TextAnchor.MiddleCenter;
                numeral.fontStyle = FontStyle.Bold;
                numeral.fontSize = 64;
                numeral.characterSize = .054f;
                numeral.color = color;
                numeral.GetComponent<MeshRenderer>().sharedMaterial = lettering.material;
                // Each ranked fighter is posed 4.4 cm above its step's top board, facing the
                // podium's direction.
                teamFighters[matchOrder[rank]].PoseAtTeamPodium(teamPodium.TransformPoint(x, height + .044f, -.05f), teamPodium.rotation);
            }
            void Block(string name, Vector3 center, Vector3 size, Material material)
            {
                GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
                block.name = name;
                block.transform.SetParent(teamPodium, false);
                block.transform.localPosition = center;
                block.transform.localScale = size;
                block.GetComponent<MeshRenderer>().sharedMaterial = material;
            }
            Place(0, 0f, .81f, new Color(.99f, .78f, .38f));
            Place(1, 1.56f, .56f, new Color(.82f, .88f, .87f));
            Place(2, -1.56f, .37f, new Color(.92f, .61f, .41f));
            // The gameplay field of view is saved so ClearTeamPodium can restore it. The camera
            // moves to local (0, 2.78, 6.55) and looks at the winner's step.
            gameplayFieldOfView = view.fieldOfView;
            view.fieldOfView = 42f;
            Vector3 target = teamPodium.TransformPoint(0f, 2.78f, 6.55f);
            Vector3 winner = teamPodium.TransformPoint(0f, .83f, 0f);
            view.transform.SetPositionAndRotation(target, Quaternion.LookRotation(winner - target));
        }

        /// <summary>
        /// Tries a grid of 6 forward by 7 sideways offsets, nearest first, each snapped to the
        /// navmesh within 1.15 m. The first point with a clear stage box becomes the fallback, and
        /// the first that also has clear sight lines is returned. If no stage is clear, it returns
        /// preferred snapped within 1.25 m, or preferred unchanged.
        /// </summary>
        private static Vector3 FindPodiumSite(Vector3 preferred, Quaternion facing)
        {
            bool ClearStage(Vector3 center)
            {
                foreach (Collider obstruction in Physics.OverlapBox(center + Vector3.up * .69f, new Vector3(2.52f, .53f, 1.03f), facing, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    if (Solid(obstruction)) { return false; }
                }
                return true;
            }
            bool ClearSightLines(Vector3 center)
            {
                // The eye uses the same local offset as the podium camera, and rays run from it to
                // chest height above each step's x.
                Vector3 eye = center + facing * new Vector3(0f, 2.78f, 6.55f);
                foreach (Collider obstruction in Physics.OverlapSphere(eye, .22f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                {
                    if (Solid(obstruction)) { return false; }
                }
                foreach (float x in new[] { -1.56f, 0f, 1.56f })
                {
                    Vector3 chest = center + facing * new Vector3(x, 1.43f, 0f);
                    Vector3 path = chest - eye;
                    foreach (RaycastHit hit in Physics.RaycastAll(eye, path.normalized, path.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                    {
                        if (Solid(hit.collider)) { return false; }
                    }
                }
                return true;
            }
            bool Solid(Collider item)
            {
                // Colliders with a rigidbody, or belonging to a fighter, do not count as
                // obstructions.
                return item.attachedRigidbody == null && item.GetComponentInParent<WorkshopArmoryFighter>() == null;
            }
            Vector3 fallback = preferred;
            bool foundStage = false;
            if (NavMesh.SamplePosition(preferred, out NavMeshHit anchor, 1.25f, NavMesh.AllAreas)) { fallback = anchor.position; }
            float[] ahead = { 0f, 1.3f, 2.6f, -1.3f, 3.9f, -2.6f };
            float[] across = { 0f, -1.25f, 1.25f, -2.5f, 2.5f, -3.75f, 3.75f };
            foreach (float forward in ahead)
            {
                foreach (float sideways in across)
                {
                    if (!NavMesh.SamplePosition(preferred + facing * new Vector3(sideways, 0f, forward), out NavMeshHit hit, 1.15f, NavMesh.AllAreas)) { continue; }
                    Vector3 candidate = hit.position;
                    if (!ClearStage(candidate)) { continue; }
                    if (!foundStage) { fallback = candidate; foundStage = true; }
                    if (ClearSightLines(candidate)) { return candidate; }
                }
            }
            return fallback;
        }

        private void ClearTeamPodium()
        {
            if (teamPodium == null) { return; }
            if (view != null) { view.fieldOfView = gameplayFieldOfView; }
            // Deactivating first hides the podium at once, since Destroy takes effect only at the
            // end of the frame. The two materials made with new Material are destroyed separately.
            teamPodium.gameObject.SetActive(false);
            Destroy(teamPodium.gameObject);
            Destroy(podiumWood);
            Destroy(podiumPaint);
            teamPodium = null;
        }
    }
}
