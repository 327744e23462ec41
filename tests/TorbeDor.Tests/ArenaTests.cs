/*
 * Each test gets its own player host on the arena scene, drives it with scripted input lines, and
 * checks either the rendered screen text or the fighters found in the scene; Dispose fails any
 * test that logged an error.
 */
using System;
using TorbeDor.Player;
using TorbeDor.Workshop;
using UnityEngine;
using Xunit;

namespace TorbeDor.Tests
{
    // The workshop duel (TorbeDorArena) run through the Player: jobs 1, 2, 3, 5, 6 and the rules under them.
    public class ArenaTests : IDisposable
    {
        readonly PlayerHost host = PlayerHost.Start("TorbeDorArena");
        static WorkshopArmoryArena Arena => UnityEngine.Object.FindAnyObjectByType<WorkshopArmoryArena>();
        static WorkshopArmoryFighter User => Arena.Player;
        static WorkshopArmoryFighter Rival => Arena.Rival;

        public void Dispose() => Assert.Empty(Debug.Errors);

        string Play(params string[] script)
        {
            foreach (string line in script) host.Run(line);
            return host.Screen();
        }

        /// <summary>
        /// 500 is far above the 100 health the fighters start with, so one hit kills.
        /// </summary>
        static void Kill(WorkshopArmoryFighter victim, WorkshopArmoryFighter by) =>
            victim.Hit(500f, victim.Center, Vector3.forward, false, by);

        [Fact]
        public void SelectionThenDigit1StartsRoundAsDayi()
        {
            string selection = Play("wait 2");
            Assert.Contains("\"VILLAGE FORCES\"", selection);
            Assert.Contains("\"Atölye düellosu · karakterini seç\"", selection);
            Assert.Contains("button \"Kunduz\"", selection);
            Assert.Contains("label \"Kunduz  100\"", Play("press digit1", "wait 2"));
            Assert.True(User.IsDayi && !Arena.InSelection);
        }

        [Fact]
        public void RivalDeathWinsTheDuelTRestartsEscapeSelects()
        {
            Play("press digit2", "wait 2");
            Kill(Rival, User);
            // t restarts the round and clears the win text, and escape goes back to the selection
            // screen.
            Assert.Contains("Düelloyu kazandın", Play("wait 2"));
            Assert.Contains("label \"Dayı  100\"", Play("press t", "wait 2"));
            Assert.DoesNotContain("Düelloyu", host.Screen());
            Assert.Contains("VILLAGE FORCES", Play("press escape", "wait 2"));
        }

        [Fact]
        public void BagShowsToolCellsAndAClickEquips()
        {
            Play("press digit1", "wait 2");
            Assert.Contains("(Tek kırma tüfek)", Play("press e", "wait 2"));
            Assert.Contains("\"1 / 13\"", Play("click Sapan", "press escape", "wait 2"));
            Assert.Equal(ArmoryTool.Sapan, User.Slot);
            Assert.False(Arena.InventoryOpen);
        }

        [Fact]
        public void KillDropsStonesThatHealAndGiveMana()
        {
            Play("press digit1", "wait 2");
            User.Hit(40f, User.Center, Vector3.back);
            Kill(Rival, User);
            host.Frames(2);
            User.transform.position = Rival.transform.position;
            Assert.Contains("+ MANA", Play("wait 30"));
            // The 40-point hit leaves 60 of 100, so the stones must give back 30 to reach 90; the
            // last assert shows none are left in the scene.
            Assert.Equal(90f, User.Health);
            Assert.Equal(50, User.Mana);
            Assert.Null(GameObject.Find("Can taşı"));
        }

        [Fact]
        public void HBrewsTeaAndAHitPutsItAway()
        {
            // The tea is brewing after the wait; two frames after the hit, the break is over.
            Play("press digit1", "wait 10", "press h", "wait 30");
            Assert.True(User.Tea.TakingBreak);
            User.Hit(5f, User.Center, Vector3.back);
            host.Frames(2);
            Assert.False(User.Tea.TakingBreak);
        }

