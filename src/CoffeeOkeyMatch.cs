/*
 * Holds a four-seat okey game: hands, stock, discard piles, the indicator and joker, and set
 * scores. Deal shuffles the tile ids, sets aside an indicator, gives the opening seat 15 tiles and
 * the others 14, and stacks the rest as stock. Each turn is Draw at 14 tiles, then Discard at 15.
 * A finishing discard is checked by CoffeeOkeyRules.Arrange, and winning or showing the indicator
 * subtracts points from the other seats. Seat 0 is the human rack, and PlayBotTurn picks the other
 * seats' moves with a heuristic hand potential.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TorbeDor.Workshop
{
    internal sealed class CoffeeOkeyMatch
    {
        internal const int Seats = 4;
        private const int OpeningPoints = 20;
        private readonly List<int>[] hands = new List<int>[Seats];
        /// <summary>
        /// The top of the stack is the next tile drawn.
        /// </summary>
        private readonly Stack<int> stock = new(CoffeeOkeyRules.TileCount);
        /// <summary>
        /// Per-seat discard piles; only the top of the previous seat's pile may be taken.
        /// </summary>
        private readonly List<int>[] drops = new List<int>[Seats];
        /// <summary>
        /// Stays true until the seat draws or discards, which limits ShowIndicator to a seat that
        /// has not acted yet.
        /// </summary>
        private readonly bool[] firstAction = new bool[Seats];
        /// <summary>
        /// Scores count down from 20, and any seat reaching 0 or below ends the set.
        /// </summary>
        private readonly int[] scores = new int[Seats];
        private readonly List<CoffeeOkeyMove> moves = new(12);
        private readonly System.Random random;
        private int moveId;
        private int openingSeat = -1;

        internal int Round { get; private set; }
        internal int Indicator { get; private set; }
        internal int Joker { get; private set; }
        internal int Turn { get; private set; }
        internal int Winner { get; private set; }
        internal OkeyFinish Finish { get; private set; }
        internal int[][] ShownHand { get; private set; }
        internal int ClosingTile { get; private set; }
        internal int ShownIndicatorBy { get; private set; }
        internal bool Ended { get; private set; }
        internal bool SetEnded => Ended && Array.Exists(scores, score => score <= 0);
        /// <summary>
        /// The turn phase is read from hand size: 15 tiles means discard next, 14 means draw next.
        /// </summary>
        internal bool MustDiscard => !Ended && hands[Turn].Count == 15;
        internal bool MustDraw => !Ended && hands[Turn].Count == 14;
        internal int StockCount => stock.Count;
        internal int PriorSeat => (Turn + Seats - 1) % Seats;
        /// <summary>
        /// Gives -1 outside the draw phase or when the previous seat's pile is empty.
        /// </summary>
        internal int AvailableDiscard => MustDraw ? LastDiscard(PriorSeat) : -1;
        internal IReadOnlyList<CoffeeOkeyMove> Moves => moves;
        internal IReadOnlyList<int> Hand(int seat) => hands[seat];
        internal int Score(int seat) => scores[seat];
        internal int LastDiscard(int seat) => drops[seat].Count == 0 ? -1 : drops[seat][^1];

        internal CoffeeOkeyMatch(System.Random random)
        {
            this.random = random;
            for (int s = 0; s < Seats; s++) { hands[s] = new List<int>(15); drops[s] = new List<int>(); }
            ResetSet();
        }

        internal void ResetSet()
        {
            Array.Fill(scores, OpeningPoints);
            Round = 0;
            // The first Deal advances the dealer, so the human opens the first hand.
            openingSeat = 3;
            Deal();
        }

        internal bool NextHand()
        {
            // A hand still in play, or a finished set, is refused; after the set ends, ResetSet
            // must be called instead.
            if (!Ended || SetEnded) return false;
            Deal(); return true;
        }

        private void Deal()
        {
            // -1 in ShownIndicatorBy, ClosingTile and Winner means none for the new hand.
            Round++; Ended = false; ShownIndicatorBy = ClosingTile = Winner = -1;
            Finish = OkeyFinish.None; ShownHand = null; moves.Clear();
            openingSeat = (openingSeat + 1) % Seats;
            Turn = openingSeat;
            var tiles = new List<int>(CoffeeOkeyRules.TileCount);
            for (int id = 0; id < CoffeeOkeyRules.TileCount; id++) tiles.Add(id);
            // A Fisher–Yates shuffle: random.Next(i + 1) returns 0 through i.
            for (int i = tiles.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1); (tiles[i], tiles[j]) = (tiles[j], tiles[i]);
            }
            // The indicator is the first shuffled tile that is not a false okey, and it is taken
            // out of the deck, so it is neither dealt nor drawn.
            int indicatorIndex = tiles.FindIndex(tile => CoffeeOkeyRules.Kind(tile) != CoffeeOkeyRules.FalseOkey);
            Indicator = tiles[indicatorIndex]; Joker = CoffeeOkeyRules.JokerFor(Indicator);
            tiles.RemoveAt(indicatorIndex);
            stock.Clear();
            int dealt = 0;
            for (int s = 0; s < Seats; s++)
            {
                hands[s].Clear(); drops[s].Clear(); firstAction[s] = true;
                for (int c = 0; c < (s == Turn ? 15 : 14); c++) hands[s].Add(tiles[dealt++]);
            }
            // Pushing from the end down to dealt leaves tiles[dealt] on top, so draws follow the
            // shuffled order.
            for (int i = tiles.Count - 1; i >= dealt; i--) stock.Push(tiles[i]);
            SortPlayerRack(false);
        }

        /// <summary>
        /// Allowed once per hand, to the first seat holding tile Indicator ^ 1 before it acts.
        /// </summary>
        internal bool CanShowIndicator(int seat) => !Ended && firstAction[seat] && ShownIndicatorBy < 0
            && hands[seat].Contains(Indicator ^ 1);

        internal bool ShowIndicator(int seat)
        {
            if (!CanShowIndicator(seat)) return false;
            // Each other seat loses one point, which can end both the hand and the set.
            ShownIndicatorBy = seat; PenalizeOthers(seat, 1);
            Record(CoffeeOkeyMoveKind.Show, seat, Indicator ^ 1);
            if (Array.Exists(scores, score => score <= 0)) Ended = true;
            return true;
        }

        internal bool Draw(int seat, bool fromDiscard)
        {
            if (seat != Turn || !MustDraw) return false;
            int tile;
            if (fromDiscard)
            {
                if (AvailableDiscard < 0) return false;
                var pile = drops[PriorSeat]; tile = pile[^1]; pile.RemoveAt(pile.Count - 1);
            }
            else
            {
                // An empty stock ends the hand with no winner, and the call still reports success.
                if (stock.Count == 0) { Ended = true; return true; }
                tile = stock.Pop();
            }
            firstAction[seat] = false; hands[seat].Add(tile);
            Record(fromDiscard ? CoffeeOkeyMoveKind.Take : CoffeeOkeyMoveKind.Draw, seat, tile, fromDiscard ? PriorSeat : -1);
            return true;
        }

        internal bool Discard(int seat, int tile, bool finish)
        {
            if (seat != Turn || !MustDiscard) return false;
            var source = hands[seat];
            int index = source.IndexOf(tile);
            if (index < 0) return false;
            if (finish)
            {
                // A None result rejects the discard and leaves the whole state unchanged.
                var result = CoffeeOkeyRules.Arrange(source, index, Joker, out var shown);
                if (result == OkeyFinish.None) return false;
                Finish = result; ShownHand = shown; ClosingTile = tile; Winner = seat;
                // A pairs finish costs each other seat 4 points and any other finish 2, doubled
                // when the closing tile is the joker, so a pairs close with a joker costs 8.
                Ended = true; PenalizeOthers(seat, (Finish == OkeyFinish.Pairs ? 4 : 2) * (CoffeeOkeyRules.IsJoker(tile, Joker) ? 2 : 1));
            }
            source.RemoveAt(index); drops[seat].Add(tile);
            Record(finish ? CoffeeOkeyMoveKind.Finish : CoffeeOkeyMoveKind.Discard, seat, tile);
            firstAction[seat] = false;
            // After a finish Turn stays on the winner.
            if (!Ended) Turn = (Turn + 1) % Seats;
            return true;
        }

        private void Record(CoffeeOkeyMoveKind kind, int seat, int tile, int from = -1)
        {
            // History keeps only the last 12 moves, and since moveId is never reset, ids keep
            // rising across hands and sets.
            if (moves.Count == 12) moves.RemoveAt(0);
            moves.Add(new CoffeeOkeyMove { id = ++moveId, seat = seat, tile = tile, from = from, kind = kind });
        }
        private void PenalizeOthers(int except, int amount) { for (int s = 0; s < Seats; s++) if (s != except) scores[s] -= amount; }

        /// <summary>Sorts the human rack by face or by number, with jokers placed last.</summary>
        internal void SortPlayerRack(bool numberFirst)
        {
            int Key(int tile)
            {
                // Jokers get keys from 106 up, above every face key, so they sort last and keep
                // their id order.
                if (CoffeeOkeyRules.IsJoker(tile, Joker)) return 106 + tile;
                int face = CoffeeOkeyRules.Face(tile, Joker);
                // Number-first order groups equal numbers and then orders them by color.
                return numberFirst ? CoffeeOkeyRules.Number(face) * 4 + CoffeeOkeyRules.ColorOf(face)
                    : face;
            }
            hands[0].Sort((a, b) => Key(a).CompareTo(Key(b)));
        }

        internal void MoveTile(int tile, int destination)
        {
            var rack = hands[0];
            int index = rack.IndexOf(tile);
            // Out-of-range requests are ignored; destination is an index into the rack after the
            // tile is removed.
            if (index < 0 || destination < 0 || destination >= rack.Count) return;
            rack.RemoveAt(index); rack.Insert(destination, tile);
        }

        /// <summary>Plays one bot turn: takes the previous discard when it allows a close or improves
        /// the hand, then discards a closing tile if one exists, otherwise the tile whose removal
        /// leaves the best potential.</summary>
        internal bool PlayBotTurn(bool includeFirst = false)
        {
            if (Ended || (Turn == 0 && !includeFirst)) return false;
            int seat = Turn;
            var rack = hands[seat];
            // Tries the indicator show every turn; the call does nothing when it is not allowed.
            ShowIndicator(seat);
            if (Ended) return true;

            if (MustDraw)
            {
                int available = AvailableDiscard; bool takeDiscard = false;
                if (available >= 0)
                {
                    // Compares the current 14 tiles with the best 15-tile rack that has the offer
                    // and does not discard it. The offer is taken to close, or to gain over 0.05
                    // while stock remains; with an empty stock and no close, drawing from stock
                    // ends the hand.
                    float before = Potential(rack, -1);
                    rack.Add(available);
                    var withOffer = ChooseDiscard(rack, available);
                    rack.RemoveAt(rack.Count - 1);
                    takeDiscard = withOffer.close ||
                        (stock.Count > 0 && withOffer.potential > before + 0.05f);
                }
                Draw(seat, takeDiscard);
            }

            if (MustDiscard)
            {
                var choice = ChooseDiscard(rack);
                Discard(seat, choice.tile, choice.close);
            }
            return true;
        }

        /// <summary>
        /// A closing discard beats any potential, and the highest payout wins among closes;
        /// otherwise the tile whose removal leaves the highest Potential is chosen. The returned
        /// potential only matters when close is false.
        /// </summary>
        private (int tile, bool close, float potential) ChooseDiscard(List<int> rack, int excluded = -1)
        {
            int best = -1, bestClose = 0; float bestPotential = float.NegativeInfinity;
            for (int i = 0; i < rack.Count; i++)
            {
                int tile = rack[i]; if (tile == excluded) continue;
                var finish = CoffeeOkeyRules.Arrange(rack, i, Joker, out _);
                if (finish != OkeyFinish.None)
                {
                    // Pair finishes pay twice as much; closing with a joker doubles the payout.
                    int close = (finish == OkeyFinish.Pairs ? 4 : 2) * (CoffeeOkeyRules.IsJoker(tile, Joker) ? 2 : 1);
                    if (close > bestClose) { bestClose = close; best = tile; }
                    continue;
                }
                if (bestClose > 0) continue;
                float potential = Potential(rack, i);
                if (potential > bestPotential) { bestPotential = potential; best = tile; }
            }
            return (best, bestClose > 0, bestPotential);
        }

        private float Potential(List<int> rack, int skip)
        {
            // Faces are color times 13 plus number minus one; jokers are counted apart and add 4.8
            // each.
            Span<int> counts = stackalloc int[52]; counts.Clear();
            int jokers = 0;
            for (int i = 0; i < rack.Count; i++)
            {
                if (i == skip) continue;
                int tile = rack[i];
                if (CoffeeOkeyRules.IsJoker(tile, Joker)) { jokers++; continue; }
                counts[CoffeeOkeyRules.Face(tile, Joker)]++;
            }
            float total = 0f, pair = 0f;
            for (int face = 0; face < counts.Length; face++)
            {
                if (counts[face] == 0) continue;
                int number = CoffeeOkeyRules.Number(face), color = CoffeeOkeyRules.ColorOf(face);
                int sets = 0; for (int other = 0; other < 4; other++)
                    if (other != color && counts[other * 13 + number - 1] > 0) sets++;
                // Counts other colors holding the same number: one gives 0.88, two give 2.3, and
                // three give 2.66.
                float setScore = sets >= 2 ? 2.3f + 0.36f * (sets - 2) : sets * 0.88f;
                float runScore = Math.Max(RunScore(counts, color, number), number == 1
                    ? RunScore(counts, color, 14) : 0f);
                // The better of run and set counts in full, the weaker adds 12%, and each extra
                // copy of a face adds 0.23.
                total += Math.Max(runScore, setScore) + 0.12f * Math.Min(runScore, setScore)
                    + 0.23f * (counts[face] - 1);
                if (counts[face] == 2) pair += 4.05f;
            }
            // Each face held exactly twice adds 4.05 toward a pairs finish, and that pair total,
            // minus 2.4, is used when it beats the group total.
            return Math.Max(total, pair - 2.4f) + jokers * 4.8f;
        }

        private float RunScore(Span<int> counts, int color, int number)
        {
            // Value 14 maps to index 0 through the modulo, so 1 can follow 13; values outside 1 to
            // 14 never match.
            bool Has(Span<int> seen, int shade, int value) => value is >= 1 and <= 14
                && seen[shade * 13 + (value - 1) % 13] > 0;
            bool before = Has(counts, color, number - 1), after = Has(counts, color, number + 1);
            bool twoBefore = Has(counts, color, number - 2), twoAfter = Has(counts, color, number + 2);
            // Three in a row including this tile scores 2.48, an adjacent neighbor 1.07, and a
            // neighbor one gap away 0.54; holding 12 and 13, a 1 checked as 14 scores 2.48.
            if (before && after || (before && twoBefore) || (after && twoAfter)) return 2.48f;
            return before || after ? 1.07f : twoBefore || twoAfter ? .54f : 0f;
        }
    }
}
