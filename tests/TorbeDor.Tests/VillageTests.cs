/*
 * Plays the village scenes through PlayerHost with text scripts of key, mouse and wait commands,
 * then checks the screen text and the arena's live objects. Start loads a scene and picks a
 * character. Play runs each line and returns the screen. Arena, User and Rival look the arena up
 * again on every access, so they follow whichever scene was started last. Dispose fails any test
 * that logged an error.
 */
using System;
using System.Linq;
using TorbeDor.Player;
using TorbeDor.Workshop;
using UnityEngine;
using Xunit;

namespace TorbeDor.Tests
{
    // The villages (TorbeDorVillage, TorbeDorMisafirli) run through the Player: jobs 3, 4, 7, 8, 10, 11 and the rules under them.
    public class VillageTests : IDisposable
    {
        PlayerHost host;
        static WorkshopArmoryArena Arena => UnityEngine.Object.FindAnyObjectByType<WorkshopArmoryArena>();
        static WorkshopArmoryFighter User => Arena.Player;
        static WorkshopArmoryFighter Rival => Arena.Rival;

        public void Dispose() => Assert.Empty(Debug.Errors);

        string Play(params string[] script)
        {
            // Any text a script line returns fails the test at that line, unlike the Play helpers
            // in the touch and workshop tests, which ignore it.
            foreach (string line in script) Assert.Equal("", host.Run(line));
            return host.Screen();
        }

        /// <summary>Starts SCENE and chooses Dayı.</summary>
        void Start(string scene = "TorbeDorVillage")
        {
            host = PlayerHost.Start(scene);
            Play("wait 3", "press digit1", "wait 5");
        }

        /// <summary>A pickup by its object's name, hidden (collected) or not.</summary>
        static WorkshopArmoryPickup Pickup(string name) =>
            EngineLoop.Objects.FirstOrDefault(o => o.name == name)?.GetComponent<WorkshopArmoryPickup>();

        /// <summary>
        /// Serves both as the van's current position and as the local frame for points placed
        /// beside it.
        /// </summary>
        static Transform VanRoot => GameObject.Find("Beyaz Toros Station 1").transform;

        [Fact]
        public void TabBagClickEquipsAndAPickedDurbunMountsOnTheRifle()
        {
            Start();
            // Walks right and left to two pickups and collects each with e, so the bag opened by
            // tab then lists both items.
            Play("hold d 40", "press e", "hold a 90", "press e");
            string bag = Play("press tab", "wait 2");
            Assert.Contains("(Tek kırma tüfek)", bag);
            Assert.Contains("(Dürbün)", bag);
            Play("click Yumruk");
            Assert.Equal(ArmoryTool.Fists, User.Slot);
            // Equipping the rifle leaves the Dürbün unmounted; pressing v afterwards mounts it.
            Play("click Tek kırma", "press escape", "wait 2");
            Assert.True(User.Slot == ArmoryTool.TekKirma && !User.ScopeMounted && !Arena.InventoryOpen);
            Play("press v", "wait 2");
            Assert.True(User.ScopeMounted);
        }

        [Fact]
        public void EPicksUpAndTheKilledRivalsSickleLandsAndIsPickedUp()
        {
            Start();
            Assert.Contains("(Kazma)", Play("hold s 50", "press e", "press tab", "wait 2"));
            // Closes the bag, waits 500 frames, then runs lmb 300, after which the screen must
            // show the duel won.
            Play("press escape", "wait 500", "lmb 300");
            Assert.Contains("Düelloyu kazandın", host.Screen());
            Assert.Contains("\"E\"", Play("wait 60"));
            // The rival's dropped sickle must have reached the ground (y below .1) before e
            // collects it.
            Assert.True(Pickup("Kunduz · Düşen Orak").transform.position.y < .1f);
            Play("press e", "wait 2");
            Assert.True(User.Owns(ArmoryTool.Orak));
        }

        [Fact]
        public void F1F5AndTheSwapAndVillageButtonsSwitchScenes()
        {
            host = PlayerHost.Start("TorbeDorArena");
            Assert.Contains("\"Misafirli · karakterini seç\"", Play("press f1", "wait 3"));
            Assert.Contains("\"Çamlıtepe · karakterini seç\"", Play("press f5", "wait 3"));
            Assert.Contains("\"Misafirli · karakterini seç\"", Play("click Misafirli", "wait 3"));
            Assert.Contains("\"Atölye düellosu · karakterini seç\"", Play("click Atölye Arenası", "wait 3"));
            Assert.Contains("\"Misafirli · karakterini seç\"", Play("click Köye geç", "wait 3"));
        }

        [Fact]
        public void VillageRivalLootsComesToFightAndTheDuelEnds()
        {
            Start();
            // Within 200 frames the rival must own the sickle, with its pickup hidden; 500 more
            // frames must leave the user below 100 health, and 600 more must end the duel in a
            // loss.
            Play("wait 200");
            Assert.True(Rival.Owns(ArmoryTool.Orak) && !Pickup("Ganimet Orak").gameObject.activeSelf);
            Play("wait 500");
            Assert.True(User.Health < 100f);
            Assert.Contains("Düelloyu kaybettin", Play("wait 600"));
        }

