/*
 * Plays okey at the first coffee table of the Misafirli scene through the Player, and also drives
 * the table's match, session and board objects directly to check their rules. Seed swaps a seeded
 * match into the table's private field, so the deal repeats and the test can inspect the same
 * match object the table plays. Dispose fails the test on any logged Unity error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TorbeDor.Player;
using TorbeDor.Workshop;
using UnityEngine;
using Xunit;

namespace TorbeDor.Tests
{
    // Okey at the coffee table of TorbeDorMisafirli (job 12) through the Player, and the table rules it rests on.
    public class MisafirliOkeyTests : IDisposable
    {
        readonly PlayerHost host = PlayerHost.Start("TorbeDorMisafirli");
        /// <summary>
        /// Sorting by name with an ordinal comparison picks the same table each run, whatever order
        /// the objects are found in.
        /// </summary>
        static CoffeeOkeyTable Table => UnityEngine.Object.FindObjectsByType<CoffeeOkeyTable>().OrderBy(t => t.name, StringComparer.Ordinal).First();
        static WorkshopArmoryFighter User => UnityEngine.Object.FindAnyObjectByType<WorkshopArmoryArena>().Player;

        public void Dispose() => Assert.Empty(Debug.Errors);

        string Play(params string[] script)
        {
            foreach (string line in script) host.Run(line);
            return host.Screen();
        }

        // The table's match, seeded so the deal is the same every run.
        static CoffeeOkeyMatch Seed(int seed)
        {
            var match = new CoffeeOkeyMatch(new System.Random(seed));
            // Called before the user sits down, so the table deals from this seeded match and not
            // its own.
            typeof(CoffeeOkeyTable).GetField("match", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Table, match);
            return match;
        }

        [Fact]
        public void EAtATableSeatsThreeWalkingGuestsDealsAndADrawAndADiscardPassTheTurn()
        {
            var match = Seed(5);
            Play("press digit1", "wait 5");
            // Puts the user 1.3 units on the table's -z side, close enough for the E prompt to
            // appear.
            User.transform.position = Table.transform.position + new Vector3(0, 0, -1.3f);
            Assert.Contains("\"E\"", Play("wait 2"));
            Assert.Contains("Okey oyuncuları geliyor", Play("press e", "wait 10"));
            Transform[] guests = Table.GetComponentsInChildren<Transform>().Where(t => t.name.EndsWith(" · Okey oyuncusu")).ToArray();
            Assert.Equal(3, guests.Length);
            // The guests start more than 3 units from the table and only reach their seats later.
            Assert.All(guests, g => Assert.True(Vector3.Distance(g.position, Table.transform.position) > 3f));

            string table = Play("wait 300");
            // After the long wait, each of seats 1 to 3 holds one of the walked-in guests.
            Assert.All(Enumerable.Range(1, 3), seat => Assert.Contains(guests, g => g.position == Table.Seat(seat).position));
            Assert.Contains("\"Okey · 1. el\"", table);
            Assert.Contains(" · 48 taş\"", table);
            // The opener starts with 15 tiles and a score of 20.
            Assert.Contains("\"Sen · 20 puan · 15 taş\"", table);

            // Slot 0, then the discard felt (AT); the three bots play, then the stock and AT again.
            Play("clickat 479 519", "clickat 760 465", "wait 170");
            // The user's discard plus one by each bot gives four discards, and the turn returns to
            // seat 0, which must draw first.
            Assert.True(match.Turn == 0 && match.MustDraw && match.Moves.Count(m => m.kind == CoffeeOkeyMoveKind.Discard) == 4);
            Assert.Contains("\"Ortadaki desteye veya son atılan taşa dokun.\"", host.Screen());
            // Clicking the stock draws a tile, so the hand goes back to 15.
            Play("clickat 575 414", "wait 40");
            Assert.Equal(15, match.Hand(0).Count);
            Play("clickat 760 465", "wait 5");
            // The discard takes the hand to 14 and passes the turn to seat 1.
            Assert.True(match.Turn == 1 && match.Hand(0).Count == 14);

            Assert.DoesNotContain("Okey ·", Play("press escape", "wait 2"));
            // Leaving the table with escape also ends the user's coffee protection.
            Assert.False(User.CoffeeProtected);
        }

        [Fact]
        public void TakeMarkerShowsOnlyWhileThePreviousDiscardCanBeTaken()
        {
            var match = new CoffeeOkeyMatch(new System.Random(5));
            var game = new CoffeeOkeySession(match, "Ali");
            var board = new CoffeeOkeyBoard(Table, 0);
            TextMesh marker = UnityEngine.Object.FindObjectsByType<TextMesh>().Single(t => t.text == "AL");
            // A rack with every slot set to -1, so no tile is drawn in it.
            int[] rack = Enumerable.Repeat(-1, CoffeeOkeyBoard.Slots).ToArray();
            bool Marked()
            {
                // Syncs the board with the empty rack and a straight-down ray from 5 units up,
                // then reads whether the marker object is active.
                board.Sync(game, rack, -1, default, -1, new Ray(Vector3.up * 5, Vector3.down));
                return marker.gameObject.activeSelf;
            }

            // Nothing has been discarded yet, so there is nothing to take.
            Assert.False(Marked());
            game.Discard(game.Rack[0], false);
            // The user's own discard is never takeable by the user, so the marker stays hidden.
            Assert.False(Marked());
            // Three ticks let seats 1 to 3 each make their move.
            for (int i = 0; i < 3; i++) game.Tick(1f);
            // Seat 3's discard is still flying to its felt, then it lands and may be taken.
            board.Schedule(match.Moves[^1], -1, -1);
            Assert.False(Marked());
            // One second of motion lands the flying tile, and only then does the marker show.
            board.StepMotions(1f, game.Joker);
            Assert.True(Marked());
            game.Draw(false);
            // Once the user has drawn, the previous discard can no longer be taken.
            Assert.False(Marked());
            // Releases the board built for this test from the table.
            board.Release();
        }

        [Fact]
        public void IndicatorCanBeShownOnlyBeforeTheSeatsFirstMove()
        {
            var match = new CoffeeOkeyMatch(new System.Random(5));
            var game = new CoffeeOkeySession(match, "Ali");
            // XOR with 1 gives a value that differs from the indicator only in its lowest bit; it
            // becomes the last tile of seats 0 and 1.
            int twin = match.Indicator ^ 1;
            // The cast works only because Hand returns the match's own list, so the write changes
            // the real hand.
            foreach (int seat in new[] { 0, 1 }) ((List<int>)match.Hand(seat))[^1] = twin;

            // The opener's first move is a discard, the next seat's a draw: neither may show afterwards.
            game.Discard(game.Rack[0], false);
            Assert.False(game.CanShowIndicator);
            Assert.False(game.ShowIndicator());
            // Seat 1's first move is a draw, after which showing is refused as well.
            match.Draw(1, false);
            Assert.False(match.ShowIndicator(1));
            Assert.Equal(-1, match.ShownIndicatorBy);
            // No indicator was shown, so every seat keeps its starting 20 points.
            Assert.Equal(new[] { 20, 20, 20, 20 }, Enumerable.Range(0, 4).Select(game.Score));
        }
    }
}
