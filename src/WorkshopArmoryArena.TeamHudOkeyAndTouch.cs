/*
 * Handles team-mode combat and HUD, the coffee-house okey minigame, and touch input for the arena.
 * Team fighters live in one `teamFighters` array: the first `TeamSize` entries are the settler
 * side (`IsDayi`) and the next `TeamSize` are the forest side. The okey flow starts when
 * `OpenOkey` is called with a table (such as the one `NearbyOkeyTable` finds). After that,
 * `TickOkey` runs each frame until `EndOkey`. These share `activeOkeyTable`, `coffeeGuests`,
 * `coffeeSession`, `okeyView` and the saved renderer states in `coffeeAvatar`. For touch input,
 * `ReadTouch` rebuilds `touchButtons` through `LayoutTouch` before `touch.Read` uses them, and
 * `DrawTouchControls` then draws that same list.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TorbeDor.Workshop
{
    public sealed partial class WorkshopArmoryArena : MonoBehaviour
    {
        /// <summary>
        /// Applies a direct hit only to a living enemy, then splashes heavy hits onto nearby
        /// fighters of the opposing half of `teamFighters`. A shooter with `IsDayi` set scans
        /// indices `TeamSize` onward; any other shooter scans from 0.
        /// </summary>
        private void ApplyTeamImpact(WorkshopArmoryFighter shooter, WorkshopArmoryFighter direct,
            Vector3 point, Vector3 direction, float damage, string method)
        {
            if (direct != null && direct.Alive && direct.IsDayi != shooter.IsDayi)
            {
                direct.Hit(damage, point, direction, false, shooter, method);
            }

            // Damage of exactly 50 or less never splashes.
            if (damage <= 50f)
            {
                return;
            }

            int first = shooter.IsDayi ? TeamSize : 0;
            WorkshopVillageTeamPlan plan = shooter.IsDayi ? villagePlan : forestPlan;
            for (int i = first; i < first + TeamSize; i++)
            {
                WorkshopArmoryFighter secondary = teamFighters[i];
                // The direct target is skipped so it is not damaged twice by one impact.
                if (!secondary.Alive || secondary == direct)
                {
                    continue;
                }

                float distance = Vector3.Distance(point, secondary.Center);
                // Splash reaches 1.12 units from the impact point. It also needs a clear path from
                // a point nudged 0.04 back along the shot direction, so the surface that was hit
                // does not block its own splash.
                if (distance > 1.12f || !plan.Clear(point - direction * 0.04f, secondary.Center,
                    shooter, secondary, false))
                {
                    continue;
                }

                // Falloff goes from 64% at the impact point to 23% at the edge. For example, 100
                // damage at 0.56 units gives Lerp(0.64, 0.23, 0.5) = 0.435, which is 43.5 damage.
                float share = damage * Mathf.Lerp(0.64f, 0.23f, distance / 1.12f);
                secondary.Hit(share, secondary.Center, direction, false, shooter, method);
            }
        }

        /// <summary>
        /// Counts living fighters in one half: settlers are indices 0 to `TeamSize`-1 and the other
        /// side follows. Null slots are not counted.
        /// </summary>
        internal int TeamAlive(bool settlers)
        {
            int alive = 0;
            int first = settlers ? 0 : TeamSize;
            for (int i = first; i < first + TeamSize; i++)
            {
                if (teamFighters[i] != null && teamFighters[i].Alive)
                {
                    alive++;
                }
            }

            return alive;
        }

        private string TeamResultLabel()
        {
            // `matchWinner` 0 is the settlers, 1 is the forest side, and any other value reads as
            // a draw.
            switch (matchWinner)
            {
                case 0:
                    return "Mahalleliler kazandı";
                case 1:
                    return "Orman kazandı";
                default:
                    return "Takımlar berabere";
            }
        }

        /// <summary>
        /// Draws the bottom roster bar with its toggle button. When the roster is open, it also
        /// draws a two-column grid with nine rows per side.
        /// </summary>
        private void DrawTeamSelectionDetails(float width, float height)
        {
            float panelWidth = Mathf.Min(624f, width - 60f);
            Rect panelRect = new Rect(width * 0.5f - panelWidth * 0.5f, height - 236f, panelWidth, 48f);
            GUI.DrawTexture(panelRect, panel);
            WorkshopHudIcons.Draw(new Rect(panelRect.x + 9f, panelRect.y + 7f, 33f, 32f), "people");
            GUI.Label(new Rect(panelRect.x + 51f, panelRect.y + 9f, 61f, 29f), "8 / 8", small);
            // These styles are built lazily on first draw. `rosterCompact` copies `rosterButton`,
            // so it must be created after it.
            if (rosterButton == null)
            {
                rosterButton = new GUIStyle(small)
                {
                    alignment = TextAnchor.MiddleLeft,
                    padding = new RectOffset(12, 10, 0, 0)
                };
            }

            if (rosterCompact == null)
            {
                rosterCompact = new GUIStyle(rosterButton) { fontSize = 12 };
            }

            if (rosterAbility == null)
            {
                rosterAbility = new GUIStyle(small)
                {
                    alignment = TextAnchor.MiddleRight,
                    fontSize = 13
                };
            }
            Rect rosterButtonRect = new Rect(panelRect.x + panelRect.width * 0.52f, panelRect.y + 5f,
                panelRect.width * 0.48f - 5f, 38f);
            if (IconButton(rosterButtonRect, rosterOpen ? "close" : "people",
                rosterOpen ? "Kadroyu kapat" : "Tüm kadroyu aç", true))
            {
                ToggleTeamRoster();
            }

            if (!rosterOpen)
            {
                return;
            }

            float gridWidth = Mathf.Min(826f, width - 48f);
            // Row height follows screen height but stays between 26 and 38. For example, a height
            // of 600 gives 38, and a height of 400 gives 18, which is raised to 26.
            float rowHeight = Mathf.Clamp((height - 220f) / 10f, 26f, 38f);
            float gridHeight = 53f + rowHeight * 9f + 13f;
            Rect grid = new Rect(width * 0.5f - gridWidth * 0.5f,
                Mathf.Max(147f, (height - gridHeight) * 0.46f), gridWidth, gridHeight);
            GUI.DrawTexture(grid, panel);
            float columnWidth = (gridWidth - 38f) * 0.5f;
            Rect rosterClose = new Rect(grid.xMax - 110f, grid.y + 14f, 95f, 28f);
            if (IconButton(rosterClose, "close", "Kadroyu kapat", false))
            {
                ToggleTeamRoster();
            }
            for (int side = 0; side < 2; side++)
            {
                float x = grid.x + 13f + side * (columnWidth + 12f);
                GUI.Label(new Rect(x + 7f, grid.y + 13f, columnWidth - 14f, 34f),
                    side == 0 ? "Mahalleliler" : "Orman hayvanları", text);
                // Row 0 is the side's leader, rows 1 to 7 come from the name arrays at index
                // roster-1, and row 8 is the companion (shepherd or kangal). Rows 7 and 8 are
                // alternatives for the same team slot.
                for (int roster = 0; roster <= 8; roster++)
                {
                    bool liveCompanion = roster == 8;
                    string fighterName = liveCompanion
                        ? (side == 0 ? ShepherdName : KangalName)
                        : roster == 0 ? (side == 0 ? "Dayı" : "Kunduz")
                        : side == 0 ? SettlerNames[roster - 1] : DefenderNames[roster - 1];
                    // Non-leader roster models are stored seven per side, so row r on side s reads
                    // `rosterModels[s*7 + r-1]`. A companion row counts as unavailable when its
                    // required models are null.
                    bool unavailable = liveCompanion
                        ? side == 0 ? shepherdModel == null || companionModel == null : kangalModel == null
                        : roster > 0 && rosterModels[side * 7 + roster - 1] == null;
                    bool variant = roster >= 7;
                    // Of the two variant rows, row 8 is enabled when the side's companion flag is
                    // set, and row 7 is enabled when it is not. All other rows are always enabled.
                    bool enabled = !variant || liveCompanion == (side == 0 ? useShepherd : useKangal);
                    WorkshopSignature sign = WorkshopSignature.Resolve(roster == 0 ? null : fighterName, side == 0);
                    Rect row = new Rect(x, grid.y + 52f + roster * rowHeight, columnWidth, rowHeight - 3f);
                    GUI.DrawTexture(row, unavailable || !enabled ? inactive : active);
                    GUIContent nameLabel = new GUIContent(sign.Name);
                    float abilityWidth = Mathf.Min(row.width * 0.42f,
                        rosterAbility.CalcSize(nameLabel).x + 5f);
                    GUIContent fighterLabel = new GUIContent(unavailable ? fighterName + " · Geçici" : fighterName);
                    float labelWidth = row.width - abilityWidth - 12f;
                    // A click on a variant row only selects the fighter if `UseRosterVariant`
                    // returns true. Both rows 7 and 8 map to slot side*TeamSize + 7 through
                    // `Mathf.Min`.
                    if (MenuButton(row, new GUIContent(string.Empty, fighterName + " · " + sign.Name),
                        GUIStyle.none) && (!variant || UseRosterVariant(side == 0, liveCompanion)))
                    {
                        ChooseTeamFighter(side * TeamSize + Mathf.Min(roster, 7));
                    }
                    // Falls back to the smaller font when the name, including the " · Geçici"
                    // suffix for unavailable rows, is wider than the space left beside the ability
                    // name.
                    GUI.Label(new Rect(row.x, row.y, labelWidth, row.height), fighterLabel,
                        rosterButton.CalcSize(fighterLabel).x <= labelWidth ? rosterButton : rosterCompact);
                    Color labelColor = GUI.color;
                    // Tints the ability name 52% toward the signature colour on top of the current
                    // GUI colour. The colour is restored right after so later rows are unaffected.
                    GUI.color = labelColor * Color.Lerp(Color.white, sign.Tint, 0.52f);
                    GUI.Label(new Rect(row.xMax - abilityWidth - 10f, row.y, abilityWidth, row.height),
                        nameLabel, rosterAbility);
                    GUI.color = labelColor;
                }
            }
        }

        /// <summary>
        /// Shows a respawn countdown while the user is dead, then draws small team-coloured markers
        /// above other living fighters who are close and visible.
        /// </summary>
        private void DrawTeamStatus(float width, float height)
        {
            if (!user.Alive)
            {
                int playerIndex = Array.IndexOf(teamFighters, user);
                // If the user is not found in `teamFighters`, the wait falls back to 0. The label
                // still shows at least 1 second because of the `Max` below; for example, 2.3 s
                // rounds up to 3.
                float wait = playerIndex >= 0 ? matchScores[playerIndex].RespawnIn : 0f;
                Rect waitBox = new Rect(width * 0.5f - 155f, height * 0.71f, 310f, 36f);
                GUI.DrawTexture(waitBox, panel);
                string status = string.Format("Yeniden doğma · {0} sn",
                    Mathf.Max(1, Mathf.CeilToInt(wait)));
                WorkshopArmoryFighter mate = LivingTeammate(user);
                if (mate != null)
                {
                    status += "   ·   " + mate.Label;
                }

                GUI.Label(new Rect(waitBox.x + 9f, waitBox.y + 5f, 292f, 26f), status, small);
            }

            Color old = GUI.color;
            foreach (WorkshopArmoryFighter person in teamFighters)
            {
                if (person == user || !person.Alive)
                {
                    continue;
                }

                Vector3 center = person.Center;
                // Only fighters within 16 units of the camera, with a clear line from the camera
                // to their aim point, get a marker.
                if ((center - view.transform.position).sqrMagnitude > 16f * 16f ||
                    !Clear(view.transform.position, person.AimPoint, user))
                {
                    continue;
                }

                Vector3 eye = view.WorldToScreenPoint(person.EyePoint + Vector3.up * 0.17f);
                // A non-positive screen z means the point is behind the camera, and its projection
                // would be mirrored.
                if (eye.z <= 0f)
                {
                    continue;
                }

                // Converts screen pixels to GUI space: it divides by `uiScale` and flips y,
                // because GUI coordinates grow downward.
                float x = eye.x / uiScale;
                float y = height - eye.y / uiScale;
                if (x < 15f || x > width - 15f || y < 8f || y > height - 8f)
                {
                    continue;
                }

                GUI.color = person.IsDayi ? SettlerColor : DefenderColor;
                GUI.DrawTexture(new Rect(x - 5f, y - 3f, 10f, 5f), Texture2D.whiteTexture);
                GUI.color = old;
            }
        }
        /// <summary>
        /// Returns a reachable table only when the user could sit down right now. That means a
        /// free, living user who is not in results, inventory, traversal, a vehicle, active tea or
        /// online warmup, in Misafirli mode.
        /// </summary>
        private CoffeeOkeyTable NearbyOkeyTable()
        {
            if (coffeeTables == null || !IsMisafirli || result || inventory || user == null ||
                !user.Alive || user.IsTraversing || user.DrivenToros >= 0 || user.Tea?.Active == true ||
                OnlineWarmup)
            {
                return null;
            }

            return FindAccessibleCoffeeTable(user);
        }

        /// <summary>
        /// Picks the reachable table with the smallest distance reported by `CanReach`. On a tie
        /// the earlier table wins, and null is returned when none can be reached.
        /// </summary>
        private CoffeeOkeyTable FindAccessibleCoffeeTable(WorkshopArmoryFighter fighter)
        {
            if (coffeeTables == null)
            {
                return null;
            }

            CoffeeOkeyTable best = null;
            float bestDistance = float.PositiveInfinity;
            foreach (CoffeeOkeyTable table in coffeeTables)
            {
                if (table != null && table.CanReach(fighter.transform.position, out float distance) &&
                    distance < bestDistance)
                {
                    best = table;
                    bestDistance = distance;
                }
            }

            return best;
        }

        private void OpenOkey(CoffeeOkeyTable table)
        {
            // Ignored while already seated or when the table has no furniture.
            if (activeOkeyTable != null || table == null || !table.IsFurnished)
            {
                return;
            }

            // In a live online match, only the host registers the seat, through
            // `JoinOnlineCoffee`. Either way, no local seating is set up here.
            if (OnlineLive)
            {
                if (OnlineHost)
                {
                    JoinOnlineCoffee(user, onlineSlot, table);
                }

                return;
            }

            activeOkeyTable = table;
            // Hides the user's avatar and stores the camera FOV to restore before the user joins
            // the table.
            BeginCoffeePresentation();
            EndTea();
            user.JoinCoffee();
            AnnounceCoffeeSeat(user.Label);
            coffeeSeating = 0f;
            // Seat 0 belongs to the user, so AI guests fill seats 1 to 3. Each pick sees the
            // guests already written to `coffeeGuests`, so no patron is seated twice.
            for (int seat = 1; seat < 4; seat++)
            {
                coffeeGuests[seat] = SpawnCoffeeGuest(table, seat,
                    ChooseCoffeePatron(coffeeGuests));
            }
            SetCursor(false);
        }

        /// <summary>
        /// Patron ids run over the settler names first; the next id is the leader (`dayi`) and the
        /// one after is the shepherd.
        /// </summary>
        private string CoffeePatronName(int patron)
        {
            if (patron < SettlerNames.Length)
            {
                return SettlerNames[patron];
            }

            return patron == SettlerNames.Length ? dayi.Label : ShepherdName;
        }

        private CoffeeOkeyGuest SpawnCoffeeGuest(CoffeeOkeyTable table, int seat, int patron)
        {
            // The leader patron gets a null model; settlers and the shepherd use their own models.
            GameObject model = patron < SettlerNames.Length ? rosterModels[patron]
                : patron == SettlerNames.Length ? null : shepherdModel;
            WorkshopArmoryFighter template = settlerTemplate != null ? settlerTemplate : dayi;
            // The last argument grows by seat: 0.266 for seat 1 and 0.438 for seat 3.
            return new CoffeeOkeyGuest(table, seat, template.CoffeeRig, model, patron,
                CoffeePatronName(patron),
                template.GetComponent<CharacterController>().radius,
                0.18f + seat * 0.086f);
        }

        /// <summary>
        /// Picks a random free patron id, or -1 if none fits. A patron is excluded if already
        /// seated or if their name matches the user, or any entry of `people` when that is given.
        /// Patrons not used by a live player are preferred, and any excluded-only-by-that patron is
        /// kept as a fallback.
        /// </summary>
        private int ChooseCoffeePatron(CoffeeOkeyGuest[] guests,
            WorkshopArmoryFighter[] people = null)
        {
            int chosen = -1;
            int live = 0;
            int fallback = -1;
            int fallbackLive = 0;
            for (int patron = 0; patron < SettlerNames.Length + 2; patron++)
            {
                // The shepherd is only offered when its model exists.
                if (patron == SettlerNames.Length + 1 && shepherdModel == null)
                {
                    continue;
                }

                string name = CoffeePatronName(patron);
                if (Array.Exists(guests, candidate => candidate != null && candidate.Patron == patron) ||
                    (people != null
                        ? Array.Exists(people, person => person != null && person.Label == name)
                        : name == user.Label))
                {
                    continue;
                }

                // Reservoir sampling: the k-th eligible patron replaces the pick with probability
                // 1/k, which gives a uniform choice in one pass. With three candidates, each ends
                // up chosen with probability 1/3.
                if (UnityEngine.Random.Range(0, ++fallbackLive) == 0)
                {
                    fallback = patron;
                }

                if (LivePlayerUsesCoffeePatron(name))
                {
                    continue;
                }

                if (UnityEngine.Random.Range(0, ++live) == 0)
                {
                    chosen = patron;
                }
            }

            return chosen >= 0 ? chosen : fallback;
        }

        /// <summary>
        /// Keeps at most three live notices. Expired ones are removed first, then the oldest is
        /// dropped if the list is still full, and each notice lasts 4.5 s of unscaled time.
        /// </summary>
        private void AnnounceCoffeeSeat(string name)
        {
            coffeeNotices.RemoveAll(notice => notice.expires <= Time.unscaledTime);
            if (coffeeNotices.Count == 3)
            {
                coffeeNotices.RemoveAt(0);
            }

            coffeeNotices.Add((name, Time.unscaledTime + 4.5f));
        }

        private void DrawCoffeeNotices(float width)
        {
            // Only draws during Repaint so expiry and layout run once per frame, not once per GUI
            // event.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            coffeeNotices.RemoveAll(notice => notice.expires <= Time.unscaledTime);
            float y = 60f;
            // Walks the list backwards, so the newest notice sits at the top (y 60) and older ones
            // stack 32 px below.
            for (int index = coffeeNotices.Count - 1; index >= 0; index--)
            {
                string message = coffeeNotices[index].text + " okeye oturdu";
                float noticeWidth = small.CalcSize(new GUIContent(message)).x + 32f;
                Rect notice = new Rect((width - noticeWidth) * 0.5f, y, noticeWidth, 28f);
                GUI.DrawTexture(notice, panel);
                GUI.Label(new Rect(notice.x + 13f, y, noticeWidth - 20f, 28f), message, small);
                y += 32f;
            }
        }

        /// <summary>
        /// Tears down the table session. With `notify`, it first tells the online match that the
        /// user left. With `resumeMovement`, it also restores the cursor and the gameplay camera.
        /// </summary>
        private void EndOkey(bool resumeMovement, bool notify = true)
        {
            if (activeOkeyTable == null)
            {
                return;
            }

            if (OnlineLive && notify)
            {
                // The host removes the seat directly. A client sends a "leave" action and sets
                // `leavingOnlineCoffee`.
                if (OnlineHost)
                {
                    LeaveOnlineCoffee(onlineSlot);
                }
                else
                {
                    SubmitOnlineAction("leave", true);
                    leavingOnlineCoffee = true;
                }
            }

            activeOkeyTable = null;
            okeyView?.Close();
            if (view != null)
            {
                // Restores the FOV that `BeginCoffeePresentation` recorded.
                view.fieldOfView = coffeeFieldOfView;
            }
            // Puts each hidden renderer back to the `forceRenderingOff` value it had before the
            // table opened.
            foreach ((Renderer renderer, bool hidden) in coffeeAvatar)
            {
                if (renderer != null)
                {
                    renderer.forceRenderingOff = hidden;
                }
            }
            coffeeAvatar.Clear();
            coffeeSession = null;
            // Releases every guest, including any still walking to a seat, and clears the slots so
            // the next `OpenOkey` starts empty.
            for (int seat = 0; seat < coffeeGuests.Length; seat++)
            {
                coffeeGuests[seat]?.Release();
                coffeeGuests[seat] = null;
            }
            if (user != null)
            {
                user.LeaveCoffee();
            }

            if (resumeMovement)
            {
                SetCursor(!result);
                RefreshCamera(0.045f);
            }
        }

        /// <summary>
        /// Returns false when no table is active. Otherwise it returns true, meaning the table
        /// handled this frame.
        /// </summary>
        private bool TickOkey(Keyboard keys)
        {
            if (activeOkeyTable == null)
            {
                return false;
            }

            // dt is capped at 0.055 s so a long frame cannot jump the seating or the camera.
            float dt = Mathf.Min(0.055f, Time.unscaledDeltaTime);
            if (TickOnlineCoffeeUI(keys, dt))
            {
                return true;
            }

            if (keys?.escapeKey.wasPressedThisFrame == true)
            {
                EndOkey(true);
                return true;
            }

            // The user's sit-down animation goes from 0 to 1 over 0.63 s.
            coffeeSeating = Mathf.Min(1f, coffeeSeating + dt / 0.63f);
            user.PoseAtCoffee(activeOkeyTable, 0, coffeeSeating, dt);
            int seated = 0;
            foreach (CoffeeOkeyGuest guest in coffeeGuests)
            {
                guest?.Tick(dt);
                if (guest?.Seated == true)
                {
                    seated++;
                }
            }

            // The session is created once the user is fully seated and all three guests report
            // `Seated`. The view is created on first use and reused afterward.
            if (coffeeSession == null && seated == 3 && coffeeSeating >= 1f)
            {
                coffeeSession = new CoffeeOkeySession(activeOkeyTable.Match, user.Label,
                    seat => coffeeGuests[seat]?.Name);
                okeyView ??= new CoffeeOkeyView();
                okeyView.Open(coffeeSession, activeOkeyTable, view);
            }
            else if (coffeeSession != null)
            {
                coffeeSession.Tick(dt);
            }

            // The battle keeps running underneath the table. It can end the okey, so this returns
            // before `UpdateCoffeeCamera`, which reads `activeOkeyTable`.
            TickBattle(dt);
            if (activeOkeyTable == null)
            {
                return true;
            }

            UpdateCoffeeCamera(dt);
            // The user leaves the table when the view's tick returns true.
            if (coffeeSession != null && okeyView.Tick(dt))
            {
                EndOkey(true);
            }

            return true;
        }

        /// <summary>
        /// Resets the scope, records `normalArmoryFov` for `EndOkey` to restore, and hides the
        /// user's skinned meshes plus everything under `CoffeeRig`. Each hidden renderer's previous
        /// state is saved in `coffeeAvatar`.
        /// </summary>
        private void BeginCoffeePresentation()
        {
            scopeView.Reset();
            coffeeFieldOfView = normalArmoryFov;
            foreach (Renderer renderer in user.GetComponentsInChildren<Renderer>())
            {
                if (renderer is not SkinnedMeshRenderer &&
                    !renderer.transform.IsChildOf(user.CoffeeRig.transform))
                {
                    continue;
                }

                coffeeAvatar.Add((renderer, renderer.forceRenderingOff));
                renderer.forceRenderingOff = true;
            }
        }

        private void UpdateCoffeeCamera(float dt)
        {
            Transform tableTransform = activeOkeyTable.transform;
            // The session's seat wins. An online client with no session yet reads its seat from
            // the round state, clamped to 0–3.
            int localSeat = coffeeSession?.LocalSeat ?? 0;
            if (coffeeSession == null && OnlineLive && !OnlineHost &&
                OnlineRoundState?.actors?.Length == PlayerCount && onlineSlot >= 0)
            {
                localSeat = Mathf.Clamp(OnlineRoundState.actors[onlineSlot].coffee_seat, 0, 3);
            }
            Vector3 seatDirection = activeOkeyTable.Seat(localSeat).forward;
            // The camera looks at a point 0.96 up over the table and sits 2.06 up and 1.17 behind
            // the local seat's forward direction.
            Vector3 focus = tableTransform.position + Vector3.up * 0.96f + seatDirection * 0.07f;
            Vector3 desired = tableTransform.position + Vector3.up * 2.06f -
                seatDirection * 1.17f;
            Vector3 from = desired - focus;
            float distance = from.magnitude;
            float allowed = distance;
            // A 0.085-radius sphere cast from the focus toward the camera finds blockers. Hits on
            // the table or on any fighter are ignored.
            int hitCount = Physics.SphereCastNonAlloc(focus, 0.085f, from / distance,
                coffeeCameraHits, distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < hitCount; index++)
            {
                RaycastHit hit = coffeeCameraHits[index];
                if (hit.collider.transform.IsChildOf(tableTransform) ||
                    hit.collider.GetComponentInParent<WorkshopArmoryFighter>() != null)
                {
                    continue;
                }

                // The camera is pulled in to 0.065 short of the nearest blocker, but never closer
                // than 0.38. For example, a hit at 1.0 allows 0.935.
                allowed = Mathf.Min(allowed, Mathf.Max(0.38f, hit.distance - 0.065f));
            }

            desired = focus + from * (allowed / distance);
            // Exponential smoothing keeps the easing independent of frame rate. At 60 fps, dt
            // 0.0167 gives about 0.10 of the remaining gap per frame.
            float smooth = 1f - Mathf.Exp(-dt * 6.4f);
            // Uses the vertical equivalent of a 76° horizontal FOV, at least 53°. The view's zoom
            // narrows it by up to 21%, and the result is capped at 96°.
            float baseFov = Mathf.Max(53f,
                Camera.HorizontalToVerticalFieldOfView(76f, view.aspect));
            float targetFov = Mathf.Lerp(baseFov, baseFov * 0.79f, okeyView?.Zoom ?? 0f);
            view.fieldOfView = Mathf.Lerp(view.fieldOfView, Mathf.Min(96f, targetFov), smooth);
            view.transform.position = Vector3.Lerp(view.transform.position, desired, smooth);
            view.transform.rotation = Quaternion.Slerp(view.transform.rotation,
                Quaternion.LookRotation(focus - desired), smooth);
        }

        /// <summary>
        /// Draws the okey view once a session exists and returns false. Before that, it shows a
        /// "players arriving" panel and returns true when its "Kalk" button is pressed.
        /// </summary>
        private bool DrawCoffee(float width, float height)
        {
            if (coffeeSession != null)
            {
                okeyView.Draw(width, height);
                return false;
            }

            float panelWidth = 395f;
            float panelHeight = 74f;
            float x = (width - panelWidth) * 0.5f;
            float y = height - panelHeight - 42f;
            GUI.DrawTexture(new Rect(x, y, panelWidth, panelHeight), panel);
            GUI.Label(new Rect(x + 15f, y + 8f, 345f, 29f), "Okey oyuncuları geliyor", text);
            GUI.Label(new Rect(x + 17f, y + 42f, 356f, 22f),
                "Herkes oturunca taşlar dağıtılacak.  ·  Esc kalk", small);
            return GUI.Button(new Rect(x + 295f, y + 5f, 91f, 32f), "Kalk", small);
        }

        private void OnDisable()
        {
            // Leaves any table without resuming cursor or camera, then drops matchmaking.
            EndOkey(false);
            DisconnectMatchmaking();
        }

        /// <summary>
        /// Touch mode is on for mobile platforms, when any touchscreen is present, or when
        /// `ForceTouch` is set.
        /// </summary>
        private static bool TouchMode
        {
            get
            {
                return Application.isMobilePlatform || Touchscreen.current != null || ForceTouch;
            }
        }

        /// <summary>
        /// On-screen controls only appear in live play: not in selection, inventory, okey or
        /// results, and only while the user is alive.
        /// </summary>
        private bool TouchGameplay
        {
            get
            {
                return TouchMode && !selection && !inventory && activeOkeyTable == null && !result &&
                    user != null && user.Alive;
            }
        }

        private bool CameraControlled
        {
            get
            {
                return TouchMode || Cursor.lockState == CursorLockMode.Locked;
            }
        }

        private static float DisplayScale
        {
            get
            {
                // Scales against a 1100×700 reference using the tighter axis, clamped to 0.38–2.2.
                // For example, 1920×1080 gives min(1.745, 1.543) = 1.543.
                return Mathf.Clamp(Mathf.Min(Screen.width / 1100f, Screen.height / 700f), 0.38f, 2.2f);
            }
        }

        private bool Tap(TouchAction action)
        {
            return TouchMode && touch.Pressed(action);
        }

        private bool Hold(TouchAction action)
        {
            return TouchMode && touch.Held(action);
        }

        /// <summary>
        /// Rebuilds the button list every frame before `touch.Read` consumes it. Outside gameplay
        /// the list stays empty.
        /// </summary>
        private void ReadTouch()
        {
            if (!TouchMode)
            {
                return;
            }

            Rect area = WorkshopTouchControls.Safe(DisplayScale);
            touchButtons.Clear();
            if (TouchGameplay)
            {
                LayoutTouch(area);
            }

            touch.Read(Touchscreen.current, DisplayScale, area, TouchGameplay, touchButtons);
        }

        /// <summary>
        /// Button positions are offsets from the safe area's bottom-right corner, with a 20 px
        /// right and 18 px bottom margin. Later buttons depend on the vehicle and warmup checks
        /// below.
        /// </summary>
        private void LayoutTouch(Rect area)
        {
            float right = area.xMax - 20f;
            float bottom = area.yMax - 18f;
            bool guestCoffee = OnlineLive && !OnlineHost;
            // While driving, only exit and a brake button are shown; brake is bound to the Jump
            // action.
            if (user.DrivenToros >= 0)
            {
                Button(TouchAction.Vehicle, right - 62f, bottom - 144f, "exit", 61f);
                Button(TouchAction.Jump, right - 74f, bottom - 47f, "brake", 87f, true);
                return;
            }
            Button(TouchAction.Menu, area.xMin + 251f, area.yMin + 48f, "exit", 48f);
            Button(TouchAction.Jump, right - 37f, bottom - 30f, "jump", 61f);
            float stanceX = right - 111f;
            float stanceY = bottom - 30f;
            // The icon shows the next posture: crouching shows "crawl", crawling shows "stand",
            // and anything else shows "crouch".
            Button(TouchAction.Stance, stanceX, stanceY,
                posture == Posture.Crouching ? "crawl" : posture == Posture.Crawling ? "stand" : "crouch", 61f);
            Button(TouchAction.Sprint, area.xMin + 222f, bottom - 42f, "run", 58f, touch.Sprint);
            // During online warmup, only movement, menu and stance controls are offered.
            if (OnlineWarmup)
            {
                return;
            }
            Button(TouchAction.Fire, right - 54f, bottom - 135f,
                user.Weapon.Melee ? WorkshopHudIcons.ForTool(user.Slot, user.Weapon.Name) : "fire", 95f, true);
            Button(TouchAction.Bag, right - 192f, bottom - 30f, "bag", 61f);
            Button(TouchAction.Aim, right - 144f, bottom - 137f, "aim", 67f);
            if (!user.Weapon.Melee)
            {
                Button(TouchAction.Reload, right - 224f, bottom - 134f, "reload", 57f, user.Reloading);
            }

            if (IsVillage)
            {
                Button(TouchAction.Cover, right - 296f, bottom - 30f, "cover", 57f, user.InWallCover);
            }

            // Scope and saw-side share one position; which appears depends on the held weapon.
            if (user.HasScope && RuralArmory.IsRifle(user.Slot))
            {
                Button(TouchAction.Scope, right - 68f, bottom - 233f, "scope", 55f, user.ScopeMounted);
            }

            if (user.WeaponStyle == ArmoryTool.Saw)
            {
                Button(TouchAction.SawSide, right - 68f, bottom - 233f, "swap", 55f);
            }
            // The interact icon is the hand when `nearby` is set, and the okey tile when only a
            // table is in reach.
            if (NearbyOkeyTable() != null || nearby != null)
            {
                Button(TouchAction.Interact, right - 157f, bottom - 230f,
                    nearby == null ? "tile" : "hand", 68f, true);
            }

            if (IsMisafirli && NearbyToros(user) != null)
            {
                Button(TouchAction.Vehicle, right - 244f, bottom - 234f, "car", 62f);
            }

            if (user.Mana >= 100 || user.SignatureActive)
            {
                Button(TouchAction.Ability, right - 312f, bottom - 125f, "bolt", 60f, true);
            }

            // Hidden for online clients. Since && binds tighter than ||, it shows for tea together
            // with a knife, or for the Chili or LowGear signature styles.
            if (!guestCoffee && (user.Tea != null && user.Owns(ArmoryTool.Knife) ||
                user.Signature.Style is SignatureStyle.Chili or SignatureStyle.LowGear))
            {
                Button(TouchAction.Break, area.xMin + 36f, bottom - 218f,
                    user.Tea != null ? "tea" : "break", 51f);
            }
        }

        /// <summary>
        /// Draws the joystick and the buttons `ReadTouch` laid out this frame, using
        /// `ControlOpacity` for every colour.
        /// </summary>
        private void DrawTouchControls()
        {
            if (!TouchGameplay)
            {
                return;
            }

            Rect area = WorkshopTouchControls.Safe(uiScale);
            Color old = GUI.color;
            Vector2 center = touch.Origin(area);
            // The joystick centre is kept 79 px inside the safe area so its 154 px ring stays on
            // screen.
            center = new Vector2(Mathf.Clamp(center.x, area.xMin + 79f, area.xMax - 79f),
                Mathf.Clamp(center.y, area.yMin + 79f, area.yMax - 79f));
            Rect joystick = new Rect(center - Vector2.one * 77f, Vector2.one * 154f);
            Round(joystick, new Color(0.032f, 0.1f, 0.1f, ControlOpacity),
                new Color(0.86f, 0.93f, 0.88f, ControlOpacity));
            GUI.color = new Color(0.88f, 0.96f, 0.91f, ControlOpacity);
            WorkshopHudIcons.Draw(new Rect(center - Vector2.one * 65f, Vector2.one * 130f), "joystick");
            // The knob moves up to 48 px with the move input. y is negated because GUI coordinates
            // grow downward.
            Vector2 knob = center + new Vector2(touch.Move.x, -touch.Move.y) * 48f;
            Round(new Rect(knob - Vector2.one * 31f, Vector2.one * 62f),
                new Color(0.12f, 0.32f, 0.3f, ControlOpacity),
                new Color(0.88f, 0.96f, 0.91f, ControlOpacity));

            foreach (WorkshopTouchControls.Button button in touchButtons)
            {
                Color fill = touch.Held(button.Action)
                    ? new Color(0.14f, 0.64f, 0.57f, ControlOpacity)
                    : new Color(0.039f, 0.11f, 0.11f, ControlOpacity);
                Color rim = button.Highlight ? new Color(1f, 0.77f, 0.38f, ControlOpacity)
                    : new Color(0.82f, 0.94f, 0.88f, ControlOpacity);
                Round(button.Bounds, fill, rim);
                Rect inner = button.Bounds;
                // The icon is inset 21% of the button width on each side.
                float inset = inner.width * 0.21f;
                inner = new Rect(inner.x + inset, inner.y + inset, inner.width - 2f * inset, inner.height - 2f * inset);
                GUI.color = button.Highlight ? new Color(1f, 0.88f, 0.68f, ControlOpacity)
                    : new Color(0.91f, 0.98f, 0.94f, ControlOpacity);
                WorkshopHudIcons.Draw(inner, button.Icon);
            }

            GUI.color = old;
        }

        /// <summary>
        /// Draws a filled disc with a ring on top. It leaves `GUI.color` set to the rim colour, so
        /// callers restore it.
        /// </summary>
        private void Round(Rect bounds, Color fill, Color rim)
        {
            EnsureHudCircles();
            GUI.color = fill;
            GUI.DrawTexture(bounds, hudDisc);
            GUI.color = rim;
            GUI.DrawTexture(bounds, hudRing);
        }

        /// <summary>
        /// Builds the disc and ring textures once at 80×80 and reuses them afterward.
        /// </summary>
        private void EnsureHudCircles()
        {
            if (hudDisc != null)
            {
                return;
            }

            const int size = 80;
            var fill = new Color32[size * size];
            var line = new Color32[fill.Length];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float distance = Vector2.Distance(new Vector2(x + .5f, y + .5f), Vector2.one * (size * .5f));
                    int index = y * size + x;
                    // Antialiased edge: alpha is full up to 38.7 px from the centre and fades to 0
                    // at 39.7.
                    byte alpha = (byte)(255f * Mathf.Clamp01(39.7f - distance));
                    fill[index] = new Color32(255, 255, 255, alpha);
                    // The ring keeps only the outer band. For example, at distance 37.5 it has
                    // half alpha, and from 38 to 38.7 it is opaque.
                    line[index] = new Color32(255, 255, 255, (byte)(alpha * Mathf.Clamp01(distance - 37f)));
                }
            }

            Texture2D Image(Color32[] pixels)
            {
                var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp
                };
                texture.SetPixels32(pixels);
                // Uploads the pixels without mipmaps and makes the texture non-readable, freeing
                // its CPU-side copy.
                texture.Apply(false, true);
                return texture;
            }

            hudDisc = Image(fill);
            hudRing = Image(line);
        }

        private bool MenuButton(Rect bounds, string label, GUIStyle style)
        {
            return MenuButton(bounds, new GUIContent(label), style);
        }

        private bool MenuButton(Rect bounds, GUIContent label, GUIStyle style)
        {
            bool pressed = GUI.Button(bounds, label, style);
            // The non-short-circuit | makes the GUI click and the touch tap both evaluate every
            // call, so `TakeTap` runs even when the mouse click already succeeded.
            return pressed | (TouchMode && touch.TakeTap(bounds));
        }
    }
}
