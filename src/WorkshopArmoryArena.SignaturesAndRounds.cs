using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
#if UNITY_EDITOR
using UnityEditor;
#endif

#pragma warning disable IDE0044

namespace TorbeDor.Workshop
{
    public sealed partial class WorkshopArmoryArena : MonoBehaviour
    {
        private void ClearArcana()
        {
            foreach (Arcana item in arcana)
                Destroy(item.Visual.gameObject);
            foreach (Arcana item in arcanaReplicas.Values)
                Destroy(item.Visual.gameObject);
            arcana.Clear();
            arcanaReplicas.Clear();
            arcanaId = 0;
        }

        private void DisposeArcana()
        {
            foreach (Material material in arcanaPaint.Values) Destroy(material);
            Destroy(crystalMesh);
            Destroy(ringMesh);
        }

        internal bool HasSpaceForSignatureTea(WorkshopDayiTea tea) => tea.HasRoom(teaGround);
        internal bool SignatureHasNearbyEnemy(WorkshopArmoryFighter actor) =>
            FindSignatureFighter(actor, false, SignaturePulseRadius) != null;
        internal bool SignatureAllyNeedsHealing(WorkshopArmoryFighter actor)
        {
            if (!TeamRoundActive) return false;
            foreach (var ally in teamFighters)
                if (WithinSignatureRange(actor, ally, true, SignatureSupportRadius) &&
                    ally.Health <= 83f)
                    return true;
            return false;
        }

        internal void EmitSignature(WorkshopArmoryFighter actor)
        {
            switch (actor.Signature.Style)
            {
                case SignatureStyle.PotLid: SummonGenies(actor); break;
                case SignatureStyle.Soup:
                    actor.RestoreHealth(16);
                    ApplySignatureNearby(actor, true, SignatureSupportRadius);
                    break;
                case SignatureStyle.EvilEye:
                    case SignatureStyle.Log:
                    ApplySignatureNearby(actor, false, SignaturePulseRadius);
                    if (actor.Signature.Style == SignatureStyle.Log)
                        NewArcana(Pulse + (int)actor.Signature.Style, actor.transform.position, 0.63f).Radius = SignaturePulseRadius;
                    break;
                case SignatureStyle.Bark:
                    actor.GrantSignatureShield();
                    ApplySignatureNearby(actor, false, SignaturePulseRadius);
                    break;
                case SignatureStyle.LowGear: break;
            }
            if (actor.Signature.Style != SignatureStyle.PotLid &&
                actor.Signature.Style != SignatureStyle.Log &&
                (actor.Signature.Style != SignatureStyle.Shepherd ||
                 !CommandShepherdDog(actor)))
                SignatureStrike(actor);
            ShowSignatureNotice(actor, actor.Signature.Name.ToUpperInvariant(), actor.Signature.Tint);
        }

        private void SignatureStrike(WorkshopArmoryFighter actor)
        {
            (float Range, float Cone, float Damage) stats = actor.Signature.Style switch
            {
                SignatureStyle.Tea => (5.3f, .31f, 29f),
                SignatureStyle.Saw => (4.8f, .28f, 31f),
                SignatureStyle.PanelGuard => (3.1f, -1f, 26f),
                SignatureStyle.Chili => (5.9f, .65f, 28f),
                SignatureStyle.Alley => (4.9f, .51f, 21f),
                SignatureStyle.Soup => (2.8f, -1f, 18f),
                SignatureStyle.EvilEye => (8f, .62f, 23f),
                SignatureStyle.LowGear => (3.8f, .41f, 36f),
                SignatureStyle.Feint => (3.7f, -1f, 22f),
                SignatureStyle.Mud => (6.2f, .78f, 35f),
                SignatureStyle.Burrow => (3.15f, -1f, 27f),
                SignatureStyle.Canopy => (6.7f, .47f, 24f),
                SignatureStyle.Quills => (2.9f, -1f, 30f),
                SignatureStyle.Watch => (8.5f, .9f, 24f),
                SignatureStyle.Bark => (5.6f, .43f, 28f),
                _ => (4.5f, .62f, 23f)
            };
            void Strike(WorkshopArmoryFighter fighter)
            {
                if (!WithinSignatureRange(actor, fighter, false, stats.Range) ||
                    fighter.CoffeeProtected)
                    return;
                Vector3 direction = Vector3.ProjectOnPlane(
                    fighter.Center - actor.Center, Vector3.up).normalized;
                if (Vector3.Dot(actor.transform.forward, direction) < stats.Cone)
                    return;
                LoseSpawnGrace(actor);
                if (actor.Signature.Style is SignatureStyle.EvilEye or SignatureStyle.Mud or
                    SignatureStyle.Watch)
                    fighter.ApplySignatureSlow();
                fighter.Hit(stats.Damage, fighter.Center, direction, false, actor,
                    actor.Signature.Name);
            }
            NewArcana(Pulse + (int)actor.Signature.Style,
                actor.transform.position + actor.transform.forward *
                    (stats.Cone > 0 ? stats.Range * .32f : 0), .58f).Radius =
                stats.Cone > 0 ? stats.Range * .63f : stats.Range;
            if (TeamRoundActive)
                foreach (WorkshopArmoryFighter fighter in teamFighters) Strike(fighter);
            else Strike(actor == dayi ? beaver : dayi);
        }