        [Fact]
        public void WithNothingToLootTheRivalWalksItsPatrol()
        {
            Start();
            // Hiding every pickup leaves nothing to loot, and placing the user at (30, 0, -36)
            // keeps them apart, so after 240 frames the rival must be within 12 units of (-24, 0,
            // 8).
            foreach (var item in UnityEngine.Object.FindObjectsByType<WorkshopArmoryPickup>()) item.gameObject.SetActive(false);
            User.transform.position = new Vector3(30f, 0f, -36f);
            Play("wait 240");
            Assert.True(Vector3.Distance(Rival.transform.position, new Vector3(-24f, 0f, 8f)) < 12f);
        }

        [Theory]
        [InlineData("TorbeDorMisafirli", true)]
        [InlineData("TorbeDorVillage", false)]
        public void SpaceClimbsTheRoofLadderAndVaultsTheLowWallOnlyInMisafirli(string scene, bool traversal)
        {
            Start(scene);
            // The same script runs in both scenes. A height above 2.9 counts as reaching the roof
            // and an x below -16.3 as getting past the wall, and each must hold exactly when
            // traversal is expected.
            Play("look 1286 0 1", "hold w 150", "press space", "wait 180");
            Assert.Equal(traversal, User.transform.position.y > 2.9f);
            Play("press t", "wait 3", "look -643 0 1", "hold w 120", "press space", "wait 100");
            Assert.Equal(traversal, User.transform.position.x < -16.3f);
        }

        [Fact]
        public void CTakesWallCoverAndMovesAlongTheWall()
        {
            Start();
            Play("look 643 0 1", "hold w 90", "press c", "wait 10");
            Assert.True(User.InWallCover);
            Vector3 before = User.transform.position;
            Play("hold a 60");
            Assert.True(User.InWallCover);
            // Holding a in cover keeps the user in cover and moves them along the wall: z grows by
            // .5..1.2 while x stays within -7.2..-6.9.
            Assert.InRange(User.transform.position.z - before.z, .5f, 1.2f);
            Assert.InRange(User.transform.position.x, -7.2f, -6.9f);
            Play("press c", "wait 2");
            Assert.False(User.InWallCover);
        }

        [Fact]
        public void FBoardsTheParkedTorosWasdDrivesSpaceBrakesFLeaves()
        {
            Start("TorbeDorMisafirli");
            // Standing 1.6 units along the van's local x places the user where the boarding prompt
            // appears.
            User.transform.position = VanRoot.TransformPoint(1.6f, 0f, 0f);
            Assert.Contains("F   Toros’a bin", Play("wait 2"));
            Assert.Contains("Toros   ·   WASD sür   ·   Boşluk fren   ·   F in", Play("press f", "wait 2"));
            Vector3 parked = VanRoot.position;
            Play("hold w 60", "hold space 40", "press f", "wait 2");
            Assert.True(Vector3.Distance(VanRoot.position, parked) > 3f);
            // The van must have moved more than 3 units, and DrivenToros reads -1 once the user
            // has left; it read 0 while driving this van.
            Assert.Equal(-1, User.DrivenToros);
            Assert.Contains("F   Toros’a bin", host.Screen());
        }

        [Fact]
        public void TorosKeepsItsDriverAboveExitSpeedAndWithBothSidesBlocked()
        {
            Start("TorbeDorMisafirli");
            User.transform.position = VanRoot.TransformPoint(1.6f, 0f, 0f);
            // F is pressed right after 30 frames of throttle, so the van is still moving and the
            // user stays at the wheel.
            Play("press f", "hold w 30", "press f", "wait 2");
            Assert.Equal(0, User.DrivenToros);
            Play("hold space 40");
            // After braking, cubes placed 1.6 units to each side and one unit up block both exit
            // points, so a second f still keeps the driver.
            foreach (float side in new[] { -1.6f, 1.6f })
                Primitive(VanRoot.TransformPoint(side, 1f, 0f));
            Play("press f", "wait 2");
            Assert.Equal(0, User.DrivenToros);
        }

        static void Primitive(Vector3 at) => GameObject.CreatePrimitive(PrimitiveType.Cube).transform.position = at;

        [Fact]
        public void ADropIsRefusedInTheAirAndCarriesItsAmmoIntoTheBag()
        {
            Start();
            WorkshopArmoryPickup rifle = Pickup("Ganimet TekKirma");
            Rival.transform.position = rifle.Approach;
            // The rival collects the rifle, then 500 damage from the user kills it, which makes it
            // drop the rifle.
            Assert.True(WorkshopArmoryArena.TryCollect(Rival, rifle));
            Rival.Hit(500f, Rival.Center, Vector3.forward, false, User);
            Play("wait 12");
            WorkshopArmoryPickup drop = Pickup("Kunduz · Düşen Tek kırma tüfek");
            User.transform.position = drop.Approach;
            // Right after spawning, the drop is refused; 60 frames later it is accepted and fills
            // the magazine to 1 with 13 in reserve.
            Assert.False(WorkshopArmoryArena.TryCollect(User, drop));
            Play("wait 60");
            User.transform.position = drop.Approach;
            Assert.True(WorkshopArmoryArena.TryCollect(User, drop));
            Assert.Equal((1, 13), (User.Magazine((int)ArmoryTool.TekKirma), User.Reserve((int)ArmoryTool.TekKirma)));
        }
    }
}
