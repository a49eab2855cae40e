/*
 * Drives the plugin's camera through scripted key, mouse and pad steps and checks the values it
 * sets on the game camera and the player, then tests its input and math helpers directly. The
 * scene tests use Load and Run from PluginTest, so each starts from a freshly built world and
 * reads the camera through GameCamera.instance. CameraToggleInput is stepped frame by frame to pin
 * when a keyboard press or a two-stick chord becomes a toggle. CameraMath is fed NaN, infinity and
 * out-of-range values to check its fallbacks and bounds.
 */
using System;
using UnityEngine;
using Xunit;

namespace PickaxeCam.Tests
{
    public class CameraTests : PluginTest
    {
        /// <summary>
        /// Twelve metres back from the point (0, 1, 5) along a view pitched 50 degrees down: y = 1
        /// + 12·sin 50° ≈ 10.19 and z = 5 − 12·cos 50° ≈ −2.71.
        /// </summary>
        private static readonly Vector3 AngledView = new Vector3(0f, 1f + 12f * (float)Math.Sin(50 * Math.PI / 180), 5f - 12f * (float)Math.Cos(50 * Math.PI / 180));

        [Fact]
        public void F6EntersTheAngledViewAndLeavesRestoringTheGameView()
        {
            Load();
            Vector3 before = CameraPosition;
            Assert.Contains("message: Pickaxe camera ON.", Run("press F6"));
            Assert.True(Active);
            Near(AngledView, CameraPosition);
            Assert.Equal(50f, GameCamera.instance.transform.rotation.eulerAngles.x, 3);
            Assert.Equal(45f, Camera.fieldOfView);
            Assert.Equal(0.1f, Camera.nearClipPlane);
            Assert.Equal(100f, Player.m_maxPlaceDistance);
            // The wait 12 lets frames pass after entering before the second F6, and the message
            // names the reason the camera left.
            Assert.Contains("message: Pickaxe camera OFF: Toggled off.", Run("wait 12", "press F6"));
            Assert.Equal(65f, Camera.fieldOfView);
            Assert.Equal(65f, GameCamera.instance.m_skyCamera.fieldOfView);
            Assert.Equal(0.3f, Camera.nearClipPlane);
            Assert.Equal(8f, Player.m_maxPlaceDistance);
            Near(before, CameraPosition);
        }

        [Fact]
        public void AJumpRefusesToEnter()
        {
            Load();
            Assert.Contains("message: Stand on solid ground to enter the pickaxe camera.", Run("press Space", "press F6"));
            Assert.False(Active);
        }

        [Fact]
        public void FlyingFollowsTheViewAndStaysInsideTheRadius()
        {
            // With radius 8 and multiplier 1 the bound comes out at 16 m from a point 1 m above
            // the player, the same 16 that PickaxeCameraRange(3, 8, 1) returns below.
            Load("[Camera]\nCameraRadius = 8\nFreeCameraRangeMultiplier = 1\n");
            Run("press F6", "wait 12");
            Vector3 start = CameraPosition;
            Run("hold 6 W");
            // 6 m/s for 6 frames along a view pitched 50 degrees down.
            Near(start + Quaternion.Euler(50f, 0f, 0f) * Vector3.forward * 0.6f, CameraPosition);
            // Even at the plain 6 m/s, 300 frames cover 30 m, so only the bound holds the camera
            // at 16 m.
            Run("hold 300 LeftShift W");
            Assert.Equal(16f, Vector3.Distance(CameraPosition, Player.transform.position + Vector3.up), 2);
        }

        [Fact]
        public void F11PutsTheViewBackAfterFlying()
        {
            Load();
            // The camera is moved, turned and zoomed before F11 (PageUp narrows the field of view
            // below 45), so each value checked after F11 is a real reset.
            Run("press F6", "wait 12", "hold 30 W", "mouse 40 -20", "hold 20 PageUp");
            Assert.True(Camera.fieldOfView < 45f);
            Run("press F11");
            Near(AngledView, CameraPosition);
            Assert.Equal(0f, GameCamera.instance.transform.rotation.eulerAngles.y, 3);
            Assert.Equal(45f, Camera.fieldOfView);
        }

        [Fact]
        public void BothStickClicksEnterOnceAndLeave()
        {
            Load();
            // Thirty frames with both stick clicks held toggle only once, and the clicks never
            // reach the player's guardian power.
            Run("hold 30 PadLeftStick PadRightStick");
            Assert.True(Active);
            Assert.Equal(0, Player.m_guardianPowers);
            // wait 1 lets both sticks go, which the chord needs before it counts again.
            Run("wait 1", "press PadLeftStick PadRightStick");
            Assert.False(Active);
        }

