using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

// Harmony patches and the game's singletons are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts a new game with a config folder of its own, and reads what is logged.</summary>
public abstract class PluginTest : IDisposable
{
    protected readonly string Config = Path.Combine(Path.GetTempPath(), "plugin-tests", Guid.NewGuid().ToString("N"));
    readonly StringWriter log = new();
    readonly TextWriter console = Console.Out;

    protected PluginTest()
    {
        Host.Start(Config);
        Console.SetOut(log);
    }

    protected string Log => log.ToString();

    protected static bool Patched(string owner) =>
        Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(owner));

    public void Dispose()
    {
        Engine.Reset();
        Console.SetOut(console);
        Directory.Delete(Config, true);
    }
}
