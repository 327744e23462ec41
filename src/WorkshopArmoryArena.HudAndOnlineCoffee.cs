/*
 * Draws the player HUD and handles two online jobs: seating fighters at coffee-house okey tables
 * and finding and keeping a match on the server. On the host, JoinOnlineCoffee,
 * TickOnlineCoffeeTables and ApplyCoffeeCommand keep one OnlineCoffeeParty per furnished table,
 * and OnlineCoffeeFor and CaptureCoffeePatrons turn that state into strings and patron lists for
 * each seat. On a visitor, ReadVisitorCoffee uses the synced round to open or close the table
 * view, rebuild guest replicas and feed ReadCoffeeReplica, while SubmitOnlineAction queues one
 * numbered command at a time until the host acknowledges it. The Matchmaking coroutine first
 * queues until it gets a match id and token, then polls the sync endpoint until the match id is
 * cleared or the connection is judged lost.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace TorbeDor.Workshop
{
    public sealed partial class WorkshopArmoryArena : MonoBehaviour
    {
        /// <summary>
        /// Draws the background first, then an invisible button that only carries the tooltip text,
        /// then the icon inset 6 px on each side so it sits above the button.
        /// </summary>
        private bool IconButton(Rect bounds, string icon, string description, bool highlight = false)
        {
            GUI.DrawTexture(bounds, highlight ? active : inactive);
            bool pressed = MenuButton(bounds, new GUIContent("", description), GUIStyle.none);
            WorkshopHudIcons.Draw(new Rect(bounds.x + 6, bounds.y + 6, bounds.width - 12, bounds.height - 12), icon);
            return pressed;
        }

        /// <summary>
        /// Touch look input has its Y flipped and is scaled by 1.85; with a mouse, movement only
        /// counts while the camera is controlled, so free-cursor menus get a zero delta.
        /// </summary>
        private Vector2 AimDelta(Mouse mouse)
        {
            if (TouchMode) return new Vector2(touch.Look.x, -touch.Look.y) * 1.85f;
            return CameraControlled && mouse != null ? mouse.delta.ReadValue() : Vector2.zero;
        }

        private Vector2 Movement(Keyboard keys)
        {
            Vector2 desktop = keys == null ? Vector2.zero : new Vector2(
                Axis(keys.dKey.isPressed, keys.aKey.isPressed),
                Axis(keys.wKey.isPressed, keys.sKey.isPressed));
            // Touch and keyboard inputs are added, then limited to length 1, so (1,0) plus a stick
            // at (0.6,0.8) gives (1.6,0.8), which is cut back to about (0.89,0.45).
            return TouchMode ? Vector2.ClampMagnitude(desktop + touch.Move, 1) : desktop;
        }
        /// <summary>
        /// With no mouse attached, the null-conditional falls through to false, so fire and aim
        /// read as released.
        /// </summary>
        private bool FireHeld => TouchMode ? Hold(TouchAction.Fire) : Mouse.current?.leftButton.isPressed ?? false;
        private bool AimHeld => TouchMode ? Hold(TouchAction.Aim) : Mouse.current?.rightButton.isPressed ?? false;

        /// <summary>
        /// Shows a row of key hints along the bottom left, only while the user is alive and no
        /// result is shown, faded by ControlOpacity.
        /// </summary>
        private void DrawDesktopHints(float w, float h)
        {
            if (!user.Alive || result) return;
            Color original = GUI.color;
            GUI.color = new Color(original.r, original.g, original.b, original.a * ControlOpacity);
            float x = 21, y = h - 65;
            void Key(string icon, string key, float width)
            {
                // A hint that would cross 108 px left of the screen centre is skipped and x does
                // not move, so a later, narrower hint can still fit. At w = 800 the limit is 292:
                // WASD, run, jump and crouch end at x = 257, after which Tab (58) and every
                // 42-wide key are dropped.
                if (x + width > w * .5f - 108) return;
                GUI.DrawTexture(new Rect(x, y, width, 30), panel);
                WorkshopHudIcons.Draw(new Rect(x + 3, y + 4, 22, 22), icon);
                GUI.Label(new Rect(x + 26, y + 4, width - 26, 23), key, small);
                x += width + 4;
            }
            Key("joystick", "WASD", 74);
            Key("run", "⇧", 42);
            Key("jump", "␣", 42);
            // The crouch hint switches its icon to crawl while the posture is already crawling.
            Key(posture == Posture.Crawling ? "crawl" : "crouch", "Ctrl", 62);
            Key("bag", "Tab", 58);
            if (IsVillage) Key("cover", "C", 42);
            if (!user.Weapon.Melee) Key("reload", "R", 42);
            if (user.HasScope) Key("scope", "V", 42);
            if (user.Mana >= 100) Key("bolt", "G", 42);
            // The vehicle hint shows while driving, or in the Misafirli mode when a vehicle is
            // near enough to enter.
            if (user.DrivenToros >= 0 || (IsMisafirli && NearbyToros(user) != null)) Key("car", "F", 42);
            GUI.color = original;
        }

        private void DrawEquipmentHud(float w, float h)
        {
            // Everything is placed inside the safe area for the current UI scale, so screen
            // notches do not cover the HUD.
            Rect bounds = WorkshopTouchControls.Safe(uiScale);
            float x = bounds.xMin + 18, y = bounds.yMin + 17;
            GUI.DrawTexture(new Rect(x, y, 198, 68), panel);
            Color original = GUI.color;
            void Meter(Rect line, float fraction, Color fill)
            {
                GUI.DrawTexture(line, inactive);
                GUI.color = fill;
                // The fill width is scaled by the clamped fraction, so health above 100 still
                // draws a full bar and negative values draw none.
                line.width *= Mathf.Clamp01(fraction);
                GUI.DrawTexture(line, Texture2D.whiteTexture);
                GUI.color = original;
            }
            GUI.color = new Color(1, .68f, .5f);
            WorkshopHudIcons.Draw(new Rect(x + 8, y + 7, 23, 23), "heart");
            GUI.color = original;
            GUI.Label(new Rect(x + 37, y + 3, 152, 25), DisplayName(user), small);
            // Rounding up keeps a fighter with 0.2 health showing 1 rather than 0.
            GUI.Label(new Rect(x + 37, y + 26, 141, 25), Mathf.CeilToInt(user.Health).ToString(), text);
            Meter(new Rect(x + 8, y + 54, 182, 7), user.Health / 100, new Color(.6f, .89f, .75f));
            // The power meter is shown only while alive and before a result.
            if (user.Alive && !result)
            {
                Rect power = new Rect(x, y + 75, 112, 34);
                GUI.DrawTexture(power, panel);
                GUI.color = new Color(.41f, .74f, 1);
                WorkshopHudIcons.Draw(new Rect(power.x + 4, power.y + 5, 23, 23), "bolt");
                GUI.color = original;
                Meter(new Rect(power.x + 30, power.y + 14, 74, 7), user.Mana / 100f, new Color(.41f, .74f, 1));
            }

            // The weapon panel sits 10 px higher in touch mode, and it is centred by taking half
            // its 182 px width off the safe-area centre.
            float bottomMargin = TouchMode ? 85 : 75;
            float equipmentY = bounds.yMax - bottomMargin;
            Rect equipment = new Rect(bounds.center.x - 91, equipmentY, 182, 58);
            GUI.DrawTexture(equipment, panel);
            string icon = WorkshopHudIcons.ForTool(user.Slot, user.Weapon.Name);
            WorkshopHudIcons.Draw(new Rect(equipment.x + 9, equipment.y + 2, equipment.height, equipment.height - 4), icon);
            // Ranged weapons show magazine and reserve for the current slot, or a reload icon
            // while reloading; melee weapons show the fists icon.
            if (!user.Weapon.Melee)
            {
                if (user.Reloading) WorkshopHudIcons.Draw(new Rect(equipment.x + 81, equipment.y + 13, 32, 32), "reload");
                else GUI.Label(new Rect(equipment.x + 72, equipment.y + 17, 100, 30), $"{user.Magazine((int)user.Slot)} / {user.Reserve((int)user.Slot)}", text);
            }
            else WorkshopHudIcons.Draw(new Rect(equipment.x + 111, equipment.y + 14, 27, 30), "fists");
            if (user.ScopeMounted) WorkshopHudIcons.Draw(new Rect(equipment.x + 150, equipment.y + 6, 24, 24), "scope");
        }

        /// <summary>
        /// Only the host seats people. It refuses when a result is shown, the table is missing or
        /// unfurnished, or the actor is protected, dead, traversing or in an active tea.
        /// </summary>
        private bool JoinOnlineCoffee(WorkshopArmoryFighter actor, int slot, CoffeeOkeyTable table)
        {
            if (!OnlineHost || result || table == null || !table.IsFurnished ||
                actor.CoffeeProtected || !actor.Alive || actor.IsTraversing || (actor.Tea?.Active ?? false)) return false;
            // The party array is created on first use with one entry per coffee table, and a party
            // is created the first time someone sits at that table.
            onlineCoffeeParties ??= new OnlineCoffeeParty[coffeeTables.Length];
            int tableIndex = Array.IndexOf(coffeeTables, table);
            if (tableIndex < 0) return false;
            OnlineCoffeeParty party = onlineCoffeeParties[tableIndex] ??= new OnlineCoffeeParty(table);
            // A seat value of -1 marks an empty seat, so a table with four occupied seats refuses
            // the join.
            int free = Array.IndexOf(party.People, -1);
            if (free < 0) return false;
            // From the first free seat on, a seat with no live guest is preferred; if none is
            // found the first free seat is kept and its guest is asked to yield.
            for (int i = free; i < 4; i++) if (party.People[i] < 0 && (party.Guests[i] == null || party.Guests[i].Gone)) { free = i; break; }
            party.People[free] = slot;
            party.Actors[free] = actor;
            // Starting at -0.42 lets a seated guest make room: at dt/0.64 per second the pose
            // begins after about 0.27 s and is complete 0.64 s later. An empty chair starts at 0.
            party.Seating[free] = party.Guests[free] != null && !party.Guests[free].Gone ? -.42f : 0;
            actor.JoinCoffee();
            party.Guests[free]?.Yield();
            AnnounceCoffeeSeat(actor.Label);
            // Only the local player's own join opens the table view; other slots get the
            // announcement only.
            if (slot == onlineSlot) ShowOnlineCoffee(table);
            return true;
        }

        private void ShowOnlineCoffee(CoffeeOkeyTable table)
        {
            activeOkeyTable = table;
            BeginCoffeePresentation();
            SetCursor(false);
        }

        /// <summary>
        /// Clears the slot's seat in all three per-seat arrays. The party itself is discarded later
        /// by TickOnlineCoffeeTables once every seat is empty.
        /// </summary>
        private void LeaveOnlineCoffee(int slot)
        {
            if (!FindCoffeePlace(slot, out int tableIndex, out int seat)) return;
            OnlineCoffeeParty party = onlineCoffeeParties[tableIndex];
            if (party.Actors[seat] != null) party.Actors[seat].LeaveCoffee();
            party.People[seat] = -1;
            party.Actors[seat] = null;
            party.Notice[seat] = null;
        }

        /// <summary>
        /// Returns the first table and seat whose People entry equals the slot; both outputs are -1
        /// when nothing matches.
        /// </summary>
        private bool FindCoffeePlace(int slot, out int table, out int seat)
        {
            if (onlineCoffeeParties != null)
                for (int t = 0; t < onlineCoffeeParties.Length; t++)
                {
                    OnlineCoffeeParty party = onlineCoffeeParties[t];
                    if (party == null) continue;
                    int s = Array.IndexOf(party.People, slot);
                    if (s >= 0) { table = t; seat = s; return true; }
                }
            table = seat = -1;
            return false;
        }

        private void ApplyCoffeeCommand(int slot, string command)
        {
            if (string.IsNullOrEmpty(command)) return;
            // "leave" is handled before the seat lookup, so it works however the party state
            // stands.
            if (command == "leave") { LeaveOnlineCoffee(slot); return; }
            if (!FindCoffeePlace(slot, out int tableIndex, out int seat)) return;
            OnlineCoffeeParty party = onlineCoffeeParties[tableIndex];
            // A move that the rules reject, or one sent before the rules exist, sets a notice for
            // that seat, which OnlineCoffeeFor sends once and then clears.
            if (party.Rules?.ApplyRelay(seat, command) != true) party.Notice[seat] = "Bu hamle geçerli değil.";
        }

        /// <summary>
        /// Keeps one pending command at a time; without replace, a second command is refused until
        /// ReadVisitorCoffee sees the host's acknowledgement reach coffeeInputId and clears it.
        /// </summary>
        private bool SubmitOnlineAction(string command, bool replace = false)
        {
            if (onlineCoffeeCommand != null && !replace) return false;
            onlineCoffeeCommand = JsonUtility.ToJson(new OnlineCoffeeInput { id = ++coffeeInputId, command = command });
            return true;
        }

        private void RequestOnlineInteraction()
        {
            // A nearby pickup takes priority, so the okey join is requested only when there is no
            // pickup; otherwise the pickup bit is set for the next sync.
            if (NearbyPickup(user) == null && NearbyOkeyTable() is { } table)
                SubmitOnlineAction("join:" + Array.IndexOf(coffeeTables, table));
            else onlinePulses |= OnlinePickup;
        }

        private void ReceiveOnlineCoffee(int slot, string packet)
        {
            if (string.IsNullOrEmpty(packet)) return;
            OnlineCoffeeInput input = null;
            // Only a packet starting with '{' is parsed as JSON. Other packets, and JSON without
            // an id, are applied as raw coffee commands with no duplicate check.
            if (packet[0] == '{')
                try { input = JsonUtility.FromJson<OnlineCoffeeInput>(packet); }
                catch (ArgumentException) { return; }
            if (input == null || input.id == 0) { ApplyCoffeeCommand(slot, packet); return; }
            // Ids must rise for each slot, so a resent packet with id 5 after id 5 was recorded is
            // ignored, as are empty commands.
            if (input.id <= receivedCoffeeInput[slot] || string.IsNullOrEmpty(input.command)) return;
            receivedCoffeeInput[slot] = input.id;
            // "mana" fires the signature ability only before a result and while not driving;
            // "toros" toggles the vehicle.
            if (input.command == "mana") { if (!result && teamFighters[slot].DrivenToros < 0) teamFighters[slot].TryUseSignatureAbility(); return; }
            if (input.command == "toros") { ToggleToros(teamFighters[slot]); return; }
            if (input.command.StartsWith("join:", StringComparison.Ordinal))
            {
                // The requested table index must be in range and must be the very table the
                // fighter can reach now, so a visitor cannot join a table from afar.
                if (int.TryParse(input.command.Substring(5), out int index) && index >= 0 && index < coffeeTables.Length && FindAccessibleCoffeeTable(teamFighters[slot]) == coffeeTables[index])
                    JoinOnlineCoffee(teamFighters[slot], slot, coffeeTables[index]);
            }
            else ApplyCoffeeCommand(slot, input.command);
        }

        /// <summary>
        /// Host only. This runs once per frame over every party: it removes non-human slots,
        /// discards empty parties, animates seating, fills empty chairs with guests and drives bot
        /// turns.
        /// </summary>
        private void TickOnlineCoffeeTables(float dt)
        {
            if (!OnlineHost || onlineCoffeeParties == null) return;
            for (int t = 0; t < onlineCoffeeParties.Length; t++)
            {
                OnlineCoffeeParty party = onlineCoffeeParties[t];
                if (party == null) continue;
                // A slot whose lobby role is no longer human loses its seat.
                for (int i = 0; i < 4; i++) if (party.People[i] >= 0 && onlineLobby.slots[party.People[i]].role != "human") LeaveOnlineCoffee(party.People[i]);
                // When no person is left, every guest is released and the table's entry becomes
                // null, so the next join starts a fresh party.
                if (Array.TrueForAll(party.People, p => p < 0))
                {
                    foreach (CoffeeOkeyGuest guest in party.Guests) guest?.Release();
                    onlineCoffeeParties[t] = null;
                    continue;
                }
                // New guests are spawned only once InviteIn has counted down to zero.
                party.InviteIn = Mathf.Max(0, party.InviteIn - dt);
                bool ready = true;
                for (int i = 0; i < 4; i++)
                {
                    CoffeeOkeyGuest guest = party.Guests[i];
                    WorkshopArmoryFighter human = party.Actors[i];
                    if (human != null)
                    {
                        party.Seating[i] = Mathf.Min(1, party.Seating[i] + dt / .64f);
                        if (party.Seating[i] >= 0) human.PoseAtCoffee(party.Table, i, party.Seating[i], dt);
                        guest?.Tick(dt);
                        // The table is ready only when every human has fully sat down and every
                        // other chair holds a guest that reports itself seated.
                        ready &= party.Seating[i] >= 1;
                    }
                    else
                    {
                        if (guest == null || guest.Gone)
                            if (party.InviteIn <= 0) party.Guests[i] = guest = SpawnCoffeeGuest(party.Table, i, ChooseCoffeePatron(party.Guests, party.Actors));
                        guest?.Tick(dt); ready &= guest?.Seated == true;
                    }
                }
                // Rules are created once, on the first ready tick, and bound to the table's own
                // match.
                if (ready && party.Rules == null) { party.Match = party.Table.Match; party.Rules = new CoffeeOkeySession(party.Match, string.Empty, null); }
                // When the turn belongs to a seat with no human, the bot plays one move each time
                // the clock runs out, so at most one move every 0.58 s.
                if (ready && party.Rules != null && !party.Match.Ended && party.People[party.Match.Turn] < 0)
                {
                    party.BotClock -= dt;
                    if (party.BotClock <= 0) { party.Rules.PlayRelayBot(); party.BotClock = .58f; }
                }
            }
        }

        /// <summary>
        /// Reports whether any human in the live lobby has a fighter whose label equals the given
        /// name.
        /// </summary>
        private bool LivePlayerUsesCoffeePatron(string name)
        {
            if (!OnlineLive || onlineLobby?.slots == null) return false;
            for (int i = 0; i < onlineLobby.slots.Length; i++)
                if (onlineLobby.slots[i].role == "human" && teamFighters[i]?.Label == name) return true;
            return false;
        }

        /// <summary>
        /// Builds the patron list sent to visitors: for each existing party, a living guest's
        /// patron index is used only where no human sits, and -1 is used otherwise. The table index
        /// is stored because null parties are skipped.
        /// </summary>
        private OnlineCoffeePatrons[] CaptureCoffeePatrons()
        {
            if (onlineCoffeeParties == null) return Array.Empty<OnlineCoffeePatrons>();
            List<OnlineCoffeePatrons> result = new List<OnlineCoffeePatrons>(onlineCoffeeParties.Length);
            for (int t = 0; t < onlineCoffeeParties.Length; t++)
            {
                OnlineCoffeeParty party = onlineCoffeeParties[t];
                if (party == null) continue;
                int[] guests = new int[4];
                for (int i = 0; i < guests.Length; i++) guests[i] = party.People[i] < 0 && party.Guests[i] is { Gone: false } g ? g.Patron : -1;
                result.Add(new OnlineCoffeePatrons { table = t, guests = guests });
            }
            return result.ToArray();
        }

        private string OnlineCoffeeFor(int slot)
        {
            if (!FindCoffeePlace(slot, out int tableIndex, out int seat)) return string.Empty;
            OnlineCoffeeParty party = onlineCoffeeParties[tableIndex];
            if (party.Rules == null) return string.Empty;
            // Seat names fall back from the human's label to the guest's name to a fixed default.
            // The second callback tells the writer which seats are held by people.
            string result = party.Rules.WriteRelay(seat, index => party.Actors[index]?.Label ?? party.Guests[index]?.Name ?? "Misafir",
                index => party.People[index] >= 0, party.Notice[seat]);
            // The notice is sent in one state only.
            party.Notice[seat] = null;
            return result;
        }

        /// <summary>
        /// The first non-empty state creates a relay session and opens the okey view; later states
        /// only update that session.
        /// </summary>
        private void ReadCoffeeReplica(string state)
        {
            if (string.IsNullOrEmpty(state)) return;
            if (coffeeSession == null)
            {
                // On the host, commands go straight to ApplyCoffeeCommand for its own slot. On a
                // visitor, they are queued through SubmitOnlineAction, whose false return means an
                // earlier command is still unacknowledged.
                coffeeSession = CoffeeOkeySession.ForRelay(command => { if (OnlineHost) ApplyCoffeeCommand(onlineSlot, command); else return SubmitOnlineAction(command); return true; });
                coffeeSession.ReadRelay(state);
                okeyView ??= new CoffeeOkeyView();
                okeyView.Open(coffeeSession, activeOkeyTable, view);
            }
            else coffeeSession.ReadRelay(state);
        }

        /// <summary>
        /// Visitor only, and only when the round lists exactly PlayerCount actors and the local
        /// slot is known.
        /// </summary>
        private void ReadVisitorCoffee(OnlineRound state, float dt)
        {
            if (OnlineHost || state?.actors?.Length != PlayerCount || onlineSlot < 0) return;
            if (onlineCoffeeCommand != null && state.actors[onlineSlot].coffee_ack >= coffeeInputId) onlineCoffeeCommand = null;
            for (int i = 0; i < state.actors.Length; i++)
            {
                // A seat is announced only when a human's reported table changes to a new
                // non-negative value, so staying seated does not repeat the message.
                int table = onlineLobby.slots[i].role == "human" ? state.actors[i].coffee_table : -1;
                if (table >= 0 && table != reportedCoffeeTables[i]) AnnounceCoffeeSeat(teamFighters[i].Label);
                reportedCoffeeTables[i] = table;
            }
            TickCoffeeReplicas(state.coffee_tables, dt);
            int tableIndex = state.actors[onlineSlot].coffee_table;
            // A negative or out-of-range table means the local player is not seated: an open okey
            // view is closed and the leaving flag is reset for the next seating.
            if (tableIndex < 0 || tableIndex >= coffeeTables.Length)
            {
                leavingOnlineCoffee = false;
                if (activeOkeyTable != null) EndOkey(true, false);
                return;
            }
            // While leaving, the view is not reopened even if the host still reports the seat.
            if (leavingOnlineCoffee) return;
            if (activeOkeyTable == null) ShowOnlineCoffee(coffeeTables[tableIndex]);
            ReadCoffeeReplica(state.your_coffee);
        }

        /// <summary>
        /// Keeps visitor-side guests matching the host's patron lists. Tables with no four-entry
        /// list and no existing replica array are skipped.
        /// </summary>
        private void TickCoffeeReplicas(OnlineCoffeePatrons[] tables, float dt)
        {
            if (coffeeTables == null) return;
            coffeeReplicas ??= new CoffeeOkeyGuest[coffeeTables.Length][];
            for (int t = 0; t < coffeeReplicas.Length; t++)
            {
                int[] wanted = tables == null ? null : Array.Find(tables, table => table.table == t)?.guests;
                if (wanted?.Length != 4 && coffeeReplicas[t] == null) continue;
                CoffeeOkeyGuest[] seats = coffeeReplicas[t] ??= new CoffeeOkeyGuest[4];
                for (int s = 0; s < seats.Length; s++)
                {
                    int patron = wanted?.Length == seats.Length ? wanted[s] : -1;
                    CoffeeOkeyGuest guest = seats[s];
                    // A patron index outside 0 to SettlerNames.Length + 1 makes the guest yield. A
                    // different patron, or a gone guest, is released and respawned in that seat.
                    if (patron < 0 || patron >= SettlerNames.Length + 2) guest?.Yield();
                    else if (guest == null || guest.Gone || guest.Patron != patron) { guest?.Release(); seats[s] = guest = SpawnCoffeeGuest(coffeeTables[t], s, patron); }
                    guest?.Tick(dt);
                }
            }
        }

        /// <summary>
        /// Returns true when the online path has handled this frame. Escape ends okey at once.
        /// </summary>
        private bool TickOnlineCoffeeUI(Keyboard keys, float dt)
        {
            if (!OnlineLive) return false;
            if (keys?.escapeKey.wasPressedThisFrame == true) { EndOkey(true, true); return true; }
            if (OnlineHost)
            {
                // The host keeps simulating the battle while at the table and feeds its own seat's
                // relay state straight into its session; a visitor runs the client sync instead.
                TickBattle(dt, true);
                if (!result) ReadCoffeeReplica(OnlineCoffeeFor(onlineSlot));
            }
            else TickOnlineClient(null, null, dt);
            if (activeOkeyTable != null) UpdateCoffeeCamera(dt);
            // The session exists only after a state has been read, and a true result from the
            // view's tick ends the game.
            if (coffeeSession != null && okeyView.Tick(dt)) EndOkey(true, true);
            return true;
        }

        /// <summary>
        /// Stands up every seated fighter, releases host guests and replicas, and resets the ack,
        /// id and announcement trackers so a new match starts clean.
        /// </summary>
        private void ClearOnlineCoffee()
        {
            if (onlineCoffeeParties != null) foreach (OnlineCoffeeParty party in onlineCoffeeParties)
                    if (party != null) { foreach (WorkshopArmoryFighter actor in party.Actors.Where(actor => actor)) actor.LeaveCoffee(); foreach (CoffeeOkeyGuest guest in party.Guests) guest?.Release(); }
            onlineCoffeeParties = null;
            if (coffeeReplicas != null) foreach (CoffeeOkeyGuest[] seats in coffeeReplicas) if (seats != null) foreach (CoffeeOkeyGuest guest in seats) guest?.Release();
            coffeeReplicas = null; Array.Fill(reportedCoffeeTables, -1); Array.Clear(receivedCoffeeInput, 0, receivedCoffeeInput.Length);
            leavingOnlineCoffee = false; onlineCoffeeCommand = null; coffeeInputId = 0;
        }

        private bool OnlineWarmup => onlinePhase == "waiting";
        /// <summary>
        /// "running" and "finished" both count as live, so host duties continue through the results
        /// phase.
        /// </summary>
        private bool OnlineLive => onlinePhase is "running" or "finished";
        /// <summary>
        /// Host is the live-phase slot whose number equals the lobby's host_slot; setting host_slot
        /// to -1 removes the role.
        /// </summary>
        private bool OnlineHost => OnlineLive && onlineLobby?.host_slot == onlineSlot;
        private OnlineRound OnlineRoundState => onlineLobby?.state;

        /// <summary>
        /// Starts at most one matchmaking coroutine, only in the Misafirli mode with team play
        /// available. A forest request asks for a preferred slot equal to TeamSize, otherwise 0.
        /// </summary>
        private void BeginMatchmaking()
        {
            if (!IsMisafirli || !TeamModeAvailable || onlineLoop != null) return;
            onlineApi = MatchApi();
            if (onlineApi == null) { onlineStatus = "Maç sunucusu adresi geçersiz."; return; }
            onlineSearchEnd = Time.realtimeSinceStartup + 10;
            onlineStatus = "Maç aranıyor…";
            onlineLoop = StartCoroutine(Matchmaking(onlineWantsForest ? TeamSize : 0));
        }

        private static string MatchApi()
        {
            // "-torbedor-server URL" replaces the built-in address; one that is not absolute
            // HTTP(S) gives null.
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, "-torbedor-server");
            // With no flag the built-in address is used; a flag given as the last argument has no
            // value, so url becomes null and MatchApi returns null.
            string url = at < 0 ? "https://arena-server.example" : at + 1 < args.Length ? args[at + 1] : null;
            // Trailing slashes are removed so request paths can be appended with a leading '/'.
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) ? url.TrimEnd('/') : null;
        }

        /// <summary>
        /// Without a token, the status check sends the player to sign-in when sign-in is enabled;
        /// with a token but no nickname, the player is always sent to sign-in.
        /// </summary>
        private IEnumerator Matchmaking(int preferredSlot)
        {
            if (AccountAuthorization == null)
            {
                using (UnityWebRequest status = AccountRequest(onlineApi, "/status", "GET", null))
                {
                    yield return status.SendWebRequest();
                    if (ReadAccount(status)?.google_enabled == true) { onlineLoop = null; RequestAccount(true); yield break; }
                }
            }
            else if (string.IsNullOrEmpty(accountNickname)) { onlineLoop = null; RequestAccount(true); yield break; }
            onlineSearchEnd = Time.realtimeSinceStartup + 10;
            OnlineQueue ticket = new OnlineQueue
            {
                queue_id = Guid.NewGuid().ToString(),
                preferred_slot = preferredSlot
            };
            bool reachedApi = false;
            while (onlineMatchId == null)
            {
                // For the first 10 s the ticket only joins open matches; after that, create is set
                // and one failed creation attempt ends the search.
                ticket.create = Time.realtimeSinceStartup >= onlineSearchEnd;
                using (UnityWebRequest request = Request("/queue", JsonUtility.ToJson(ticket), AccountAuthorization))
                {
                    yield return request.SendWebRequest();
                    // 401 clears the stored nickname and token and sends the player back to
                    // sign-in.
                    if (request.responseCode == 401)
                    {
                        onlineLoop = null;
                        accountNickname = null;
                        accountToken = null;
                        RequestAccount(true);
                        yield break;
                    }
                    if (request.responseCode == 409)
                    {
                        onlineLoop = null;
                        if (ReadAccount(request)?.detail == "nickname_required") RequestAccount(true);
                        else onlineStatus = "Bu oyuncu adı zaten bir maçta.";
                        yield break;
                    }
                    OnlineLobby joined = ReadLobby(request);
                    // reachedApi records whether any reply parsed, so a final failure can tell an
                    // unreachable server from a refused creation.
                    reachedApi |= joined != null;
                    if (!string.IsNullOrEmpty(joined?.match_id) && !string.IsNullOrEmpty(joined.token))
                    {
                        onlineToken = joined.token;
                        onlineMatchId = joined.match_id;
                        onlineSlot = joined.slot;
                        AcceptOnline(joined);
                        break;
                    }
                    if (ticket.create)
                    {
                        onlineStatus = reachedApi ? "Yeni maç açılamadı. Tekrar dene." : "Maç sunucusuna ulaşılamadı.";
                        onlineLoop = null;
                        yield break;
                    }
                    // The queue is polled every 0.64 s.
                    yield return new WaitForSecondsRealtime(.64f);
                }
            }
            while (onlineMatchId != null)
            {
                string body = OnlineRequest();
                using (UnityWebRequest request = Request("/" + onlineMatchId + "/sync", body, onlineToken))
                {
                    yield return request.SendWebRequest();
                    OnlineLobby response = ReadLobby(request);
                    // A reply with the full slot list replaces the lobby state. A 403 strips the
                    // host role while keeping the match.
                    if (response?.slots?.Length == PlayerCount) AcceptOnline(response);
                    else if (request.responseCode == 403 && onlineLobby != null) onlineLobby.host_slot = -1;
                    else if (Time.realtimeSinceStartup - lastOnlineReply > 12 || request.responseCode is 401 or 404)
                    {
                        // The connection is dropped after more than 12 s without a reply, or at
                        // once on 401 or 404.
                        onlineLoop = null; DisconnectMatchmaking(); OpenSelection(); onlineStatus = "Maç bağlantısı kesildi."; yield break;
                    }
                    // Polls every 0.18 s while waiting and every 0.075 s once the match runs.
                    yield return new WaitForSecondsRealtime(OnlineWarmup ? .18f : .075f);
                }
            }
            onlineLoop = null;
        }

        /// <summary>
        /// A null body turns the request into DELETE with no upload; otherwise JSON is POSTed. The
        /// 2 s timeout keeps the polling loops moving.
        /// </summary>
        private UnityWebRequest Request(string path, string body, string token)
        {
            UnityWebRequest request = new UnityWebRequest(onlineApi + "/v1/matches" + path, body == null ? "DELETE" : "POST");
            if (body != null)
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                request.SetRequestHeader("Content-Type", "application/json");
            }
            if (token != null) request.SetRequestHeader("Authorization", "Bearer " + token);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = 2;
            return request;
        }

        /// <summary>
        /// Returns null for any failed request or unparseable body, which the callers treat as no
        /// usable reply.
        /// </summary>
        private static OnlineLobby ReadLobby(UnityWebRequest request)
        {
            if (request.result != UnityWebRequest.Result.Success) return null;
            try { return JsonUtility.FromJson<OnlineLobby>(request.downloadHandler.text); }
            catch (ArgumentException) { return null; }
        }
    }
}