        [Fact]
        public void MeleeContactDealsWeaponDamageOnlyInReach()
        {
            Play("press digit1", "wait 2");
            // At spawn the rival is out of reach, so contact leaves it at 100; placing it 0.8
            // ahead of the user brings it in reach, and it loses the knife's damage.
            Arena.Contact(User, null);
            Assert.Equal(100f, Rival.Health);
            Rival.transform.position = User.transform.position + User.transform.forward * .8f;
            Arena.Contact(User, null);
            Assert.Equal(100f - ArmoryWeapon.All[(int)ArmoryTool.Knife].Damage, Rival.Health);
        }

        [Fact]
        public void ReloadMovesOneStoneFromReserveToMagazine()
        {
            Play("press digit1", "wait 2");
            User.Equip(ArmoryTool.Sapan);
            // One stone is shot, leaving 0 in the magazine and 13 in reserve; r moves one over, so
            // the label reads 1 / 12.
            Play("lmb 2", "wait 40", "press r");
            Assert.True(User.Reloading);
            Assert.Contains("\"1 / 12\"", Play("wait 60"));
        }

        [Fact]
        public void SapanStoneIsAimedForItsOwnSpeedAndReachesARivalAtRange()
        {
            Play("press digit1", "wait 2");
            User.Equip(ArmoryTool.Sapan);
            User.transform.position = new Vector3(0f, 0f, -14.5f);
            Rival.transform.position = new Vector3(0f, 0f, 2.5f);
            Play("wait 1");
            Arena.Fire(User, Rival.AimPoint);
            // The rival is put back at z 2.5 every frame, so only the stone's flight across 17
            // units decides the hit.
            for (int frame = 0; frame < 60; frame++) { Rival.transform.position = new Vector3(0f, 0f, 2.5f); Play("wait 1"); }
            Assert.True(Rival.Health < 100f);
        }

        [Fact]
        public void ScopePickupGoesToTheBagAndMountsOnARifle()
        {
            Play("press digit1", "wait 2");
            var scope = new GameObject("Dürbün").AddComponent<WorkshopArmoryPickup>();
            scope.AssignScenarioTool(ArmoryTool.Durbun);
            // TransformPoint places the scope 0.88 up and 1.08 ahead in the user's own frame,
            // within reach for e.
            scope.transform.position = User.transform.TransformPoint(0f, .88f, 1.08f);
            Arena.RegisterDrop(scope);
            Play("press e", "wait 2");
            Assert.True(User.HasScope && !scope.gameObject.activeSelf);
            Assert.Contains("(Dürbün)", Play("press e", "wait 2"));
            // The rifle cell is clicked, the bag closed and v pressed to mount the carried scope.
            Play("click pompalı", "press escape", "press v", "wait 2");
            Assert.True(User.ScopeMounted);
        }

        [Fact]
        public void FullManaGFiresTheSignatureStrike()
        {
            Play("press digit1", "wait 10");
            User.AddMana(WorkshopArmoryFighter.MaxMana);
            Assert.Contains("DEMLIK GÜMBÜRTÜSÜ", Play("press g", "wait 2"));
            Assert.Equal(0, User.Mana);
            // The strike must cost all the mana and deal 29, taking the rival from 100 to 71.
            Assert.Equal(71f, Rival.Health);
        }

        [Fact]
        public void TeaSipHeals()
        {
            Play("press digit1", "wait 10");
            User.Hit(30f, User.Center, Vector3.back);
            Assert.Contains("+24 ÇAY", Play("press h", "wait 740"));
            // 100 - 30 + 24 = 94 after the 740-frame wait for the sip.
            Assert.Equal(94f, User.Health);
        }

        [Fact]
        public void SmokerHealsAfterAnIdleBreak()
        {
            // The duel has no smoker: Kunduz is made one as the team roster makes its bots; the rival stands off.
            var smoker = GameObject.Find("Kunduz").GetComponent<WorkshopArmoryFighter>();
            smoker.RosterName = "Kebapçı Fiko";
            smoker.Initialize(Arena, Arena.Rack, null, null);
            Play("press digit2", "wait 10");
            Rival.transform.position = new Vector3(0f, 0f, 6f);
            User.Hit(30f, User.Center, Vector3.back);
            Play("press h", "wait 2");
            Assert.True(User.SmokeBreakActive);
            Assert.Contains("BİRİNCİ +18", Play("wait 140"));
            // 100 - 30 + 18 = 88 from the smoke break's first heal.
            Assert.Equal(88f, User.Health);
        }
    }
}
