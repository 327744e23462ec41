/*
 * Presents one Okey table to the UI, either from a local CoffeeOkeyMatch or, on a joined client,
 * from the latest snapshot sent by the host. Each state property reads the remote snapshot when
 * one is set and falls back to the match otherwise. On a client, player actions become JSON
 * OkeyCommand messages handed to the relay callback; locally, they are applied directly as seat 0.
 * The host decodes commands in ApplyRelay and builds each seat's view in WriteRelay, which the
 * client accepts in ReadRelay. In a local game, Tick paces bot turns between the player's moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TorbeDor.Workshop
{
    internal sealed class CoffeeOkeySession
    {
        /// <summary>
        /// Default names by seat. LocalName only falls back here for seats 1–3, because seat 0 uses
        /// the host name.
        /// </summary>
        static readonly string[] BotNames = { "Misafir", "Kaportacı Neco", "Kebapçı Fiko", "Cino" };
        internal static string BotName(int seat) => BotNames[seat];
        internal bool Relayed => relay != null;
        readonly CoffeeOkeyMatch match;
        readonly string hostName;
        readonly Func<int, string> guestName;
        /// <summary>
        /// The client's own ordering of its hand, kept across snapshots so that manual sorting and
        /// moving survive updates.
        /// </summary>
        readonly List<int> guestRack = new(15);
        /// <summary>
        /// The last accepted host snapshot. It is null in a local or hosting session, which sends
        /// every property to the match.
        /// </summary>
        OkeyTableState remote;
        System.Func<string, bool> relay;
        /// <summary>
        /// Seconds left before the next bot move in a local game.
        /// </summary>
        float botWait = 0.56f;

        internal CoffeeOkeySession(CoffeeOkeyMatch match, string name, Func<int, string> guestName = null)
        { this.match = match; hostName = name; this.guestName = guestName; }
        /// <summary>
        /// A local or hosting player is always seat 0.
        /// </summary>
        internal int LocalSeat => remote?.seat ?? 0;
        internal int Round => remote?.round ?? match.Round;
        internal int Indicator => remote?.indicator ?? match.Indicator;
        internal int Joker => remote?.joker ?? match.Joker;
        internal int Turn => remote?.turn ?? match.Turn;
        internal int Winner => remote?.winner ?? match.Winner;
        internal OkeyFinish Finish => remote == null ? match.Finish : (OkeyFinish)remote.finish;
        internal int ClosingTile => remote?.closingTile ?? match.ClosingTile;
        internal int ShownIndicatorBy => remote?.indicatorBy ?? match.ShownIndicatorBy;
        internal bool Ended => remote?.ended ?? match.Ended;
        internal bool SetEnded => remote?.setEnded ?? match.SetEnded;
        internal bool MustDraw => remote?.mustDraw ?? match.MustDraw;
        internal bool MustDiscard => remote?.mustDiscard ?? match.MustDiscard;
        internal int StockCount => remote?.stockCount ?? match.StockCount;
        internal int AvailableDiscard => remote?.discard ?? match.AvailableDiscard;
        internal IReadOnlyList<CoffeeOkeyMove> Moves =>
            remote == null ? match.Moves : remote.moves ?? Array.Empty<CoffeeOkeyMove>();
        internal IReadOnlyList<int> Rack => remote == null ? match.Hand(0) : guestRack;
        /// <summary>
        /// Groups travel wrapped in OkeyGroup because Unity's JsonUtility does not serialize jagged
        /// arrays; this line unwraps them.
        /// </summary>
        internal int[][] ShownHand => remote == null ? match.ShownHand :
            remote.groups.Select(g => g.tiles).ToArray();
        internal int Score(int seat) => remote == null ? match.Score(seat) : remote.scores[seat];
        internal int Count(int seat) =>
            remote == null ? match.Hand(seat).Count : remote.counts[seat];
        internal int LastDiscard(int seat) => remote == null ? match.LastDiscard(seat) : remote.throws[seat];
        internal bool CanShowIndicator => remote?.canShow ?? match.CanShowIndicator(0);
        /// <summary>
        /// The viewing seat gets a fixed label. Other seats take local names on the host, or the
        /// names carried in the snapshot on a client.
        /// </summary>
        internal string Name(int seat) => seat != LocalSeat ? remote == null ? LocalName(seat) :
                remote.names[seat] : "Sen";
        /// <summary>
        /// Seats 1–3 use the guestName callback, and fall back to the bot name when there is no
        /// callback or it returns null.
        /// </summary>
        string LocalName(int seat) => seat == 0 ? hostName : guestName?.Invoke(seat) ?? BotName(seat);
        // Joined callers mirror host state and must never draw or score locally.
        internal bool CanAdvance => remote == null;

        /// <summary>
        /// Builds a client session. Its seed-0 match is only read until the first snapshot is
        /// accepted, and every serialized command goes to submit.
        /// </summary>
        internal static CoffeeOkeySession ForRelay(System.Func<string, bool> submit) =>
            new CoffeeOkeySession(new CoffeeOkeyMatch(new System.Random(0)), string.Empty)
            { relay = submit };

        /// <summary>
        /// Accepts a snapshot only if it parses and has a seat in 0–3, a hand, groups, and every
        /// per-seat array of length four. Anything else, including JSON that makes JsonUtility
        /// throw ArgumentException, leaves the previous state in place.
        /// </summary>
        internal void ReadRelay(string data)
        {
            if (string.IsNullOrEmpty(data)) return;
            try
            {
                OkeyTableState state = JsonUtility.FromJson<OkeyTableState>(data);
                if (state != null && state.seat is >= 0 and < 4 && state.hand != null &&
                        state.names?.Length == 4 && state.scores?.Length == 4 &&
                        state.counts?.Length == 4 && state.throws?.Length == 4 &&
                        state.people?.Length == 4 && state.groups != null) ApplyRemote(state);
            }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Serializes one seat's view. The names and people from Snapshot are replaced by the
        /// caller's callbacks, and the notice rides along with this message.
        /// </summary>
        internal string WriteRelay(int seat, Func<int, string> names, Func<int, bool> people, string notice)
        {
            OkeyTableState state = Snapshot(seat);
            state.names = Enumerable.Range(0, 4).Select(names).ToArray();
            state.people = Enumerable.Range(0, 4).Select(people).ToArray();
            state.notice = notice;
            return JsonUtility.ToJson(state);
        }

        internal void PlayRelayBot() => match.PlayBotTurn(includeFirst: true);

        /// <summary>
        /// Host handling of a command from a seat. "next" is honoured only after the hand has
        /// ended, and then either resets the set or deals the next hand. Other ops go to Apply, and
        /// empty, unparsable or unknown commands return false.
        /// </summary>
        internal bool ApplyRelay(int seat, string command)
        {
            if (string.IsNullOrEmpty(command)) return false;
            try
            {
                OkeyCommand request = JsonUtility.FromJson<OkeyCommand>(command);
                if (request == null) return false;
                if (request.op == "next" && match.Ended)
                { if (match.SetEnded) match.ResetSet(); else match.NextHand();
                  return true; }
                return Apply(seat, request.op, request.tile, request.option);
            }
            catch (ArgumentException) { return false; }
        }

        // Paces bot turns in a local game.
        internal void Tick(float dt)
        {
            // Bots move only in a local game, while a hand is running and it is not seat 0's turn.
            if (remote != null || match.Ended || match.Turn == 0) return;
            botWait -= dt;
            if (botWait > 0f) return;
            match.PlayBotTurn(includeFirst: false);
            // After the player moves, the first bot waits 0.56 s, since Act resets the timer. Each
            // later bot turn waits 0.58 s, which is about 35 frames at 60 fps.
            botWait = 0.58f;
        }

        internal string TakeNotice()
        {
            // A notice is returned only once, and reading it clears it so the same message is not
            // shown twice.
            if (remote == null || string.IsNullOrEmpty(remote.notice)) return null;
            string notice = remote.notice; remote.notice = null; return notice;
        }

        internal bool Draw(bool fromDiscard) => Act("draw", option: fromDiscard);
        internal bool Discard(int tile, bool finish) => Act("discard", tile, finish);
        internal bool ShowIndicator() => Act("show");

        internal bool Advance()
        {
            // A client only requests the next hand, and the result is whatever the relay callback
            // returns. Whether the request is allowed is decided by the host in ApplyRelay.
            if (Relayed) return relay(JsonUtility.ToJson(new OkeyCommand { op = "next" }));
            if (!CanAdvance || !match.Ended) return false;
            if (match.SetEnded) match.ResetSet();
            else match.NextHand();
            return true;
        }

        internal void SortPlayerRack(bool numberFirst)
        {
            if (remote == null) match.SortPlayerRack(numberFirst);
            else guestRack.Sort((a, b) => Key(a).CompareTo(Key(b)));

            int Key(int tile)
            {
                // Jokers sort after every face, because 104 + tile exceeds both the largest face
                // (51) and the largest number-first key (13*4+3 = 55).
                if (CoffeeOkeyRules.IsJoker(tile, Joker)) return 52 * 2 + tile;
                int face = CoffeeOkeyRules.Face(tile, Joker);
                // The number-first key is number*4 + colour, so face 14 (colour 1, number 2) keys
                // as 9 and equal numbers sit together. Otherwise faces order by colour, then
                // number. A false Okey sorts as the joker's face.
                return numberFirst ? CoffeeOkeyRules.Number(face) * 4 + CoffeeOkeyRules.ColorOf(face) : face;
            }
        }

        // Moves a tile to the given slot of the rack; slots outside the rack are ignored.
        internal void MoveTile(int tile, int destination)
        {
            if (remote == null) { match.MoveTile(tile, destination); return; }
            // The destination is checked against the count before the tile is removed, so the last
            // slot stays valid. Tiles that are not in the rack are ignored.
            if (destination < 0 || destination >= guestRack.Count || !guestRack.Remove(tile)) return;
            guestRack.Insert(destination, tile);
        }

        bool Act(string operation, int tile = -1, bool option = false)
        {
            if (Relayed) return relay(JsonUtility.ToJson(new OkeyCommand
                { op = operation, tile = tile, option = option }));
            // The local player always acts as seat 0. A successful move restarts the bot delay, so
            // the next bot does not reply instantly.
            if (!Apply(0, operation, tile, option)) return false;
            botWait = 0.56f;
            return true;
        }

        bool Apply(int seat, string operation, int tile, bool option) => operation switch
        { "draw" => match.Draw(seat, option), "discard" => match.Discard(seat, tile, option),
          "show" => match.ShowIndicator(seat), _ => false };

        void ApplyRemote(OkeyTableState state)
        {
            // A new round clears the old arrangement, and so does the first snapshot, because
            // remote is still null then.
            if (state.round != remote?.round) guestRack.Clear();
            remote = state;
            // Tiles still held keep the player's order, tiles no longer held are dropped, and
            // newly received tiles are appended at the end.
            guestRack.RemoveAll(tile => !state.hand.Contains(tile));
            foreach (int tile in state.hand) if (!guestRack.Contains(tile)) guestRack.Add(tile);
        }

        /// <summary>
        /// Builds one seat's view. It includes only that seat's hand, masks other seats' draws
        /// through PublicMove, and marks only seat 0 as a person by default.
        /// </summary>
        OkeyTableState Snapshot(int seat) => new() {
            seat = seat, round = match.Round, indicator = match.Indicator, joker = match.Joker,
            turn = match.Turn, winner = match.Winner, finish = (int)match.Finish,
            stockCount = match.StockCount, indicatorBy = match.ShownIndicatorBy,
            closingTile = match.ClosingTile, discard = match.AvailableDiscard,
            ended = match.Ended, setEnded = match.SetEnded,
            mustDraw = match.MustDraw, mustDiscard = match.MustDiscard,
            canShow = match.CanShowIndicator(seat),
            hand = match.Hand(seat).ToArray(),
            groups = (match.ShownHand ?? Array.Empty<int[]>())
                .Select(group => new OkeyGroup { tiles = group }).ToArray() ?? Array.Empty<OkeyGroup>(),
            moves = match.Moves.Select(move => PublicMove(move, seat)).ToArray(),
            names = Enumerable.Range(0, 4).Select(LocalName).ToArray(),
            scores = Enumerable.Range(0, 4).Select(match.Score).ToArray(),
            counts = Enumerable.Range(0, 4).Select(i => match.Hand(i).Count).ToArray(),
            throws = Enumerable.Range(0, 4).Select(match.LastDiscard).ToArray(),
            people = Enumerable.Range(0, 4).Select(i => i == 0).ToArray()
        };

        static CoffeeOkeyMove PublicMove(CoffeeOkeyMove move, int seat)
        {
            // Draws by other seats get tile -1, so a client cannot see what others drew. Every
            // other kind of move passes through unchanged.
            if (move.kind == CoffeeOkeyMoveKind.Draw && move.seat != seat) move.tile = -1;
            return move;
        }

        [Serializable]
        sealed class OkeyGroup { public int[] tiles; }
        [Serializable]
        sealed class OkeyTableState
        {
            public int seat, round, indicator, joker, turn, winner, finish, stockCount,
                    indicatorBy, closingTile, discard;
            public bool ended, setEnded, mustDraw, mustDiscard, canShow;
            public int[] hand, scores, counts, throws;
            public string[] names;
            public bool[] people;
            public OkeyGroup[] groups;
            public CoffeeOkeyMove[] moves;
            public string notice;
        }
        [Serializable]
        sealed class OkeyCommand { public string op; public int tile; public bool option; }
    }
}