        internal void ShowSignatureNotice(WorkshopArmoryFighter actor, string label, Color tint)
        {
            if (actor == user || (user != null &&
                (actor.Center - user.Center).sqrMagnitude < 144f &&
                Clear(user.EyePoint, actor.Center, user)))
                comic?.Pop(label, actor.EyePoint + Vector3.up * .23f, tint, true);
        }

        private void ApplySignatureNearby(WorkshopArmoryFighter actor, bool ally, float radius)
        {
            void Apply(WorkshopArmoryFighter fighter)
            {
                if (!WithinSignatureRange(actor, fighter, ally, radius)) return;
                if (actor.Signature.Style == SignatureStyle.Soup)
                    fighter.RestoreHealth(16);
                else if (actor.Signature.Style is SignatureStyle.EvilEye or SignatureStyle.Bark)
                    fighter.ApplySignatureSlow();
                else if (actor.Signature.Style == SignatureStyle.Log)
                {
                    Vector3 direction = (fighter.Center - actor.Center).normalized;
                    LoseSpawnGrace(actor);
                    fighter.Hit(19, fighter.Center, direction, false, actor, "Yuvarlanan kütük");
                }
            }
            if (TeamRoundActive)
                foreach (WorkshopArmoryFighter fighter in teamFighters) Apply(fighter);
            else if (!ally) Apply(actor == dayi ? beaver : dayi);
        }

        private WorkshopArmoryFighter FindSignatureFighter(WorkshopArmoryFighter actor,
            bool ally, float radius)
        {
            if (!TeamRoundActive)
            {
                WorkshopArmoryFighter fighter = actor == dayi ? beaver : dayi;
                return ally || !WithinSignatureRange(actor, fighter, false, radius) ?
                    null : fighter;
            }
            WorkshopArmoryFighter result = null;
            float nearest = float.PositiveInfinity;
            foreach (WorkshopArmoryFighter fighter in teamFighters)
            {
                if (!WithinSignatureRange(actor, fighter, ally, radius)) continue;
                float distance = (fighter.Center - actor.Center).sqrMagnitude;
                if (distance >= nearest) continue;
                result = fighter;
                nearest = distance;
            }
            return result;
        }

        private static bool WithinSignatureRange(WorkshopArmoryFighter actor,
            WorkshopArmoryFighter fighter, bool ally, float radius) =>
            fighter != null && fighter != actor && fighter.Alive &&
            fighter.gameObject.activeInHierarchy && fighter.IsDayi == actor.IsDayi == ally &&
            (fighter.Center - actor.Center).sqrMagnitude <= radius * radius &&
            Clear(actor.Center, fighter.Center, actor);

        private void StepPlayerSignature()
        {
            if (user.Signature.Style != SignatureStyle.Watch || !user.SignatureActive)
            {
                watchedEnemy = null;
                return;
            }
            watchedEnemy = FindSignatureFighter(user, false, 29f);
        }

        private void DrawSignatureMarker()
        {
            if (watchedEnemy == null || IsOffScreen(watchedEnemy.EyePoint,
                    out Vector2 screen))
                return;
            var mark = new Rect(screen.x - 19, screen.y - 49, 38, 29);
            GUI.DrawTexture(mark, panel);
            WorkshopHudIcons.Draw(mark, "aim");
        }

