// Stand-in for the cosmetics mod (MoreCompany): its plugin class, which loads the cosmetic packs and
// the saved selection and puts its patches on the game.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MoreCompany.Cosmetics;
using UnityEngine;

namespace MoreCompany;

[BepInPlugin("me.swipez.melonloader.morecompany", "MoreCompany", "1.14.0")]
public class MainClass : BaseUnityPlugin
{
    public static ConfigFile StaticConfig;
    public static ConfigEntry<bool> cosmeticsSyncOther;
    public static ConfigEntry<string> disabledCosmetics;
    public static ManualLogSource StaticLogger;
    public static string cosmeticSavePath;

    private void Awake()
    {
        StaticLogger = Logger;
        StaticConfig = Config;
        cosmeticsSyncOther = Config.Bind("Cosmetics", "Show Cosmetics", true, "Show cosmetics on players.");
        disabledCosmetics = Config.Bind("Cosmetics", "Disabled Cosmetics", "", "Comma separated list of cosmetic ids not to load.");
        cosmeticSavePath = Path.Combine(Paths.GameRootPath, "morecompanycosmetics.txt");
        ReadCosmeticsFromFile();

        // Only the mod's own patch classes: the rest of this assembly stands in for other things.
        var harmony = new Harmony(Info.Metadata.GUID);
        harmony.CreateClassProcessor(typeof(CosmeticPatches)).Patch();
        harmony.CreateClassProcessor(typeof(CosmeticSyncPatch)).Patch();

        foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.cosmetics", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            CosmeticRegistry.LoadCosmeticsFromBundle(AssetBundle.LoadFromFile(file), file);
        Logger.LogInfo($"Loaded {CosmeticRegistry.cosmeticInstances.Count} cosmetics");
    }

    public static void WriteCosmeticsToFile()
    {
        File.WriteAllText(cosmeticSavePath, string.Concat(CosmeticRegistry.locallySelectedCosmetics.Select(id => id + "\n")));
    }

    private void ReadCosmeticsFromFile()
    {
        if (File.Exists(cosmeticSavePath)) CosmeticRegistry.locallySelectedCosmetics.AddRange(File.ReadAllLines(cosmeticSavePath));
    }
}
