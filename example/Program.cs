// The host's part: builds the small world, loads the plugin as BepInEx does and runs frames
// from steps read one line at a time from standard input.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using PickaxeCam;
using StandIn;

internal static class Program
{
    private static void Main()
    {
        Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        World.Build();
        Chainloader.Initialize(typeof(PickaxeCamera).Assembly);
        string line;
        while ((line = System.Console.ReadLine()) != null) World.Step(line);
    }
}