        private bool IsOffScreen(Vector3 point, out Vector2 screen)
        {
            Vector3 value = view.WorldToScreenPoint(point);
            screen = new Vector2(value.x, Screen.height - value.y) / uiScale;
            return value.z <= 0 || value.x < 0 || value.x > Screen.width ||
                value.y < 0 || value.y > Screen.height;
        }

        private Vector3 SpawnPoint => IsVillage ? villageArrival.position :
            new Vector3(0, .036f, -8.18f);
        private bool IsVillage => villageArrival != null;
        private bool IsMisafirli => gameObject.scene.name == MisafirliScene;
        private string VillageName => string.IsNullOrEmpty(villageName) ?
            "Çamlıtepe" : villageName;
        private string PreferredVillage => Application.CanStreamedLevelBeLoaded(MisafirliScene) ?
            MisafirliScene : VillageScene;
        private string OtherVillage => IsMisafirli ? VillageScene : MisafirliScene;
        internal WorkshopArmoryFighter Player => user;
        internal bool CanHearPersonality(WorkshopArmoryFighter actor) =>
            !selection && view != null &&
            (view.transform.position - actor.transform.position).sqrMagnitude < 196f;
        internal bool AllowsVillageTraversal => IsMisafirli;
        internal WorkshopArmoryFighter Rival => rival;
        internal bool InSelection => selection;
        internal bool InventoryOpen => inventory;
        internal WorkshopArmoryWeapon[] Rack => rack;
        internal Vector3 Airflow(Vector3 position) => wind.Sample(position);
        internal void MovementStep(Vector3 point, Vector3 normal, Vector3 movement, float effort,
            Collider floor, bool wet)
        {
            if (wet) movementEffects.Splash(point, normal, movement, effort);
            else movementEffects.Step(point, normal, movement, effort,
                WorkshopMovementAudio.DustLevel(floor), wind.Sample(point));
        }
        internal void MovementLand(Vector3 point, Vector3 normal, Vector3 movement, float speed,
            Collider floor, bool wet)
        {
            if (wet) movementEffects.Splash(point, normal, movement,
                Mathf.InverseLerp(1.5f, 6.0f, speed));
            else movementEffects.Land(point, normal, movement, speed,
                WorkshopMovementAudio.DustLevel(floor), wind.Sample(point));
        }

        private void Start()
        {
            wind = new WorkshopArenaWind(transform, effectMaterial, SpawnPoint);
            movementEffects = new WorkshopMovementEffects(transform, effectMaterial);
            weaponAudio = new WorkshopWeaponAudio(transform, view.transform);
            BuildRuralRack();
            scopeView = new WorkshopScopeView(view);
            beaver.SetAvatarScale(.77f);
            if (IsVillage && villageNavigation != null) PrepareTeams();
            dayi.Initialize(this, rack, rocketModel, rocketMaterial);
            beaver.Initialize(this, rack, rocketModel, rocketMaterial);
            comic = new WorkshopComic(gameObject);
            dayiShots = new WorkshopProjectiles(dayi.transform, bulletModel, rocketModel,
                bulletMaterial, rocketMaterial, effectMaterial, muzzleFire, comic, wind, weaponAudio);
            beaverShots = new WorkshopProjectiles(beaver.transform, bulletModel, rocketModel,
                bulletMaterial, rocketMaterial, effectMaterial, muzzleFire, comic, wind, weaponAudio);
            hitDayi = (collider, point, direction, damage, method) =>
                DamageShot(dayi, collider, point, direction, damage, method);
            hitBeaver = (collider, point, direction, damage, method) =>
                DamageShot(beaver, collider, point, direction, damage, method);
            crates = UnityEngine.Object.FindObjectsByType<WorkshopCutTarget>();
            if (IsVillage) pickups.AddRange(UnityEngine.Object.FindObjectsByType<WorkshopArmoryPickup>());
            if (IsMisafirli)
                coffeeTables = UnityEngine.Object.FindObjectsByType<CoffeeOkeyTable>()
                    .OrderBy(table => table.name, StringComparer.Ordinal).ToArray();
            PrepareRuralPickups();
            if (IsVillage && villageNavigation != null)
                villageOpponent = new WorkshopVillageRival(villageNavigation, villagePatrol, pickups);
            PlaceToros();
            OpenSelection();
        }

