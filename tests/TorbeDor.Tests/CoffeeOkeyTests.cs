/*
 * Each test builds a session for local seat 0 over a match seeded with 7, lays out an exact rack
 * through the match's own hand list where needed, and checks turns, finishes and scores directly
 * or through relay commands sent as JSON.
 */
using System.Collections.Generic;
using System.Linq;
using TorbeDor;
using TorbeDor.Workshop;
using Xunit;

namespace TorbeDor.Tests
{
    // The okey rules as the table drives them: a CoffeeOkeySession over a seeded CoffeeOkeyMatch.
    public class CoffeeOkeyTests
    {
        static CoffeeOkeySession Local(out CoffeeOkeyMatch match)
        {
            match = new CoffeeOkeyMatch(new System.Random(7));
            return new CoffeeOkeySession(match, "Ali");
        }

        /// <summary>
        /// There are two copies of each colour and number: colour 2, number 5, copy 1 gives (26 +
        /// 4) * 2 + 1 = 61, and match.Joker * 2 and * 2 + 1 below are the two copies of the joker's
        /// face.
        /// </summary>
        static int Tile(int color, int number, int copy = 0) => (color * 13 + number - 1) * 2 + copy;

        // Seat 0's rack is the match's own list, so a test can lay out an exact hand.
        static void Give(CoffeeOkeyMatch match, params int[] tiles)
        {
            var rack = (List<int>)match.Hand(0);
            rack.Clear();
            rack.AddRange(tiles);
        }

        // The three colours other than the joker's, and the joker's number.
        static (int x, int y, int z, int n) Colours(CoffeeOkeyMatch match)
        {
            int c = CoffeeOkeyRules.ColorOf(match.Joker);
            // For a joker of colour 2, this gives colours 3, 0 and 1.
            return ((c + 1) % 4, (c + 2) % 4, (c + 3) % 4, CoffeeOkeyRules.Number(match.Joker));
        }

        /// <summary>
        /// Command("discard", 12) gives {"op":"discard","tile":12,"option":false}.
        /// </summary>
        static string Command(string op, int tile = -1, bool option = false) =>
            "{\"op\":\"" + op + "\",\"tile\":" + tile + ",\"option\":" + (option ? "true" : "false") + "}";

        static int[] Scores(CoffeeOkeySession game) => Enumerable.Range(0, 4).Select(game.Score).ToArray();

        [Fact]
        public void DealGivesTheOpenerFifteenAndLeavesFortyEight()
        {
            var game = Local(out _);
            // 15 + 14 + 14 + 14 = 57 tiles are dealt, and the opener moves first by discarding.
            Assert.Equal(new[] { 15, 14, 14, 14 }, Enumerable.Range(0, 4).Select(game.Count));
            Assert.Equal(48, game.StockCount);
            Assert.True(game.Turn == 0 && game.MustDiscard);
        }

        [Fact]
        public void SeatDrawsFromStockOrPreviousDiscardThenDiscards()
        {
            var game = Local(out _);
            // The opener may not draw, and after its discard the turn has passed, so a second
            // discard fails.
            Assert.False(game.Draw(false));
            int thrown = game.Rack[0];
            Assert.True(game.Discard(thrown, false));
            Assert.False(game.Discard(game.Rack[0], false));

            // With option true, seat 1 takes seat 0's discard, so seat 0 shows no last discard; a
            // second draw in the same turn is refused.
            Assert.True(game.ApplyRelay(1, Command("draw", option: true)));
            CoffeeOkeyMove take = game.Moves[^1];
            Assert.True(take.kind == CoffeeOkeyMoveKind.Take && take.tile == thrown && take.from == 0);
            Assert.Equal(-1, game.LastDiscard(0));
            Assert.False(game.ApplyRelay(1, Command("draw")));
            Assert.True(game.ApplyRelay(1, Command("discard", thrown)));

            Assert.True(game.ApplyRelay(2, Command("draw")));
            Assert.Equal(CoffeeOkeyMoveKind.Draw, game.Moves[^1].kind);
            Assert.Equal(47, game.StockCount);
        }

        [Fact]
        public void FinishIsAcceptedOnlyForAClosingHandAndRunsAndSetsTakeTwo()
        {
            var game = Local(out var match);
            var (x, y, z, _) = Colours(match);
            // Runs x 1-4, y 5-7 and z 10-13 and the set of 9s leave y 12 as the only spare.
            Give(match, Tile(x, 1), Tile(x, 2), Tile(x, 3), Tile(x, 4), Tile(y, 5), Tile(y, 6), Tile(y, 7),
                Tile(z, 10), Tile(z, 11), Tile(z, 12), Tile(z, 13), Tile(x, 9), Tile(y, 9), Tile(z, 9), Tile(y, 12));

            // Throwing x 1 would leave y 12 unmatched, so the finish is refused and the rack keeps
            // its 15.
            Assert.False(game.Discard(Tile(x, 1), true));
            Assert.True(!game.Ended && game.Count(0) == 15);
            Assert.True(game.Discard(Tile(y, 12), true));
            Assert.True(game.Ended && game.Winner == 0 && game.Finish == OkeyFinish.Sets);
            // Everyone starts at 20, and a plain finish costs each other seat 2.
            Assert.Equal(new[] { 20, 18, 18, 18 }, Scores(game));
        }

