// Stand-in for the game's match server and the Google sign-in service: accounts, queue and a sync relay, in memory; the hosting client runs the match.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorbeDor.MatchServer
{
    internal static class Server
    {
        const int Slots = 16;

        static int Main(string[] args)
        {
            WebApplication app;
            try { app = Start(args); }
            catch (ArgumentException x) { Console.Error.WriteLine(x.Message); return 2; }
            app.WaitForShutdown();
            return 0;
        }

        /// <summary>Starts the server and returns once it listens (app.Urls then holds the bound addresses, port 0 resolved).
        /// Switches: --urls "http://127.0.0.1:5080;https://127.0.0.1:5443" (127.0.0.1 only), --google true|false (sign-in on),
        /// --join-seconds N (waiting phase, 20). The running phase's clock is the host's `match_remaining`.</summary>
        internal static WebApplication Start(params string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args });
            var urls = (builder.Configuration["urls"] ?? "http://127.0.0.1:5080;https://127.0.0.1:5443").Split(';', StringSplitOptions.RemoveEmptyEntries);
            foreach (var url in urls)
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Host != "127.0.0.1" || uri.Scheme is not ("http" or "https"))
                    throw new ArgumentException("MatchServer binds 127.0.0.1 only (http or https): " + url);
            if (builder.Configuration.GetSection("Kestrel:Endpoints").Exists()) throw new ArgumentException("MatchServer takes its addresses from --urls only.");
            builder.WebHost.UseUrls(urls);
            if (urls.Any(u => u.StartsWith("https:")))
            {
                var cert = SelfSigned();
                builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = cert));
            }
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var state = new State(builder.Configuration.GetValue("google", true),
                TimeSpan.FromSeconds(builder.Configuration.GetValue("join-seconds", 20.0)));
            var app = builder.Build();
            app.MapGet("/health/ready", () => Results.Json(new JsonObject { ["status"] = "ready" }));
            app.MapGet("/v1/auth/status", () => Results.Json(new JsonObject { ["google_enabled"] = state.Google }));
            app.MapPost("/v1/auth/google/start", (HttpRequest r) => state.StartSignIn(r.Scheme + "://" + r.Host + "/v1/auth/google/page"));
            app.MapGet("/v1/auth/google/page", (string ticket, string account) => state.SignInPage(ticket, account));
            app.MapPost("/v1/auth/google/finish", async (HttpRequest r) => state.FinishSignIn(await Body(r)));
            app.MapMethods("/v1/auth/nickname", new[] { "PATCH" }, async (HttpRequest r) => state.SetNickname(Bearer(r), await Body(r)));
            app.MapPost("/v1/matches/queue", async (HttpRequest r) => state.Queue(Bearer(r), await Body(r)));
            app.MapPost("/v1/matches/{id}/sync", async (string id, HttpRequest r) => state.Sync(id, Bearer(r), await Body(r)));
            app.MapDelete("/v1/matches/{id}", (string id, HttpRequest r) => state.Leave(id, Bearer(r)));
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        static X509Certificate2 SelfSigned()
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
            return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        }

        static string Bearer(HttpRequest r)
        {
            string header = r.Headers.Authorization;
            return header != null && header.StartsWith("Bearer ") ? header[7..].Trim() : null;
        }

        /// <summary>The request's JSON object; an empty body is {}, anything else but an object is null.</summary>
        static async Task<JsonObject> Body(HttpRequest r)
        {
            string text = await new StreamReader(r.Body).ReadToEndAsync();
            if (string.IsNullOrWhiteSpace(text)) return new JsonObject();
            try { return JsonNode.Parse(text) as JsonObject; } catch (JsonException) { return null; }
        }

        static IResult Reply(int code, JsonObject body) => Results.Json(body, statusCode: code);
        static IResult Error(int code, string field, string value) => Reply(code, new JsonObject { [field] = value });
        static string Token(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        sealed class Account { internal string Token, Nickname; }
        sealed class Ticket { internal string Code, Google; }
        sealed class Seat { internal string Token, QueueId; internal Account Account; internal JsonNode Pose, Command; internal DateTime Seen; }
        sealed class Match
        {
            internal string Id, Phase = "waiting";
            internal int Seed, Host = -1;
            internal DateTime Opens;
            internal readonly Seat[] Seats = new Seat[Slots];
            internal JsonObject Round;
        }

        sealed class State
        {
            internal readonly bool Google;
            readonly TimeSpan join, silence = TimeSpan.FromSeconds(12);
            readonly object gate = new();
            readonly Dictionary<string, Ticket> tickets = new();
            readonly Dictionary<string, Account> byGoogle = new(), byToken = new();
            readonly Dictionary<string, Match> matches = new();

            internal State(bool google, TimeSpan join) { Google = google; this.join = join; }

            internal IResult StartSignIn(string page)
            {
                string ticket = Token(16);
                lock (gate) tickets[ticket] = new Ticket();
                return Reply(200, new JsonObject { ["ticket"] = ticket, ["url"] = page + "?ticket=" + ticket });
            }

            /// <summary>Stands in for Google's consent page: signs in the Google account `account` (a new one when left out) and shows the code for the ticket.</summary>
            internal IResult SignInPage(string ticket, string account)
            {
                Ticket t;
                lock (gate)
                {
                    if (ticket == null || !tickets.TryGetValue(ticket, out t)) return Results.Content("<!doctype html><title>Google</title><p>Bu giriş bağlantısı geçersiz.</p>", "text/html; charset=utf-8", null, 404);
                    // Unlike Google's own sign-in page, this page asks for no password or consent:
                    // it signs in whatever account name the query gives, or a name built from the
                    // ticket when none is given, and the first name set on a ticket stays with it.
                    t.Google ??= account ?? "google-" + ticket;
                    // The code is made once per ticket and stays valid until FinishSignIn redeems
                    // it, with no expiry, whereas Google's authorization codes lapse within
                    // minutes.
                    t.Code ??= Token(8);
                }
                return Results.Content("<!doctype html><title>Google ile giriş</title><p>" + WebUtility.HtmlEncode(t.Google) + " olarak giriş yapıldı. Oyuna bu kodu gir:</p><p><code id=\"code\">" + t.Code + "</code></p>", "text/html; charset=utf-8");
            }

            internal IResult FinishSignIn(JsonObject body)
            {
                string ticket = Text(body?["ticket"]), code = Text(body?["code"]);
                lock (gate)
                {
                    if (ticket == null || !tickets.TryGetValue(ticket, out var t) || t.Code == null || t.Code != code)
                        return Error(400, "status", "invalid_code");
                    tickets.Remove(ticket);
                    if (!byGoogle.TryGetValue(t.Google, out var account)) byGoogle[t.Google] = account = new Account();
                    // A new sign-in replaces the account's session; the old token then reads as session_changed.
                    if (account.Token != null) byToken.Remove(account.Token);
                    byToken[account.Token = Token(32)] = account;
                    return Reply(200, new JsonObject
                    {
                        ["token"] = account.Token,
                        ["profile"] = new JsonObject { ["nickname"] = account.Nickname ?? "" },
                        ["onboarded"] = account.Nickname != null,
                    });
                }
            }

            internal IResult SetNickname(string token, JsonObject body)
            {
                var field = body?["nickname"];
                string name = Regex.Replace((Text(field is JsonObject inner ? inner["nickname"] : field) ?? "").Trim(), "\\s+", " ");
                lock (gate)
                {
                    if (token == null || !byToken.TryGetValue(token, out var account)) return Error(401, "status", "session_changed");
                    if (name.Length is < 3 or > 18) return Error(400, "status", "invalid");
                    if (byGoogle.Values.Any(a => a != account && string.Equals(a.Nickname, name, StringComparison.OrdinalIgnoreCase)))
                        return Error(409, "status", "taken");
                    account.Nickname = name;
                    return Reply(200, new JsonObject { ["profile"] = new JsonObject { ["nickname"] = name } });
                }
            }

            internal IResult Queue(string token, JsonObject body)
            {
                if (body == null) return Error(400, "detail", "invalid_body");
                Account account = null;
                lock (gate)
                {
                    if (token != null && !byToken.TryGetValue(token, out account) || Google && account == null) return Error(401, "detail", "sign_in_required");
                    if (Google && account.Nickname == null) return Error(409, "detail", "nickname_required");
                    var now = DateTime.UtcNow;
                    Tidy(now);
                    string queueId = Text(body["queue_id"]);
                    foreach (var held in matches.Values.Where(m => m.Phase != "finished"))
                        for (int i = 0; i < Slots; i++)
                        {
                            // A retried ticket gets its seat back; an account holds one seat at a time.
                            if (queueId != null && held.Seats[i]?.QueueId == queueId) return Reply(200, Lobby(held, i));
                            if (account != null && held.Seats[i]?.Account == account) return Error(409, "detail", "already_in_match");
                        }
                    int preferred = Number(body["preferred_slot"]) >= 8 ? 8 : 0;
                    var match = matches.Values.FirstOrDefault(m => m.Phase == "waiting" && Free(m, preferred) >= 0);
                    if (match == null && body["create"]?.GetValueKind() == JsonValueKind.True)
                    {
                        match = new Match { Id = Token(6), Seed = Random.Shared.Next(), Opens = now + join };
                        matches[match.Id] = match;
                    }
                    if (match == null) return Reply(200, new JsonObject());
                    int slot = Free(match, preferred);
                    match.Seats[slot] = new Seat { Token = Token(16), QueueId = queueId, Account = account, Seen = now };
                    if (match.Host < 0) match.Host = slot;
                    return Reply(200, Lobby(match, slot));
                }
            }

            internal IResult Sync(string id, string token, JsonObject body)
            {
                lock (gate)
                {
                    var now = DateTime.UtcNow;
                    Tidy(now);
                    if (!matches.TryGetValue(id, out var match)) return Error(404, "detail", "match_not_found");
                    int slot = Array.FindIndex(match.Seats, s => s != null && s.Token == token);
                    if (token == null || slot < 0) return Error(401, "detail", "invalid_token");
                    if (body == null) return Error(400, "detail", "invalid_body");
                    var seat = match.Seats[slot];
                    seat.Seen = now;
                    if (body["warmup"] is JsonObject pose) seat.Pose = pose.DeepClone();
                    if (body["command"] is JsonObject command) seat.Command = command.DeepClone();
                    if (body["state"] is JsonObject round)
                    {
                        if (slot != match.Host) return Error(403, "detail", "not_host");
                        match.Round = (JsonObject)round.DeepClone();
                        // The host runs the match clock: a winner, or its clock at 0, ends the match.
                        if (match.Phase == "running" && (Number(round["winner"]) >= 0 || round["match_remaining"] is JsonValue left && left.TryGetValue(out double seconds) && seconds <= 0)) match.Phase = "finished";
                    }
                    return Reply(200, Lobby(match, slot));
                }
            }

            internal IResult Leave(string id, string token)
            {
                lock (gate)
                {
                    if (!matches.TryGetValue(id, out var match)) return Error(404, "detail", "match_not_found");
                    int slot = Array.FindIndex(match.Seats, s => s != null && s.Token == token);
                    if (token == null || slot < 0) return Error(401, "detail", "invalid_token");
                    Vacate(match, slot);
                    return Results.NoContent();
                }
            }

            static int Free(Match match, int team)
            {
                for (int i = 0; i < Slots; i++)
                    if (match.Seats[(team + i) % Slots] == null) return (team + i) % Slots;
                return -1;
            }

            void Vacate(Match match, int slot)
            {
                match.Seats[slot] = null;
                // The host's role passes to the next person; with nobody left the match is dropped.
                if (match.Host == slot)
                    match.Host = Enumerable.Range(1, Slots - 1).Select(i => (slot + i) % Slots).Where(i => match.Seats[i] != null).DefaultIfEmpty(-1).First();
                if (match.Host < 0) matches.Remove(match.Id);
            }

            /// <summary>Moves each match's clock on, frees seats silent for 12 s (the client's own give-up time); a finished match stays while its players still follow the standings and goes with its last seat.</summary>
            void Tidy(DateTime now)
            {
                foreach (var match in matches.Values.ToArray())
                {
                    if (match.Phase == "waiting" && now >= match.Opens) match.Phase = "running";
                    for (int i = 0; i < Slots; i++)
                        if (match.Seats[i] != null && now - match.Seats[i].Seen > silence) Vacate(match, i);
                }
            }

            JsonObject Lobby(Match match, int slot)
            {
                var now = DateTime.UtcNow;
                var until = match.Phase == "waiting" ? match.Opens : now;
                var seats = new JsonArray();
                for (int i = 0; i < Slots; i++)
                {
                    var s = match.Seats[i];
                    var seat = new JsonObject { ["slot"] = i, ["role"] = s != null ? "human" : "bot", ["nickname"] = s?.Account?.Nickname ?? "" };
                    if (s?.Pose != null) seat["pose"] = s.Pose.DeepClone();
                    if (s?.Command != null) seat["command"] = s.Command.DeepClone();
                    seats.Add(seat);
                }
                var lobby = new JsonObject
                {
                    ["phase"] = match.Phase,
                    ["match_id"] = match.Id,
                    ["token"] = match.Seats[slot].Token,
                    ["slot"] = slot,
                    ["seed"] = match.Seed,
                    ["host_slot"] = match.Host,
                    ["remaining_ms"] = (int)Math.Max(0, (until - now).TotalMilliseconds),
                    ["slots"] = seats,
                };
                if (match.Round != null)
                {
                    var round = (JsonObject)match.Round.DeepClone();
                    round["your_coffee"] = (round["coffee"] as JsonArray)?.ElementAtOrDefault(slot) is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : "";
                    lobby["state"] = round;
                }
                return lobby;
            }

            static string Text(JsonNode node) => node is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
            static int Number(JsonNode node) => node is JsonValue v && v.TryGetValue(out double x) ? (int)x : -1;
        }
    }
}
