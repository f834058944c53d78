// Stand-in for BepInEx's chainloader: sets up the game folder's paths and the manager object, and
// starts the plugins found in the given assemblies in BepInEx's order.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap;

public static class Chainloader
{
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    public static GameObject ManagerObject { get; private set; }

    public static void Initialize(string gameRootPath)
    {
        Paths.GameRootPath = gameRootPath;
        Paths.BepInExRootPath = Path.Combine(gameRootPath, "BepInEx");
        Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
        Paths.CachePath = Path.Combine(Paths.BepInExRootPath, "cache");
        Paths.PluginPath = Path.Combine(Paths.BepInExRootPath, "plugins");
        foreach (string dir in new[] { Paths.ConfigPath, Paths.CachePath, Paths.PluginPath }) Directory.CreateDirectory(dir);
        ManagerObject = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
    }

    // Sorted by GUID, as BepInEx orders plugins that name no dependencies (none here do); each
    // plugin's Awake runs as it is added.
    public static void Start(IEnumerable<Assembly> assemblies)
    {
        var plugins = new Dictionary<string, Type>();
        foreach (Type t in assemblies.SelectMany(a => a.GetTypes()))
        {
            BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
            if (meta != null && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && !plugins.ContainsKey(meta.GUID)) plugins[meta.GUID] = t;
        }

        var log = new ManualLogSource("BepInEx");
        foreach (string guid in plugins.Keys.OrderBy(g => g, StringComparer.Ordinal))
        {
            BepInPlugin meta = plugins[guid].GetCustomAttribute<BepInPlugin>();
            log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            PluginInfos[guid] = new PluginInfo { Metadata = meta };
            ManagerObject.AddComponent(plugins[guid]);
        }
    }
}
