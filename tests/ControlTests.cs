/*
 * Checks through scripted steps that, while the camera is active, the player's body takes no
 * movement, look, attack, inventory or power input, and which events end the camera and with what
 * message. It also covers the settings reload on F12, the inert state after an exception during a
 * camera frame, disabling the plugin component and sharing the game with a second camera plugin.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace PickaxeCam.Tests
{
    public class ControlTests : PluginTest
    {
        [Fact]
        public void TheBodyIgnoresItsControlsWhileActiveAndObeysThemAfter()
        {
            Load();
            Run("press F6", "wait 12", "hold 10 W Mouse0", "mouse 30 10", "press Tab", "press F");
            Assert.Equal(Vector3.zero, Player.transform.position);
            Assert.Equal(0f, Player.transform.rotation.eulerAngles.y);
            Assert.Equal((0, 0), (Player.m_attacks, Player.m_guardianPowers));
            Assert.False(InventoryGui.IsVisible());
            // After leaving, the same inputs act again: 30 units of mouse x turn the body 30
            // degrees, and each press counts once.
            Run("press F6", "wait 12", "hold 10 W", "press Mouse0", "mouse 30 0", "press F", "press Tab");
            Assert.True(Player.transform.position.z > 0.5f);
            Assert.Equal(30f, Player.transform.rotation.eulerAngles.y, 3);
            Assert.Equal((1, 1), (Player.m_attacks, Player.m_guardianPowers));
            Assert.True(InventoryGui.IsVisible());
        }

        [Fact]
        public void TheSuppressWindowWithholdsControlsJustAfterAToggle()
        {
            Load();
            Run("press F6");
            Vector3 start = CameraPosition;
            // For a few frames after each toggle, input is withheld in both directions: five
            // frames of W move neither the camera after entering nor the body after leaving, yet a
            // longer hold moves the body.
            Run("hold 5 W");
            Assert.Equal(start, CameraPosition);
            Run("wait 12", "press F6", "hold 5 W");
            Assert.Equal(Vector3.zero, Player.transform.position);
            Run("hold 10 W");
            Assert.True(Player.transform.position.z > 0f);
        }

        [Fact]
        public void TheCameraLeavesOnItsOwnWithItsReason()
        {
            Load();
            // Focus loss only logs a stop line, while the other exits show a message; the
            // unequipped pickaxe is noticed one frame later, hence the wait 1.
            Assert.Contains("message: Pickaxe camera OFF: You took damage.", Run("press F6", "wait 12", "damage 5"));
            Assert.Contains("message: Pickaxe camera OFF: Escape.", Run("wait 12", "press F6", "wait 12", "press Escape"));
            Assert.Contains("stopped: Focus lost", Run("wait 12", "press F6", "wait 12", "focus off"));
            Assert.Contains("message: Pickaxe camera OFF: Pickaxe unequipped.", Run("focus on", "press F6", "wait 12", "unequip pickaxe", "wait 1"));
            Assert.False(Active);
        }

        [Fact]
        public void ToleratedDamageNeitherShakesNorRumblesButDeathLeaves()
        {
            Load("[Safety]\nExitOnDamage = false\n");
            // Outside the camera, damage rumbles the pad; inside it, with ExitOnDamage off, a hit
            // neither shakes nor rumbles, yet death still ends the camera.
            Run("damage 5");
            Assert.Equal(1f, ZInput.m_rumble);
            Run("press F6", "wait 12", "damage 5", "wait 1");
            Assert.True(Active);
            Assert.Equal((0f, 0f), (GameCamera.instance.m_shakeIntensity, ZInput.m_rumble));
            Assert.Contains("message: Pickaxe camera OFF: Player died.", Run("damage 90", "wait 1"));
        }

        [Fact]
        public void F12WritesTheReportLeavesAndAppliesTheFile()
        {
            Load();
            Run("press F6", "wait 12");
            // F12 both leaves and rereads the file, so the next 6 frames move 12 × 6 / 60 = 1.2 m.
            Edit("MoveSpeed = 6", "MoveSpeed = 12");
            Assert.Contains("message: Pickaxe camera settings reloaded; diagnostic report saved.", Run("press F12"));
            Assert.False(Active);
            Assert.Contains("Reason: F12 before reload", File.ReadAllText(DiagnosticsFile));
            Run("press F6", "wait 12");
            Vector3 start = CameraPosition;
            Run("hold 6 W");
            Assert.Equal(1.2f, Vector3.Distance(start, CameraPosition), 3);
            Edit("Enabled = true", "Enabled = false");
            Run("press F12", "press F6");
            Assert.False(Active);
        }

        [Fact]
        public void AnErrorStopsRestoresAndStaysInertUntilF12()
        {
            Load();
            Run("press F6", "wait 12");
            // StickInput is static, so the throwing delegate is put back in finally; one frame
            // with it stops the camera, and F6 stays dead until F12.
            Func<float> stick = StickInput.LeftStickX;
            StickInput.LeftStickX = () => throw new InvalidOperationException("stick");
            try { Run("wait 1"); }
            finally { StickInput.LeftStickX = stick; }
            Assert.False(Active);
            Assert.Equal(65f, Camera.fieldOfView);
            Assert.Contains("stopped and restored its local changes", Output);
            Run("press F6");
            Assert.False(Active);
            Run("press F12", "press F6");
            Assert.True(Active);
        }

        [Fact]
        public void DisablingThePluginObjectStopsTheCamera()
        {
            Load();
            Run("press F6");
            // Disabling the component stops the camera at once, without any frame being run.
            PickaxeCamera.Instance.enabled = false;
            Assert.False(Active);
            Assert.Equal(65f, Camera.fieldOfView);
            Assert.Contains("stopped: Plugin disabled", Output);
        }

        [Fact]
        public void TheOtherBuildCameraKeepsOffThePickaxeAndBlocksEntry()
        {
            // The other plugin's IsBuildTool accepts any item and StartCamera counts every call,
            // yet here it refuses the pickaxe and only the call after unequipping counts, so the
            // loaded plugin alters both.
            Load("", typeof(OtherBuildCamera).Assembly);
            var other = (OtherBuildCamera)Chainloader.PluginInfos["valheim.buildcamera"].Instance;
            Assert.False(other.IsBuildTool(Player.RightItem));
            Assert.True(other.IsBuildTool(new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData() }));
            other.StartCamera(Player);
            Run("unequip pickaxe");
            other.StartCamera(Player);
            Assert.Equal(1, other.Starts);
            other.Active = true;
            try { Assert.Contains("message: Exit the hammer build camera first.", Run("equip pickaxe", "press F6")); }
            finally { other.Active = false; }
            Assert.False(Active);
        }
    }
}
