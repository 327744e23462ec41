/*
 * Runs the Misafirli scene in the Player against an in-process match server on a free loopback
 * port, after clearing the game's static account fields so each test starts signed out. The game
 * is steered with scripted clicks and waits; Peer acts as a second client over plain HTTP, and
 * Recorder is a separate server that logs every request for the account rules. Await and Until
 * pump frames, optionally letting a peer sync between rounds, until a condition or screen text
 * appears, and fail with a screen dump otherwise. Dispose stops the server and fails on any logged
 * Unity error.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TorbeDor.MatchServer;
using TorbeDor.Player;
using TorbeDor.Workshop;
using UnityEngine;
using Xunit;

namespace TorbeDor.Tests
{
    // Online play of TorbeDorMisafirli against the match server stand-in (jobs 13, 14, 15) and the rules under them.
    // The game runs in the Player; a second player is a plain HTTP client speaking the protocol.
    public class OnlineTests : IDisposable
    {
        /// <summary>
        /// Set by Start; each test calls Start before anything else.
        /// </summary>
        Microsoft.AspNetCore.Builder.WebApplication server;
        PlayerHost host;
        /// <summary>
        /// Port 0 in the startup URL means the bound address, read here, carries the real port.
        /// </summary>
        string Url => server.Urls.Single();

        public void Dispose()
        {
            // The null check covers a test that failed before Start created the server.
            server?.DisposeAsync().AsTask().Wait();
            Assert.Empty(Debug.Errors);
        }

        void Start(params string[] switches)
        {
            // Port 0 lets the OS choose a free port; a test's switches are appended to the
            // server's arguments.
            server = Server.Start(new[] { "--urls", "http://127.0.0.1:0" }.Concat(switches).ToArray());
            // A fresh game process: no account session yet.
            foreach (string name in new[] { "accountApi", "accountToken", "accountNickname" })
                typeof(WorkshopArmoryArena).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // Points the game at this test's server through the command-line switch.
            host = PlayerHost.Start("TorbeDorMisafirli", false, "-torbedor-server", Url);
            host.Run("wait 3");
        }

        string Play(params string[] script)
        {
            foreach (string line in script) host.Run(line);
            return host.Screen();
        }

        /// <summary>Runs frames until `done`, each round also calling `between` (a second player's sync).</summary>
        void Await(Func<bool> done, Action between = null, string what = "", int rounds = 400)
        {
            // Each round runs the peer's step, then 10 frames, then checks; the default of 400
            // rounds allows up to 4000 frames.
            for (int i = 0; i < rounds; i++)
            {
                between?.Invoke();
                host.Frames(10);
                if (done()) return;
            }
            // The failure message carries the awaited text, the current screen and the first
            // logged error.
            throw new Xunit.Sdk.XunitException("never: " + what + "\n" + host.Screen() + "\n" + Debug.Errors.FirstOrDefault());
        }

        string Until(string text, Action between = null)
        {
            Await(() => host.Screen().Contains(text), between, text);
            return host.Screen();
        }

        /// <summary>Clicks the centre of the last drawn entry of that kind and text (the dialog draws over the selection).</summary>
        string ClickOn(string kind, string text = null)
        {
            // Takes the last matching entry because later entries are drawn on top; with no match
            // it throws with the screen text.
            var entry = GUIHost.Screen.LastOrDefault(e => e.Kind == kind && (text == null || e.Text == text)) ?? throw new Exception(host.Screen());
            // The invariant culture keeps a dot as the decimal separator in the coordinates
            // whatever the machine's locale.
            return Play(FormattableString.Invariant($"clickat {entry.Rect.center.x} {entry.Rect.center.y}"), "wait 2");
        }

        static string Printed(Func<string> run)
        {
            // Console output is captured into a StringWriter while run executes, and the finally
            // block restores the old writer even if run throws.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { run(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        /// <summary>"Google ile giriş", the code shown on the opened page typed into "Giriş kodu"; returns the page's URL.</summary>
        string SignInThroughPage()
        {
            Play("click Google ile giriş", "wait 2");
            // The game prints a line starting with "open" followed by the page URL when it opens
            // the sign-in page; the multiline regex takes that URL from the captured output.
            string page = Regex.Match(Printed(() => ClickOn("button", "Google ile giriş")), "^open (\\S+)", RegexOptions.Multiline).Groups[1].Value;
            // The code is read from the page's HTML as the text between id="code"> and the next <.
            string code = Regex.Match(new HttpClient().GetStringAsync(page).Result, "id=\"code\">([^<]+)<").Groups[1].Value;
            ClickOn("field");
            Play("type " + code, "click Onayla", "wait 3");
            return page;
        }

        string Nickname(string typed)
        {
            ClickOn("field");
            return Play("type " + typed, "click Onayla", "wait 3");
        }

        [Fact]
        public void GoogleSignInWithThePageCodeThenATakenAndAFreeNickname()
        {
            Start();
            // A peer takes the nickname "Kemal" first, so the game's attempt with it is refused.
            new Peer(Url).SignIn("Kemal");
            Assert.StartsWith(Url + "/v1/auth/google/page?ticket=", SignInThroughPage());
            Assert.Contains("\"Oyuncu adın\"", host.Screen());
            Assert.Contains("\"Bu oyuncu adı başkasında\"", Nickname("Kemal"));
            // The field keeps the refused "Kemal", so typing "ettin" appends to it and
            // "Kemalettin" is accepted.
            string named = Nickname("ettin");
            Assert.DoesNotContain("Oyuncu adın", named);
            Assert.Contains("label \"Kemalettin\"", named);
        }

        [Fact]
        public void NicknameUnderThreeIsNotSentAndTheFieldStopsAtEighteen()
        {
            Start();
            using var other = new Recorder();
            // Replaces the host with a game pointed at a Recorder, so every account request it
            // makes can be inspected.
            host = PlayerHost.Start("TorbeDorMisafirli", false, "-torbedor-server", other.Url);
            host.Run("wait 3");
            SignInThroughPage();
            // Two characters stay in the field, and the recorder confirms no nickname request was
            // sent.
            Assert.Contains("field \"Al\"", Nickname("Al"));
            Assert.DoesNotContain(other.Seen, seen => seen.Contains("/nickname"));
            // "Al" plus the typed text is cut at 18 characters, giving "Ali Rıza Bey Efend".
            Assert.Contains("label \"Ali Rıza Bey Efend\"", Nickname("i Rıza Bey Efendi Hazretleri"));
            // The recorder's fixed token "t" comes back as the bearer, and the body wraps the
            // nickname in a nested object.
            Assert.Contains("PATCH /v1/auth/nickname Bearer t {\"nickname\":{\"nickname\":\"Ali Rıza Bey Efend\"}}", other.Seen);
        }

        [Fact]
        public void TokenGoesOnlyToTheServerThatIssuedItAndNotOverPlainHttpElsewhere()
        {
            Start();
            SignInThroughPage();
            Nickname("Kemal");
            // Keeps the address that issued the token, because the later hosts point elsewhere.
            string issuer = Url;
            using (var another = new Recorder())
            {
                host = PlayerHost.Start("TorbeDorMisafirli", false, "-torbedor-server", another.Url);
                Play("wait 3", "click Çevrimiçi maç", "wait 3");
                // The other server still gets the queue request, but without an Authorization
                // header.
                Assert.Contains("POST /v1/matches/queue  {\"queue_id\"", string.Join("\n", another.Seen));
                Assert.DoesNotContain(another.Seen, seen => seen.Contains("Bearer"));
            }
            // The same server under the machine's name: plain http to a non-loopback host (where that name reaches it).
            foreach (string other in new[] { Dns.GetHostName() }.Where(name => Dns.GetHostAddresses(name).Contains(IPAddress.Loopback)).Select(name => issuer.Replace("127.0.0.1", name)))
            {
                host = PlayerHost.Start("TorbeDorMisafirli", false, "-torbedor-server", other);
                // Without the token the server's sign-in status is asked, and the game asks for sign-in again.
                Assert.Contains("button \"Google ile giriş\"", Play("wait 3", "click Çevrimiçi maç", "wait 3"));
            }
            // Back on the issuing server, the stored token lets the queue start without a new
            // sign-in.
            host = PlayerHost.Start("TorbeDorMisafirli", false, "-torbedor-server", issuer);
            Assert.Contains("(Maç aramasını iptal et)", Play("wait 3", "click Çevrimiçi maç", "wait 3"));
        }

        [Fact]
        public void OnlineMatchCancelQueueWarmupRunningFinishedStandings()
        {
            // Google sign-in is off, and the join-only phase lasts 1 second.
            Start("--google", "false", "--join-seconds", "1");
            Assert.Contains("(Maç aramasını iptal et)", Play("click Çevrimiçi maç", "wait 30"));
            // Cancelling the search brings the online match button back.
            Assert.Contains("(Çevrimiçi maç)", Play("click Maç aramasını iptal et", "wait 2"));
            // Join-only for 10 s, then the ticket creates the match: the warmup shows its countdown and the humans.
            host.Run("click Çevrimiçi maç");
            // Waits for the player count label, which ends in "/16".
            string warmup = Until("/16\"");
            Assert.Contains("label \"1/16\"", warmup);
            // The countdown shows two digits starting with 0.
            Assert.Matches("label \"0[0-9]\"", warmup);
            // After the countdown the match clock starts at 05:00.
            Assert.Contains("label \"05:00\"", Until("label \"05:00\""));
            // The host's match clock runs out (the server finishes the match on it), with the standings' winner.
            var arena = UnityEngine.Object.FindAnyObjectByType<WorkshopArmoryArena>();
            // Sets the private match clock to half a second so the match ends almost at once.
            typeof(WorkshopArmoryArena).GetField("matchRemaining", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(arena, .5f);
            string standings = Until("(Karakter seç)");
            // Captures the result text and both team scores from the standings line.
            var score = System.Text.RegularExpressions.Regex.Match(standings, "(Mahalleliler kazandı|Orman kazandı|Takımlar berabere)   ·   ([0-9]+) – ([0-9]+)");
            int settlers = int.Parse(score.Groups[2].Value), forest = int.Parse(score.Groups[3].Value);
            // For example "Orman kazandı · 0 – 3" passes because 0 < 3; the label must agree with
            // the scores.
            Assert.Equal(settlers > forest ? "Mahalleliler kazandı" : settlers < forest ? "Orman kazandı" : "Takımlar berabere", score.Groups[1].Value);
            // The standings list starts with a row ranked 1.
            Assert.Contains("label \" 1   ", standings);
            Assert.Contains("(Çevrimiçi maç)", Play("click Karakter seç", "wait 2"));
        }

        [Fact]
        public async Task AddressNotHttpAndLostServerEndWithTheirMessages()
        {
            Start("--google", "false", "--join-seconds", "30");
            // One address has a non-http scheme and the other has no scheme; each must be rejected
            // with the invalid-address message.
            foreach (string bad in new[] { "ftp://127.0.0.1/", "127.0.0.1:80" })
            {
                PlayerHost.Start("TorbeDorMisafirli", false, "-torbedor-server", bad).Run("wait 3");
                Assert.Contains("\"Maç sunucusu adresi geçersiz.\"", Play("click Çevrimiçi maç", "wait 2"));
            }
            // A valid host for the lost-server part, which first reaches the lobby.
            host = PlayerHost.Start("TorbeDorMisafirli", false, "-torbedor-server", Url);
            host.Run("wait 3");
            host.Run("click Çevrimiçi maç");
            Assert.Contains("label \"1/16\"", Until("/16\""));
            // Stops the server while the game is in the lobby, so its requests get no reply.
            await server.StopAsync();
            // The game gives up after 12 s without an accepted reply.
            Assert.Contains("label \"1/16\"", Play("wait 600"));
            // After the extra wait the timeout has passed, so the lost-connection message and the
            // online match button appear.
            string lost = Play("wait 150");
            Assert.Contains("\"Maç bağlantısı kesildi.\"", lost);
            Assert.Contains("(Çevrimiçi maç)", lost);
        }

        [Fact]
        public void GuestCommandsMoveItsFighterOnTheHostAndTheStateComesBack()
        {
            Start("--google", "false", "--join-seconds", "1");
            host.Run("click Çevrimiçi maç");
            Until("/16\"");
            var guest = new Peer(Url);
            // The game queued first and holds slot 0, so the peer gets slot 1.
            Assert.Equal(1, (int)guest.Queue(false)["slot"]);
            Until("label \"2/16\"");
            // The guest syncs every round so the server keeps it in the match until the warmup
            // ends.
            Until("label \"05:00\"", () => guest.Sync("{}"));
            Transform fighter = GameObject.Find("Kaportacı Neco").transform;
            Vector3 start = fighter.position;
            // Forty commands with z = 1, five frames apart, keep the guest's fighter moving in +z
            // on the host.
            for (int i = 0; i < 40; i++)
            {
                guest.Command("", 1);
                host.Frames(5);
            }
            // Over that time the fighter has moved more than 1.5 units in z.
            Assert.True(fighter.position.z - start.z > 1.5f);
            guest.Sync("{}");
            // The state the server returns after a sync puts actor 1 at the host's z within 0.5.
            Assert.Equal(fighter.position.z, (float)guest.Lobby["state"]["actors"][1]["z"], 0.5f);
        }

        [Fact]
        public void FinishedFromTheHostsStateShowsItsStandingsOnTheGuest()
        {
            Start("--google", "false", "--join-seconds", "1");
            var hosting = new Peer(Url);
            // This peer creates the match and hosts it in slot 0, so the game joins as a guest.
            Assert.Equal(0, (int)hosting.Queue(true)["slot"]);
            Play("click Çevrimiçi maç", "wait 5");
            // Sixteen actors spaced 2 units apart on x; actor 9 has 3 kills and actor 1 has 3
            // deaths, with no other kills or deaths.
            var actors = new JsonArray(Enumerable.Range(0, 16).Select(i => (JsonNode)new JsonObject
            {
                ["x"] = i * 2, ["y"] = 0, ["z"] = 0, ["yaw"] = 0, ["moving"] = 0, ["health"] = 100, ["tool"] = 0, ["scope_tool"] = 6,
                ["action"] = 1, ["coffee_table"] = -1, ["coffee_seat"] = -1, ["toros"] = -1, ["kills"] = i == 9 ? 3 : 0, ["deaths"] = i == 1 ? 3 : 0,
            }).ToArray());
            // Winner 1 with no time left marks the match as finished in the host's state.
            var state = new JsonObject { ["tick"] = 1, ["actors"] = actors, ["winner"] = 1, ["match_remaining"] = 0 };
            // The host keeps sending this state each round until the guest shows its standings.
            string standings = Until("(Karakter seç)", () => hosting.Sync("{\"state\":" + state.ToJsonString() + "}"));
            // The score 0 – 3 comes only from actor 9's three kills, shown with winner 1's label.
            Assert.Contains("\"Orman kazandı   ·   0 – 3\"", standings);
            Assert.Contains("\"16 / 16\"", standings);
        }

        [Fact]
        public void GuestOkeyMovesReachTheHostsTableAndItsStateComesBack()
        {
            Start("--google", "false", "--join-seconds", "1");
            var table = UnityEngine.Object.FindObjectsByType<CoffeeOkeyTable>().OrderBy(t => t.name, StringComparer.Ordinal).First();
            var match = new CoffeeOkeyMatch(new System.Random(5));
            // The seeded match goes into the table's private field before queueing, so later
            // asserts read the match the host plays.
            typeof(CoffeeOkeyTable).GetField("match", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(table, match);
            host.Run("click Çevrimiçi maç");
            Until("/16\"");
            var guest = new Peer(Url);
            guest.Queue(false);
            Until("label \"05:00\"", () => guest.Sync("{}"));
            // The host sits down with `e`; the guest, near the same table, sends its join.
            UnityEngine.Object.FindAnyObjectByType<WorkshopArmoryArena>().Player.transform.position = table.transform.position + new Vector3(0, 0, -1.3f);
            GameObject.Find("Kaportacı Neco").transform.position = table.transform.position + new Vector3(-1.3f, 0, 0);
            Play("wait 2", "press e", "wait 2");
            int id = 0;
            // The guest's table view arrives as a JSON string inside the state; a missing or empty
            // value gives null.
            JsonNode Table() => guest.Lobby["state"]?["your_coffee"] is JsonValue v && (string)v != "" ? JsonNode.Parse((string)v) : null;
            // Each call uses a new id and resends the command every round until the check holds
            // and the host has acknowledged at least that id.
            void Send(string command, Func<bool> done)
            {
                string input = new JsonObject { ["id"] = ++id, ["command"] = command }.ToJsonString();
                Await(() => done() && (int)guest.Lobby["state"]["actors"][1]["coffee_ack"] >= id, () => guest.Command(input), command);
            }
            Send("join:0", () => Table()?["hand"] is JsonArray);
            // The guest joins as seat 1, after the host in seat 0.
            Assert.Equal(1, (int)Table()["seat"]);
            // Three more seats fill (the host and two walking guests) and the hand is dealt: seat 0 opens with 15.
            Await(() => match.Hand(0).Count == 15 && Table()?["counts"]?[0]?.GetValue<int>() == 15, () => guest.Sync("{}"), "deal");
            // Seat 0's discard is made on the match directly, which passes the turn to the guest.
            match.Discard(0, match.Hand(0)[0], false);
            // A tile value of -1 draws from the stock, so the guest's hand reaches 15.
            Send("{\"op\":\"draw\",\"tile\":-1,\"option\":false}", () => Table()?["hand"]?.AsArray().Count == 15);
            Assert.Equal(15, match.Hand(1).Count);
            int tile = (int)Table()["hand"][0];
            // The guest discards its first tile and waits for its own discard slot to show that
            // tile.
            Send("{\"op\":\"discard\",\"tile\":" + tile + ",\"option\":false}", () => (int)Table()["throws"][1] == tile);
            Assert.Equal(tile, match.LastDiscard(1));
            Assert.Equal(14, match.Hand(1).Count);
        }

        /// <summary>Another server, for the account rules: records each request ("METHOD path bearer body") and answers the
        /// sign-in steps (a fixed ticket, page code and token; nickname accepted as sent), anything else with {}.</summary>
        sealed class Recorder : IDisposable
        {
            /// <summary>
            /// Its listening address is added in the constructor.
            /// </summary>
            readonly HttpListener listener = new();
            /// <summary>
            /// A concurrent queue, because requests are recorded on a background task while the
            /// test reads them.
            /// </summary>
            internal readonly System.Collections.Concurrent.ConcurrentQueue<string> Seen = new();
            internal readonly string Url;

            internal Recorder()
            {
                // Binds a TcpListener to port 0 to learn a free port, then releases it so the
                // HttpListener can take it.
                var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                listener.Prefixes.Add(Url + "/");
                listener.Start();
                // The serving loop runs on a background task, one request at a time, until the
                // listener is closed.
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext call;
                        // Once Dispose closes the listener, the pending wait throws and the loop
                        // returns.
                        try { call = await listener.GetContextAsync(); } catch (Exception) { return; }
                        string body = new StreamReader(call.Request.InputStream).ReadToEnd(), path = call.Request.Url.AbsolutePath;
                        // Each entry is the method, path, Authorization header and body separated
                        // by spaces; without a header the gap is left empty.
                        Seen.Enqueue($"{call.Request.HttpMethod} {path} {call.Request.Headers["Authorization"]} {body}");
                        string reply = path switch
                        {
                            "/v1/auth/google/start" => "{\"ticket\":\"" + new string('k', 32) + "\",\"url\":\"" + Url + "/page\"}",
                            "/page" => "<code id=\"code\">123456789012</code>",
                            "/v1/auth/google/finish" => "{\"token\":\"t\",\"profile\":{\"nickname\":\"\"},\"onboarded\":false}",
                            "/v1/auth/nickname" => "{\"profile\":" + body[12..^1] + "}",
                            _ => "{}",
                        };
                        byte[] bytes = Encoding.UTF8.GetBytes(reply);
                        await call.Response.OutputStream.WriteAsync(bytes);
                        call.Response.Close();
                    }
                });
            }

            /// <summary>
            /// Closing the listener also ends the serving loop.
            /// </summary>
            public void Dispose() => listener.Close();
        }

        /// <summary>A second player: a plain HTTP client of the match server.</summary>
        sealed class Peer
        {
            readonly HttpClient http = new();
            readonly string api;
            /// <summary>
            /// Both are set by Queue and used by Sync, so Queue must come first.
            /// </summary>
            string token, match;
            /// <summary>
            /// Holds the most recent reply from Queue or Sync.
            /// </summary>
            internal JsonObject Lobby;

            internal Peer(string api) => this.api = api;

            JsonObject Send(HttpMethod method, string path, string body, string bearer)
            {
                // A null body sends the request with no content.
                var request = new HttpRequestMessage(method, api + path) { Content = body == null ? null : new StringContent(body, Encoding.UTF8, "application/json") };
                if (bearer != null) request.Headers.Authorization = new("Bearer", bearer);
                // Blocks until the reply arrives; the calls are made from the test thread between
                // frames.
                string reply = http.Send(request).Content.ReadAsStringAsync().Result;
                // A reply that is not a JSON object gives null.
                return JsonNode.Parse(reply) as JsonObject;
            }

            internal void SignIn(string nickname)
            {
                var start = Send(HttpMethod.Post, "/v1/auth/google/start", null, null);
                // The ticket's page URL is fetched and the code read from its HTML, the same way
                // the game's sign-in does.
                string code = Regex.Match(http.GetStringAsync((string)start["url"]).Result, "id=\"code\">([^<]+)<").Groups[1].Value;
                var finish = Send(HttpMethod.Post, "/v1/auth/google/finish", new JsonObject { ["ticket"] = (string)start["ticket"], ["code"] = code }.ToJsonString(), null);
                // The nickname is set with the token from finish, and the reply is not read.
                Send(HttpMethod.Patch, "/v1/auth/nickname", "{\"nickname\":{\"nickname\":\"" + nickname + "\"}}", (string)finish["token"]);
            }

            internal JsonObject Queue(bool create)
            {
                // A fresh queue_id on every call, so repeated calls are separate queue entries;
                // create decides whether this peer hosts.
                Lobby = Send(HttpMethod.Post, "/v1/matches/queue", "{\"queue_id\":\"" + Guid.NewGuid() + "\",\"preferred_slot\":0,\"create\":" + (create ? "true" : "false") + "}", null);
                (token, match) = ((string)Lobby["token"], (string)Lobby["match_id"]);
                return Lobby;
            }

            /// <summary>
            /// Every sync replaces Lobby, so it always holds the latest state.
            /// </summary>
            internal JsonObject Sync(string body) => Lobby = Send(HttpMethod.Post, "/v1/matches/" + match + "/sync", body, token);

            /// <summary>
            /// Command sequence number; it starts at 0, so the first command carries 1.
            /// </summary>
            int seq;

            /// <summary>
            /// Sends one movement command with only z set, plus an optional coffee-table command,
            /// through a normal sync.
            /// </summary>
            internal JsonObject Command(string coffee, float z = 0) => Sync(new JsonObject
            {
                ["command"] = new JsonObject { ["seq"] = ++seq, ["flags"] = 0, ["equip"] = -1, ["x"] = 0, ["z"] = z, ["yaw"] = 0, ["pitch"] = 0, ["coffee"] = coffee },
            }.ToJsonString());
        }
    }
}
