/*
 * Gives each test a private config folder, captured console output and a freshly built world into
 * which the plugin is loaded through the Chainloader, along with helpers to step the world and
 * read back the camera, panel text and log. Tests run one at a time because the console writer,
 * the config path and the plugin and camera instances are static and shared.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using StandIn;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PickaxeCam.Tests
{
    // Each test builds the world, loads the plugin through the Chainloader and runs example steps.
    public abstract class PluginTest : IDisposable
    {
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console = System.Console.Out;
        protected readonly string ConfigFile, DiagnosticsFile;
        protected Player Player;

        protected PluginTest()
        {
            Paths.ConfigPath = Directory.CreateTempSubdirectory("pickaxecam").FullName;
            ConfigFile = Path.Combine(Paths.ConfigPath, "valheim.pickaxecam.cfg");
            DiagnosticsFile = Path.Combine(Paths.ConfigPath, "valheim.pickaxecam.diagnostics.txt");
            System.Console.SetOut(_output);
        }

        // The settings given stand in the cfg file before the plugin loads.
        protected void Load(string settings = "", params Assembly[] more)
        {
            // The file is written before the world is built and the plugin loaded, so the plugin
            // reads these settings at startup; extra assemblies load beside it.
            File.WriteAllText(ConfigFile, settings);
            Player = World.Build();
            Chainloader.Initialize(new[] { typeof(PickaxeCamera).Assembly }.Concat(more).ToArray());
        }

        // Runs the steps and returns what they printed.
        protected string Run(params string[] steps)
        {
            // Only what these steps print is returned, cut from the output length taken before
            // them.
            int start = _output.GetStringBuilder().Length;
            foreach (string step in steps) World.Step(step);
            return _output.ToString().Substring(start);
        }

        /// <summary>
        /// Replace leaves the file unchanged when from is not found.
        /// </summary>
        protected void Edit(string from, string to) => File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile).Replace(from, to));
        protected string Output => _output.ToString();
        protected static string Hud => string.Join("\n", GUI.Labels);
        protected static bool Active => PickaxeCamera.Instance.Active;
        protected static Camera Camera => GameCamera.instance.GetComponent<Camera>();
        protected static Vector3 CameraPosition => GameCamera.instance.transform.position;
        protected static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, expected + " != " + actual);

        public void Dispose()
        {
            // The scene is reset and the console restored before the folder is deleted.
            SceneManager.Reset();
            System.Console.SetOut(_console);
            Directory.Delete(Paths.ConfigPath, true);
        }
    }

    // Stands for the other build camera plugin, which takes any item as its build tool.
    [BepInPlugin("valheim.buildcamera", "Build Camera", "1.0.0")]
    public class OtherBuildCamera : BaseUnityPlugin
    {
        public bool Active { get; set; }
        public int Starts;
        /// <summary>
        /// NoInlining stops callers from inlining these bodies, so a runtime replacement of either
        /// method reaches every call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsBuildTool(ItemDrop.ItemData item) => item != null;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartCamera(Player player) => Starts++;
    }
}
