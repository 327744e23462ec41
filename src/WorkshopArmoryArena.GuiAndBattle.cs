using System;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace TorbeDor.Workshop
{
    public sealed partial class WorkshopArmoryArena : MonoBehaviour
    {
        private const int PlayerCount = 16;
        private float teaHealth;

        private void OnGUI()
        {
            // GUI.skin is reachable only inside OnGUI, so the styles are built here, once.
            if (title == null)
            {
                title = Style(34, FontStyle.Bold, new Color(1f, .93f, .78f));
                text = Style(21, FontStyle.Bold, Color.white);
                small = Style(15, FontStyle.Normal, new Color(.86f, .93f, .89f));
                button = Style(23, FontStyle.Bold, Color.white); button.alignment = TextAnchor.MiddleCenter;
                panel = Pixel(new Color(.03f, .08f, .085f, .8f));
                active = Pixel(new Color(.15f, .55f, .47f, .92f));
                inactive = Pixel(new Color(.08f, .17f, .17f, .78f));
                if (gameLogo == null) gameLogo = Resources.Load<Texture2D>("Hud/GameLogo");
            }
            uiScale = DisplayScale;
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(uiScale, uiScale, 1f));
            float w = Screen.width / uiScale, h = Screen.height / uiScale;
            if (selection)
            {
                // Under the account dialog the selection is only painted, so its buttons take no
                // clicks.
                if (!AccountDialogOpen || Event.current.type == EventType.Repaint) DrawSelection(w, h);
                DrawAccountDialog(w, h);
            }
            else if (activeOkeyTable != null)
            {
                if (DrawCoffee(w, h)) EndOkey(true);
                DrawCoffeeNotices(w);
            }
            else if (TeamRoundActive && result) DrawTeamStandings(w, h);
            else if (inventory) DrawInventory(w, h);
            else
            {
                DrawCombat(w, h);
                if (OnlineWarmup) DrawOnlineWarmup(w, h);
                else if (TeamRoundActive) { DrawTeamStatus(w, h); DrawTeamLiveHud(w); DrawTeamStandings(w, h); }
                if (!result) DrawTorosHint(h);
                string hint = needsTeaKnife > 0f ? "Çay için döner bıçağı lazım" :
                    needsTeaSpace > 0f ? "Çay için düz bir yer lazım" : user.SmokeBreakHud;
                if (hint != null && !result) GUI.Label(new Rect(w * .5f - 160f, h - 108f, 320f, 26f), hint, small);
                DrawCoffeeNotices(w);
            }
            GUI.matrix = saved;
        }

        /// <summary>
        /// The flag is false while the player has let go of the fight (cursor free, bag open);
        /// the duel rival then waits. Team bots follow the round, not the flag.
        /// </summary>
        private void TickBattle(float dt, bool live = true)
        {
            comic.Tick(dt);
            wind.Tick(dt, user.transform.position, user.Tea);
            if (TeamRoundActive)
            {
                TickTeamBots(dt, !result && !OnlineWarmup);
                TickTeamProjectiles(dt);
                TickDeathmatch(dt);
            }
            else
            {
                if (villageOpponent != null)
                    villageOpponent.Tick(rival, user, dt, live && !result, user.Tea?.TakingBreak == true);
                else TickWorkshopRival(dt, live);
                dayiShots.Tick(null, dt, hitDayi);
                beaverShots.Tick(null, dt, hitBeaver);
            }
            TickArcana(dt);
            StepPlayerSignature();
            TickOnlineCoffeeTables(dt);
            TickParkedToros();
            // A duel ends with the first death; shots still in flight are dropped so the result
            // cannot change afterwards.
            if (TeamRoundActive || result || user.Alive && rival.Alive) return;
            if (inventory) SetInventory(false);
            result = true;
            dayiShots.Cancel(); beaverShots.Cancel();
            if (activeOkeyTable != null) EndOkey(false, false);
            SetCursor(false);
        }

        /// <summary>
        /// The workshop duel's rival: opponentClock holds it back after the start and after each
        /// attack, enemyDecision times its choice of tool and enemyWindup (−1 when idle) its aim
        /// before an attack.
        /// </summary>
        private void TickWorkshopRival(float dt, bool live)
        {
            Vector3 toward = Vector3.ProjectOnPlane(user.transform.position - rival.transform.position, Vector3.up);
            float distance = toward.magnitude;
            opponentClock -= dt; enemyDecision -= dt;
            if (!live || result || !rival.Alive || !user.Alive || user.CoffeeProtected || user.Tea?.TakingBreak == true)
            {
                enemyWindup = -1f;
                rival.Step(Vector3.zero, Vector3.zero, false, false, false, false, user.AimPoint, 0f, dt);
                return;
            }
            if (enemyDecision <= 0f)
            {
                // Every 4–8 s: the sling from beyond 6 m while it has stones, otherwise its own
                // starting tool.
                enemyDecision = UnityEngine.Random.Range(4f, 8f);
                int sling = (int)ArmoryTool.Sapan;
                ArmoryTool tool = distance > 6f && rival.Owns(ArmoryTool.Sapan) && rival.Magazine(sling) + rival.Reserve(sling) > 0
                    ? ArmoryTool.Sapan : PersonalStartingTool(rival) ?? ArmoryTool.Fists;
                if (tool != rival.Slot) rival.Equip(tool);
            }
            ArmoryWeapon weapon = rival.Weapon;
            if (!weapon.Melee && rival.Magazine((int)rival.Slot) == 0) rival.RequestReload();
            bool inRange = distance <= (weapon.Melee ? rival.MeleeReach : weapon.Range) &&
                Clear(rival.EyePoint, user.AimPoint, rival);
            // Melee strikes after .24 s of aim, shots after .34 s.
            enemyWindup = inRange && opponentClock <= 0f && !rival.Reloading ? Mathf.Max(0f, enemyWindup) + dt : -1f;
            bool attack = enemyWindup >= (weapon.Melee ? .24f : .34f);
            if (attack) { enemyWindup = -1f; opponentClock = weapon.Cycle + .45f; }
            rival.Step(inRange ? Vector3.zero : toward.normalized * 3.3f, toward, false, false, inRange, attack,
                user.AimPoint, 0f, dt);
        }

        private void DamageShot(WorkshopArmoryFighter shooter, Collider hit, Vector3 point, Vector3 direction,
            float damage, string method)
        {
            WorkshopArmoryFighter struck = hit.GetComponentInParent<WorkshopArmoryFighter>();
            if (TeamRoundActive) ApplyTeamImpact(shooter, struck, point, direction, damage, method);
            else if (struck != null && struck != shooter) struck.Hit(damage, point, direction, false, shooter, method);
        }

        private WorkshopProjectiles ShotsOf(WorkshopArmoryFighter fighter) =>
            fighter == dayi ? dayiShots : fighter == beaver ? beaverShots : teamBots[fighter].Shots;

        internal void Fire(WorkshopArmoryFighter fighter, Vector3 target)
        {
            WorkshopProjectiles shots = ShotsOf(fighter);
            ArmoryTool style = fighter.WeaponStyle;
            ArmoryWeapon weapon = fighter.Weapon;
            bool rocket = style == ArmoryTool.Launcher, slipper = style == ArmoryTool.Slipper;
            Vector3 muzzle = fighter.Held != null ? fighter.Held.transform.TransformPoint(weapon.Muzzle) : fighter.AimPoint;
            // Shots fly under full gravity here, so the aim is raised by the expected drop.
            Vector3 direction = (shots.AimAboveDrop(muzzle, target, rocket, slipper, style == ArmoryTool.Sapan) - muzzle).normalized;
            float damage = fighter.SignatureDamage(weapon.Damage);
            LoseSpawnGrace(fighter);
            if (slipper) shots.ThrowSlipper(muzzle, direction, damage, fighter.Signature.Tint);
            else if (style == ArmoryTool.Sapan) shots.FireStone(muzzle, direction, damage, weapon.Name);
            else if (RuralArmory.IsRifle(style)) shots.FireShotgun(muzzle, direction, damage, style, weapon.Name);
            else shots.Fire(muzzle, direction, rocket, damage, style, weapon.Name);
        }

        internal void Contact(WorkshopArmoryFighter fighter, Vector3? point)
        {
            Vector3 tip = point ?? fighter.FistPoint;
            LoseSpawnGrace(fighter);
            WorkshopArmoryFighter enemy = TeamRoundActive ? TeamMeleeTarget(fighter, fighter.Center, tip) :
                fighter == dayi ? beaver : dayi;
            if (!TeamRoundActive && !(InMeleeReach(fighter, enemy, fighter.Center, tip) &&
                    Clear(fighter.Center, enemy.Center, fighter)))
                enemy = null;
            // Crates along the stroke are cut once each, however many of their colliders it meets.
            hitCrates.Clear();
            int count = Physics.OverlapCapsuleNonAlloc(fighter.Center, tip, .16f, overlap, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
                if (overlap[i].GetComponentInParent<WorkshopCutTarget>() is WorkshopCutTarget crate && hitCrates.Add(crate))
                    crate.ReceiveSlice(fighter.Weapon.Damage * .01f, tip, fighter.transform.forward);
            weaponAudio.Melee(fighter.WeaponStyle, tip, enemy != null || hitCrates.Count > 0);
            if (enemy == null) return;
            float damage = fighter.SignatureDamage(fighter.Weapon.Damage);
            Vector3 direction = Vector3.ProjectOnPlane(enemy.Center - fighter.Center, Vector3.up).normalized;
            enemy.Hit(damage, tip, direction, true, fighter, fighter.Weapon.Name);
            // Quills send part of a melee hit back to the attacker.
            if (enemy.QuillReturn > 0f)
                fighter.Hit(damage * enemy.QuillReturn, fighter.Center, -direction, true, enemy, enemy.Signature.Name);
        }

        /// <summary>
        /// In reach when the stroke from previousTip to tip passes within .6 of the enemy's
        /// centre, or when the enemy stands within the weapon's reach in front of the attacker.
        /// </summary>
        private static bool InMeleeReach(WorkshopArmoryFighter attacker, WorkshopArmoryFighter enemy,
            Vector3 previousTip, Vector3 tip)
        {
            if (enemy == null || enemy == attacker || !enemy.Alive || !enemy.gameObject.activeInHierarchy) return false;
            Vector3 sweep = tip - previousTip, toward = enemy.Center - attacker.Center;
            Vector3 closest = previousTip + sweep * Mathf.Clamp01(Vector3.Dot(enemy.Center - previousTip, sweep) /
                Mathf.Max(sweep.sqrMagnitude, .0001f));
            Vector3 flat = Vector3.ProjectOnPlane(toward, Vector3.up);
            return Mathf.Abs(toward.y) < 1.2f && ((closest - enemy.Center).sqrMagnitude < .36f ||
                flat.magnitude <= attacker.MeleeReach + .35f && Vector3.Dot(attacker.transform.forward, flat.normalized) > .35f);
        }

        internal void SawSound(WorkshopArmoryFighter fighter, bool spinning) =>
            weaponAudio.Saw(fighter.transform, fighter.Held != null ? fighter.Held.transform.position : fighter.Center, spinning);

        internal void ReloadSound(WorkshopArmoryFighter fighter, bool seating) =>
            weaponAudio.Reload(fighter.WeaponStyle, fighter.Center, seating);

        internal void IgnoreFighters(Collider body)
        {
            Physics.IgnoreCollision(body, dayi.GetComponent<CharacterController>());
            Physics.IgnoreCollision(body, beaver.GetComponent<CharacterController>());
            foreach (WorkshopArmoryFighter fighter in teamFighters)
                if (fighter != null) Physics.IgnoreCollision(body, fighter.GetComponent<CharacterController>());
        }

        internal void RegisterDrop(WorkshopArmoryPickup pickup) => pickups.Add(pickup);

        /// <summary>
        /// Horizontal distance squared from the fighter's feet to the pickup's approach point, or
        /// infinity when it lies more than 1.1 above or below.
        /// </summary>
        private static float PickupGap(WorkshopArmoryFighter fighter, WorkshopArmoryPickup pickup)
        {
            Vector3 gap = pickup.Approach - fighter.transform.position;
            return Mathf.Abs(gap.y) > 1.1f ? float.PositiveInfinity : gap.x * gap.x + gap.z * gap.z;
        }

        private WorkshopArmoryPickup NearbyPickup(WorkshopArmoryFighter fighter)
        {
            WorkshopArmoryPickup best = null; float nearest = 1.3f * 1.3f;
            foreach (WorkshopArmoryPickup item in pickups)
            {
                if (item == null || !item.Available || !fighter.CanCarry(item)) continue;
                float gap = PickupGap(fighter, item);
                if (gap >= nearest) continue;
                nearest = gap; best = item;
            }
            return best;
        }

        /// <summary>
        /// A collected pickup is hidden; online, the hidden scene pickups make the taken list.
        /// </summary>
        internal static bool TryCollect(WorkshopArmoryFighter fighter, WorkshopArmoryPickup pickup)
        {
            if (!pickup.Available || PickupGap(fighter, pickup) >= 1.3f * 1.3f || !fighter.CollectPickup(pickup)) return false;
            pickup.gameObject.SetActive(false);
            return true;
        }

        private void RefreshVillageLoot(float dt)
        {
            // Loot displays are checked against the camera every .4 s, not every frame.
            lootDisplayIn -= dt;
            if (lootDisplayIn > 0f) return;
            lootDisplayIn = .4f;
            foreach (WorkshopArmoryPickup item in pickups)
                if (item != null) item.ShowVillageLootNear(view.transform.position);
        }

        private void SelectEquipment(ArmoryTool tool)
        {
            if (!user.Owns(tool)) return;
            // A guest only asks the host; during tea the tool waits until the tea is put away.
            if (OnlineLive && !OnlineHost) onlineEquip = (int)tool;
            else if (user.Tea?.Active == true) { queuedEquipment = tool; EndTea(); }
            else user.Equip(tool);
        }

        private void SwitchScene() => LoadScene(IsVillage ? WorkshopScene : PreferredVillage);

        private void LoadScene(string scene)
        {
            if (!Application.CanStreamedLevelBeLoaded(scene)) return;
            DisconnectMatchmaking();
            SetCursor(false);
            SceneManager.LoadScene(scene);
        }

        private void SetCursor(bool locked)
        {
            // Touch play never locks the cursor; CameraControlled already holds there.
            Cursor.lockState = locked && !TouchMode ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !locked || TouchMode;
        }

        private void EndTea()
        {
            manualTea = false;
            if (user?.Tea?.Active == true) user.Tea.Interrupt();
        }

        /// <summary>
        /// Returns whether the Dayı may keep his tea this frame. H starts it when he owns the
        /// knife and has level room for the stool and stove; moving, H again or a hit ends it.
        /// </summary>
        private bool UpdateTea(bool active, bool brewing, float dt)
        {
            needsTeaSpace = Mathf.Max(0f, needsTeaSpace - dt);
            needsTeaKnife = Mathf.Max(0f, needsTeaKnife - dt);
            WorkshopDayiTea tea = user.Tea;
            if (tea == null) return false;
            if (brewing && !manualTea)
            {
                if (!user.Owns(ArmoryTool.Knife)) needsTeaKnife = 2.5f;
                else if (!tea.HasRoom(teaGround)) needsTeaSpace = 2.5f;
                else { user.Equip(ArmoryTool.Knife); tea.Request(); manualTea = true; }
            }
            else if (brewing || active || result || !user.Alive || user.Health < teaHealth) manualTea = false;
            teaHealth = user.Health;
            return manualTea;
        }

        private static float Axis(bool positive, bool negative) => (positive ? 1f : 0f) - (negative ? 1f : 0f);

        private float GamePitch() => Mathf.Clamp(pitch, -36f, 36f);

        private Vector3 UserTarget(WorkshopArmoryFighter rival)
        {
            if (AimHeld && user.ScopeMounted && !user.Reloading) return ScopedTarget(user, Quaternion.Euler(pitch, yaw, 0f));
            // A blade in the duel swings at the rival's body once he is within 3 m.
            if (!TeamRoundActive && user.Weapon.Melee && rival.Alive && (rival.Center - user.Center).sqrMagnitude < 9f)
                return rival.AimPoint;
            return TraceTarget(new Ray(view.transform.position, view.transform.forward), user);
        }

        private Vector3 ScopedTarget(WorkshopArmoryFighter fighter, Quaternion aim) =>
            TraceTarget(new Ray(fighter.EyePoint, aim * Vector3.forward), fighter);

        private Vector3 TraceTarget(Ray ray, WorkshopArmoryFighter ignore) =>
            FindSightHit(ray, 80f, ignore) is RaycastHit hit ? hit.point : ray.GetPoint(80f);

        private static Vector3 ShoulderOffset(Quaternion aim) => aim * new Vector3(.58f, .32f, -2.9f);

        private static Vector3 ShoulderFocus(Vector3 eye, Quaternion aim) => eye + aim * new Vector3(.58f, .32f, 7f);

        /// <summary>
        /// Shortens the camera arm in front of scenery; fighters never push the camera in.
        /// </summary>
        private Vector3 ClipCameraOffset(Vector3 eye, Vector3 offset)
        {
            float length = offset.magnitude;
            int hits = Physics.SphereCastNonAlloc(eye, .17f, offset / length, sight, length, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
                if (IsStaticScenery(sight[i].collider)) length = Mathf.Min(length, Mathf.Max(.2f, sight[i].distance - .05f));
            return offset.normalized * length;
        }

        private void RefreshCamera(float dt)
        {
            if (ViewToros(dt)) return;
            Quaternion aim = Quaternion.Euler(pitch, yaw, 0f);
            scopeView.Advance(user.transform, user.Alive && !result && user.ScopeMounted && CameraControlled && AimHeld, dt);
            // After a won duel the camera rests on the fallen rival until the winner moves.
            WorkshopArmoryFighter focus = result && !followWinner && !TeamRoundActive && user.Alive ? rival : user;
            Vector3 eye = focus.Center + Vector3.up * .21f;
            Vector3 position = Vector3.Lerp(eye + ClipCameraOffset(eye, ShoulderOffset(aim)), user.EyePoint, scopeView.Weight);
            view.fieldOfView = Mathf.Lerp(normalArmoryFov, WorkshopScopeView.FieldOfView, scopeView.Weight);
            view.transform.SetPositionAndRotation(position, Quaternion.LookRotation(ShoulderFocus(eye, aim) - position));
        }

        private void LookAtInventory(float dt)
        {
            // The bag view faces the fighter from the front right, easing in.
            scopeView.Reset();
            Vector3 focus = user.Center + Vector3.up * .2f;
            Vector3 desired = focus + ClipCameraOffset(focus, user.transform.TransformDirection(new Vector3(.55f, .25f, 2.3f)));
            float blend = 1f - Mathf.Exp(-dt * 6f);
            view.transform.SetPositionAndRotation(Vector3.Lerp(view.transform.position, desired, blend),
                Quaternion.Slerp(view.transform.rotation, Quaternion.LookRotation(focus - desired), blend));
        }

        private static float LineLength(NavMeshPath path)
        {
            float length = 0f;
            Vector3[] corners = path.corners;
            for (int i = 1; i < corners.Length; i++) length += Vector3.Distance(corners[i - 1], corners[i]);
            return length;
        }

        /// <summary>
        /// Nearest hit along the ray, skipping triggers, layer 2 and the ignored fighter.
        /// </summary>
        private static RaycastHit? FindSightHit(Ray ray, float distance, WorkshopArmoryFighter ignore)
        {
            RaycastHit? nearest = null;
            foreach (RaycastHit hit in Physics.RaycastAll(ray.origin, ray.direction, distance, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore))
                if ((nearest == null || hit.distance < nearest.Value.distance) &&
                    (ignore == null || !hit.collider.transform.IsChildOf(ignore.transform)))
                    nearest = hit;
            return nearest;
        }

        /// <summary>
        /// Line of sight: only static scenery blocks it, so neither end's fighter nor loose
        /// objects do.
        /// </summary>
        internal static bool Clear(Vector3 from, Vector3 to, WorkshopArmoryFighter ignore) =>
            !Array.Exists(Physics.RaycastAll(from, (to - from).normalized, Vector3.Distance(from, to), Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore), hit => IsStaticScenery(hit.collider));

        [Serializable]
        sealed class AccountProfile
        {
            public string nickname;
        }
    }
}
