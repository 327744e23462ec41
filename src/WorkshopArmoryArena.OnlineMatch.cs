/*
 * Runs the online side of a match: it takes lobby replies, builds the request body sent on each
 * exchange, drives the local client's input and display, and steps remote human fighters on the
 * host. AcceptOnline stores each reply and reacts to phase and host changes. OnlineRequest packs
 * this player's command, and when this client hosts it also packs the whole round state. Non-host
 * clients send input and render what the host published. On the host, TickRemoteCombat applies
 * each slot's newest command once by sequence number while movement is reapplied every tick. Rural
 * weapon models, their materials, pickup loot and equipment key mapping are set up here as well.
 */
using System;
using System.Collections;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TorbeDor.Workshop
{
    public sealed partial class WorkshopArmoryArena
    {
        void AcceptOnline(OnlineLobby state)
        {
            // The previous phase and host role are read before the reply overwrites them, because
            // every check below compares the old values with the new ones.
            var previousPhase = onlinePhase;
            var wasHost = OnlineHost;
            onlineLobby = state;
            lastOnlineReply = Time.realtimeSinceStartup;
            // The countdown becomes an absolute realtime deadline, so 4500 remaining ms received
            // now ends 4.5 s after this reply.
            onlineCountdownAt = lastOnlineReply + state.remaining_ms * 0.001f;
            onlinePhase = state.phase;
            // When this client stops being host it ends any Okey game and clears coffee state,
            // since those are run by the host.
            if (wasHost && !OnlineHost)
            {
                EndOkey(false, false);
                ClearOnlineCoffee();
            }
            // The stage is built on the first reply of a session, and again when the lobby moves
            // from waiting into live play.
            if (previousPhase == null || (previousPhase == "waiting" && OnlineLive)) StartOnlineStage();
            // Scores are read from the reply unless this client was host before and still is; a
            // host keeps its own scores.
            if (OnlineLive && (!OnlineHost || !wasHost)) ReadOnlineScores(state.state);
            // A client promoted to host mid-round continues from the last state it received: tick
            // numbering goes on, fighters are placed from the published actors and coffee acks
            // carry over. The actor copy is skipped if the count does not match PlayerCount.
            if (state.phase == "running" && OnlineHost && !wasHost)
            {
                onlineTick = state.state?.tick ?? 0;
                if (state.state?.actors?.Length == PlayerCount)
                    for (var i = 0; i < PlayerCount; i++)
                    {
                        teamFighters[i].RenderOnline(state.state.actors[i], 1f, true);
                        receivedCoffeeInput[i] = state.state.actors[i].coffee_ack;
                    }
                foreach (var fighter in teamFighters) fighter.EnableOnlineSimulation();
            }
            if (TeamRoundActive && state.phase == "finished") FinishTeamMatch();
            // Non-hosts mirror pickup visibility from the host's taken list. Out-of-range indexes
            // are ignored, and SetActive is called only where the state differs.
            if (!OnlineHost && state.state?.taken is { } taken)
            {
                var gone = new bool[onlineScenePickups.Length];
                foreach (var index in taken) if (index >= 0 && index < gone.Length) gone[index] = true;
                for (var i = 0; i < gone.Length; i++)
                    if (onlineScenePickups[i].gameObject.activeSelf == gone[i])
                        onlineScenePickups[i].gameObject.SetActive(!gone[i]);
            }
        }
        void StartOnlineStage()
        {
            var slot = onlineSlot;
            // Nothing is built without a valid slot, e.g. before a slot is assigned or after
            // DisconnectMatchmaking sets it to -1.
            if (slot < 0 || slot >= PlayerCount) { return; }
            // Pickups are ordered by name, then x, then z, so an index in the taken list refers to
            // the same pickup on every peer with the same scene. The array is built only once.
            onlineScenePickups ??= pickups.OrderBy(p => p.name, StringComparer.Ordinal).ThenBy(p => p.transform.position.x).ThenBy(p => p.transform.position.z).ToArray();
            onlineTransition = true;
            TeamMode = true;
            EnsureTeamBots();
            // The seed picks the tactical round: seed 2050 gives 2 during warmup and 3 in live
            // play.
            tacticalRound = onlineLobby.seed % 1024 + (OnlineWarmup ? 0 : 1);
            BeginRound(teamFighters[slot]);
            onlineTransition = false;
            foreach (var fighter in teamFighters) fighter.Equip(ArmoryTool.Fists);
            // -1 makes the first command from each slot count as fresh, because sequence numbers
            // start at 1.
            Array.Fill(remoteLastAction, -1);
            // Warmup hides every other fighter; TickOnlineClient shows them again once their slot
            // reports a pose.
            if (OnlineWarmup)
            {
                for (var i = 0; i < PlayerCount; i++) if (i != slot) teamFighters[i].gameObject.SetActive(false);
                SetCursor(true);
            }
        }
        string OnlineRequest()
        {
            // Warmup sends only the local position. Outside live play an empty object is sent.
            if (OnlineWarmup)
                return "{\"warmup\":" + JsonUtility.ToJson(user.CaptureOnlinePosition()) + "}";
            if (!OnlineLive) { return "{}"; }
            // Each request gets the next sequence number, and the flags join held buttons with
            // one-shot pulses.
            var command = new OnlineCommand { seq = ++onlineSequence, x = onlineMoveX, z = onlineMoveZ, yaw = SignedHeading(yaw), pitch = pitch, equip = onlineEquip, flags = onlineHeld | onlinePulses, coffee = onlineCoffeeCommand ?? string.Empty };
            // Pulses and the equip request are cleared once packed, so each is sent in one request
            // only.
            onlinePulses = 0;
            onlineEquip = -1;
            var json = "{\"command\":" + JsonUtility.ToJson(command);
            if (OnlineHost)
            {
                // The host publishes the full round: a new tick, each actor with score, coffee
                // seat and the last coffee input acknowledged, the indexes of inactive pickups,
                // coffee text for every slot but its own, vehicles, arcana, deaths, and the winner
                // or -1 while no result is shown.
                var state = new OnlineRound { tick = ++onlineTick, actors = teamFighters.Select((fighter, index) => { var actor = fighter.CaptureOnlineActor(); WriteOnlineScore(actor, index); if (FindCoffeePlace(index, out var coffeeTable, out var coffeeSeat)) { actor.coffee_table = coffeeTable; actor.coffee_seat = coffeeSeat; } actor.coffee_ack = receivedCoffeeInput[index]; return actor; }).ToArray(), taken = Enumerable.Range(0, onlineScenePickups.Length).Where(i => !onlineScenePickups[i].gameObject.activeSelf).ToArray(), coffee = Enumerable.Range(0, PlayerCount).Select(i => i == onlineSlot ? string.Empty : OnlineCoffeeFor(i)).ToArray(), coffee_tables = CaptureCoffeePatrons(), arcana = CaptureArcana(), vehicles = CaptureToros(), match_remaining = matchRemaining, death_feed = recentDeaths.ToArray(), winner = result ? matchWinner : -1 };
                json += ",\"state\":" + JsonUtility.ToJson(state);
            }
            return json + "}";
        }
        /// <summary>
        /// Maps any angle into -180..180, so 270 becomes -90.
        /// </summary>
        static float SignedHeading(float value) => Mathf.DeltaAngle(0f, value);
        void DisconnectMatchmaking()
        {
            if (onlineLoop != null) { StopCoroutine(onlineLoop); }
            onlineLoop = null;
            // The leave request is only sent while the component is active, since coroutines can't
            // start otherwise. It gets the id and token before they are cleared below.
            if (isActiveAndEnabled && onlineMatchId != null) StartCoroutine(LeaveOnlineRoom(onlineMatchId, onlineToken));
            onlineMatchId = onlineToken = onlinePhase = null;
            EndOkey(false, false);
            ClearOnlineCoffee();
            onlineLobby = null;
            onlineSlot = -1;
            onlineMoveX = onlineMoveZ = 0;
            onlinePulses = onlineHeld = onlineSequence = onlineTick = 0;
            onlineEquip = -1;
        }
        /// <summary>
        /// Sends a request to the room path with no body; the response is not checked.
        /// </summary>
        IEnumerator LeaveOnlineRoom(string id, string token) { using var r = Request("/" + id, null, token); yield return r.SendWebRequest(); }
        bool TickOnlineClient(Keyboard keys, Mouse mouse, float dt)
        {
            // Returns false when the normal local update should run instead: outside warmup,
            // either play is not live or this client is host.
            if (!OnlineWarmup &&
                (!OnlineLive || OnlineHost)) return false;
            if (!OnlineWarmup && user.Alive && (keys?.tabKey.wasPressedThisFrame == true || Tap(TouchAction.Bag))) SetInventory(!inventory);
            // Escape closes the inventory first; a second press leaves the match and returns to
            // selection.
            if (keys?.escapeKey.wasPressedThisFrame == true || Tap(TouchAction.Menu)) { if (inventory) SetInventory(false); else { DisconnectMatchmaking(); OpenSelection(); } return true; }
            if (!TouchMode && !result && mouse?.leftButton.wasPressedThisFrame == true && Cursor.lockState != CursorLockMode.Locked) SetCursor(true);
            var aiming = CameraControlled && !inventory;
            var look = aiming ? AimDelta(mouse) : Vector2.zero;
            yaw += look.x * 0.14f;
            // Pitch is clamped to -13..42 degrees; yaw is unbounded and normalised only when sent.
            pitch = Mathf.Clamp(pitch - look.y * 0.13f, -13f, 42f);
            var heading = Quaternion.Euler(0f, yaw, 0f);
            var move = aiming ? Movement(keys) : Vector2.zero;
            onlineMoveX = move.x; onlineMoveZ = move.y;
            // Each press moves posture one step through three values and wraps back to the first.
            if (aiming && (keys?.leftCtrlKey.wasPressedThisFrame == true || keys?.rightCtrlKey.wasPressedThisFrame == true || Tap(TouchAction.Stance))) posture = (Posture)(((int)posture + 1) % 3);
            var sprint = aiming && (keys?.leftShiftKey.isPressed == true || keys?.rightShiftKey.isPressed == true || TouchMode && touch.Sprint);
            // A dash is only allowed while standing.
            var dash = aiming && (keys?.spaceKey.wasPressedThisFrame == true || Tap(TouchAction.Jump)) && posture == Posture.Standing;
            // Held flags are rebuilt from scratch each frame; fire, aim and brake are added
            // further down.
            onlineHeld = (sprint ? OnlineSprint : 0) | (posture == Posture.Crouching ? OnlineDucked : 0) | (posture == Posture.Crawling ? OnlineProne : 0);
            if (OnlineWarmup)
            {
                // Warmup moves the local fighter directly at 3.6, or 5.7 when sprinting. It faces
                // the input direction, or the camera heading when the input is below magnitude
                // 0.1.
                var warmupInput = Vector3.ClampMagnitude(heading * new Vector3(onlineMoveX, 0f, onlineMoveZ), 1f);
                user.Step(warmupInput * (sprint ? 5.7f : 3.6f), warmupInput.sqrMagnitude > 0.01f ? warmupInput : heading * Vector3.forward, dash, posture == Posture.Crouching, false, false, user.Center, 0f, dt, false, posture == Posture.Crawling);
                for (var i = 0; i < PlayerCount; i++)
                {
                    if (i == onlineSlot) continue;
                    var remote = onlineLobby.slots[i];
                    var fighter = teamFighters[i];
                    // A remote slot is shown only for a human that has sent a pose.
                    var shown = remote.role == "human" && remote.pose != null;
                    if (fighter.gameObject.activeSelf != shown) fighter.gameObject.SetActive(shown);
                    if (shown) fighter.RenderOnline(remote.pose, dt);
                }
                // Transforms are synced so physics queries this frame see the fighters where they
                // were just placed.
                Physics.SyncTransforms();
                return true;
            }
            if (aiming && FireHeld) onlineHeld |= OnlineFire;
            if (aiming && AimHeld) onlineHeld |= OnlineAim;
            // A touch fire tap is a pulse, so even a single-frame tap reaches the host.
            if (aiming && Tap(TouchAction.Fire)) onlinePulses |= OnlineFire;
            if (dash) onlinePulses |= OnlineJump;
            if (aiming && (keys?.fKey.wasPressedThisFrame == true || Tap(TouchAction.Vehicle))) SubmitOnlineAction("toros", false);
            // Holding space brakes a vehicle, while the press frame of the same key also makes a
            // dash pulse.
            if (aiming && (keys?.spaceKey.isPressed == true || Hold(TouchAction.Jump))) onlineHeld |= OnlineBrake;
            if (aiming && (keys?.eKey.wasPressedThisFrame == true || Tap(TouchAction.Interact))) RequestOnlineInteraction();
            if (aiming && (keys?.rKey.wasPressedThisFrame == true || Tap(TouchAction.Reload))) onlinePulses |= OnlineReload;
            if (aiming && (keys?.vKey.wasPressedThisFrame == true || Tap(TouchAction.Scope))) onlinePulses |= OnlineScope;
            if (aiming && (keys?.cKey.wasPressedThisFrame == true || Tap(TouchAction.Cover))) onlinePulses |= OnlineCover;
            if (aiming && (keys?.qKey.wasPressedThisFrame == true || Tap(TouchAction.SawSide))) onlinePulses |= OnlineSawSide;
            if (aiming && (keys?.gKey.wasPressedThisFrame == true || Tap(TouchAction.Ability))) SubmitOnlineAction("mana", false);
            // Number keys only request tools the user owns and is not already holding; the host
            // applies the change.
            if (keys is { } availableKeys) { var requested = ReadEquipmentKeys(availableKeys); if (requested != user.Slot && user.Owns(requested)) onlineEquip = (int)requested; }
            // The scroll wheel steps to the next owned tool, skipping unowned ones.
            if (aiming && !TouchMode && mouse is { } activeMouse) { var cycled = CycleEquipment(activeMouse.scroll.ReadValue().y); if (cycled != user.Slot) onlineEquip = (int)cycled; }
            // Life is read before rendering so a respawn in this reply can be detected below.
            var wasAlive = user.Alive;
            // Fighters are drawn from the host state only when it has one actor per player.
            if (OnlineRoundState?.actors?.Length == PlayerCount)
                for (var i = 0; i < PlayerCount; i++)
                {
                    var remote = OnlineRoundState.actors[i];
                    // A coffee table index outside the local table array is treated as no table.
                    var table = coffeeTables != null && remote.coffee_table >= 0 && remote.coffee_table < coffeeTables.Length ? coffeeTables[remote.coffee_table] : null;
                    teamFighters[i].RenderOnline(remote, dt, false, table);
                }
            // On respawn the camera follows the new body's heading, and posture and pitch are
            // reset.
            if (!wasAlive && user.Alive) { posture = Posture.Standing; yaw = user.transform.eulerAngles.y; pitch = 0f; }
            if (!user.Alive && inventory) SetInventory(false);
            ReadVisitorCoffee(OnlineRoundState, dt);
            ReadArcana(OnlineRoundState?.arcana, dt);
            ReadToros(OnlineRoundState?.vehicles, dt);
            RefreshVillageLoot(dt);
            nearby = NearbyPickup(user);
            Physics.SyncTransforms();
            return true;
        }
        bool TickRemoteCombat(WorkshopArmoryFighter fighter, float dt)
        {
            // False hands the fighter back to the normal update, as for non-hosts, the local user
            // and slots not held by a human.
            if (!OnlineHost || fighter == user) { return false; }
            var slot = Array.IndexOf(teamFighters, fighter);
            if (slot < 0 || onlineLobby.slots[slot].role != "human") { return false; }
            var command = onlineLobby.slots[slot].command;
            // A command is fresh only when its sequence number is higher than the last one applied
            // for this slot. Older or repeated commands still steer movement but trigger no
            // one-shot actions.
            var fresh = command is { } && command.seq > remoteLastAction[slot];
            if (fresh) { remoteLastAction[slot] = command.seq; ReceiveOnlineCoffee(slot, command.coffee); }
            // With no command yet, or a dead fighter, the fighter is stepped with no input so its
            // simulation still advances.
            if (command == null || !fighter.Alive) { fighter.Step(Vector3.zero, fighter.transform.forward, false, false, false, false, fighter.Center, 0f, dt, false, false); return true; }
            if (fighter.CoffeeProtected) return true;
            // A fighter driving a vehicle has the command steer that vehicle instead of moving on
            // foot.
            if (fighter.DrivenToros is >= 0 and var driven && driven < toros.Length)
            {
                toros[driven].Drive(command.x, command.z, (command.flags & OnlineBrake) != 0, dt);
                return true;
            }
            // One-shot actions (equip, reload, scope, saw side, pickup) run once per fresh
            // command, and not once a result is showing.
            if (fresh && !result)
            {
                if (command.equip >= 0 && Enum.IsDefined(typeof(ArmoryTool), command.equip)) fighter.Equip((ArmoryTool)command.equip);
                if ((command.flags & OnlineReload) != 0) fighter.RequestReload();
                if ((command.flags & OnlineScope) != 0) fighter.ToggleScope();
                if ((command.flags & OnlineSawSide) != 0) fighter.ChangeSawSide();
                // Pickup prefers a nearby item; otherwise it tries to join a reachable coffee
                // table, and a successful join ends this tick.
                if ((command.flags & OnlinePickup) != 0) { if (NearbyPickup(fighter) is { } item) TryCollect(fighter, item); else if (FindAccessibleCoffeeTable(fighter) is { } table && JoinOnlineCoffee(fighter, slot, table)) return true; }
            }
            var forward = Quaternion.Euler(0, command.yaw, 0) * Vector3.forward;
            var heading = Quaternion.Euler(0, command.yaw, 0) * Vector3.ClampMagnitude(new Vector3(command.x, 0, command.z), 1f);
            var ducked = (command.flags & OnlineDucked) != 0;
            var prone = (command.flags & OnlineProne) != 0;
            var aiming = (command.flags & OnlineAim) != 0;
            var burst = !result && (command.flags & OnlineFire) != 0;
            // Dash needs a fresh command so one jump press cannot repeat across ticks.
            var dash = fresh && (command.flags & OnlineJump) != 0;
            // Wall cover may change heading and crouch through the ref arguments. Dashing, prone,
            // aiming or firing are passed to it so it can leave cover.
            var coverProtected = !result && !fighter.IsTraversing && fighter.UpdateWallCover(fresh && (command.flags & OnlineCover) != 0, dash || prone || aiming || burst, forward, ref heading, ref ducked);
            // Speed is chosen in order: cover speed, prone 0.72, crouched 1.22, sprint only
            // without aiming, firing or reloading, else walk.
            var speed = coverProtected ? WorkshopArmoryFighter.WallCoverSpeed : prone ? 0.72f : ducked ? 1.22f : !aiming && !burst && !fighter.Reloading && (command.flags & OnlineSprint) != 0 ? WorkshopArmoryFighter.SprintSpeed : WorkshopArmoryFighter.WalkSpeed;
            var facing = coverProtected ? fighter.WallCoverFacing : aiming || burst || heading.sqrMagnitude < 0.01f ? forward : heading;
            var aim = Quaternion.Euler(command.pitch, command.yaw, 0);
            // By default the fighter aims 30 units ahead along the command's pitch and yaw.
            var target = fighter.AimPoint + aim * Vector3.forward * 30f;
            if (aiming || burst)
            {
                // A mounted scope aims straight; otherwise a ray cast from the shoulder camera
                // position finds what the player would see under the crosshair.
                if (aiming && fighter.ScopeMounted && !fighter.Reloading) target = ScopedTarget(fighter, aim);
                else { var eye = fighter.Center + Vector3.up * 0.21f; var origin = eye + ClipCameraOffset(eye, ShoulderOffset(aim)); target = TraceTarget(new Ray(origin, ShoulderFocus(eye, aim) - origin), fighter); }
            }
            fighter.Step(heading * speed, facing, dash, ducked, aiming, burst, target, command.pitch, dt, false, prone);
            return true;
        }
        string DisplayName(WorkshopArmoryFighter fighter)
        {
            if (fighter == null) return "";
            // Lobby nicknames only apply during warmup or live play; otherwise the fighter's own
            // label is used.
            var slot = OnlineLive || OnlineWarmup ? Array.IndexOf(teamFighters, fighter) : -1;
            if (slot >= 0)
            {
                if (onlineLobby?.slots?.Length > slot && !string.IsNullOrEmpty(onlineLobby.slots[slot].nickname)) return onlineLobby.slots[slot].nickname;
            }
            return fighter.Label;
        }
        void DrawOnlineSelection()
        {
            // The online panel is drawn only when both IsMisafirli and TeamModeAvailable are true.
            if (!(IsMisafirli && TeamModeAvailable)) return;
            var safe = WorkshopTouchControls.Safe(uiScale);
            var y = safe.yMin + 132f;
            var x = safe.xMin + 28f;
            // While searching, the panel shows remaining seconds and a cancel button that ends the
            // search through DisconnectMatchmaking.
            if (onlineLoop != null)
            {
                var remaining = Mathf.Max(0f, onlineSearchEnd - Time.realtimeSinceStartup);
                GUI.DrawTexture(new Rect(x, y, 183f, 52f), panel);
                WorkshopHudIcons.Draw(new Rect(x + 9f, y + 9f, 31f, 31f), "online");
                // Seconds are rounded up and padded to two digits, so 6.2 remaining shows as 07.
                GUI.Label(new Rect(x + 52f, y + 11f, 58f, 35f), Mathf.CeilToInt(remaining).ToString("00"), text);
                if (IconButton(new Rect(x + 126f, y + 5f, 48f, 42f), "close", "Maç aramasını iptal et"))
                    DisconnectMatchmaking();
                return;
            }
            if (IconButton(new Rect(x, y, 75f, 52f), "online", "Çevrimiçi maç", true)) BeginMatchmaking();
            // The team button flips onlineWantsForest, and its icon shows the current choice.
            if (IconButton(new Rect(x + 85f, y, 58f, 52f), onlineWantsForest ? "bite" : "people", "Takımı değiştir")) onlineWantsForest = !onlineWantsForest;
            if (IconButton(new Rect(x + 153f, y, 58f, 52f), "people", accountNickname ?? "Google ile giriş")) RequestAccount(false);
            if (!string.IsNullOrEmpty(accountNickname)) GUI.Label(new Rect(x + 222f, y + 11f, 220f, 31f), accountNickname, text);
            if (!string.IsNullOrEmpty(onlineStatus)) GUI.Label(new Rect(x, y + 57f, 480f, 25f), onlineStatus, small);
        }
        void DrawOnlineWarmup(float width, float height)
        {
            var safe = WorkshopTouchControls.Safe(uiScale);
            var x = safe.center.x - 93f;
            var y = safe.yMin + 18f;
            GUI.DrawTexture(new Rect(x, y, 186f, 46f), panel);
            var seconds = Mathf.CeilToInt(Mathf.Max(0f, onlineCountdownAt - Time.realtimeSinceStartup));
            // The count is of human slots only, against a fixed 16.
            var humans = onlineLobby.slots.Count(slot => slot.role == "human");
            WorkshopHudIcons.Draw(new Rect(x + 10, y + 10, 25, 25), "clock");
            GUI.Label(new Rect(x + 40, y + 10, 38, 30), seconds.ToString("00"), text);
            WorkshopHudIcons.Draw(new Rect(x + 91, y + 10, 25, 25), "people");
            GUI.Label(new Rect(x + 122, y + 10, 61, 30), $"{humans}/16", text);
        }
        void BuildRuralRack()
        {
            // The new rack keeps up to the first two existing entries. Entries 2 to 10 stay null,
            // and 11 onward are built from Resources assets named after each tool.
            var replacements = new WorkshopArmoryWeapon[ArmoryWeapon.All.Length];
            Array.Copy(rack, replacements, Mathf.Min(2, rack.Length));
            // An inactive parent keeps these template weapons hidden and out of play.
            var template = new GameObject("Köy cephaneliği şablonları").transform; template.SetParent(transform, false); template.gameObject.SetActive(false);
            for (var i = 11; i < replacements.Length; i++)
            {
                var tool = (ArmoryTool)i;
                var asset = Resources.Load<GameObject>("RuralArmory/" + tool);
                // A missing asset throws, stopping the rack build.
                if (asset == null) throw new InvalidOperationException("Köy ekipmanı eksik: " + tool);
                var weapon = new GameObject(ArmoryWeapon.All[i].Name).AddComponent<WorkshopArmoryWeapon>();
                weapon.transform.SetParent(template, false);
                var model = Instantiate(asset, weapon.transform, false);
                model.name = "Model";
                foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
                {
                    var materials = renderer.sharedMaterials;
                    for (var j = 0; j < materials.Length; j++)
                        if (materials[j] != null)
                            materials[j] = RuralMaterial(materials[j]);
                    // The edited array is assigned back because sharedMaterials gives an array
                    // that must be written back to apply changes.
                    renderer.sharedMaterials = materials;
                }
                weapon.BindRuralParts(model.transform);
                replacements[i] = weapon;
            }
            rack = replacements;
            // The camera's current field of view is stored as the normal value.
            normalArmoryFov = view.fieldOfView;
        }
        Material RuralMaterial(Material original)
        {
            // Materials are cached by source name, so each distinct name builds one shared
            // replacement.
            var key = original.name;
            if (ruralMaterials.TryGetValue(key, out var material)) return material;
            var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            material = new Material(shader) { name = key };
            // _Cull 0 turns off back-face culling so both sides of a surface render.
            material.SetFloat("_Cull", 0f);
            var parts = key.Split('_');
            // Names like Rural_808080_50_40 give the colour from the hex part, metallic 50 × 0.32
            // = 16 and smoothness 1 - 40 × 0.01 = 0.6. Any other name only copies the original
            // colour.
            if (parts.Length >= 4 && parts[0] == "Rural" && ColorUtility.TryParseHtmlString("#" + parts[1], out var color))
            {
                material.color = color;
                if (float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var metallic))
                    material.SetFloat("_Metallic", metallic * 0.32f);
                if (float.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var roughness))
                    material.SetFloat("_Smoothness", 1f - roughness * 0.01f);
            }
            else
            {
                material.color = original.color;
            }
            ruralMaterials.Add(key, material);
            return material;
        }
        /// <summary>
        /// The fighters held in the dayi and beaver fields start with the knife and the saw;
        /// everyone else has no personal tool.
        /// </summary>
        internal ArmoryTool? PersonalStartingTool(WorkshopArmoryFighter fighter) => fighter == dayi ? ArmoryTool.Knife : fighter == beaver ? ArmoryTool.Saw : null;
        void PrepareRuralPickups()
        {
            var index = 0;
            // Pickups are ordered by name, then x, z and y so each gets a stable loot index.
            foreach (var pickup in pickups.OrderBy(p => p.name, StringComparer.Ordinal).ThenBy(p => p.transform.position.x).ThenBy(p => p.transform.position.z).ThenBy(p => p.transform.position.y))
            {
                var scenarioTool = pickup.Tool;
                // Pickups whose tool is neither rural nor Durbun get the scenario loot for their
                // index.
                if (!RuralArmory.IsTool(scenarioTool) && scenarioTool != ArmoryTool.Durbun) pickup.AssignScenarioTool(RuralArmory.LootAt(index));
                if (pickup.Tool == ArmoryTool.Durbun) pickup.PlaceScopeOnFloor();
                // Each pickup is prepared with the rack entry for its tool.
                pickup.Prepare(rack[(int)pickup.Tool]);
                index++;
            }
        }
        ArmoryTool ReadEquipmentKeys(Keyboard keys)
        {
            // Slot keys map in order to tools 11, 12 and on.
            for (var i = 0; i < slotKeys.Length; i++) if (keys[slotKeys[i]].wasPressedThisFrame) return (ArmoryTool)(11 + i);
            // 7 selects the fighter's personal tool, or Signature when it has none.
            if (keys.digit7Key.wasPressedThisFrame) return PersonalStartingTool(user) ?? ArmoryTool.Signature;
            if (keys.digit8Key.wasPressedThisFrame) return ArmoryTool.RollingPin;
            if (keys.digit9Key.wasPressedThisFrame) return ArmoryTool.Slipper;
            if (keys.digit0Key.wasPressedThisFrame) return ArmoryTool.Fists;
            if (keys.xKey.wasPressedThisFrame) return ArmoryTool.Looted;
            // With no key pressed the current tool is returned, which callers take as no change.
            return user.Slot;
        }
        ArmoryTool CycleEquipment(float wheel)
        {
            // Scroll values under 0.1 are ignored.
            if (Mathf.Abs(wheel) < 0.1f) return user.Slot;
            var direction = wheel > 0f ? 1 : -1;
            for (var offset = 1; offset < rack.Length; offset++)
            {
                // The search wraps around the rack in the scroll direction. With 16 entries and
                // slot 15, scrolling up tries 0 first.
                var candidate = (ArmoryTool)(((int)user.Slot + offset * direction + rack.Length) % rack.Length);
                if (user.Owns(candidate)) return candidate;
            }
            // If no other tool is owned, the current one is kept.
            return user.Slot;
        }
    }
}
