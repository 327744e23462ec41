/*
 * Runs the village scenes in the 8 v 8 team mode through the Player: F2 and F3 open the roster,
 * Team picks a row by its tooltip, and the helpers find fighters by label, kill them with one
 * large hit and set the arena's private match clock. The tests check the roster and clock, the
 * standings and podium at the end, mana stones and the signature attack, smoke-break healing,
 * respawn and team kills. Dispose fails the test on any logged Unity error.
 */
using System;
using System.Linq;
using System.Reflection;
using TorbeDor.Player;
using TorbeDor.Workshop;
using UnityEngine;
using Xunit;

namespace TorbeDor.Tests
{
    // The 8 v 8 team mode in the villages run through the Player: jobs 9, 5 and 6 in a team round, and the deathmatch rules.
    public class TeamTests : IDisposable
    {
        /// <summary>
        /// Set anew by each test, either directly or through Team.
        /// </summary>
        PlayerHost host;
        static WorkshopArmoryArena Arena => UnityEngine.Object.FindAnyObjectByType<WorkshopArmoryArena>();
        static WorkshopArmoryFighter User => Arena.Player;

        public void Dispose() => Assert.Empty(Debug.Errors);

        string Play(params string[] script)
        {
            foreach (string line in script) host.Run(line);
            return host.Screen();
        }

        /// <summary>Starts a village in team mode and chooses the roster row whose tooltip reads ROW.</summary>
        string Team(string row, string scene = "TorbeDorVillage")
        {
            // Each call starts a new Player with the given scene.
            host = PlayerHost.Start(scene);
            // Opens team mode, opens the roster, then clicks the row whose tooltip matches.
            return Play("wait 2", "press f2", "press f3", "wait 2", "click " + row, "wait 2");
        }

        /// <summary>
        /// Single throws unless exactly one fighter has that label.
        /// </summary>
        static WorkshopArmoryFighter Fighter(string label) =>
            UnityEngine.Object.FindObjectsByType<WorkshopArmoryFighter>().Single(f => f.Label == label);

        static void Kill(WorkshopArmoryFighter victim, WorkshopArmoryFighter by) =>
            victim.Hit(500f, victim.Center, Vector3.forward, false, by);

        static void Clock(float seconds) =>
            typeof(WorkshopArmoryArena).GetField("matchRemaining", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Arena, seconds);

        [Fact]
        public void F2AndARosterChoiceStartSixteenFightersWithAClock()
        {
            host = PlayerHost.Start("TorbeDorVillage");
            Assert.Contains("\"Çamlıtepe · 8’e 8 · karakterini seç\"", Play("wait 2", "press f2", "wait 2"));
            string roster = Play("press f3", "wait 2");
            Assert.Contains("label \"Kaportacı Neco\"", roster);
            // The roster offers no entry containing "Geçici".
            Assert.DoesNotContain("Geçici", roster);
            Assert.Contains("label \"Kaportacı Neco\"", Play("click Kaportacı Neco · Kaporta Zırhı", "wait 2"));
            // After the choice, the round is running with eight living fighters on each team.
            Assert.True(Arena.TeamRoundActive && Arena.TeamAlive(true) == 8 && Arena.TeamAlive(false) == 8);
            // About two seconds after the start the clock reads 04:58.
            Assert.Contains("\"04:58\"", Play("wait 120"));
        }

        [Fact]
        public void TeamsSwitchStartsMisafirliInTeamModeWithShepherdDogAndKangalVariant()
        {
            // The teams switch opens the roster at once, without F2.
            host = PlayerHost.Start("TorbeDorMisafirli", false, "-torbedor-teams");
            Assert.Contains("Misafirli · 8’e 8 · karakterini seç", Play("wait 2"));
            // F4 and digit 2 pick the Kunduz character.
            Play("press f4", "press digit2", "wait 2");
            Assert.Equal("Kunduz", User.Label);
            Assert.True(Fighter("Bekçi Baykuş").Alive);
            // The team mode in this scene has no Deli Kangal, while the shepherd and his dog are
            // present.
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsByType<WorkshopArmoryFighter>(), f => f.Label == "Deli Kangal");
            Assert.True(Fighter("Çoban Ahmet").Alive);
            Assert.NotNull(GameObject.Find("Ahmet’in Kangal’ı"));
        }