        private void OnDestroy()
        {
            ClearTeamPodium();
            ReleaseTeams();
            dayiShots?.Release();
            beaverShots?.Release();
            comic?.Release();
            wind?.Release();
            movementEffects?.Release();
            weaponAudio?.Release();
            DisposeArcana();
            foreach (WorkshopToros machine in toros) machine.Dispose();
            scopeView?.Release();
            villageOpponent?.Release();
            foreach (Material material in ruralMaterials.Values) Destroy(material);
            Destroy(panel); Destroy(active); Destroy(inactive);
            Destroy(hudDisc); Destroy(hudRing);
            CloseAccountKeyboard();
            SetCursor(false);
        }

        internal void OpenSelection()
        {
            EndOkey(false, true);
            selection = true; inventory = false; scopeView.Reset();
            view.fieldOfView = normalArmoryFov;
            result = false;
            ResetWeaponsAndCrates();
            dayi.Restart(SpawnPoint + new Vector3(-.8f, -.004f, .63f),
                Quaternion.Euler(0, 151, 0), IsVillage);
            beaver.Restart(SpawnPoint + new Vector3(.8f, -.004f, .71f),
                Quaternion.Euler(0, 202, 0), IsVillage);
            view.transform.SetPositionAndRotation(SpawnPoint + new Vector3(.01f, 1.614f, -2.43f),
                Quaternion.Euler(9.5f, 0, 0));
            SetCursor(false);
        }

        internal void Choose(bool pickDayi) => BeginRound(pickDayi ? dayi : beaver);

        private void RestartRound() => BeginRound(user);

        private void BeginRound(WorkshopArmoryFighter selected)
        {
            EndOkey(false, true);
            if (!onlineTransition) DisconnectMatchmaking();
            user = selected; rival = user.IsDayi ? beaver : dayi;
            selection = result = inventory = false; scopeView.Reset();
            yaw = pitch = 0; opponentClock = .8f; enemyWindup = -1f; enemyDecision = 7f;
            ResetWeaponsAndCrates();
            if (TeamMode) StartTeamRound();
            else
            {
                user.Restart(SpawnPoint, Quaternion.identity, IsVillage);
                rival.Restart(IsVillage ? villageRival.position :
                        SpawnPoint + new Vector3(.18f, 0, 2.25f),
                    Quaternion.Euler(0, 180, 0), IsVillage);
            }
            SetCursor(true);
            RefreshCamera(1f);
        }

        internal void SetInventory(bool show)
        {
            if (selection || result || (show && user.DrivenToros >= 0)) return;
            inventory = show;
            if (show)
            {
                scopeView.Reset();
                user.ExitWallCover();
                EndTea();
            }
            SetCursor(!show);
        }

        private void ResetWeaponsAndCrates()
        {
            coffeeNotices.Clear();
            comic.Reset();
            ResetToros();
            ClearArcana();
            dayi.ResetMana(); beaver.ResetMana();
            foreach (WorkshopArmoryFighter fighter in teamFighters) fighter?.ResetMana();
            dayiShots.Cancel(); beaverShots.Cancel(); wind.Clear(); movementEffects.Clear();
            weaponAudio.Clear();
            villageOpponent?.Reset(0, 0);
            ClearTeamRound();
            posture = Posture.Standing; manualTea = followWinner = false;
            queuedEquipment = null; needsTeaSpace = needsTeaKnife = 0; nearby = null;
            foreach (WorkshopCutTarget target in crates) target.ResetCut();
            for (int index = pickups.Count - 1; index >= 0; index--)
            {
                WorkshopArmoryPickup pickup = pickups[index];
                if (pickup != null && !pickup.IsDrop)
                {
                    pickup.gameObject.SetActive(true);
                    continue;
                }
                if (pickup != null)
                {
                    pickup.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(pickup.gameObject);
                }
                pickups.RemoveAt(index);
            }
        }