        [Fact]
        public void SevenPairsWithAJokerTakeFour()
        {
            var game = Local(out var match);
            var (x, y, z, _) = Colours(match);
            Give(match, Tile(x, 1), Tile(x, 1, 1), Tile(x, 5), Tile(x, 5, 1), Tile(y, 3), Tile(y, 3, 1),
                Tile(y, 8), Tile(y, 8, 1), Tile(z, 2), Tile(z, 2, 1), Tile(z, 11), Tile(z, 11, 1),
                Tile(x, 13), match.Joker * 2, Tile(y, 12));

            Assert.True(game.Discard(Tile(y, 12), true));
            Assert.Equal(OkeyFinish.Pairs, game.Finish);
            Assert.Equal(new[] { 20, 16, 16, 16 }, Scores(game));
        }

        [Fact]
        public void FalseOkeyPlaysTheJokersFaceAndClosingWithTheOkeyDoubles()
        {
            var game = Local(out var match);
            var (x, y, z, n) = Colours(match);
            // This keeps the runs clear of the joker's number: n = 4 gives runs from 7 to 10, and
            // n = 9 gives runs from 1 to 4.
            int a = n <= 6 ? 7 : 1;
            // The false okey completes the joker's number in four colours; a joker fills a run gap.
            Give(match, 104, Tile(x, n), Tile(y, n), Tile(z, n),
                Tile(x, a), Tile(x, a + 1), Tile(x, a + 2), Tile(x, a + 3), Tile(y, a), Tile(y, a + 1), Tile(y, a + 2),
                Tile(z, a), match.Joker * 2, Tile(z, a + 2), match.Joker * 2 + 1);

            Assert.True(game.Discard(match.Joker * 2 + 1, true));
            Assert.Equal(OkeyFinish.Sets, game.Finish);
            // Closing by throwing a joker copy doubles the 2-point loss to 4.
            Assert.Equal(new[] { 20, 16, 16, 16 }, Scores(game));
        }

        [Fact]
        public void ShowingTheIndicatorsTwinTakesOnePointOncePerHand()
        {
            var game = Local(out var match);
            Assert.False(game.ShowIndicator());
            ((List<int>)match.Hand(0))[0] = match.Indicator ^ 1;

            // The rack's first tile is now the indicator's other copy, so showing succeeds once
            // and costs each other seat 1.
            Assert.True(game.CanShowIndicator);
            Assert.True(game.ShowIndicator());
            Assert.Equal(0, game.ShownIndicatorBy);
            Assert.Equal(new[] { 20, 19, 19, 19 }, Scores(game));
            Assert.False(game.ShowIndicator());
        }

        [Fact]
        public void EmptyStockEndsTheHandDrawn()
        {
            var game = Local(out var match);
            game.Discard(game.Rack[0], false);
            // On each turn the seat draws from the stock and throws the last tile of its hand,
            // until the stock is empty.
            while (game.StockCount > 0)
            {
                int seat = game.Turn;
                Assert.True(game.ApplyRelay(seat, Command("draw")));
                Assert.True(game.ApplyRelay(seat, Command("discard", match.Hand(seat)[^1])));
            }

            // A draw on the empty stock ends the hand with no winner and no score change.
            Assert.True(game.ApplyRelay(game.Turn, Command("draw")));
            Assert.True(game.Ended && game.Winner == -1 && !game.SetEnded);
            Assert.Equal(new[] { 20, 20, 20, 20 }, Scores(game));
        }

        [Fact]
        public void BotsPlayEverySeatButTheLocalOne()
        {
            var game = Local(out _);
            // A tick on seat 0's turn plays nothing for it; after its discard, each of three ticks
            // plays one bot seat, giving 4 discards and returning the turn to seat 0.
            game.Tick(1f);
            Assert.Equal(15, game.Count(0));

            game.Discard(game.Rack[0], false);
            for (int i = 0; i < 3; i++) game.Tick(1f);
            Assert.True(game.Turn == 0 && game.MustDraw);
            Assert.Equal(4, game.Moves.Count(m => m.kind == CoffeeOkeyMoveKind.Discard));

            // The relay host's bot may also play seat 0.
            game.PlayRelayBot();
            Assert.Equal(1, game.Turn);
        }

        [Fact]
        public void RelaySnapshotRoundTripsAndHidesOtherRacks()
        {
            var host = Local(out var match);
            host.Discard(host.Rack[0], false);
            host.ApplyRelay(1, Command("draw"));

            var guest = CoffeeOkeySession.ForRelay(_ => true);
            guest.ReadRelay(host.WriteRelay(2, i => "Oyuncu " + i, i => i < 3, "Hoş geldin"));

            Assert.Equal(2, guest.LocalSeat);
            Assert.Equal(match.Hand(2).OrderBy(t => t), guest.Rack.OrderBy(t => t));
            // Seat 0 has discarded down to 14 and seat 1 has drawn up to 15; the last move's tile
            // is known to the host but reads -1 for the guest.
            Assert.Equal(new[] { 14, 15, 14, 14 }, Enumerable.Range(0, 4).Select(guest.Count));
            Assert.Equal("Oyuncu 1", guest.Name(1));
            Assert.Equal("Hoş geldin", guest.TakeNotice());
            Assert.Equal(match.Moves.Select(m => m.kind), guest.Moves.Select(m => m.kind));
            Assert.True(match.Moves[^1].tile >= 0 && guest.Moves[^1].tile == -1);
        }
    }
}
