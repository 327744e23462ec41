/*
 * Checks how WorkshopTouchControls assigns roles to fingers, using simulated touches. A finger
 * inside a button rect presses that button's action. A finger on the left becomes a move stick
 * anchored where it landed, and one on the right reports look deltas. Outside play, a finger
 * becomes a menu tap. Finger injects a touch and records its id, Frame steps input and has the
 * controls read it, and Dispose lifts the recorded fingers; the last test instead scripts an arena
 * session through PlayerHost.
 */
using System;
using System.Collections.Generic;
using TorbeDor.Player;
using TorbeDor.Workshop;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace TorbeDor.Tests
{
    // The touch controls' finger roles, read frame by frame as the arena reads them (scale 1, safe area = screen).
    public class TouchControlsTests : IDisposable
    {
        readonly WorkshopTouchControls touch = new();
        readonly List<WorkshopTouchControls.Button> buttons = new()
        {
            new(TouchAction.Fire, new Rect(1100, 500, 95, 95), "fire")
        };
        readonly List<int> used = new();

        public TouchControlsTests() => InputState.TouchEnabled = true;

        // A finger at GUI point (x, y), origin top-left; the screen reports it bottom-left.
        void Finger(int id, float x, float y, bool down = true)
        {
            used.Add(id);
            // GUI y grows downward and screen y upward, so y becomes Screen.height - y; at scale 1
            // nothing else changes, which lets the asserts compare directly against GUI points.
            InputState.SetTouch(id, new Vector2(x, Screen.height - y), down);
        }

        void Frame(bool playing = true)
        {
            InputState.BeginFrame();
            touch.Read(Touchscreen.current, 1f, WorkshopTouchControls.Safe(1f), playing, buttons);
        }

        public void Dispose()
        {
            // Lifts each finger this test put down, then steps two input frames, so the next test
            // starts with none of these touches held.
            foreach (int id in used) InputState.SetTouch(id, default, false);
            InputState.BeginFrame(); InputState.BeginFrame();
        }

        [Fact]
        public void FingerOnButtonPressesItsAction()
        {
            Finger(1, 1140, 540);
            Frame();
            // The point (1140, 540) lies inside the fire rect, which spans 1100..1195 by 500..595.
            // Pressed is true only on the frame the touch began, while Held stays true on later
            // frames. A finger on a button leaves Move at zero.
            Assert.True(touch.Pressed(TouchAction.Fire));
            Assert.Equal(Vector2.zero, touch.Move);
            Frame();
            Assert.False(touch.Pressed(TouchAction.Fire));
            Assert.True(touch.Held(TouchAction.Fire));
        }

        [Fact]
        public void FingerOnLeftDrivesStickFromWhereItLands()
        {
            Finger(2, 300, 400);
            Frame();
            // The stick's origin is the landing point itself, read in GUI coordinates.
            Assert.Equal(new Vector2(300, 400), touch.Origin(WorkshopTouchControls.Safe(1f)));
            Finger(2, 300, 344);
            Frame();
            // A 56-point drag up the GUI reads as exactly (0, 1), so up on screen is +y in Move,
            // and lifting the finger returns Move to zero.
            Assert.Equal(Vector2.up, touch.Move);
            Assert.Equal(Vector2.zero, touch.Look);
            Finger(2, 300, 344, false);
            Frame();
            Assert.Equal(Vector2.zero, touch.Move);
        }

        [Fact]
        public void FingerOnRightLooks()
        {
            Finger(3, 800, 300);
            Frame();
            Finger(3, 812, 295);
            Frame();
            // Look is the raw per-frame GUI delta, (812 - 800, 295 - 300) = (12, -5), with no flip
            // into screen space.
            Assert.Equal(new Vector2(12, -5), touch.Look);
            Assert.Equal(Vector2.zero, touch.Move);
        }

        [Fact]
        public void OutOfPlayAFingerIsAMenuTap()
        {
            Finger(4, 300, 400);
            Frame(false);
            Finger(4, 300, 400, false);
            Frame(false);
            Assert.Equal(Vector2.zero, touch.Move);
            // With playing false, the finger drives no stick; its down and up at (300, 400) count
            // as a tap inside 250..350 by 350..450.
            Assert.True(touch.TakeTap(new Rect(250, 350, 100, 100)));
        }

        // Job 16 through the Player: the arena's buttons sit where its layout puts them (scale 720/700).
        [Fact]
        public void InTheArenaStickMovesLookTurnsAndButtonsDoWhatTheirKeysDo()
        {
            var host = PlayerHost.Start("TorbeDorArena", true);
            string Play(params string[] script) { foreach (string line in script) host.Run(line); return host.Screen(); }
            var arena = UnityEngine.Object.FindAnyObjectByType<WorkshopArmoryArena>();
            Play("tap 459 587", "wait 10");
            Vector3 start = arena.Player.transform.position;
            Play("drag 200 500 200 380 30", "drag 800 300 1000 300 10");
            // The upward left-side drag must carry the player more than .5 along +z, and the
            // rightward right-side drag must turn the camera's yaw into 5..90 degrees.
            Assert.True(arena.Player.transform.position.z > start.z + .5f);
            Assert.InRange(Camera.main.transform.eulerAngles.y, 5f, 90f);
            Play("tap 1062 670", "tap 417 384", "tap 1008 211");
            Assert.True(arena.Player.Slot == ArmoryTool.Sapan && !arena.InventoryOpen);
            Assert.Contains("\"0 / 13\"", Play("tap 1204 563", "wait 30"));
            Assert.Contains("VILLAGE FORCES", Play("tap 258 49", "wait 2"));
            Assert.Empty(Debug.Errors);
        }
    }
}