        private void Update()
        {
            ReadTouch();
            var keyboard = Keyboard.current;
            if (TeamRoundActive && result)
            {
                if (keyboard?.escapeKey.wasPressedThisFrame == true)
                {
                    DisconnectMatchmaking();
                    OpenSelection();
                    return;
                }
                if (!OnlineLive && keyboard?.tKey.wasPressedThisFrame == true)
                {
                    RestartRound();
                    return;
                }
                TickTeamPodium(Time.unscaledDeltaTime);
                return;
            }
            if (TickOkey(keyboard)) return;
            float dt = Mathf.Min(0.046f, Time.deltaTime);
            weaponAudio.Tick(dt);
            Mouse mouse = Mouse.current;
            if (TickOnlineClient(keyboard, mouse, dt)) return;
            if (selection)
            {
                if (AccountDialogOpen) return;
                wind.Tick(dt, SpawnPoint);
                dayi.Preview(dt); beaver.Preview(dt);
                if (TeamModeAvailable && keyboard?.f2Key.wasPressedThisFrame == true)
                { ToggleTeamMode(); return; }
                if (TeamMode && keyboard?.f3Key.wasPressedThisFrame == true)
                { ToggleTeamRoster(); return; }
                if (TeamMode && keyboard?.f4Key.wasPressedThisFrame == true)
                { UseKangalInRoster(!useKangal); return; }
                if (TeamMode && rosterOpen && (keyboard?.escapeKey.wasPressedThisFrame == true ||
                        Tap(TouchAction.Menu)))
                {
                    ToggleTeamRoster(); return;
                }
                if (keyboard?.digit1Key.wasPressedThisFrame == true) Choose(true);
                else if (keyboard?.digit2Key.wasPressedThisFrame == true) Choose(false);
                else if (keyboard?.f1Key.wasPressedThisFrame == true) SwitchScene();
                else if (IsVillage && keyboard?.f5Key.wasPressedThisFrame == true)
                    LoadScene(OtherVillage);
                return;
            }
            RefreshVillageLoot(dt);
            if (!OnlineLive && keyboard?.tKey.wasPressedThisFrame == true) { RestartRound(); return; }
            if (keyboard?.escapeKey.wasPressedThisFrame == true || Tap(TouchAction.Menu))
            {
                if (inventory) SetInventory(false);
                else
                {
                    DisconnectMatchmaking();
                    OpenSelection();
                }
                return;
            }
            if (TickPlayerToros(keyboard, dt)) return;
            bool bag = Tap(TouchAction.Bag) || keyboard != null &&
                (IsVillage ? keyboard.tabKey.wasPressedThisFrame :
                    inventory && keyboard.eKey.wasPressedThisFrame);
            if (bag && (!TeamRoundActive || user.Alive)) SetInventory(!inventory);
            if (user.Alive && !result)
            {
                if (keyboard != null)
                {
                    ArmoryTool key = ReadEquipmentKeys(keyboard);
                    if (key != user.Slot) SelectEquipment(key);
                }
                if (Tap(TouchAction.Scope) || keyboard?.vKey.wasPressedThisFrame == true)
                    user.ToggleScope();
                if (!TouchMode && !inventory && mouse != null)
                {
                    ArmoryTool cycled = CycleEquipment(mouse.scroll.ReadValue().y);
                    if (cycled != user.Slot) SelectEquipment(cycled);
                }
            }
            if (queuedEquipment is ArmoryTool queued && user.Tea?.Active != true)
            {
                user.Equip(queued);
                queuedEquipment = null;
            }
            if (inventory)
            {
                user.Preview(dt);
                if (TeamRoundActive) TickBattle(dt, false);
                else wind.Tick(dt, user.transform.position, user.Tea);
                return;
            }
            bool cameraControlled = CameraControlled;
            nearby = user.Alive ? NearbyPickup(user) : null;
            if (!bag && (keyboard?.eKey.wasPressedThisFrame == true ||
                         Tap(TouchAction.Interact)))
            {
                if (nearby != null && TryCollect(user, nearby)) nearby = null;
                else if (NearbyOkeyTable() is CoffeeOkeyTable table)
                {
                    OpenOkey(table);
                    return;
                }
                else if (!IsVillage && !result) { SetInventory(true); return; }
            }
            if (!TouchMode && !result && mouse?.leftButton.wasPressedThisFrame == true &&
                    !cameraControlled) SetCursor(true);
            if (user.Alive && cameraControlled)
            {
                Vector2 delta = AimDelta(mouse);
                yaw += delta.x * .14f;
                pitch = Mathf.Clamp(pitch - delta.y * .13f, -13, 42);
            }
            var aim = Quaternion.Euler(0, yaw, 0);
            bool inputAvailable = user.Alive && (cameraControlled || result);
            var move = inputAvailable ? Movement(keyboard) : Vector2.zero;
            Vector3 direction = aim * new Vector3(move.x, 0, move.y);
            if (inputAvailable && (keyboard?.leftCtrlKey.wasPressedThisFrame == true ||
                    keyboard?.rightCtrlKey.wasPressedThisFrame == true ||
                    Tap(TouchAction.Stance)))
                posture = (Posture)(((int)posture + 1) % 3);
            bool crouch = posture == Posture.Crouching;
            bool crawl = posture == Posture.Crawling;
            bool fire = !result && cameraControlled && (FireHeld || Tap(TouchAction.Fire));
            bool scoped = !result && cameraControlled && AimHeld;
            bool jump = inputAvailable &&
                (keyboard?.spaceKey.wasPressedThisFrame == true || Tap(TouchAction.Jump)) &&
                posture == Posture.Standing;
            bool coverAdjusted = IsVillage && inputAvailable && cameraControlled &&
                !result && !user.IsTraversing &&
                user.UpdateWallCover(
                    keyboard?.cKey.wasPressedThisFrame == true || Tap(TouchAction.Cover),
                    jump || crawl || scoped || fire,
                    aim * Vector3.forward, ref direction, ref crouch);
            if (!coverAdjusted) user.ExitWallCover();
            bool sprint = ((keyboard?.leftShiftKey.isPressed == true ||
                            keyboard?.rightShiftKey.isPressed == true ||
                            TouchMode && touch.Sprint) &&
                           !scoped && !fire && !user.Reloading);
            bool reload = cameraControlled && !result &&
                (keyboard?.rKey.wasPressedThisFrame == true || Tap(TouchAction.Reload));
            if (reload && user.Tea?.Active != true) user.RequestReload();
            if (cameraControlled && !result &&
                (keyboard?.qKey.wasPressedThisFrame == true || Tap(TouchAction.SawSide)))
                user.ChangeSawSide();
            bool active = direction.sqrMagnitude > .001f || jump || crouch || crawl ||
                fire || scoped || reload || coverAdjusted;
            bool playerAbility = cameraControlled && !result && user.Alive &&
                (keyboard?.gKey.wasPressedThisFrame == true || Tap(TouchAction.Ability));
            bool demandedBreak = (inputAvailable || !result && user.Alive) &&
                (keyboard?.hKey.wasPressedThisFrame == true || Tap(TouchAction.Break));
            if (cameraControlled && !result && !active && !playerAbility && demandedBreak &&
                user.Tea == null)
                user.TrySmokeBreak();
            bool brewing = demandedBreak && user.Tea != null;
            if (playerAbility) user.TryUseSignatureAbility();
            bool manual = UpdateTea(active, brewing, dt);
            if (result && inputAvailable && active) followWinner = true;
            Vector3 shoot = coverAdjusted ? user.WallCoverFacing :
                (fire || scoped || jump && direction.sqrMagnitude < .01f ?
                    aim * Vector3.forward : direction);
            Vector3 target = UserTarget(rival);
            float speed = coverAdjusted ? WorkshopArmoryFighter.WallCoverSpeed : crawl ? .72f : crouch ? 1.22f : sprint ? WorkshopArmoryFighter.SprintSpeed : WorkshopArmoryFighter.WalkSpeed;
            user.Step(Vector3.ClampMagnitude(direction, 1) * speed, shoot, jump, crouch,
                scoped, fire, target, GamePitch(), dt, manual, crawl);
            TickBattle(dt, cameraControlled);
        }

        private void LateUpdate()
        {
            if (selection || user == null || activeOkeyTable || TeamRoundActive && result)
            {
                scopeView?.Reset();
                return;
            }
            float dt = Mathf.Min(0.046f, Time.deltaTime);
            if (inventory) LookAtInventory(dt);
            else RefreshCamera(dt);
        }
    }
}
