/*
 * Runs a browser-based Google sign-in for the online modes and manages the arena's "arcana":
 * stones, homing genies and signature rings. The account path goes RequestAccount, then
 * OpenGoogle, which fetches a ticket and opens the browser, then FinishGoogle, which trades ticket
 * plus typed code for a token, then SaveNickname for new players, and finally FinishAccount.
 * DrawAccountDialog drives each step from IMGUI, with accountBusy keeping requests from
 * overlapping. The token, its issuing API and the nickname live in static fields, so a sign-in is
 * shared across instances. Arcana items sit in one list that TickArcana advances and trims,
 * CaptureArcana snapshots for the network, and ReadArcana mirrors into local replicas.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TorbeDor.Workshop
{
    public sealed partial class WorkshopArmoryArena : MonoBehaviour
    {
        #region Live account profiles

        /// <summary>
        /// Static, like the token and nickname, so a sign-in outlives this component. It records
        /// which API base issued the token, and RequestAccount and AccountAuthorization compare it
        /// with onlineApi before reusing anything.
        /// </summary>
        private static string accountApi;
        private static string accountToken;
        private static string accountNickname;
        private AccountPage accountPage;
        /// <summary>
        /// Ticket returned by the start call. FinishGoogle sends it back with the typed code, and a
        /// successful finish clears it.
        /// </summary>
        private string signInTicket;
        private string accountError;
        /// <summary>
        /// Set by RequestAccount(join: true). FinishAccount consumes it to start matchmaking, and
        /// closing the dialog drops it.
        /// </summary>
        private bool joiningAfterSignIn;
        /// <summary>
        /// True while a request coroutine runs. Dialog buttons check it so no second request
        /// starts, and it switches the status line to the connecting text.
        /// </summary>
        private bool accountBusy;
        /// <summary>
        /// Non-null only while a touch keyboard is open for the dialog. CloseAccountKeyboard
        /// deactivates it and forgets it.
        /// </summary>
        private TouchScreenKeyboard accountKeyboard;

        /// <summary>
        /// Dialog step. Google shows the start button, Connect takes the code shown in the browser,
        /// and Nickname takes the player name. Closed hides the dialog.
        /// </summary>
        private enum AccountPage
        {
            Closed,
            Google,
            Connect,
            Nickname
        }

        /// <summary>
        /// Gives the stored token only when the current API issued it and passes
        /// AccountEndpointAllowed. Otherwise it gives null, which sends RequestAccount to the
        /// Google step.
        /// </summary>
        private string AccountAuthorization =>
            accountApi == onlineApi && AccountEndpointAllowed ? accountToken : null;

        /// <summary>
        /// The API must be an absolute URI that is HTTPS or points at a loopback host. A plain-HTTP
        /// remote address fails, so no stored token is used with it.
        /// </summary>
        private bool AccountEndpointAllowed =>
            Uri.TryCreate(onlineApi, UriKind.Absolute, out Uri uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback);

        private bool AccountDialogOpen => accountPage != AccountPage.Closed;

        /// <summary>
        /// Picks the match API first, because both the nickname prefill and the page choice compare
        /// against it. A usable token skips straight to the nickname page, prefilled with the
        /// stored nickname. A token from a different API is neither prefilled nor used.
        /// </summary>
        private void RequestAccount(bool join = false)
        {
            onlineApi = MatchApi();
            joiningAfterSignIn = join;
            accountError = null;
            nicknameDraft = accountApi == onlineApi ? accountNickname ?? "" : "";
            accountPage = AccountAuthorization == null
                ? AccountPage.Google
                : AccountPage.Nickname;
        }

        /// <summary>
        /// Builds but does not send a request to the base URL plus "/v1/auth" plus path, with an
        /// 8-second timeout. A redirect limit of 0 means redirects are not followed. A JSON body
        /// and its content type are added only when json is given, and a bearer header only when
        /// token is given. Callers dispose the request through using blocks.
        /// </summary>
        private static UnityEngine.Networking.UnityWebRequest AccountRequest(
            string api,
            string path,
            string method,
            string json = null,
            string token = null)
        {
            UnityEngine.Networking.UnityWebRequest request =
                new UnityEngine.Networking.UnityWebRequest(
                    api + "/v1/auth" + path,
                    method)
                {
                    downloadHandler =
                        new UnityEngine.Networking.DownloadHandlerBuffer(),
                    timeout = 8
                };
            request.redirectLimit = 0;
            if (json != null)
            {
                request.uploadHandler =
                    new UnityEngine.Networking.UploadHandlerRaw(
                        System.Text.Encoding.UTF8.GetBytes(json));
                request.SetRequestHeader("Content-Type", "application/json");
            }
            if (token != null)
                request.SetRequestHeader("Authorization",
                    "Bearer " + token);
            return request;
        }

        /// <summary>
        /// Parses the buffered body into an AccountReply. A body JsonUtility rejects with
        /// ArgumentException yields null, and each caller reads the result through ?. so null
        /// counts as failure.
        /// </summary>
        private static AccountReply ReadAccount(
            UnityEngine.Networking.UnityWebRequest request)
        {
            try
            {
                return UnityEngine.JsonUtility.FromJson<AccountReply>(
                    request.downloadHandler?.text ?? "");
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Asks the server for a sign-in URL and ticket. The browser opens only if the URL is
        /// absolute HTTPS or loopback and the ticket has 32 to 36 characters. On success the code
        /// field is cleared and the dialog moves to Connect. Any other reply, including a network
        /// failure, leaves an error on the current page. The ticket is stored even when these
        /// checks fail. The reload button calls this again for a fresh ticket.
        /// </summary>
        private System.Collections.IEnumerator OpenGoogle()
        {
            accountBusy = true;
            using (UnityEngine.Networking.UnityWebRequest request =
                AccountRequest(onlineApi, "/google/start", "POST"))
            {
                request.downloadHandler.Dispose();
                request.downloadHandler =
                    new UnityEngine.Networking.DownloadHandlerBuffer();
                yield return request.SendWebRequest();
                AccountReply response = ReadAccount(request);
                signInTicket = response?.ticket;
                if (Uri.TryCreate(response?.url, UriKind.Absolute, out Uri uri) &&
                    (uri.Scheme == Uri.UriSchemeHttps || uri.IsLoopback) &&
                    (signInTicket?.Length ?? 0) is >= 32 and <= 36)
                {
                    Application.OpenURL(uri.AbsoluteUri);
                    loginCode = "";
                    accountPage = AccountPage.Connect;
                }
                else
                {
                    accountError = "Google bağlantısı hazırlanamadı";
                }
            }
            accountBusy = false;
        }

        /// <summary>
        /// Without a ticket, or with a trimmed code outside 12 to 28 characters, the coroutine ends
        /// before any request. In that case busy and error state are left untouched. The dialog
        /// itself only requires 3 characters.
        /// </summary>
        private System.Collections.IEnumerator FinishGoogle()
        {
            string code = loginCode?.Trim();
            if (signInTicket == null || code is not { Length: >= 12 and <= 28 })
                yield break;
            accountBusy = true;
            accountError = null;
            string payload =
                "{\"ticket\":\"" + signInTicket + "\",\"code\":\"" + code + "\"}";
            using (UnityEngine.Networking.UnityWebRequest request =
                AccountRequest(onlineApi, "/google/finish", "POST", payload))
            {
                yield return request.SendWebRequest();
                AccountReply response = ReadAccount(request);
                // Success needs a profile, a token of 1 to 512 characters, and the current API
                // still passing the HTTPS/loopback test. Only then are the static account fields
                // replaced, so a rejected reply keeps an earlier sign-in.
                if (response?.profile != null && AccountEndpointAllowed && response.token?.Length is > 0 and <= 512)
                {
                    accountApi = onlineApi;
                    accountToken = response.token;
                    accountNickname = response.profile.nickname;
                    signInTicket = null;
                    loginCode = "";
                    // An already onboarded account closes the dialog at once, which may start
                    // matchmaking. A new one must pick a nickname, starting from an empty draft.
                    if (response.onboarded)
                        FinishAccount();
                    else
                    {
                        nicknameDraft = "";
                        accountPage = AccountPage.Nickname;
                    }
                }
                else
                {
                    // A parseable reply with HTTP 409 selects the linked-to-another-player
                    // message. Everything else selects the unusable-code message.
                    accountError =
                        response != null && request.responseCode == 409
                            ? "Bu Google hesabı başka bir oyun oyuncusuna bağlı"
                            : "Girdiğin kod kullanılamıyor";
                    // If the request ended in a connection or protocol error, and either the reply
                    // carried a status or the HTTP code is 400 or above, this replaces whichever
                    // message was chosen above.
                    if ((UnityEngine.Networking.UnityWebRequest.Result.ConnectionError ==
                            request.result ||
                        UnityEngine.Networking.UnityWebRequest.Result.ProtocolError ==
                            request.result) &&
                        (!string.IsNullOrWhiteSpace(response?.status) ||
                        request.responseCode >= 400))
                        accountError = "Google bağlantısı doğrulanamadı";
                }
            }
            accountBusy = false;
        }

        /// <summary>
        /// Trims the draft and collapses whitespace runs to one space. For example, "  Kara   Kurt
        /// " becomes "Kara Kurt", 9 characters, which passes the 3 to 18 check. Names outside that
        /// range, or a missing token, end without a request. The PATCH goes to accountApi, the API
        /// that issued the token, not onlineApi.
        /// </summary>
        private System.Collections.IEnumerator SaveNickname()
        {
            string nickname =
                System.Text.RegularExpressions.Regex.Replace(
                    nicknameDraft.Trim(), "\\s+", " ");
            if (accountToken == null || nickname.Length is < 3 or > 18)
                yield break;
            accountBusy = true;
            accountError = null;
            // The serialized NicknamePayload object is nested under a top-level nickname key.
            string payload =
                "{\"nickname\":" +
                UnityEngine.JsonUtility.ToJson(new NicknamePayload
                { nickname = nickname }) + "}";
            using (UnityEngine.Networking.UnityWebRequest request =
                AccountRequest(accountApi, "/nickname", "PATCH", payload, accountToken))
            {
                yield return request.SendWebRequest();
                AccountReply response = ReadAccount(request);
                // A returned profile means the name was accepted. The server's spelling is stored
                // and the dialog closes through FinishAccount.
                if (response?.profile != null)
                {
                    accountNickname = response.profile.nickname;
                    FinishAccount();
                }
                else
                {
                    // Known statuses get their own message. Without one, the generic message is
                    // set only when the request did not fail at the connection or protocol level.
                    // For those failures the error stays cleared.
                    if (response?.status == "taken")
                        accountError = "Bu oyuncu adı başkasında";
                    else if (response?.status == "session_changed")
                        accountError = "Yeni bir giriş kodu al";
                    else if (UnityEngine.Networking.UnityWebRequest.Result.ConnectionError !=
                            request.result &&
                        UnityEngine.Networking.UnityWebRequest.Result.ProtocolError !=
                            request.result)
                        accountError = "Ad doğrulanamadı";
                }
            }
            accountBusy = false;
        }

        /// <summary>
        /// Common exit after a sign-in or a nickname save. The join flag is cleared before
        /// BeginMatchmaking, so one sign-in starts matchmaking once.
        /// </summary>
        private void FinishAccount()
        {
            CloseAccountKeyboard();
            accountPage = AccountPage.Closed;
            if (joiningAfterSignIn)
            {
                joiningAfterSignIn = false;
                BeginMatchmaking();
            }
        }

        /// <summary>
        /// Also works when no keyboard is open. The field is nulled either way.
        /// </summary>
        private void CloseAccountKeyboard()
        {
            if (accountKeyboard != null)
                accountKeyboard.active = false;
            accountKeyboard = null;
        }

        /// <summary>
        /// Draws nothing while closed. The box is at most 470 wide, keeps 28 pixels of margin per
        /// side, is 248 high, and sits at 42% of the free height. For example, on 1280×720 the
        /// width is 470, x is (1280 − 470) × .5 = 405, and y is (720 − 248) × .42 ≈ 198.
        /// </summary>
        private void DrawAccountDialog(float w, float h)
        {
            if (!AccountDialogOpen)
                return;
            // Tints the white texture into a translucent dark overlay over the whole screen. It
            // then restores the previous GUI color so later controls are untinted.
            UnityEngine.Color previous = UnityEngine.GUI.color;
            UnityEngine.GUI.color = new UnityEngine.Color(.02f, .055f, .062f, .82f);
            UnityEngine.GUI.DrawTexture(new Rect(0f, 0f, w, h), UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.color = previous;

            float width = Mathf.Min(w - 56f, 470f);
            Rect box = new Rect((w - width) * .5f, (h - 248f) * .42f,
                width, 248f);
            UnityEngine.GUI.DrawTexture(box, panel);
            string title = accountPage == AccountPage.Google ? "Google ile giriş" :
                accountPage == AccountPage.Connect ? "Giriş kodu" :
                "Oyuncu adın";
            WorkshopHudIcons.Draw(new Rect(box.x + 16f, box.y + 17f, 31f, 31f),
                "people");
            UnityEngine.GUI.Label(new Rect(box.x + 57f, box.y + 16f,
                width - 112f, 40f), title, text);
            // The close button is drawn every frame but ignored while busy, so the dialog stays
            // open under a running request. Closing also cancels a pending join.
            if (IconButton(new Rect(box.xMax - 50f, box.y + 12f, 38f, 38f),
                "close", "Kapat") && !accountBusy)
            {
                CloseAccountKeyboard();
                accountPage = AccountPage.Closed;
                joiningAfterSignIn = false;
                return;
            }

            if (accountPage == AccountPage.Google)
            {
                UnityEngine.GUI.Label(new Rect(box.x + 21f, box.y + 68f, width - 42f, 44f),
                    "Giriş tarayıcıda açılır.", small);
                if (!accountBusy && MenuButton(new Rect(box.x + 21f, box.y + 122f,
                    width - 42f, 48f), "Google ile giriş", button))
                    StartCoroutine(OpenGoogle());
            }
            else
            {
                bool nickname = accountPage == AccountPage.Nickname;
                UnityEngine.GUI.Label(new Rect(box.x + 21f, box.y + 60f, width - 42f, 32f),
                    nickname ? "Maçta görünecek ad · 3–18 karakter" :
                    "Tarayıcıda gösterilen kodu buraya gir.", small);
                UnityEngine.Rect codeBox = new UnityEngine.Rect(box.x + 20f, box.y + 99f,
                    width - 92f, 47f);
                // Connect and Nickname share one field. Its limit of 18 matches SaveNickname's
                // maximum, and 28 matches FinishGoogle's longest code.
                string value = nickname ? nicknameDraft : loginCode ?? "";
                int limit = nickname ? 18 : 28;
                // On touch devices an invisible button over the drawn box opens the system
                // keyboard, with an ASCII-capable layout for codes. While the keyboard is open its
                // text replaces the value each frame. Done or Canceled closes it, and the text
                // typed so far is kept either way.
                if (TouchMode && TouchScreenKeyboard.isSupported)
                {
                    UnityEngine.GUI.DrawTexture(codeBox, inactive);
                    UnityEngine.GUI.Label(new Rect(codeBox.x + 9f, codeBox.y + 7f,
                        codeBox.width - 18f, 33f), value, text);
                    if (MenuButton(codeBox, new GUIContent("", "Yaz"),
                        UnityEngine.GUIStyle.none))
                        accountKeyboard = TouchScreenKeyboard.Open(value,
                            nickname ? TouchScreenKeyboardType.Default :
                            TouchScreenKeyboardType.ASCIICapable,
                            false, false, false, false, "", limit);
                    if (accountKeyboard != null)
                    {
                        value = accountKeyboard.text;
                        if (accountKeyboard.status is TouchScreenKeyboard.Status.Done or
                            TouchScreenKeyboard.Status.Canceled)
                            CloseAccountKeyboard();
                    }
                }
                else
                    value = UnityEngine.GUI.TextField(codeBox, value, limit,
                        new UnityEngine.GUIStyle(UnityEngine.GUI.skin.textField)
                        { fontSize = 21 });
                // Written back each frame so the draft persists between frames and reaches the
                // coroutines.
                if (nickname)
                    nicknameDraft = value;
                else
                    loginCode = value;
                if (IconButton(new UnityEngine.Rect(codeBox.xMax + 10f, codeBox.y,
                    47f, 47f), "check", "Onayla", true))
                {
                    // Requires only 3 trimmed characters here. SaveNickname and FinishGoogle apply
                    // their own tighter bounds and may return without a request.
                    if (!accountBusy && value.Trim().Length >= 3)
                    {
                        CloseAccountKeyboard();
                        StartCoroutine(nickname ? SaveNickname() : FinishGoogle());
                    }
                }
                // Shown on the Connect page only. It fetches a new ticket, which replaces the old
                // one, and reopens the browser.
                if (!nickname && IconButton(new UnityEngine.Rect(codeBox.x, codeBox.yMax + 8f,
                    39f, 39f), "reload", "Yeni kod al") && !accountBusy)
                {
                    CloseAccountKeyboard();
                    StartCoroutine(OpenGoogle());
                }
            }
            // While busy, the connecting text takes precedence over any error message.
            if (accountBusy || !string.IsNullOrEmpty(accountError))
                UnityEngine.GUI.Label(new Rect(box.x + 21f, box.yMax - 38f, width - 38f, 32f),
                    accountBusy ? "Bağlanıyor…" : accountError, small);
        }
        #endregion

        /// <summary>
        /// Arcana kinds. Values from Pulse upward are signature rings, with kind − Pulse giving the
        /// signature style used in ArcanaColor.
        /// </summary>
        private const int GreenStone = 0, BlueStone = 1, Genie = 2, Pulse = 3;
        /// <summary>
        /// Amounts TakeStone grants: a blue stone adds 50 mana, a green stone restores 30 health.
        /// </summary>
        private const int StoneMana = 50, StoneHealth = 30;
        private Mesh crystalMesh, ringMesh;
        private int arcanaId;
        private const float SignatureSupportRadius = 4.6f;
        private const float SignaturePulseRadius = 3f;
        private WorkshopArmoryFighter watchedEnemy;

        [SerializeField] private WorkshopArmoryFighter dayi;
        [SerializeField] private WorkshopArmoryFighter beaver;
        [SerializeField] private Camera view;
        [SerializeField] private WorkshopArmoryWeapon[] rack;
        [SerializeField] private Material effectMaterial;
        [SerializeField] private Material muzzleFire;
        [SerializeField] private Mesh bulletModel;
        [SerializeField] private Mesh rocketModel;
        [SerializeField] private Material bulletMaterial;
        [SerializeField] private Material rocketMaterial;
        [SerializeField] private Transform villageArrival;
        [SerializeField] private Transform villageRival;
        [SerializeField] private UnityEngine.AI.NavMeshData villageNavigation;
        [SerializeField] private string villageName;
        [SerializeField] private bool villageTeamModeByDefault;
        private const string VillageScene = "TorbeDorVillage";
        private const string MisafirliScene = "TorbeDorMisafirli";
        private const string WorkshopScene = "TorbeDorArena";
        private WorkshopCutTarget[] crates;
        private WorkshopArmoryPickup nearby;
        private WorkshopProjectiles dayiShots;
        private WorkshopProjectiles beaverShots;
        private WorkshopComic comic;
        private WorkshopArenaWind wind;
        private WorkshopVillageRival villageOpponent;
        private Action<Collider, Vector3, Vector3, float, string> hitDayi;
        private Action<Collider, Vector3, Vector3, float, string> hitBeaver;
        private WorkshopArmoryFighter user;
        private WorkshopArmoryFighter rival;
        private WorkshopWeaponAudio weaponAudio;
        private WorkshopMovementEffects movementEffects;
        private WorkshopScopeView scopeView;
        private bool inventory;
        private bool result;
        private bool manualTea;
        private bool followWinner;
        private Posture posture;
        private float needsTeaSpace;
        private float needsTeaKnife;
        private float lootDisplayIn;
        private ArmoryTool? queuedEquipment;
        private float yaw;
        private float pitch;
        private float opponentClock;
        private float enemyDecision;
        private GUIStyle title;
        private GUIStyle text;
        private GUIStyle small;
        private GUIStyle button;
        private Texture2D panel;
        private Texture2D active;
        private Texture2D inactive;
        private static Texture2D gameLogo;
        private float uiScale;
        private const int TeamSize = 8;
        private const string KangalName = "Deli Kangal";
        private const string ShepherdName = "Çoban Ahmet";
        private GameObject kangalModel;
        private GameObject shepherdModel;
        private GameObject companionModel;
        private bool useKangal;
        private bool useShepherd;
        [SerializeField] private Transform villageTeamForest;
        private WorkshopVillageTeamPlan villagePlan;
        private WorkshopVillageTeamPlan forestPlan;
        private WorkshopArmoryFighter settlerTemplate;
        private WorkshopArmoryFighter defenderTemplate;
        private bool teamRoundActive;
        private bool rosterOpen;
        private int standIns;
        private int tacticalRound;
        private GUIStyle rosterButton;
        private GUIStyle rosterCompact;
        private GUIStyle rosterAbility;
        private CoffeeOkeyTable[] coffeeTables;
        private CoffeeOkeyTable activeOkeyTable;
        private CoffeeOkeySession coffeeSession;
        private CoffeeOkeyView okeyView;
        private float coffeeSeating;
        private float coffeeFieldOfView;
        private const float ControlOpacity = 0.56f;
        private Texture2D hudDisc;
        private Texture2D hudRing;
        private OnlineCoffeeParty[] onlineCoffeeParties;
        private CoffeeOkeyGuest[][] coffeeReplicas;
        private string onlineCoffeeCommand;
        private int coffeeInputId;
        private bool leavingOnlineCoffee;
        /// <summary>
        /// Each is a distinct power of two, so any mix of held inputs fits in one int as a bit
        /// mask. For example, jump plus aim is 1 | 4 = 5.
        /// </summary>
        private const int OnlineJump = 1;
        private const int OnlineSprint = 2;
        private const int OnlineAim = 4;
        private const int OnlineFire = 8;
        private const int OnlinePickup = 16;
        private const int OnlineReload = 32;
        private const int OnlineDucked = 64;
        private const int OnlineProne = 128;
        private const int OnlineScope = 256;
        private const int OnlineCover = 512;
        private const int OnlineSawSide = 1024;
        private const int OnlineBrake = 2048;
        private Coroutine onlineLoop;
        private OnlineLobby onlineLobby;
        private WorkshopArmoryPickup[] onlineScenePickups;
        private string onlineApi;
        private string onlineToken;
        private string onlineMatchId;
        private string onlineStatus;
        private string onlinePhase;
        private bool onlineTransition;
        private bool onlineWantsForest;
        private float onlineSearchEnd;
        private float onlineCountdownAt;
        private float lastOnlineReply;
        private int onlineSequence;
        private int onlineTick;
        private int onlinePulses;
        private float onlineMoveX;
        private float onlineMoveZ;
        private int onlineHeld;
        private float normalArmoryFov;
        private WorkshopShepherdCompanion shepherdDog;
        private const float TeamMatchSeconds = 300f;
        private const float RespawnDelay = 2.6f;
        private const float SpawnGrace = 1.25f;
        private const float KillFeedSeconds = 5f;
        private UnityEngine.AI.NavMeshPath respawnPath;
        private float matchRemaining;
        private int deathNumber;
        private Transform teamPodium;
        private Material podiumWood;
        private Material podiumPaint;
        private float gameplayFieldOfView;

        /// <summary>
        /// Only a kill by another fighter drops stones. None drop after the result or during online
        /// warmup.
        /// </summary>
        internal void DropDuelStones(WorkshopArmoryFighter victim,
            WorkshopArmoryFighter attacker)
        {
            if (attacker == null || attacker == victim || result || OnlineWarmup)
                return;
            DropKillStones(victim);
        }

        /// <summary>
        /// The green stone lands .43 units to the victim's left and the blue one .43 to the right,
        /// each living 23 seconds through AddStone.
        /// </summary>
        private void DropKillStones(WorkshopArmoryFighter victim)
        {
            Vector3 death = victim.transform.position;
            AddStone(GreenStone, death - victim.transform.right * .43f);
            AddStone(BlueStone, death + victim.transform.right * .43f);
        }

        private void AddStone(int kind, Vector3 position)
        {
            // This snaps the stone to ground found between .75 above and 1.05 below it. The mask
            // Physics.DefaultRaycastLayers skips layer 2. With no hit, the stone keeps the given height.
            if (Physics.Raycast(position + Vector3.up * .75f, Vector3.down, out RaycastHit ground,
                1.8f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                position.y = ground.point.y;
            NewArcana(kind, position, 23f);
        }

        /// <summary>
        /// Finds the closest stone the actor needs. The starting bound 36 is a squared distance, so
        /// only stones within 6 units count, and only with at most 1.1 units of height difference.
        /// Age .28 is just past the .24 pickup delay in TickArcana. With no match it returns false
        /// and a default goal.
        /// </summary>
        internal bool NearbyUsefulStone(WorkshopArmoryFighter actor, out Vector3 goal)
        {
            goal = default;
            float nearest = 36f; bool found = false;
            foreach (Arcana item in arcana)
            {
                if (item.Kind > BlueStone || item.Age < .28f || !Useful(actor, item.Kind))
                    continue;
                Vector3 delta = item.Position - actor.transform.position;
                if (delta.sqrMagnitude >= nearest || Mathf.Abs(delta.y) > 1.1f)
                    continue;
                found = true; goal = item.Position; nearest = delta.sqrMagnitude;
            }
            return found;
        }

        /// <summary>
        /// Blue is useful below 100 mana, green below 100 health. A fighter full on that resource
        /// never takes the stone.
        /// </summary>
        private static bool Useful(WorkshopArmoryFighter actor, int kind)
        {
            return kind == BlueStone ? actor.Mana < 100 : actor.Health < 100f;
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not skip the next entry. An item ends when its life
        /// runs out or when its kind's step reports it finished.
        /// </summary>
        private void TickArcana(float dt)
        {
            for (int i = arcana.Count - 1; i >= 0; i--)
            {
                Arcana item = arcana[i]; item.Age += dt;
                bool finished = item.Age >= item.Life;
                if (!finished)
                {
                    if (item.Kind <= BlueStone)
                    {
                        // Each stone hops once. The arc peaks at .49 after .225 s and is back to
                        // zero by .45 s, on top of a .27 base and a .052 bob. Scale swings between
                        // .8 and 1.
                        float rise = Mathf.Sin(Mathf.Clamp01(item.Age / .45f) * Mathf.PI) * .49f;
                        item.Visual.position = item.Position + Vector3.up * (.27f + rise +
                            .052f * Mathf.Sin(item.Age * 5f));
                        item.Visual.localScale = Vector3.one * (.9f + .1f * Mathf.Sin(item.Age * 4f));
                        item.Visual.rotation = Quaternion.Euler(10f, item.Age * 92f, 12f);
                        // No fighter can take a stone during its first .24 s. After that, a
                        // successful take ends the item.
                        finished = item.Age >= .24f && TakeStone(item);
                    }
                    else if (item.Kind == Genie)
                        finished = AdvanceGenie(item, dt);
                    else
                    {
                        // Rings grow from .19 × Radius to .8 × Radius at the end of life (a lerp
                        // of 1 times 1 − .2), while rising from .13 to .61 above their position.
                        float grow = item.Age / item.Life;
                        item.Visual.localScale = Vector3.one * (item.Radius *
                            Mathf.Lerp(.19f, 1f, Mathf.SmoothStep(0f, 1f, grow)) *
                            (1f - .2f * grow));
                        item.Visual.position = item.Position + Vector3.up * (.13f + grow * .48f);
                    }
                }
                if (!finished) continue;
                Destroy(item.Visual.gameObject);
                arcana.RemoveAt(i);
            }
            // Caps the list at 96. NewArcana appends, so index 0 is the oldest and is destroyed
            // first.
            while (arcana.Count > 96)
            {
                Destroy(arcana[0].Visual.gameObject); arcana.RemoveAt(0);
            }
        }

        /// <summary>
        /// Gives the stone to the closest eligible fighter within 1.05 units of its ground
        /// position. Eligible means alive, not coffee-protected, DrivenToros below zero, needing
        /// the resource, and having a clear line from its center to the floating stone. Team rounds
        /// check every team fighter, duels only dayi and beaver. Returns true when taken so
        /// TickArcana removes the stone.
        /// </summary>
        private bool TakeStone(Arcana item)
        {
            WorkshopArmoryFighter chosen = null; float nearest = 1.05f * 1.05f;
            void Consider(WorkshopArmoryFighter fighter)
            {
                if (fighter == null || !fighter.Alive || fighter.CoffeeProtected || fighter.DrivenToros >= 0 || !Useful(fighter, item.Kind))
                    return;
                float distance = (fighter.transform.position - item.Position).sqrMagnitude;
                if (distance >= nearest || !Clear(fighter.Center, item.Visual.position, fighter))
                    return;
                nearest = distance; chosen = fighter;
            }
            if (TeamRoundActive)
                foreach (WorkshopArmoryFighter fighter in teamFighters) Consider(fighter);
            else
            {
                Consider(dayi); Consider(beaver);
            }
            if (chosen == null) return false;
            if (item.Kind == BlueStone) chosen.AddMana(StoneMana);
            else chosen.RestoreHealth(StoneHealth);
            ShowSignatureNotice(chosen, item.Kind == BlueStone ? "+ MANA" : "+ CAN",
                ArcanaColor(item.Kind));
            return true;
        }

        /// <summary>
        /// Fans three genies at −23°, 0° and +23° around the owner's facing. They start .54 apart
        /// sideways, .58 ahead and .38 above the owner's center, and each lives 3.6 s.
        /// </summary>
        private void SummonGenies(WorkshopArmoryFighter owner)
        {
            for (int i = -1; i <= 1; i++)
            {
                Vector3 heading = Quaternion.AngleAxis(i * 23f, Vector3.up) *
                    owner.transform.forward;
                Arcana item = NewArcana(Genie,
                    owner.Center + Vector3.up * .38f +
                    owner.transform.right * (i * .54f) + heading * .58f, 3.6f);
                item.Owner = owner; item.Heading = heading;
            }
        }

        /// <summary>
        /// Returns true when the genie is spent. It targets the closest fighter on the other side
        /// within 11 units that has clear sight. Because the dot product uses the unnormalized
        /// offset, a target counts unless it lies more than .45 units behind the genie along its
        /// heading.
        /// </summary>
        private bool AdvanceGenie(Arcana genie, float dt)
        {
            WorkshopArmoryFighter target = null; float closest = 11f * 11f;
            void Consider(WorkshopArmoryFighter fighter)
            {
                if (fighter == null || !fighter.Alive || fighter.CoffeeProtected || fighter.IsDayi == genie.Owner.IsDayi)
                    return;
                Vector3 delta = fighter.Center - genie.Position;
                if (delta.sqrMagnitude >= closest || Vector3.Dot(genie.Heading, delta) < -.45f ||
                    !Clear(genie.Position, fighter.Center, genie.Owner))
                    return;
                closest = delta.sqrMagnitude; target = fighter;
            }
            if (TeamRoundActive)
                foreach (WorkshopArmoryFighter fighter in teamFighters) Consider(fighter);
            else
                Consider(genie.Owner == dayi ? beaver : dayi);
            if (target != null)
            {
                Vector3 toward = target.Center - genie.Position;
                // Contact is a .78-unit proximity test. It costs the owner its spawn grace, deals
                // 18 damage, and consumes the genie.
                if (toward.sqrMagnitude < 0.78f * 0.78f)
                {
                    LoseSpawnGrace(genie.Owner);
                    target.Hit(18f, target.Center, genie.Heading, false,
                        genie.Owner, "Cin Sal");
                    return true;
                }
                // Turns at most 4.6 radians per second toward the target. With no target it keeps
                // flying straight.
                genie.Heading = Vector3.RotateTowards(genie.Heading, toward.normalized, dt * 4.6f, 0f);
            }
            // Moves at a fixed 5.7 units per second.
            Vector3 movement = genie.Heading * (5.7f * dt);
            // Sweeps this frame's movement. Any non-fighter hit ends the genie. A fighter hit here
            // does not stop it, because damage comes only from the proximity test above.
            if (FindSightHit(new Ray(genie.Position, movement), movement.magnitude, genie.Owner) is RaycastHit wall &&
                wall.collider.GetComponentInParent<WorkshopArmoryFighter>() == null)
                return true;
            genie.Position += movement;
            // Each genie bobs .1 units, with its phase offset by Id so the three genies of a cast
            // do not move in step.
            genie.Visual.position = genie.Position + Vector3.up *
                (.1f * Mathf.Sin(genie.Age * 13f + genie.Id));
            genie.Visual.rotation = Quaternion.LookRotation(genie.Heading, Vector3.up);
            genie.Visual.localScale = Vector3.one * (1f + .09f * Mathf.Sin(genie.Age * 11f));
            genie.Ghost.Pose(genie.Age, genie.Id);
            return false;
        }

        /// <summary>
        /// Ids count up from 1 for this component. CaptureArcana sends them, and ReadArcana keys
        /// its replicas by them.
        /// </summary>
        private Arcana NewArcana(int kind, Vector3 position, float life)
        {
            Transform visual = BuildArcana(kind, out WorkshopGhostVisual ghost);
            Arcana item = new Arcana
            {
                Id = ++arcanaId, Kind = kind, Position = position, Life = life,
                Visual = visual, Ghost = ghost
            };
            visual.position = position;
            ghost?.Pose(0f, item.Id);
            arcana.Add(item);
            return item;
        }

        /// <summary>
        /// Kinds from Pulse upward map to signature styles. For example, kind 5 uses style 2's
        /// tint.
        /// </summary>
        private static Color ArcanaColor(int kind)
        {
            return kind switch
            {
                GreenStone => new Color(.2f, .91f, .38f),
                BlueStone => new Color(.15f, .57f, 1f),
                Genie => new Color(.72f, .39f, .99f),
                _ => WorkshopSignature.ForStyle((SignatureStyle)(kind - Pulse)).Tint
            };
        }

        /// <summary>
        /// Creates the named visual under the arena. Materials are cached per kind in arcanaPaint
        /// and the two meshes are created lazily and shared, so each later item of a kind reuses
        /// them. Genies get a WorkshopGhostVisual and no mesh.
        /// </summary>
        private Transform BuildArcana(int kind, out WorkshopGhostVisual ghost)
        {
            ghost = null;
            string name = kind == GreenStone ? "Can taşı" : kind == BlueStone ? "Mana taşı" :
                kind == Genie ? "Cin" : "Özel hamle halkası";
            Transform root = new GameObject(name).transform;
            root.SetParent(transform, false);
            if (!arcanaPaint.TryGetValue(kind, out Material material))
            {
                Color color = kind == Genie ? new Color(.88f, .79f, 1f) : ArcanaColor(kind);
                // Uses URP's Lit shader when it is available and falls back to Standard.
                material = new Material(Shader.Find("Universal Render Pipeline/Lit") ??
                    Shader.Find("Standard")) { color = color };
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", color * (kind == Genie ? .14f : .55f));
                if (kind == Genie)
                {
                    Texture2D cloth = Resources.Load<Texture2D>(
                        "SuppliedModels/Ghost/GhostCloth");
                    material.mainTexture = cloth;
                    material.SetTexture("_EmissionMap", cloth);
                    // _Cull 0 disables face culling, so the ghost cloth renders from both sides.
                    material.SetFloat("_Cull", 0f);
                    material.SetFloat("_Smoothness", .22f);
                }
                arcanaPaint.Add(kind, material);
            }
            if (kind == Genie)
            {
                ghost = new WorkshopGhostVisual(root, material);
                return root;
            }
            MeshFilter mesh = root.gameObject.AddComponent<MeshFilter>();
            mesh.sharedMesh = kind >= Pulse ? ringMesh ??= MakeRing() :
                crystalMesh ??= MakeCrystal();
            root.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            return root;
        }

        /// <summary>
        /// Builds an octahedron 0.46 tall and 0.28 wide from 6 points and 8 triangles. Copying each
        /// corner into its own vertex (24 in all) gives RecalculateNormals per-face normals, which
        /// produces flat facets.
        /// </summary>
        private static Mesh MakeCrystal()
        {
            Mesh mesh = new Mesh { name = "Sekiz yüzlü taş" };
            Vector3[] points = { Vector3.up * .23f, Vector3.down * .23f,
                Vector3.right * .14f, Vector3.forward * .14f,
                Vector3.left * .14f, Vector3.back * .14f };
            int[] source = { 0, 3, 2, 0, 4, 3, 0, 5, 4, 0, 2, 5,
                1, 2, 3, 1, 3, 4, 1, 4, 5, 1, 5, 2 };
            Vector3[] vertices = new Vector3[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                vertices[i] = points[source[i]];
                source[i] = i;
            }
            mesh.vertices = vertices; mesh.triangles = source;
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// Builds a flat unit ring, with outer radius 1 and inner radius .895, so an item's scale
        /// equals its radius. It has 36 segments of two triangles each: 72 vertices and 216
        /// indices.
        /// </summary>
        private static Mesh MakeRing()
        {
            Vector3[] vertices = new Vector3[72]; int[] triangles = new int[216];
            for (int i = 0; i < 36; i++)
            {
                float angle = i * Mathf.PI * 2f / 36f;
                vertices[i * 2] = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                vertices[i * 2 + 1] = vertices[i * 2] * .895f;
                // Segment 35 wraps around through the modulo: its nextOuter is 0.
                int outer = i * 2, nextOuter = ((i + 1) % 36) * 2, offset = i * 6;
                triangles[offset] = outer; triangles[offset + 1] = outer + 1;
                triangles[offset + 2] = nextOuter; triangles[offset + 3] = outer + 1;
                triangles[offset + 4] = nextOuter + 1; triangles[offset + 5] = nextOuter;
            }
            Mesh mesh = new Mesh { name = "Özel hamle dalgası", vertices = vertices, triangles = triangles };
            mesh.RecalculateNormals(); return mesh;
        }

        /// <summary>
        /// Snapshots each item's visual, not its logical position. The x scale stands in for
        /// uniform scale, and yaw is folded into −180 to 180.
        /// </summary>
        private OnlineArcana[] CaptureArcana()
        {
            return arcana.ConvertAll(item => new OnlineArcana
            {
                id = item.Id,
                kind = item.Kind,
                x = item.Visual.position.x,
                y = item.Visual.position.y,
                z = item.Visual.position.z,
                scale = item.Visual.localScale.x,
                yaw = Mathf.DeltaAngle(0f, item.Visual.eulerAngles.y)
            }).ToArray();
        }

        /// <summary>
        /// Mirrors the received snapshot. Every current replica id starts out as obsolete, ids
        /// present in this snapshot are struck off, and the leftovers are destroyed at the end.
        /// Kinds outside 0 to 20 are ignored.
        /// </summary>
        private void ReadArcana(OnlineArcana[] items, float dt)
        {
            obsoleteArcana.Clear();
            obsoleteArcana.AddRange(arcanaReplicas.Keys);
            foreach (OnlineArcana state in items ?? Array.Empty<OnlineArcana>())
            {
                if (state.kind < GreenStone || state.kind > 20)
                    continue;
                obsoleteArcana.Remove(state.id);
                // A new id builds its visual at the received position, so it does not slide in
                // from the origin.
                if (!arcanaReplicas.TryGetValue(state.id, out Arcana item))
                {
                    Transform visual = BuildArcana(state.kind, out WorkshopGhostVisual ghost);
                    item = new Arcana { Visual = visual, Ghost = ghost };
                    item.Visual.position = state.Position;
                    arcanaReplicas.Add(state.id, item);
                }
                // Frame-rate-independent smoothing. At 60 fps, dt ≈ .0167 gives a blend of 1 −
                // e^−0.317 ≈ .27 per frame.
                float blend = 1f - Mathf.Exp(-dt * 19f);
                item.Visual.position = Vector3.Lerp(item.Visual.position, state.Position,
                    blend);
                // Only yaw is applied, so replicas show no pitch or roll.
                item.Visual.rotation = Quaternion.Euler(0f, state.yaw, 0f);
                item.Visual.localScale = Vector3.one * state.scale;
                // Age counts up locally, only to animate the genie ghost pose.
                item.Age += dt;
                item.Ghost?.Pose(item.Age, state.id);
            }
            foreach (int id in obsoleteArcana)
            {
                Destroy(arcanaReplicas[id].Visual.gameObject);
                arcanaReplicas.Remove(id);
            }
        }
    }
}
