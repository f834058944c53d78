// Stand-in for BepInEx (the mod loader): plugin attributes, the plugin base class, its info and the
// game folder's paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = new Version(Version);
    }

    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }
}

public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public BaseUnityPlugin Instance { get; internal set; }
}

// Everything lives in the one game folder Chainloader.Initialize is given.
public static class Paths
{
    public static string GameRootPath { get; internal set; }
    public static string BepInExRootPath { get; internal set; }
    public static string ConfigPath { get; internal set; }
    public static string CachePath { get; internal set; }
    public static string PluginPath { get; internal set; }
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
    // As BepInEx: the plugin's identity, logger and config are there before its Awake runs.
    protected BaseUnityPlugin()
    {
        BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
        Info = Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info) ? info : new PluginInfo { Metadata = meta };
        Info.Instance = this;
        Logger = new ManualLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
    }

    public PluginInfo Info { get; }
    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
