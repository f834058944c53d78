using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MoreCompany.Cosmetics;

namespace CosmeticsMenuPlus;

// No hard dependency on MoreCompany: BepInEx would then start it first, and its Awake loads the
// cosmetic packs before PackRecorder is patched in. Without one, our GUID sorts ahead of it.
[BepInPlugin(GUID, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    // Also the prefix of every file the plugin keeps in BepInEx/config.
    public const string GUID = "landelia.cosmeticsmenuplus";
    public const string Name = "CosmeticsMenuPlus";
    public const string Version = "1.0.0";

    public static ManualLogSource Log;
    public static ConfigEntry<string> LastSlot;
    public static ConfigEntry<string> ActiveOutfit;

    private void Awake()
    {
        Log = Logger;
        LastSlot = Config.Bind("General", "LastSlot", "All", "The rail slot the browser opens on.");
        ActiveOutfit = Config.Bind("General", "ActiveOutfit", "", "The outfit that follows your changes; empty for none.");
        new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
        Log.LogInfo($"{Name} {Version} loaded.");
    }
}

// Joins the browser to MoreCompany's screen and to the game's quick menu.
[HarmonyPatch]
internal static class MenuHooks
{
    [HarmonyPatch(typeof(CosmeticRegistry), nameof(CosmeticRegistry.SpawnCosmeticGUI))]
    [HarmonyPostfix]
    private static void AfterSpawnGui(bool mainMenu)
    {
        // Null when the mod had no cosmetics and so made no screen.
        var globalScale = CosmeticRegistry.cosmeticGUIGlobalScale;
        if (globalScale == null) return;
        try { SlotMenu.Build(globalScale, !mainMenu); }
        catch (Exception e)
        {
            // A half-built browser is worse than none, so the mod's own grid comes back.
            Plugin.Log.LogError($"Couldn't build the cosmetics browser, keeping the original: {e}");
            SlotMenu.RestoreOriginal(globalScale);
        }
    }

    [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.OpenQuickMenu))]
    [HarmonyPostfix]
    private static void AfterOpen(QuickMenuManager __instance) => SyncCorner(__instance);

    [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.CloseQuickMenu))]
    [HarmonyPostfix]
    private static void AfterClose(QuickMenuManager __instance) => SyncCorner(__instance);

    // The mod shows its button with the quick menu; the scrap button follows it.
    private static void SyncCorner(QuickMenuManager menu)
    {
        try { SlotMenu.SyncScrapButton(menu.isMenuOpen); }
        catch (Exception e) { Plugin.Log.LogWarning($"Couldn't update the scrap button: {e.Message}"); }
    }
}
