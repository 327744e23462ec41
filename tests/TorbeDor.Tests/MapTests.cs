/*
 * Drives the map camera scene in the Player with scripted key holds, mouse wheel, drag and pinch
 * input, then reads the main camera's position and orthographic size. Each test gets its own host,
 * and Dispose fails the test if Unity logged any error.
 */
using System;
using TorbeDor.Player;
using UnityEngine;
using Xunit;

namespace TorbeDor.Tests
{
    // The map camera (TorbeDorMap) run through the Player: job 18 and its limits. The http address sends nothing.
    public class MapTests : IDisposable
    {
        readonly PlayerHost host = PlayerHost.Start("TorbeDorMap", true, "--api", "http://127.0.0.1");
        static Camera Map => Camera.main;

        public void Dispose() => Assert.Empty(Debug.Errors);

        void Play(params string[] script)
        {
            foreach (string line in script) host.Run(line);
        }

        [Fact]
        public void KeysAndDragPanWheelAndPinchZoom()
        {
            Play("hold w 30", "hold rightArrow 15");
            // Unity's Vector3 == compares within a small tolerance, so float drift from the
            // frame-by-frame pan still matches.
            Assert.True(Map.transform.position == new Vector3(6, 30, -18));
            Play("wheel 120");
            Assert.Equal(21, Map.orthographicSize, 3);
            Play("drag 640 360 640 270 9");
            // A 90 pixel drag on a 720 pixel high view at size 21 moves the camera by 90 × 42 /
            // 720 = 5.25 units, so z goes from -18 to -23.25.
            Assert.Equal(-18 - 90 * 21 * 2 / 720f, Map.transform.position.z, 3);
            Play("pinch 640 360 100 300 10");
            Assert.True(Map.orthographicSize < 16);
        }

        [Fact]
        public void PanAndZoomStopAtTheirLimits()
        {
            Play("hold d 200", "hold upArrow 200", "drag 300 300 100 600 5");
            // The holds and drag go past the limits, so x is clamped at 36 and z at 6.
            Assert.True(Map.transform.position == new Vector3(36, 30, 6));
            Play("wheel -9000");
            // A huge negative wheel value zooms out only as far as size 72.
            Assert.Equal(72, Map.orthographicSize);
            Play("pinch 640 360 100 1200 10", "wheel 120");
            // Pinching far apart and then a wheel step stops at size 12 in the other direction.
            Assert.Equal(12, Map.orthographicSize);
        }
    }
}