        [Fact]
        public void AKeyboardPressWaitsOnlyItsWindowForAFrameThatAllowsIt()
        {
            var input = new CameraToggleInput();
            // A press on a frame whose second flag is false is held as pending and toggles on the
            // next frame where that flag is true, here frame 2.
            Assert.False(input.Step(1, true, false, false, false, false, 0.1f));
            Assert.True(input.HasPendingKeyboard);
            Assert.True(input.Step(2, false, true, false, false, false, 0.1f));
            input.Step(3, true, false, false, false, false, 0.1f);
            input.Step(4, false, false, false, false, false, 0.1f);
            input.Step(5, false, false, false, false, false, 0.1f);
            // The press from frame 3 no longer fires at frame 6, so a pending press lapses once
            // its window has passed.
            Assert.False(input.Step(6, false, true, false, false, false, 0.1f));
            input.Step(7, true, false, false, false, false, 0.1f);
            // CancelPending drops the press from frame 7 before any frame can let it fire.
            input.CancelPending();
            Assert.False(input.Step(8, false, true, false, false, false, 0.1f));
            // At most one toggle a frame.
            Assert.True(input.Step(9, true, true, false, false, false, 0.1f));
            // A second call for frame 9 returns false with the same inputs, because frame 9 has
            // already toggled.
            Assert.False(input.Step(9, true, true, false, false, false, 0.1f));
        }

        [Fact]
        public void TheChordCountsAgainOnlyAfterBothSticksAreReleased()
        {
            var input = new CameraToggleInput();
            Assert.True(input.Step(1, false, false, true, true, true, 0.1f));
            // Holding both sticks, or lifting one and pressing it again, gives no toggle; only
            // after both are up at frame 5 does the chord count again.
            Assert.False(input.Step(2, false, false, true, true, true, 0.1f));
            Assert.False(input.Step(3, false, false, true, false, true, 0.1f));
            Assert.False(input.Step(4, false, false, true, true, true, 0.1f));
            input.Step(5, false, false, false, false, true, 0.1f);
            Assert.True(input.Step(6, false, false, true, true, true, 0.1f));
            input.Step(7, false, false, false, false, true, 0.1f);
            // Reset(true) makes the chord wait for a fresh release even though both sticks were
            // already up at frame 7, while Reset(false) lets the next chord count at once.
            input.Reset(true);
            Assert.False(input.Step(8, false, false, true, true, true, 0.1f));
            input.Reset(false);
            Assert.True(input.Step(9, false, false, true, true, true, 0.1f));
        }

        [Fact]
        public void ClampAndRangeFallBackAndStayInBounds()
        {
            // NaN and infinity give back the fallback in the second argument, while finite values
            // are clamped to the 20 to 75 range.
            Assert.Equal(50f, CameraMath.Clamp(float.NaN, 50f, 20f, 75f));
            Assert.Equal(50f, CameraMath.Clamp(float.PositiveInfinity, 50f, 20f, 75f));
            Assert.Equal(20f, CameraMath.Clamp(5f, 50f, 20f, 75f));
            Assert.Equal(75f, CameraMath.Clamp(90f, 50f, 20f, 75f));
            // The range is capped at 100, as 25/8/2 and 40/8/3 both show, and a NaN first argument
            // still yields the finite 20.
            Assert.Equal(100f, CameraMath.PickaxeCameraRange(25f, 8f, 2f));
            Assert.Equal(16f, CameraMath.PickaxeCameraRange(3f, 8f, 1f));
            Assert.Equal(20f, CameraMath.PickaxeCameraRange(float.NaN, 5f, 2f));
            Assert.Equal(100f, CameraMath.PickaxeCameraRange(40f, 8f, 3f));
            // Only the fourth flag differs between these two calls, so it alone can veto a
            // controller toggle.
            Assert.False(CameraMath.ControllerToggleEligible(true, true, true, false, true));
            Assert.True(CameraMath.ControllerToggleEligible(true, true, true, true, true));
        }

        [Fact]
        public void MovementFollowsUnityAxesAndIsShortenedOnlyPastItsLimit()
        {
            // At yaw 90, forward input becomes +X and right input −Z, following Unity's
            // left-handed axes; at pitch 90 the forward and up inputs cancel in X and Y.
            MovementVector ahead = CameraMath.ViewRelativeMovement(90f, 0f, 0f, 0f, 1f);
            MovementVector right = CameraMath.ViewRelativeMovement(90f, 0f, 1f, 0f, 0f);
            MovementVector down = CameraMath.ViewRelativeMovement(0f, 90f, 0f, 1f, 1f);
            Assert.Equal((1f, 0f, 0f), (ahead.X, ahead.Y, (float)Math.Round(ahead.Z, 5)));
            Assert.Equal((0f, 0f, -1f), ((float)Math.Round(right.X, 5), right.Y, right.Z));
            Assert.Equal((0f, 0f), (down.X, down.Y));
            // An input of length 0.5 stays as given, while (3, 0, 4), of length 5, is scaled to
            // unit length, giving (0.6, 0.8).
            float x = 0.3f, y = 0f, z = 0.4f;
            CameraMath.NormalizeInput(ref x, ref y, ref z);
            Assert.Equal((0.3f, 0.4f), (x, z));
            x = 3f; z = 4f;
            CameraMath.NormalizeInput(ref x, ref y, ref z);
            Assert.Equal(0.6f, x, 4);
            Assert.Equal(0.8f, z, 4);
            x = 0f; y = 20f; z = 0f;
            CameraMath.ClampToSphere(ref x, ref y, ref z, 16f);
            Assert.Equal(16f, y);
        }
    }
}
