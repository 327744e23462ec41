/*
 * Draws the selection, inventory and combat IMGUI screens for the arena, and builds and runs the
 * team mode. PrepareTeams loads roster models once and clones inactive templates. EnsureTeamBots
 * then lazily turns these into fighters stored in teamFighters, with the settler block starting at
 * 0 and the defender block at TeamSize, and each fighter is a key in teamBots. StartTeamRound
 * builds the two mirrored team plans and places every fighter. TickTeamBots and
 * TickTeamProjectiles drive the fighters each frame, and ClearTeamRound hides the extra bots
 * again. The screen methods read this state and route button presses to the toggles and round
 * entry points.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.AI;

namespace TorbeDor.Workshop
{
    public sealed partial class WorkshopArmoryArena : MonoBehaviour
    {
        /// <summary>
        /// Lays out a header panel with an optional logo, then up to three icon buttons placed
        /// right to left inside the safe area, 59 px apart from the top-right corner. Below them
        /// sit two character cards centred at the bottom; pressing the left card calls Choose(true)
        /// and the right card calls Choose(false).
        /// </summary>
        void DrawSelection(float w, float h)
        {
            Rect panelRect = new Rect(28f, 25f, 470f, 98f);
            GUI.DrawTexture(panelRect, panel);
            if (gameLogo != null)
            {
                GUI.DrawTexture(new Rect(panelRect.x + 10f, panelRect.y + 9f, 80f, 80f),
                    gameLogo, ScaleMode.ScaleToFit, true);
            }
            GUI.Label(new Rect(132f, 33f, 350f, 49f), "VILLAGE FORCES", title);
            GUI.Label(new Rect(134f, 82f, 350f, 28f),
                TeamMode ? VillageName + " · 8’e 8 · karakterini seç" :
                IsVillage ? VillageName + " · karakterini seç" : "Atölye düellosu · karakterini seç", small);
            // In a village the swap button leads to the workshop scene, and elsewhere it leads to
            // the preferred village. Because && short-circuits, the button is never drawn unless
            // that scene can be loaded.
            string switchScene = IsVillage ? WorkshopScene : PreferredVillage;
            Rect safe = WorkshopTouchControls.Safe(uiScale);
            float right = safe.xMax - 69f;
            float top = safe.yMin + 23f;
            if (Application.CanStreamedLevelBeLoaded(switchScene) &&
                IconButton(new Rect(right, top, 50f, 50f),
                    "swap", IsVillage ? "Atölye Arenası" : "Köye geç", false))
            {
                SwitchScene();
            }
            // Shown only when TeamModeAvailable holds, so the toggle can never switch on a mode
            // whose templates or opponent brain are missing.
            if (TeamModeAvailable && IconButton(new Rect(right - 59f, top, 50f, 50f),
                TeamMode ? "people" : "aim", TeamMode ? "Düelloya dön" : "8’e 8 karşılaşma", false))
            {
                ToggleTeamMode();
            }
            if (IsVillage && Application.CanStreamedLevelBeLoaded(OtherVillage) &&
                IconButton(new Rect(right - 118f, top, 50f, 50f), "online",
                    IsMisafirli ? "Çamlıtepe" : "Misafirli", false))
            {
                LoadScene(OtherVillage);
            }
            // Card width is half the screen minus 64 px of margins, capped at 335. For example, w
            // = 600 gives (600 − 64) / 2 = 268. The cards sit 16 px apart around the centre line,
            // because index 0 starts at w/2 − cardW − 8 and index 1 is shifted by cardW + 16.
            float cardW = Mathf.Min(335f, (w - 64f) / 2f), cardTop = h - 172f;
            for (int index = 0; index < 2; index += 1)
            {
                Rect card = new Rect(w * 0.5f - cardW - 8f + index * (cardW + 16f), cardTop, cardW, 134f);
                GUI.DrawTexture(card, panel);
                GUI.DrawTexture(new Rect(card.x, card.y, 4f, card.height), active);
                string playerName = index == 0 ? "Dayı" : "Kunduz";
                if (MenuButton(new Rect(card.x + 9f, card.y + 8f, card.width - 18f, card.height - 64f), playerName, button))
                {
                    Choose(index == 0);
                }
                GUI.Label(new Rect(card.x + 23f, card.y + 72f, card.width - 42f, 31f), TeamMode
                    ? index == 0 ? "Mahalleliler · Ormana yerleş" : "Hayvanlar · Ormanı koru"
                    : IsVillage ? "Silahsız başlar" : index == 0 ? "Döner bıçağıyla başlar" : "Elektrikli testereyle başlar", small);
            }
            // The team details overlay is added only in team mode, while the online selection
            // panel is drawn in every mode.
            if (TeamMode) DrawTeamSelectionDetails(w, h);
            DrawOnlineSelection();
        }

        /// <summary>
        /// Centres a card in the safe area and fills it with a grid of tool slots. DrawToolSlot
        /// advances index by ref, so each Cell call fills the next grid position in the order of
        /// the calls.
        /// </summary>
        void DrawInventory(float w, float h)
        {
            Rect safe = WorkshopTouchControls.Safe(uiScale);
            float cardW = Mathf.Min(780f, safe.width - 40f);
            ArmoryTool? starter = PersonalStartingTool(user);
            string looted = user.LootedName;
            // Row count is computed from the 16 fixed cells plus the optional cells (starter or
            // signature, two family items, loot), so it has to stay in step with the Cell calls
            // below.
            int columns = cardW >= 600f ? 7 : 5, cellCount = 16 + (starter.HasValue || user.HasSignatureGear ? 1 : 0) +
                (user.HasFamilyGear ? 2 : 0) + (looted == null ? 0 : 1);
            // For example, 7 columns and 17 cells give rows = ceil(17 / 7) = 3.
            int rows = Mathf.CeilToInt(cellCount / (float)columns);
            // Each cell's height is whatever the safe height leaves after 110 px of chrome and 5
            // px gaps, capped at 90. With three rows that is min(90, (safe.height − 120) / 3).
            float cellHeight = Mathf.Min(90f, (safe.height - 110f - 5f * (rows - 1)) / rows);
            // The card grows to hold a 68 px header and padding plus every row and the gaps
            // between rows.
            float cardH = 68f + rows * cellHeight + 5f * (rows - 1);
            Rect card = new Rect(safe.center.x - cardW * 0.5f, safe.center.y - cardH * 0.5f, cardW, cardH);
            GUI.DrawTexture(card, panel);
            WorkshopHudIcons.Draw(new Rect(card.x + 15f, card.y + 11f, 40f, 38f), "bag");
            // Returning at once means no slots are drawn in the frame in which the inventory
            // closes.
            if (IconButton(new Rect(card.xMax - 53f, card.y + 8f, 41f, 42f), "close", "Envanteri kapat", false))
            {
                SetInventory(false);
                return;
            }
            // For example, cardW = 780 with 7 columns gives (780 − 28 − 42) / 7 ≈ 101.4 px per
            // cell.
            float cellWidth = (cardW - 28f - 7f * (columns - 1)) / columns;
            int index = 0;
            void Cell(ArmoryTool tool, string label) => DrawToolSlot(tool, label, card, ref index, columns, cellWidth, cellHeight);
            // A personal starter tool takes priority over signature gear, so at most one of the
            // two gets a cell, matching the single optional cell counted above.
            Cell(ArmoryTool.Fists, "Yumruk"); if (starter.HasValue) Cell(starter.Value, ArmoryWeapon.All[(int)starter.Value].Name);
            else if (user.HasSignatureGear) Cell(ArmoryTool.Signature, user.Signature.Gear.Name);
            if (user.HasFamilyGear) { Cell(ArmoryTool.RollingPin, "Oklava"); Cell(ArmoryTool.Slipper, "Uçan terlik"); }
            if (looted != null) Cell(ArmoryTool.Looted, looted);
            // The numbers 11 to 24 are cast straight to ArmoryTool and also used as indexes into
            // ArmoryWeapon.All. These 14 cells, plus the fists and binoculars cells, make up the
            // 16 fixed cells.
            for (int i = 11; i <= 24; i += 1) Cell((ArmoryTool)i, ArmoryWeapon.All[i].Name);
            Cell(ArmoryTool.Durbun, "Dürbün");
        }

        /// <summary>
        /// Layers are drawn in call order, so the scope view is at the bottom and the comic overlay
        /// is on top of everything else.
        /// </summary>
        void DrawCombat(float w, float h)
        {
            scopeView.Draw(w, h);
            WorkshopDayiTea tea = user.Tea;
            bool teaActive = user.Alive && (tea?.Active ?? false);
            DrawEquipmentHud(w, h);
            // The rival's health box is only meaningful in a duel, so it is hidden while a team
            // round runs.
            if (!TeamRoundActive)
            {
                Rect safe = WorkshopTouchControls.Safe(uiScale);
                Rect score = new Rect(safe.xMax - 176f, safe.yMin + 17f, 158f, 42f);
                GUI.DrawTexture(score, panel);
                WorkshopHudIcons.Draw(new Rect(score.x + 7f, score.y + 8f, 23f, 23f), "heart");
                GUI.Label(new Rect(score.x + 35f, score.y + 8f, 118f, 26f), rival.Label + "  " + Mathf.CeilToInt(rival.Health), small);
            }
            DrawTouchControls();
            if (!TouchMode) DrawDesktopHints(w, h);
            DrawSignatureMarker();
            // The crosshair is drawn only when no tea is active, no result is showing and
            // DrivenToros is negative.
            if (!teaActive && !result && user.DrivenToros < 0)
            {
                // Alpha is scaled by 1 − scopeView.Weight, so the crosshair fades out as the scope
                // blends in; a weight of 0.25 leaves 75 % alpha. The original colour is restored
                // after the two bars are drawn.
                Color c = GUI.color; GUI.color = new Color(c.r, c.g, c.b, c.a * (1f - scopeView.Weight));
                Vector2 point = new Vector2(w * 0.5f, h * 0.5f);
                // A rifle aim point in front of the camera (viewport z > 0) moves the crosshair
                // onto its projection. Viewport y is flipped because GUI y grows downward. Points
                // behind the camera leave the crosshair at screen centre.
                if (user.Alive) { Vector3? aim = user.RifleAimPoint; if (aim.HasValue) { Vector3 world = aim.Value, screen = view.WorldToViewportPoint(world); if (screen.z > 0f) point = new Vector2(w * Mathf.Clamp01(screen.x), h * (1f - Mathf.Clamp01(screen.y))); } }
                GUI.DrawTexture(new Rect(point.x - 8f, point.y - 0.8f, 16f, 1.6f), active);
                GUI.DrawTexture(new Rect(point.x - 0.8f, point.y - 8f, 1.6f, 16f), active);
                GUI.color = c;
            }
            // A nearby pickup shows that tool's icon; otherwise the prompt belongs to an okey
            // table and shows the tile icon.
            if (!TouchMode && !teaActive && (nearby != null || NearbyOkeyTable() != null))
            {
                Rect prompt = new Rect(w * 0.5f - 27f, h * 0.66f, 54f, 46f); GUI.DrawTexture(prompt, panel);
                WorkshopHudIcons.Draw(new Rect(prompt.x + 2f, prompt.y + 4f, 35f, 35f),
                    nearby != null ? WorkshopHudIcons.ForTool(nearby.Tool, nearby.ItemName) : "tile");
                GUI.Label(new Rect(prompt.x + 37f, prompt.y + 13f, 17f, 20f), "E", small);
            }
            // The duel result box appears only outside team rounds. The replay button is hidden
            // during a live online match, and returning to selection disconnects matchmaking
            // first.
            if (result && !teaActive && !TeamRoundActive)
            {
                Rect box = new Rect(w * 0.5f - 174f, 27f, 348f, 140f); GUI.DrawTexture(box, panel);
                GUI.Label(new Rect(box.x + 21f, box.y + 11f, 304f, 48f), user.Alive ? "Düelloyu kazandın" : "Düelloyu kaybettin", text);
                if (!OnlineLive && IconButton(new Rect(box.x + 12f, box.y + 61f, box.width - 24f, 31f), "reload", "Yeniden oyna", false)) RestartRound();
                if (IconButton(new Rect(box.x + 12f, box.y + 97f, box.width - 24f, 31f), "exit", "Karakter seç", false)) { DisconnectMatchmaking(); OpenSelection(); }
            }
            comic.Draw(view, uiScale);
        }

        /// <summary>
        /// Each call builds a new GUIStyle copied from the current skin's label style, overriding
        /// size, weight and normal text colour.
        /// </summary>
        static GUIStyle Style(int size, FontStyle weight, Color paint)
        { return new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = weight, normal = { textColor = paint } }; }
        /// <summary>
        /// Makes a one-pixel texture of a single colour, used for stretched solid fills; Apply is
        /// needed before the SetPixel change takes effect on the texture.
        /// </summary>
        static Texture2D Pixel(Color paint) { Texture2D texture = new Texture2D(1, 1); texture.SetPixel(0, 0, paint); texture.Apply(); return texture; }

        /// <summary>
        /// Set by PrepareTeams at start-up and by ToggleTeamMode afterwards.
        /// </summary>
        internal bool TeamMode { get; private set; }
        internal bool TeamRoundActive => teamRoundActive;
        /// <summary>
        /// Team mode needs the settler template made in PrepareTeams and the village opponent
        /// brain, which EnsureTeamBots gives to the leader of the settler side.
        /// </summary>
        bool TeamModeAvailable => settlerTemplate != null && villageOpponent != null;

        /// <summary>
        /// The holder is inactive, so the two cloned templates stay hidden and inert; they serve
        /// only as sources for later Instantiate calls. Roster slots below Formation.Length take
        /// settler ids, and the rest take defender ids offset by Formation.Length.
        /// </summary>
        void PrepareTeams()
        {
            GameObject holder = new GameObject("Takım şablonları"); holder.transform.SetParent(transform, false); holder.SetActive(false);
            settlerTemplate = Instantiate(dayi, holder.transform, false); defenderTemplate = Instantiate(beaver, holder.transform, false);
            for (int index = 0; index < rosterModels.Length; index += 1)
            {
                string id = index < Formation.Length ? SettlerIds[index] : DefenderIds[index - Formation.Length];
                // Extracted animal sets keep the named model one level under the folder in a few character packages.
                string folder = "CamlitepeRoster/" + id;
                // Tries the model named after the id inside its folder first, then the folder path
                // itself.
                rosterModels[index] = Resources.Load<GameObject>(folder + "/" + id) ?? Resources.Load<GameObject>(folder);
                // Every roster slot whose model failed to load is counted here.
                if (rosterModels[index] == null) standIns += 1;
            }
            kangalModel = Resources.Load<GameObject>("CamlitepeRoster/deli-kangal/deli-kangal");
            shepherdModel = Resources.Load<GameObject>("CamlitepeRoster/coban-ahmet/coban-ahmet");
            companionModel = Resources.Load<GameObject>("CamlitepeRoster/ahmet-kangali/ahmet-kangali");
            // Variants are only used in the Misafirli village. The kangal needs its own model,
            // while the shepherd needs both the shepherd model and the companion model.
            useKangal = IsMisafirli && kangalModel != null;
            useShepherd = IsMisafirli && shepherdModel != null && companionModel != null;
            // Team mode starts on when the village default asks for it or when the command line
            // contains "-torbedor-teams".
            TeamMode = villageTeamModeByDefault || System.Array.IndexOf(Environment.GetCommandLineArgs(), "-torbedor-teams") >= 0;
        }

        /// <summary>
        /// Only works on the selection screen, and it closes the roster panel so the panel never
        /// outlives the mode it belongs to.
        /// </summary>
        internal void ToggleTeamMode()
        {
            if (!selection || !TeamModeAvailable) return;
            TeamMode = !TeamMode;
            rosterOpen = false;
        }
        void ToggleTeamRoster() { rosterOpen = !rosterOpen; }
        /// <summary>
        /// False selects the defender side, where the variant is the kangal.
        /// </summary>
        bool UseKangalInRoster(bool enabled) => UseRosterVariant(false, enabled);

        /// <summary>
        /// Swaps the last fighter of one side between its regular roster model and a variant.
        /// Settlers use the shepherd and defenders use the kangal. Returns true if the swap worked
        /// or the requested state already holds, and false if the swap is not allowed or the
        /// variant fails to attach. Before any bots exist only the flag changes, and EnsureTeamBots
        /// reads it when it builds them.
        /// </summary>
        bool UseRosterVariant(bool settlers, bool enabled)
        {
            GameObject variant = settlers ? shepherdModel : kangalModel;
            // Through operator precedence, the model checks apply only when enabling. Disabling
            // needs nothing more than the selection screen and team mode.
            if (!selection || !TeamMode || enabled && (variant == null || settlers && companionModel == null)) return false;
            if ((settlers ? useShepherd : useKangal) == enabled) return true;
            if (teamBots.Count > 0)
            {
                // For settlers the replaced slot is 7, and for defenders it is the last entry of
                // teamFighters.
                int index = settlers ? 7 : teamFighters.Length - 1;
                WorkshopArmoryFighter oldFighter = teamFighters[index];
                string name = settlers ? enabled ? ShepherdName : SettlerNames[^1] : enabled ? KangalName : DefenderNames[^1];
                // Disabling goes back to roster model 6 for settlers, or the last roster model for
                // defenders. That model may be null, and a failed attach is accepted in this
                // direction.
                TeamBot replacement = CreateRosterBot(settlers ? settlerTemplate : defenderTemplate, name, enabled
                    ? variant : rosterModels[settlers ? 6 : rosterModels.Length - 1], out bool attached);
                // A variant that will not attach is thrown away together with its shots. The old
                // bot and the flag stay as they were.
                if (enabled && !attached) { replacement.Shots.Release(); Destroy(replacement.Fighter.gameObject); return false; }
                // The old bot is removed from teamBots and destroyed before the replacement takes
                // its place in both teamFighters and teamBots, so the dictionary keys keep
                // matching the array.
                teamBots[oldFighter].Shots.Release(); teamBots.Remove(oldFighter); Destroy(oldFighter.gameObject);
                teamFighters[index] = replacement.Fighter; teamBots.Add(replacement.Fighter, replacement);
            }
            if (settlers) useShepherd = enabled;
            else useKangal = enabled;
            return true;
        }

        /// <summary>
        /// Rejects indexes outside teamFighters and builds the bots if needed. The chosen fighter
        /// then becomes the one BeginRound starts with.
        /// </summary>
        internal void ChooseTeamFighter(int index)
        {
            if (!selection || !TeamMode || !TeamModeAvailable || index < 0 || index >= teamFighters.Length) return;
            EnsureTeamBots();
            BeginRound(teamFighters[index]);
        }

        /// <summary>
        /// The village origin is sampled within 0.65 m of SpawnPoint. The forest origin comes from
        /// villageTeamForest, or else from 17 m forward of villageRival. SampleTeamSpawn falls back
        /// to the unsnapped point when no navmesh lies close enough.
        /// </summary>
        void StartTeamRound()
        {
            EnsureTeamBots(); teamRoundActive = true;
            Vector3 villageOrigin = SampleTeamSpawn(SpawnPoint, SpawnPoint, 0.65f);
            Vector3 forestOrigin = villageTeamForest == null ? SampleTeamSpawn(villageRival.position + Vector3.forward * 17f, villageRival.position, 4f)
                : SampleTeamSpawn(villageTeamForest.position, villageTeamForest.position, 2.25f);
            WorkshopVillageTeamPlan.Station[] stations = WorkshopVillageTeamPlan.ReadStations(gameObject.scene);
            villagePlan = new WorkshopVillageTeamPlan(stations, villageOrigin, forestOrigin);
            // Both plans share the stations but swap their origins, so each side plans from its
            // own base. The post-increment makes the first round use rotation 0 and each later
            // round one higher.
            forestPlan = new WorkshopVillageTeamPlan(stations, forestOrigin, villageOrigin); int rotation = tacticalRound++;
            // Only the formation path assigns placed, before PlaceSquad reads it through the
            // closure.
            Vector3[] placed;
            void PlaceSquad(bool settlers, Vector3 anchor)
            {
                // Slot 0 holds the anchor, so formation spots also keep clear of the leader's
                // ground. Defenders face 180° around Y.
                placed[0] = anchor; Quaternion facing = settlers ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f);
                // Tactics are reset for the whole side, leader included. PlaceSquad moves only the
                // followers, because the leaders are restarted separately.
                int start = settlers ? 0 : TeamSize; for (int counter = 0; counter < TeamSize; counter += 1) ResetBot(start + counter);
                for (int index = 0; index < Formation.Length; index += 1)
                {
                    Vector2 offset = Formation[index]; Vector3 desired = anchor + facing * new Vector3(offset.x, 0f, offset.y);
                    // PickSquadSpot checks spacing against placed[0..index], which holds the
                    // anchor and every follower placed so far.
                    Vector3 at = PickSquadSpot(desired, anchor, facing, placed, index + 1); placed[index + 1] = at;
                    // The + 1 skips the leader, which fills the first slot of each side's block.
                    TeamBot bot = teamBots[teamFighters[start + index + 1]]; bot.Fighter.gameObject.SetActive(true); bot.Fighter.Restart(at, facing, true);
                }
            }
            void ResetBot(int index)
            {
                // Roles cycle through 4 values and lanes through 3. For example, slot 2, rotation
                // 1 and team 1 give role (2 + 1 + 1) % 4 = 0 and lane (2 + 1 + 2) % 3 = 2. The
                // order value places defenders 4 higher than settlers.
                int slot = index % TeamSize, team = index / TeamSize; WorkshopVillageBotRole role = (WorkshopVillageBotRole)((slot + rotation + team) % 4);
                WorkshopVillageLane lane = (WorkshopVillageLane)((slot + rotation + team * 2) % 3);
                teamBots[teamFighters[index]].Brain.ResetTactics(team == 0 ? villagePlan : forestPlan, role, lane, slot + team * 4, slot);
            }
            // In Misafirli the fighters get scattered deathmatch starts. If no valid set is found,
            // execution falls through to the formation spawn below.
            if (IsMisafirli && TryVillageStarts(villageOrigin, forestOrigin, stations, pickups, rotation, out Vector3[] starts))
            {
                Vector3 center = Vector3.Lerp(villageOrigin, forestOrigin, 0.5f);
                for (int index = 0; index < teamFighters.Length; index += 1)
                {
                    TeamBot bot = teamBots[teamFighters[index]];
                    // Everyone faces the flattened direction to the midpoint between the origins.
                    // A fighter within 0.1 m of it (sqrMagnitude < 0.01) uses its plan's Forward
                    // instead, because LookRotation needs a non-zero vector.
                    Vector3 side = Vector3.ProjectOnPlane(center - starts[index], Vector3.up);
                    if (side.sqrMagnitude < .01f) side = index < TeamSize ? villagePlan.Forward : forestPlan.Forward;
                    Quaternion facing = Quaternion.LookRotation(side, Vector3.up); ResetBot(index);
                    bot.Fighter.gameObject.SetActive(true); bot.Fighter.Restart(starts[index], facing, true);
                    // The camera yaw follows the player's own start facing.
                    if (bot.Fighter == user) yaw = facing.eulerAngles.y;
                }
                // SyncTransforms makes physics see the teleported positions before the deathmatch
                // starts its checks.
                Physics.SyncTransforms(); StartShepherdCompanion(); StartDeathmatch(stations); return;
            }
            dayi.Restart(villageOrigin, Quaternion.identity, true); beaver.Restart(forestOrigin, Quaternion.Euler(0f, 180f, 0f), true);
            // Yaw 0 or 180 matches the facings just given to the two leaders.
            yaw = user.IsDayi ? 0f : 180f; Physics.SyncTransforms();
            placed = new Vector3[TeamSize]; PlaceSquad(true, villageOrigin); PlaceSquad(false, forestOrigin);
            Physics.SyncTransforms(); StartShepherdCompanion(); StartDeathmatch(stations);
        }

        /// <summary>
        /// Picks sixteen navmesh start points for the Misafirli deathmatch, written to index team *
        /// 8 + slot, so PlayerCount must be at least 16. Returns false, and the caller falls back
        /// to formation spawns, as soon as any slot finds no candidate.
        /// </summary>
        static bool TryVillageStarts(Vector3 village, Vector3 forest, WorkshopVillageTeamPlan.Station[] stations,
            List<WorkshopArmoryPickup> loot, int round, out Vector3[] positions)
        {
            Vector3[] chosen = new Vector3[PlayerCount]; positions = chosen;
            // forward is the flattened, normalised direction from the village origin to the forest
            // origin.
            Vector3 center = Vector3.Lerp(village, forest, .5f), forward =
                Vector3.ProjectOnPlane(forest - village, Vector3.up).normalized;
            // When the origins are vertically aligned or identical, the flattened vector
            // normalises to zero and gives no axis, so the search gives up.
            if (forward.sqrMagnitude < .5f) return false;
            // Candidates come from every station first, then from six rings of 14 points around
            // the midpoint.
            List<(Vector3 Position, float Score)> candidates = new List<(Vector3, float)>(108); NavMeshPath path = new NavMeshPath();
            foreach (WorkshopVillageTeamPlan.Station station in stations) Consider(station.Position);
            // The rings rotate by 71° per round, wrapping at 360; for example, round 2 starts at
            // 142° and round 6 at 426 % 360 = 66°.
            float angle = round * 71 % 360 * Mathf.Deg2Rad;
            foreach (float radius in new[] { 17f, 29f, 43f, 57f, 73f, 88f })
            {
                for (int index = 0; index < 14; index += 1)
                {
                    // A step of π/7 puts 14 points on a full circle. The radius term twists each
                    // ring a little; the 17 m ring, for example, is shifted by 0.306 of a step.
                    float step = angle + (index + radius * .018f) * (Mathf.PI / 7f);
                    Consider(center + new Vector3(Mathf.Cos(step), 0f, Mathf.Sin(step)) * radius);
                }
            }
            // Scatter the planned track instead of every fighter standing directly on its exact midline.
            System.Random rng = new System.Random(27881 + round * 197);
            // Slots form the outer loop and teams the inner one, so the sides take turns picking
            // and neither side claims every good spot first.
            for (int slot = 0; slot < TeamSize; slot += 1)
            {
                for (int team = 0; team < 2; team += 1)
                {
                    float side = team == 0 ? -1f : 1f;
                    // Team 0 aims toward the village side. Each fighter's ideal point is 22 m from
                    // the centre for the leader and 37 m for every other slot.
                    Vector3 lane = center + forward * (side * (slot == 0 ? 22f : 37f)); int output = team * TeamSize + slot;
                    int pick = -1; float best = float.PositiveInfinity;
                    for (int index = 0; index < candidates.Count; index += 1)
                    {
                        Vector3 candidate = candidates[index].Position;
                        // Rejects candidates lying more than 0.75 m onto the enemy's side along
                        // forward, and any candidate that fails the pickup checks.
                        if (Vector3.Dot(candidate - center, forward) * side < -.75f || !Reachable(candidate, team, slot)) continue;
                        Vector3 laneDelta = Vector3.ProjectOnPlane(candidate - lane, Vector3.up);
                        // Lower cost wins. It weights distance from the ideal point by 0.7 and the
                        // candidate score by 1.3, then adds up to 15 of seeded jitter, so each
                        // round number repeats its layout.
                        float cost = laneDelta.magnitude * .7f + candidates[index].Score * 1.3f + (float)rng.NextDouble() * 15f;
                        if (cost >= best) continue;
                        pick = index; best = cost;
                    }
                    // Here chosen is only partly filled.
                    if (pick < 0) return false;
                    // Removing the pick keeps any two fighters from sharing a candidate. The 0.035
                    // m lift matches SampleTeamSpawn.
                    chosen[output] = candidates[pick].Position + Vector3.up * .035f; candidates.RemoveAt(pick);
                }
            }
            return true;

            // Snaps the point to navmesh within 3.5 m and drops it if it is more than 1.3 m above
            // or below the village origin or within 3 m (squared 9) of an earlier candidate.
            void Consider(Vector3 desired)
            {
                if (!NavMesh.SamplePosition(desired, out NavMeshHit hit, 3.5f, NavMesh.AllAreas) ||
                    Mathf.Abs(hit.position.y - village.y) > 1.3f) return;
                bool tooClose = false;
                foreach ((Vector3 other, _) in candidates) tooClose |= (hit.position - other).sqrMagnitude < 9f;
                if (tooClose) return;
                float score = float.PositiveInfinity;
                // The score starts as the shortest complete path to any existing pickup longer
                // than 2.25 m. A point with no such path is dropped, and otherwise the nearest
                // station distance can lower the score further.
                foreach (WorkshopArmoryPickup item in loot) if (item) { if (NavMesh.CalculatePath(hit.position, item.Center, NavMesh.AllAreas, path)
                        && path.status == NavMeshPathStatus.PathComplete && LineLength(path) > 2.25f) score = Mathf.Min(score, LineLength(path)); }
                if (float.IsPositiveInfinity(score)) return;
                foreach (WorkshopVillageTeamPlan.Station station in stations) score = Mathf.Min(score, Vector3.Distance(hit.position, station.Position));
                candidates.Add((hit.position, score));
            }

            // A start is valid only if every pickup left in the scene has a complete path from it.
            // Pickups on the fighter's own half must also be at least 28 m away for the leader,
            // 21 m for slots 1–2 and 13.5 m for the rest.
            bool Reachable(Vector3 desired, int team, int slot)
            {
                // Snapping uses a tighter 0.5 m radius, since candidates already lie on the
                // navmesh.
                NavMeshHit hit; if (!NavMesh.SamplePosition(desired, out hit, .5f, NavMesh.AllAreas)) return false;
                foreach (WorkshopArmoryPickup item in loot)
                {
                    if (!item) continue;
                    if (!NavMesh.CalculatePath(hit.position, item.Center, NavMesh.AllAreas, path) ||
                        path.status != NavMeshPathStatus.PathComplete) return false;
                    // A pickup counts as home when it lies ahead of the team's own origin in the
                    // direction of the enemy origin.
                    bool home = Vector3.Dot(item.Center - (team == 0 ? village : forest), forward * (team == 0 ? 1f : -1f)) >= 0f;
                    if (home && LineLength(path) < (slot == 0 ? 28f : slot < 3 ? 21f : 13.5f)) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Builds the roster only once. The two existing leaders take the first slot of each block:
        /// one keeps the village opponent brain and the other gets a new rival brain.
        /// </summary>
        void EnsureTeamBots()
        {
            if (teamBots.Count > 0) return;
            teamFighters[0] = dayi; teamFighters[TeamSize] = beaver;
            teamBots.Add(dayi, new TeamBot { Fighter = dayi, Brain = villageOpponent, Shots = dayiShots, OnImpact = hitDayi });
            teamBots.Add(beaver, new TeamBot { Fighter = beaver, Brain = new WorkshopVillageRival(null, villagePatrol, pickups), Shots = beaverShots, OnImpact = hitBeaver });
            for (int team = 0; team < 2; team += 1)
            {
                bool settlers = team == 0; WorkshopArmoryFighter template = settlers ? settlerTemplate : defenderTemplate;
                string[] names = settlers ? SettlerNames : DefenderNames;
                for (int index = 0; index < names.Length; index += 1)
                {
                    bool kangalSlot = index == names.Length - 1 && (settlers ? useShepherd : useKangal);
                    // rosterModels is read as consecutive per-team blocks of names.Length entries.
                    int rosterIndex = team * names.Length + index;
                    GameObject rosterModel = kangalSlot ? (settlers ? shepherdModel : kangalModel) : rosterModels[rosterIndex];
                    TeamBot bot = CreateRosterBot(template, kangalSlot ? (settlers ? ShepherdName : KangalName) : names[index],
                        rosterModel, out bool attached);
                    // A loaded model that fails to attach is cleared so no later swap or round
                    // tries it again. The bot is still added, with the template's own body.
                    if (rosterModel != null && !attached)
                    {
                        if (kangalSlot && settlers) shepherdModel = null;
                        else if (kangalSlot) kangalModel = null;
                        else rosterModels[rosterIndex] = null;
                        standIns += 1;
                    }
                    // The + 1 skips the leader slot at the start of each block.
                    teamFighters[team * TeamSize + index + 1] = bot.Fighter; teamBots.Add(bot.Fighter, bot);
                }
            }
        }

        /// <summary>
        /// Clones the template under the arena and scales the avatar by roster name, with unlisted
        /// names at 1. The clone is active only for Initialize and the model attach, then hidden
        /// until a round restarts it. Its impact callback routes damage through DamageShot with
        /// this fighter as the shooter.
        /// </summary>
        TeamBot CreateRosterBot(WorkshopArmoryFighter template, string name, GameObject model, out bool attached)
        {
            WorkshopArmoryFighter fighter = Instantiate(template, transform, false);
            fighter.name = fighter.RosterName = name;
            fighter.SetAvatarScale(name switch { "Kütük Ayı" => 1.07f, "Çamur Domuz" => .94f, KangalName => .9f, "Kuyruklu Tilki" => .85f,
                "Tünelci Porsuk" => .77f, "Bekçi Baykuş" => .74f, "Kozalak Sincap" => .67f, "Çıtırtı Kirpi" => .7f, "Hacer Nine" => .94f, _ => 1f });
            fighter.gameObject.SetActive(true); fighter.Initialize(this, rack, rocketModel, rocketMaterial);
            attached = model != null && fighter.TryAttachRosterModel(model); fighter.gameObject.SetActive(false);
            WorkshopProjectiles shots = new WorkshopProjectiles(fighter.transform, bulletModel, rocketModel, bulletMaterial,
                rocketMaterial, effectMaterial, muzzleFire, comic, wind, weaponAudio);
            return new TeamBot
            {
                Fighter = fighter,
                Brain = new WorkshopVillageRival(null, villagePatrol, pickups),
                Shots = shots,
                OnImpact = (hit, point, direction, damage, method) => DamageShot(fighter, hit, point, direction, damage, method)
            };
        }

        /// <summary>
        /// Returns the fallback unchanged when no navmesh lies within the radius, and otherwise the
        /// snapped point lifted by 0.035 m.
        /// </summary>
        static Vector3 SampleTeamSpawn(Vector3 desired, Vector3 fallback, float radius)
        {
            if (!NavMesh.SamplePosition(desired, out NavMeshHit hit, radius, NavMesh.AllAreas)) return fallback;
            return hit.position + Vector3.up * 0.035f;
        }

        /// <summary>
        /// Attempt 0 tries the exact spot. Later attempts walk a grid three wide (x offsets −1.15,
        /// 0, +1.15) stepping 1.15 m back per row; attempt 4, for example, is x 0 and z −1.15. A
        /// spot must stay within 1.3 m of the anchor's height and 1.2 m from the first count placed
        /// points. If all 15 attempts fail, a plain sample without spacing is used.
        /// </summary>
        static Vector3 PickSquadSpot(Vector3 desired, Vector3 anchor, Quaternion facing, Vector3[] placed, int count)
        {
            for (int attempt = 0; attempt < 15; attempt += 1)
            {
                Vector3 probe = attempt == 0 ? desired : desired + facing * new Vector3((attempt % 3 - 1) * 1.15f, 0f, -(attempt / 3) * 1.15f);
                if (!NavMesh.SamplePosition(probe, out NavMeshHit hit, 1.12f, NavMesh.AllAreas)) continue;
                if (Mathf.Abs(hit.position.y - anchor.y) > 1.3f) continue;
                bool free = true;
                for (int index = 0; index < count; index += 1) free &= (hit.position - placed[index]).sqrMagnitude >= 1.2f * 1.2f;
                if (free) return hit.position + Vector3.up * 0.035f;
            }
            return SampleTeamSpawn(desired, desired, 1.2f);
        }

        /// <summary>
        /// Both leaders stay active. Every other bot's pending shots are cancelled and the bot is
        /// hidden. Nulling the plans means rounds must not be ticked as active until StartTeamRound
        /// builds new ones.
        /// </summary>
        void ClearTeamRound()
        {
            ClearTeamPodium(); teamRoundActive = false; shepherdDog?.Stop(); foreach (TeamBot bot in teamBots.Values)
            {
                bot.Brain.StopTactics(bot.Fighter);
                if (bot.Fighter != dayi && bot.Fighter != beaver) { bot.Shots.Cancel(); bot.Fighter.gameObject.SetActive(false); }
            }
            villagePlan = forestPlan = null;
        }

        /// <summary>
        /// Only the extra bots' projectiles are released here; the leaders' shots are left alone.
        /// </summary>
        void ReleaseTeams() { shepherdDog?.Release(); foreach (TeamBot bot in teamBots.Values) if (bot.Fighter != dayi && bot.Fighter != beaver) bot.Shots.Release(); }

        /// <summary>
        /// Plan clocks advance only in an active round, when the plans exist. The player and
        /// fighters handled by TickRemoteCombat are skipped. For the remaining fighters, the
        /// enemies start at TeamSize for the settler side and at 0 for the defenders.
        /// </summary>
        void TickTeamBots(float dt, bool activeRound)
        {
            if (activeRound)
            {
                villagePlan.AdvanceClock(dt);
                forestPlan.AdvanceClock(dt);
            }
            foreach (TeamBot bot in teamBots.Values)
            {
                if (bot.Fighter == user || TickRemoteCombat(bot.Fighter, dt)) continue;
                bot.Brain.TickTeam(bot.Fighter, teamFighters, bot.Fighter.IsDayi ? TeamSize : 0, TeamSize, dt, activeRound);
            }
            shepherdDog?.Tick(dt, activeRound);
        }

        /// <summary>
        /// Produces the station count followed by one pipe-separated entry per bot. Each entry
        /// holds label, role, lane, order, station (or "_" when none) and four counters, separated
        /// by slashes.
        /// </summary>
        internal string TeamTacticsStatus()
        {
            StringBuilder text = new StringBuilder();
            text.Append(villagePlan?.StationCount ?? 0);
            foreach (WorkshopArmoryFighter f in teamFighters)
            {
                if (f == null || f == user) continue;
                WorkshopVillageRival r = teamBots[f].Brain; text.Append('|').Append(f.Label).Append('/').Append(r.Role)
                    .Append('/').Append(r.Lane).Append('/').Append(r.Order).Append('/').Append(r.StationName ?? "_").Append('/').Append(r.HoldsReached)
                    .Append('/').Append(r.FlanksStarted).Append('/').Append(r.RegroupsStarted).Append('/').Append(r.FlanksReached);
            }
            return text.ToString();
        }

        /// <summary>
        /// Ticks the shots of every bot, the two leaders included, passing each bot's own impact
        /// callback.
        /// </summary>
        void TickTeamProjectiles(float dt)
        {
            foreach (TeamBot bot in teamBots.Values) bot.Shots.Tick(null, dt, bot.OnImpact);
        }

        /// <summary>
        /// Returns the closest living member of the fighter's own block by squared distance, or
        /// null when all teammates are dead.
        /// </summary>
        WorkshopArmoryFighter LivingTeammate(WorkshopArmoryFighter fighter)
        {
            WorkshopArmoryFighter nearest = null; float best = float.PositiveInfinity;
            int start = fighter.IsDayi ? 0 : TeamSize;
            for (int index = start; index < start + TeamSize; index += 1)
            {
                WorkshopArmoryFighter other = teamFighters[index];
                if (other == fighter || !other.Alive) continue;
                float d = (other.Center - fighter.Center).sqrMagnitude;
                if (d < best) { best = d; nearest = other; }
            }
            return nearest;
        }

        /// <summary>
        /// Searches the enemy block for the fighter nearest the weapon tip. The candidate must be
        /// within melee reach and pass the attacker's plan line check. Since that plan exists only
        /// during a team round, this relies on one being active.
        /// </summary>
        WorkshopArmoryFighter TeamMeleeTarget(WorkshopArmoryFighter attacker, Vector3 previousTip, Vector3 tip)
        {
            WorkshopArmoryFighter target = null; float best = float.PositiveInfinity;
            int start = attacker.IsDayi ? TeamSize : 0;
            WorkshopVillageTeamPlan plan = attacker.IsDayi ? villagePlan : forestPlan;
            for (int index = start; index < start + TeamSize; index += 1)
            {
                WorkshopArmoryFighter enemy = teamFighters[index];
                float d = (enemy.Center - tip).sqrMagnitude;
                if (d < best && InMeleeReach(attacker, enemy, previousTip, tip) &&
                    plan.Clear(attacker.Center, enemy.Center, attacker, enemy, true)) { target = enemy; best = d; }
            }
            return target;
        }
    }
}
