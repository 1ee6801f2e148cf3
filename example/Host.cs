using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

/// <summary>
/// The host's part, as the loader does it: the config folder, each part's assembly, each
/// [BepInPlugin] class added to one game object (Awake runs), then frames.
/// </summary>
public static class Host
{
    public static readonly string[] Parts = { "BetterChestStatus", "PinRecipes", "SyncedWebMap" };

    /// <summary>A new game: every object destroyed, the config kept in the given folder.</summary>
    public static void Start(string configPath)
    {
        Engine.Reset();
        Paths.ConfigPath = configPath;
        Directory.CreateDirectory(configPath);
    }

    public static List<BaseUnityPlugin> Load()
    {
        GameObject manager = new("BepInEx_Manager");
        List<BaseUnityPlugin> plugins = new();
        foreach (string part in Parts)
            foreach (Type type in Assembly.Load(part).GetTypes())
                if (type.GetCustomAttribute<BepInPlugin>() != null) plugins.Add((BaseUnityPlugin)manager.AddComponent(type));
        return plugins;
    }

    public static void Run(float seconds)
    {
        for (int frames = (int)Math.Round(seconds / 0.02f); frames > 0; frames--) Engine.Frame();
    }
}
