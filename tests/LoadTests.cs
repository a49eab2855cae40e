/*
 * Loads the plugin from a prepared settings file and checks what it writes at startup: the full
 * settings file, a startup diagnostic report, a log line and its hooks, and that a batch-mode
 * process does none of this.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace PickaxeCam.Tests
{
    public class LoadTests : PluginTest
    {
        [Fact]
        public void LoadingBindsTheSettingsKeepsFileValuesAndWritesTheDiagnostics()
        {
            Load("[Camera]\nMoveSpeed = 12\nCameraRadius = 40\n");
            string cfg = File.ReadAllText(ConfigFile);
            Assert.Contains("ToggleKey = F6", cfg);
            Assert.Contains("MoveSpeed = 12", cfg);
            // A value outside its acceptable range is kept inside it.
            Assert.Contains("CameraRadius = 25", cfg);
            Assert.Contains("Reason: Startup", File.ReadAllText(DiagnosticsFile));
            Assert.Contains("[Info   :Free Pickaxe Cam] Free Pickaxe Cam 0.1.2 loaded.", Output);
            Assert.True(PickaxeCamera.Instance.HooksEnabled);
        }

        [Fact]
        public void AHeadlessProcessBindsNothing()
        {
            // isBatchMode is static, so it is reset in finally; the cfg keeps the empty text that
            // Load wrote.
            Application.isBatchMode = true;
            try
            {
                Load();
                Assert.Null(PickaxeCamera.Instance);
                Assert.Equal("", File.ReadAllText(ConfigFile));
                Assert.False(File.Exists(DiagnosticsFile));
            }
            finally { Application.isBatchMode = false; }
        }
    }
}