        [Fact]
        public void ClockRunOutShowsStandingsAndPodiumThenReplayOrSelection()
        {
            Team("Dayı · Demlik Gümbürtüsü");
            // One enemy killed by the user gives the 1 – 0 score checked below.
            Kill(Fighter("Kütük Ayı"), User);
            Clock(.02f);
            string end = Play("wait 2");
            Assert.Contains("\"Mahalleliler kazandı   ·   1 – 0\"", end);
            Assert.Contains("(Yeniden oyna)", end);
            Assert.NotNull(GameObject.Find("Köy meydanı · maç kürsüsü"));
            // Replaying restarts the clock at 05:00 and removes the podium.
            Assert.Contains("\"05:00\"", Play("click Yeniden oyna", "wait 1"));
            Assert.Null(GameObject.Find("Köy meydanı · maç kürsüsü"));
            // Ends the new round too, so the character selection button can be used.
            Clock(.02f);
            Assert.Contains("8’e 8 · karakterini seç", Play("wait 2", "click Karakter seç", "wait 2"));
        }

        [Fact]
        public void TwoKillsBlueStonesFillManaAndGFiresTheSignature()
        {
            Team("Hacer Nine · Nazar Boncuğu");
            foreach (string enemy in new[] { "Kütük Ayı", "Kuyruklu Tilki" })
            {
                // The enemy falls where the user stands, so its stones drop within reach.
                WorkshopArmoryFighter victim = Fighter(enemy);
                victim.transform.position = User.transform.position;
                Kill(victim, User);
                // Each kill drops stones, which are picked up and show the mana message.
                Assert.Contains("+ MANA", Play("wait 30"));
            }
            // Two kills fill mana to the maximum.
            Assert.Equal(WorkshopArmoryFighter.MaxMana, User.Mana);
            Assert.Contains("NAZAR BONCUĞU", Play("press g", "wait 2"));
            // The signature attack spends all of the mana.
            Assert.Equal(0, User.Mana);
        }

        [Fact]
        public void RosterSmokerHealsAfterAnIdleBreak()
        {
            Team("Kebapçı Fiko · Acı Sos");
            // A few frames pass so the fighter is ready before it takes damage.
            host.Frames(10);
            // Thirty damage leaves room for the heal that follows.
            User.Hit(30f, User.Center, Vector3.back);
            Play("press h", "wait 2");
            // H starts the smoke break.
            Assert.True(User.SmokeBreakActive);
            Assert.Contains("BİRİNCİ +18", Play("wait 140"));
            // The fighter's health after the hit plus the 18 shown in the message gives 88.
            Assert.Equal(88f, User.Health);
        }

        [Fact]
        public void KillShowsInTheFeedAndTheFighterRespawnsAwayAfterTheDelay()
        {
            Team("Dayı · Demlik Gümbürtüsü");
            WorkshopArmoryFighter victim = Fighter("Kütük Ayı");
            Vector3 fell = victim.transform.position;
            Kill(victim, User);
            Assert.Contains("label \"Kütük Ayı\"", Play("wait 2"));
            // After 148 more frames the victim is still down.
            host.Frames(148);
            Assert.False(victim.Alive);
            // Steps one frame at a time, at most 30, until the victim respawns.
            for (int frame = 0; frame < 30 && !victim.Alive; frame++) host.Frames(1);
            Assert.True(victim.Alive);
            // Only horizontal distance counts: the victim respawns at least 4.5 units from where
            // it fell.
            Assert.True(Vector3.ProjectOnPlane(victim.transform.position - fell, Vector3.up).magnitude >= 4.5f);
        }

        [Fact]
        public void TeammateKillEarnsNoScoreAndDropsNoStones()
        {
            Team("Dayı · Demlik Gümbürtüsü");
            // Kaportacı Neco is on the user's team, so this kill is a team kill.
            Kill(Fighter("Kaportacı Neco"), User);
            host.Frames(2);
            // A team kill drops no stones.
            Assert.Null(GameObject.Find("Can taşı"));
            Clock(.02f);
            // The team kill added nothing to the score, so the match ends as a draw at 0 – 0.
            Assert.Contains("\"Takımlar berabere   ·   0 – 0\"", Play("wait 2"));
        }
    }
}
