/*
 * Places up to three drivable Toros cars at fixed map sites, lets a fighter board the closest
 * reachable free car or leave the one they drive, and drives the player's car each frame. It also
 * runs a chase camera, converts car poses to and from network snapshots, and draws the driving
 * hint. The `toros` array is shared state: it starts empty, `PlaceToros` fills it, and every other
 * car method indexes it through a fighter's `DrivenToros` after checking that value against
 * `toros.Length`. The rest of the file holds query buffers, rosters, spawn and respawn helpers,
 * the Google sign-in completion coroutine, and the serializable shapes of account, lobby and round
 * messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Networking;

namespace TorbeDor.Workshop
{
    public sealed partial class WorkshopArmoryArena : MonoBehaviour
    {
        /// <summary>
        /// Runs only when `IsMisafirli` is set. Each `Park` call adds at most one car, so `toros`
        /// ends up with zero to three entries, and each car's index equals its array position.
        /// </summary>
        void PlaceToros()
        {
            if (!IsMisafirli) return;
            var cars = new List<WorkshopToros>(3);

            // Searches outward from the site. Ring 0 is one sample at the centre; rings 1 to 7
            // take 12 samples each, 30° apart, at radius `row * 2.2` m. That gives up to 85
            // samples reaching 15.4 m. The first spot that passes every test gets the car; if none
            // passes, the site gets no car.
            void Park(Vector2 site, float yaw)
            {
                Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
                for (int row = 0; row <= 7; row++)
                    for (int angle = 0; angle < (row == 0 ? 1 : 12); angle++)
                    {
                        // Example: row 3, angle 2 gives a sample 6.6 m out at 60° around the
                        // vertical axis.
                        Vector3 reach = Quaternion.Euler(0f, angle * 30f, 0f)
                                        * Vector3.right * row * 2.2f;
                        // The ray starts at y 90 and reaches 140 m down, so only ground between 90
                        // and -50 counts. The hit must face up (normal.y at least 0.84, roughly
                        // 33° of slope at most), lie within 1.1 m of the navmesh, and sit no more
                        // than 0.28 m above or below the nearest navmesh point.
                        if (Physics.Raycast(new Vector3(site.x + reach.x, 90f, site.y + reach.z),
                                Vector3.down, out RaycastHit ground, 140f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)
                            && !(ground.normal.y < 0.84f) && NavMesh.SamplePosition(
                                ground.point, out NavMeshHit nav, 1.1f, NavMesh.AllAreas)
                            && !(Mathf.Abs(ground.point.y - nav.position.y) > 0.28f))
                        {
                            // Lifts the car 2.5 cm so it does not start buried in the ground.
                            Vector3 feet = ground.point + Vector3.up * 0.025f;
                            // The box is centred 0.87 m above the feet with half extents 1 × 0.66
                            // × 2.27 (a 2 × 1.32 × 4.54 m volume), turned to the car's yaw. Any
                            // non-trigger collider inside it rejects the sample, and the search
                            // moves to the next angle.
                            if (Physics.CheckBox(feet + Vector3.up * 0.87f, new Vector3(1f, 0.66f, 2.27f),
                                turn, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                                continue;
                            var car = new WorkshopToros(transform, cars.Count, feet, turn);
                            cars.Add(car);
                            // Pushes the new transforms into the physics scene, so the next `Park`
                            // call's `CheckBox` sees colliders created this call.
                            Physics.SyncTransforms();
                            return;
                        }
                    }
            }

            Park(new Vector2(-38.5f, 28.5f), 10f);
            Park(new Vector2(108f, 31.9f), 86f);
            Park(new Vector2(-80f, -110f), 21f);
            toros = cars.ToArray();
        }

        /// <summary>
        /// Returns the closest car that has no driver and lies within 2.9 m, compared in squared
        /// metres (8.41). `reach` shrinks to each accepted car's distance, so a later car only wins
        /// if it is closer. Returns null when nothing qualifies.
        /// </summary>
        WorkshopToros NearbyToros(WorkshopArmoryFighter actor)
        {
            WorkshopToros best = null;
            float reach = 2.9f * 2.9f;
            foreach (WorkshopToros car in toros)
            {
                if (car.Driver != null) continue;
                // Host bilgisi anlık araç hareketiyle ağa taşınmıyor. Ortağın şoförü olduğunu henüz
                // bilmeyen host'un karşı yakınlık sonucu yerel simülasyonu bozuyordu.
                if (OnlineLive && !OnlineHost && Array.Exists(teamFighters, fighter => fighter != null
                    && fighter.DrivenToros == car.Index)) continue;
                // Squared distance avoids a square root and matches the squared `reach`.
                float distance = (actor.transform.position - car.Root.position).sqrMagnitude;
                if (distance >= reach) continue;
                // Picks a point 1.02 m out from the car along its right axis, on whichever side
                // the actor stands. The line of sight is then tested to 0.9 m above that point.
                Vector3 side = car.Root.position + car.Root.right
                    * (Vector3.Dot(actor.transform.position - car.Root.position, car.Root.right) > 0f ? 1.02f : -1.02f);
                // A hit on the car's own colliders or on the actor's own body does not block
                // boarding; any other hit does.
                if (Physics.Linecast(actor.Center, side + Vector3.up * 0.9f, out RaycastHit line, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore) && !line.transform.IsChildOf(car.Root)
                    && !line.transform.IsChildOf(actor.transform)) continue;
                reach = distance;
                best = car;
            }
            return best;
        }

        /// <summary>
        /// Returns true only when the fighter actually boarded or left a car. It does nothing while
        /// `result` is set, during online warmup, or when the fighter is dead, coffee-protected,
        /// traversing or has an active `Tea`.
        /// </summary>
        bool ToggleToros(WorkshopArmoryFighter actor)
        {
            if (result || OnlineWarmup || !actor.Alive || actor.CoffeeProtected || actor.IsTraversing
                || actor.Tea?.Active == true) return false;
            if (actor.DrivenToros >= 0)
            {
                // An out-of-range `DrivenToros` is refused instead of indexing past the array.
                if (actor.DrivenToros >= toros.Length) return false;
                bool stepped = toros[actor.DrivenToros].Leave();
                // For the local user, the on-foot camera yaw is taken from the body's heading
                // after stepping out, so the view does not snap back to its old angle.
                if (stepped && ReferenceEquals(actor, user)) yaw = actor.transform.eulerAngles.y;
                return stepped;
            }

            // Boarding needs a free car that passes the distance and line-of-sight tests in
            // `NearbyToros`.
            WorkshopToros nearby = NearbyToros(actor);
            if (nearby == null) return false;
            // Trende açık olmayan siper, araca binerken aracın içinden geçmesin.
            actor.ExitWallCover();
            nearby.Board(actor);
            return true;
        }

        /// <summary>
        /// Returns true when the user is driving this frame, meaning the car consumed the frame's
        /// movement input. The toggle runs before the driving check, so a car boarded this frame is
        /// also driven this frame. F or the vehicle touch button toggles only while the inventory
        /// is closed.
        /// </summary>
        bool TickPlayerToros(Keyboard keys, float dt)
        {
            if (result || OnlineWarmup || !user.Alive) return false;
            if (!inventory && (keys?.fKey.wasPressedThisFrame == true || Tap(TouchAction.Vehicle)))
                ToggleToros(user);
            if (user.DrivenToros < 0 || user.DrivenToros >= toros.Length) return false;
            Vector2 drive = Movement(keys);
            // The third argument is true while Space or the jump touch button is held; the hint
            // labels Space as the brake.
            toros[user.DrivenToros].Drive(drive.x, drive.y,
                keys?.spaceKey.isPressed == true || Hold(TouchAction.Jump), dt);
            TickBattle(dt, true);
            return true;
        }

        /// <summary>
        /// Chase camera. Returns false when the user is not driving, and the caller then uses its
        /// normal view. The camera aims for an offset in the car's local space, (0.16, 2.05,
        /// -5.85), about 6.2 m up and behind a pivot 1.42 m above the car root.
        /// </summary>
        bool ViewToros(float dt)
        {
            if (user.DrivenToros < 0 || user.DrivenToros >= toros.Length) return false;
            WorkshopToros car = toros[user.DrivenToros];
            scopeView.Reset();
            // The field of view eases toward 7° wider than normal at rate `dt * 5.8`.
            view.fieldOfView = Mathf.Lerp(view.fieldOfView, normalArmoryFov + 7f, dt * 5.8f);

            Vector3 pivot = car.Root.position + Vector3.up * 1.42f;
            Vector3 intent = car.Root.TransformDirection(new Vector3(0.16f, 2.05f, -5.85f));
            Vector3 direction = intent.normalized;
            float distance = intent.magnitude;
            // Sweeps a 0.17 m sphere toward the desired position. `sight` holds 20 results, and
            // hits beyond that are not seen.
            int blockers = Physics.SphereCastNonAlloc(pivot, 0.17f, direction, sight,
                distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < blockers; i++)
                if (!sight[i].transform.IsChildOf(car.Root))
                    distance = Mathf.Min(distance, Mathf.Max(0.48f, sight[i].distance - 0.09f));
            Vector3 desired = pivot + direction * distance;
            // Exponential smoothing that does not depend on frame rate. At dt 0.016 the blend is
            // about 0.148 per frame.
            float blend = 1f - Mathf.Exp(-dt * 10f);
            view.transform.SetPositionAndRotation(
                Vector3.Lerp(view.transform.position, desired, blend),
                Quaternion.Slerp(view.transform.rotation, Quaternion.LookRotation(
                    (pivot + car.Root.forward * 0.8f) - desired), blend));
            return true;
        }

        void TickParkedToros()
        {
            foreach (WorkshopToros car in toros) car.TickParked();
        }

        void ResetToros()
        {
            foreach (WorkshopToros car in toros) car.Reset();
        }

        /// <summary>
        /// Builds one snapshot per car, in `toros` index order. Euler angles come back from Unity
        /// in 0–360, and `DeltaAngle` maps them to -180–180 (350 becomes -10).
        /// </summary>
        OnlineTorosState[] CaptureToros()
            => Array.ConvertAll(toros, car => new OnlineTorosState
            {
                x = car.Root.position.x,
                y = car.Root.position.y,
                z = car.Root.position.z,
                yaw = Mathf.DeltaAngle(0f, car.Root.eulerAngles.y),
                pitch = Mathf.DeltaAngle(0f, car.Root.eulerAngles.x),
                roll = Mathf.DeltaAngle(0f, car.Root.eulerAngles.z),
                steer = car.Steering,
                travel = car.Travel
            });

        /// <summary>
        /// Applies a snapshot only when it has exactly one entry per local car, so entry i always
        /// drives car i. Null or mismatched arrays are ignored. Rebuilding the rotation from pitch,
        /// yaw and roll reverses `CaptureToros`.
        /// </summary>
        void ReadToros(OnlineTorosState[] values, float dt)
        {
            if (values == null || values.Length != toros.Length) return;
            for (int i = 0; i < toros.Length; i++)
                toros[i].Read(values[i].Position, Quaternion.Euler(values[i].pitch, values[i].yaw,
                    values[i].roll), values[i].steer, values[i].travel, dt);
        }

        /// <summary>
        /// While the user drives, shows the control legend; otherwise shows the boarding prompt
        /// only when `NearbyToros` finds a car. This repeats that query's linecasts on every GUI
        /// pass. Both panels sit 110 px above the given height.
        /// </summary>
        void DrawTorosHint(float height)
        {
            if (user.DrivenToros >= 0)
            {
                GUI.DrawTexture(new Rect(21f, height - 110f, 348f, 36f), panel);
                GUI.Label(new Rect(33f, height - 103f, 327f, 27f),
                    "Toros   ·   WASD sür   ·   Boşluk fren   ·   F in", small);
            }
            else if (IsMisafirli && user.Alive && NearbyToros(user) != null)
            {
                GUI.DrawTexture(new Rect(21f, height - 110f, 180f, 36f), panel);
                GUI.Label(new Rect(33f, height - 103f, 157f, 27f), "F   Toros’a bin", small);
            }
        }

        #region Menü

        string loginCode = "";
        string nicknameDraft = "";
        readonly List<Arcana> arcana = new List<Arcana>(32);
        readonly Dictionary<int, Arcana> arcanaReplicas = new Dictionary<int, Arcana>();
        readonly Dictionary<int, Material> arcanaPaint = new Dictionary<int, Material>();
        readonly List<int> obsoleteArcana = new List<int>();
        [SerializeField]
        Vector3[] villagePatrol = Array.Empty<Vector3>();

        #endregion

        #region Fizik / bot

        /// <summary>
        /// Reused result buffers for non-allocating physics queries; their lengths cap how many
        /// hits each query reports.
        /// </summary>
        readonly Collider[] overlap = new Collider[24];
        readonly RaycastHit[] sight = new RaycastHit[20];
        readonly RaycastHit[] teaGround = new RaycastHit[12];
        readonly HashSet<WorkshopCutTarget> hitCrates = new HashSet<WorkshopCutTarget>();
        readonly List<WorkshopArmoryPickup> pickups = new List<WorkshopArmoryPickup>();

        bool selection = true;
        float enemyWindup = -1f;

        /// <summary>
        /// Groups the fighter, the `WorkshopVillageRival` brain, the `WorkshopProjectiles` and the
        /// impact callback for one bot-controlled team member.
        /// </summary>
        sealed class TeamBot
        {
            internal WorkshopArmoryFighter Fighter;
            internal WorkshopVillageRival Brain;
            internal WorkshopProjectiles Shots;
            internal Action<Collider, Vector3, Vector3, float, string> OnImpact;
        }

        readonly Dictionary<WorkshopArmoryFighter, TeamBot> teamBots = new Dictionary<WorkshopArmoryFighter, TeamBot>();
        /// <summary>
        /// Indexed by player slot. `NearbyToros` scans it on online clients to skip cars a teammate
        /// reports driving.
        /// </summary>
        readonly WorkshopArmoryFighter[] teamFighters = new WorkshopArmoryFighter[PlayerCount];
        readonly GameObject[] rosterModels = new GameObject[14];
        readonly CoffeeOkeyGuest[] coffeeGuests = new CoffeeOkeyGuest[4];
        readonly RaycastHit[] coffeeCameraHits = new RaycastHit[12];
        readonly List<(Renderer renderer, bool hidden)> coffeeAvatar = new List<(Renderer, bool)>();
        readonly List<(string text, float expires)> coffeeNotices = new List<(string, float)>(3);
        readonly WorkshopTouchControls touch = new WorkshopTouchControls();
        readonly List<WorkshopTouchControls.Button> touchButtons = new List<WorkshopTouchControls.Button>(14);
        /// <summary>
        /// Each slot starts at -1, meaning no coffee table reported.
        /// </summary>
        readonly int[] reportedCoffeeTables = Enumerable.Repeat(-1, PlayerCount).ToArray();
        readonly int[] receivedCoffeeInput = new int[PlayerCount];
        int onlineSlot = -1;
        int onlineEquip = -1;
        readonly int[] remoteLastAction = new int[PlayerCount];
        readonly Dictionary<string, Material> ruralMaterials = new Dictionary<string, Material>();
        readonly MatchScore[] matchScores = new MatchScore[PlayerCount];
        readonly int[] matchOrder = new int[PlayerCount];
        readonly List<Vector3> respawnSites = new List<Vector3>();
        readonly List<TeamDeath> recentDeaths = new List<TeamDeath>();
        readonly List<(Vector3 site, float weight)> spawnChoices = new List<(Vector3, float)>();
        int matchWinner = -1;
        /// <summary>
        /// Empty until `PlaceToros` runs, so the per-car loops and `CaptureToros` do nothing before
        /// then.
        /// </summary>
        WorkshopToros[] toros = Array.Empty<WorkshopToros>();
        static readonly Key[] slotKeys = { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6 };
        /// <summary>
        /// The settler and defender id and name arrays are parallel and indexed alike, seven
        /// entries each, the same count as `Formation`'s offsets.
        /// </summary>
        static readonly string[] SettlerIds = { "kaportaci-neco", "kebapci-fiko", "mahalle-serserisi-cino", "ev-hanimi-muruvvet", "fikriye-teyze", "hacer-nine", "traktorcu-saban" };
        static readonly string[] SettlerNames = { "Kaportacı Neco", "Kebapçı Fiko", "Mahalle Serserisi Cino", "Ev Hanımı Mürüvvet", "Fikriye Teyze", "Hacer Nine", "Traktörcü Şaban" };
        static readonly string[] DefenderIds = { "kutuk-ayi", "kuyruklu-tilki", "camur-domuz", "tunelci-porsuk", "kozalak-sincap", "citirti-kirpi", "bekci-baykus" };
        static readonly string[] DefenderNames = { "Kütük Ayı", "Kuyruklu Tilki", "Çamur Domuz", "Tünelci Porsuk", "Kozalak Sincap", "Çıtırtı Kirpi", "Bekçi Baykuş" };
        static readonly Vector2[] Formation = { new Vector2(-1.55f, -1.52f), new Vector2(1.55f, -1.52f), new Vector2(-3.12f, -0.28f), new Vector2(3.12f, -0.28f), new Vector2(-2.82f, -3.11f), new Vector2(0f, -3.3f), new Vector2(2.82f, -3.11f) };
        static readonly Color SettlerColor = new Color(1f, 0.67f, 0.4f), DefenderColor = new Color(0.67f, 0.87f, 0.52f);
        /// <summary>
        /// Evaluated once, when the type initialises: true when the process was started with the
        /// `-torbedor-touch` argument.
        /// </summary>
        static readonly bool ForceTouch = Array.IndexOf(Environment.GetCommandLineArgs(), "-torbedor-touch") >= 0;

        /// <summary>
        /// Lays slots out in a grid from the running `index`: column `index % columns`, row `index
        /// / columns`. Example: with 3 columns, index 4 sits in column 1, row 1, at x `card.x + 14
        /// + (cellWidth + 7)` and y `card.y + 57 + (cellHeight + 5)`. `index` advances even for
        /// slots that cannot be clicked, so every slot keeps its place.
        /// </summary>
        void DrawToolSlot(ArmoryTool tool, string label, Rect card, ref int index, int columns,
            float cellWidth, float cellHeight)
        {
            Rect rect = new Rect(card.x + 14f + index % columns * (cellWidth + 7f),
                card.y + 57f + index / columns * (cellHeight + 5f), cellWidth, cellHeight);
            index++;
            bool scope = tool == ArmoryTool.Durbun;
            // The scope slot checks `HasScope` instead of ownership and is highlighted while the
            // scope is mounted.
            bool available = scope? user.HasScope : user.Owns(tool);
            GUI.DrawTexture(rect, user.Slot == tool || (scope && user.ScopeMounted) ? active :  inactive);
            Color color = GUI.color;
            // Unowned tools are drawn dimmed and translucent and cannot be clicked; the GUI colour
            // is restored right after drawing.
            if (!available) GUI.color = new Color(0.56f, 0.7f, 0.65f, 0.36f);
            WorkshopHudIcons.Draw(new Rect(rect.x + 6f, rect.y + 3f, rect.width - 12f, rect.height - 12f), WorkshopHudIcons.ForTool(tool, label));
            GUI.color = color;
            if (!available || !MenuButton(rect, new GUIContent("", label), GUIStyle.none)) return;
            if (scope)
            {
                // An online client only flags a scope pulse for the host to apply; the host or an
                // offline game toggles the scope directly.
                if (OnlineLive && !OnlineHost) onlinePulses |= OnlineScope;
                else user.ToggleScope();
                return;
            }
            SelectEquipment(tool);
        }

        /// <summary>
        /// Snaps the point to the navmesh within 4 m. It rejects the point if the height shifts
        /// more than 2.6 m or no complete path reaches `village`. `clear` is the horizontal
        /// distance to the nearest available non-drop pickup, capped at 82. Example: pickups 30 m
        /// and 50 m away give 30.
        /// </summary>
        static void AddSpawnCandidate(Vector3 point, Vector3 village, NavMeshPath path,
            IEnumerable<WorkshopArmoryPickup> loot, List<(Vector3 site, float clear)> candidates)
        {
            if (!NavMesh.SamplePosition(point, out NavMeshHit sample, 4f, NavMesh.AllAreas)
                || Mathf.Abs(sample.position.y - point.y) > 2.6f
                || !NavMesh.CalculatePath(sample.position, village, NavMesh.AllAreas, path)
                || path.status != NavMeshPathStatus.PathComplete) return;
            float clear = 82f;
            foreach (WorkshopArmoryPickup pickup in loot)
                if (pickup != null && pickup.Available && !pickup.IsDrop)
                    clear = Mathf.Min(clear, Vector3.ProjectOnPlane(pickup.Approach - sample.position, Vector3.up).magnitude);
            candidates.Add((sample.position, clear));
        }

        /// <summary>
        /// `chosen` stores team t's i-th spawn at `t * TeamSize + i`. A point fails if it lies
        /// within 9.5 m horizontally of a placed teammate or 13 m of a placed opponent. With side
        /// 1, team 0 is checked up to rank inclusive. Example: side 1, rank 2 checks team 0 entries
        /// 0–2 and team 1 entries 0–1.
        /// </summary>
        static bool IsSpawnSpaced(Vector3 point, int side, int rank, Vector3[] chosen)
        {
            for (int team = 0; team < 2; team++)
            {
                int placed = rank + (side == 1 && team == 0 ? 1 : 0);
                float spacing = side == team ? 9.5f : 13f;
                for (int i = 0; i < placed; i++)
                    if (Vector3.ProjectOnPlane(point - chosen[team * TeamSize + i], Vector3.up).sqrMagnitude < spacing * spacing)
                        return false;
            }
            return true;
        }

        /// <summary>
        /// Null for an empty seat; seat must be 0–3.
        /// </summary>
        string CoffeeGuestName(int seat) => coffeeGuests[seat]?.Name;

        /// <summary>
        /// Centres a square on (x, y). Example: the default 61 px at (100, 200) gives a rect at
        /// (69.5, 169.5), 61 wide.
        /// </summary>
        void Button(TouchAction action, float x, float y, string icon, float diameter = 61f,
            bool accent = false)
            => touchButtons.Add(new WorkshopTouchControls.Button(action,
                new Rect(x - diameter * 0.5f, y - diameter * 0.5f, diameter, diameter),
                icon, accent));

        /// <summary>
        /// True for colliders with no rigidbody that do not belong to a fighter.
        /// </summary>
        internal static bool IsStaticScenery(Collider item)
            => item.attachedRigidbody == null && item.GetComponentInParent<WorkshopArmoryFighter>() == null;

        /// <summary>
        /// Snaps the point to the navmesh within 2 m and rejects it if the height shifts more than
        /// 0.72 m. Points closer than 2 m (squared 4) to an existing site are dropped as
        /// duplicates.
        /// </summary>
        void AddRespawnSite(Vector3 requested)
        {
            if (!NavMesh.SamplePosition(requested, out NavMeshHit sample, 2f, NavMesh.AllAreas)
                || Mathf.Abs(sample.position.y - requested.y) > 0.72f) return;
            if (respawnSites.Exists(point => (point - sample.position).sqrMagnitude < 4f)) return;
            respawnSites.Add(sample.position);
        }

        /// <summary>
        /// Coroutine that exchanges the sign-in ticket and typed code for an account token.
        /// `accountBusy` stays set only while the request is in flight. It fails with a message
        /// when the request fails or returns no token. On success it stores the token, clears the
        /// code and ticket, then opens the nickname page if the reply has no nickname, otherwise
        /// finishes sign-in. The `using` block disposes the request on every exit.
        /// </summary>
        IEnumerator CompleteGoogleSignIn()
        {
            accountBusy = true;
            accountError = null;
            using (UnityWebRequest web = AccountRequest(onlineApi, "/google/complete", "POST",
                JsonUtility.ToJson(new GoogleConfirmation { ticket = signInTicket, code = loginCode.Trim() }), null))
            {
                yield return web.SendWebRequest();
                accountBusy = false;
                AccountReply reply = ReadAccount(web);
                if (web.result != UnityWebRequest.Result.Success || string.IsNullOrEmpty(reply?.token))
                {
                    accountError = "Kod geçersiz veya süresi dolmuş. Yeni kod alabilirsin.";
                    yield break;
                }
                accountApi = onlineApi;
                accountToken = reply.token;
                accountNickname = string.IsNullOrEmpty(reply.nickname) ? null : reply.nickname;
                loginCode = signInTicket = null;
                if (accountNickname == null)
                {
                    nicknameDraft = "";
                    accountPage = AccountPage.Nickname;
                }
                else FinishAccount();
            }
        }

        /// <summary>
        /// `JsonUtility` matches JSON keys to these field names, so they must keep the server's
        /// snake-case spelling.
        /// </summary>
        [Serializable]
        sealed class AccountReply
        {
            public bool google_enabled;
            public string ticket, url, token, nickname, detail, status;
            public bool onboarded;
            public AccountProfile profile;
        }

        [Serializable]
        sealed class GoogleConfirmation
        {
            public string ticket, code;
        }

        [Serializable]
        sealed class NicknamePayload
        {
            public string nickname;
        }

        [Serializable]
        sealed class OnlineArcana
        {
            public int id, kind;
            public float x, y, z, scale, yaw;
            internal Vector3 Position => new Vector3(x, y, z);
        }

        sealed class Arcana
        {
            internal int Id;
            internal int Kind;
            internal Transform Visual;
            internal WorkshopGhostVisual Ghost;
            internal Vector3 Position, Heading;
            internal float Age, Life, Radius;
            internal WorkshopArmoryFighter Owner;
        }

        [Serializable]
        sealed class OnlineCoffeeInput
        {
            public int id;
            public string command;
        }

        [Serializable]
        sealed class OnlineCoffeePatrons
        {
            public int table;
            public int[] guests;
        }

        /// <summary>
        /// Per-table state for four seats. `People` uses -1 for an empty seat, and the other four
        /// arrays are indexed by the same seat.
        /// </summary>
        sealed class OnlineCoffeeParty
        {
            internal readonly CoffeeOkeyTable Table;
            internal CoffeeOkeyMatch Match;
            internal CoffeeOkeySession Rules;
            internal readonly int[] People = { -1, -1, -1, -1 };
            internal readonly WorkshopArmoryFighter[] Actors = new WorkshopArmoryFighter[4];
            internal readonly CoffeeOkeyGuest[] Guests = new CoffeeOkeyGuest[4];
            internal readonly float[] Seating = new float[4];
            internal readonly string[] Notice = new string[4];
            internal float InviteIn = .85f, BotClock = .56f;
            internal OnlineCoffeeParty(CoffeeOkeyTable table) => Table = table;
        }

        [Serializable]
        sealed class OnlineQueue
        {
            public string queue_id;
            public int preferred_slot;
            public bool create;
        }

        [Serializable]
        sealed class OnlineLobby
        {
            public string phase, match_id, token;
            public int slot, seed, host_slot, remaining_ms;
            public OnlineSeat[] slots;
            public OnlineRound state;
        }

        [Serializable]
        sealed class OnlineSeat
        {
            public int slot;
            public string role, nickname;
            public OnlinePosition pose;
            public OnlineCommand command;
        }

        /// <summary>
        /// Base pose shared by seats and actors; `OnlineActor` adds its fields to the same JSON
        /// object.
        /// </summary>
        [Serializable]
        internal class OnlinePosition
        {
            public float x, y, z, yaw;
            public int moving;
            internal Vector3 Feet => new Vector3(x, y, z);
        }

        [Serializable]
        internal sealed class OnlineActor : OnlinePosition
        {
            public float health;
            public int tool, scope_tool = 6;
            public int style, owned, action, coffee_table = -1, coffee_seat = -1;
            public int toros = -1;
            public bool scope_owned, rifle_aiming;
            public int kills, deaths;
            public Vector3 aim_target;
            public int mana;
            public string item;
            public int[] magazines, reserves;
            public float respawn, protection;
            public int coffee_ack;
        }

        [Serializable]
        sealed class OnlineRound
        {
            public int tick;
            public TeamDeath[] death_feed;
            public OnlineActor[] actors;
            public int[] taken;
            public string[] coffee;
            public string your_coffee;
            public OnlineCoffeePatrons[] coffee_tables;
            public OnlineArcana[] arcana;
            public OnlineTorosState[] vehicles;
            public int winner = -1;
            public float match_remaining = TeamMatchSeconds;
        }

        [Serializable]
        sealed class OnlineCommand
        {
            public int seq, flags, equip = -1;
            public float x, z, yaw, pitch;
            public string coffee;
        }

        /// <summary>
        /// `Difference` is kills minus deaths: 5 kills and 3 deaths give 2.
        /// </summary>
        struct MatchScore
        {
            internal int Kills, Deaths;
            internal float RespawnIn, ProtectedFor;
            internal int Difference => Kills - Deaths;
        }

        [Serializable]
        sealed class TeamDeath
        {
            public int id, victim, killer = -1;
            public string method;
            public float remaining = -1f;
        }

        /// <summary>
        /// Written by `CaptureToros` and read by `ReadToros`, with angles in -180–180.
        /// </summary>
        [Serializable]
        sealed class OnlineTorosState
        {
            public float x, y, z, yaw, pitch, roll, steer, travel;
            internal Vector3 Position => new Vector3(x, y, z);
        }

        #endregion
    }
}
