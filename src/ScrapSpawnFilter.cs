using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CosmeticsMenuPlus;

/// <summary>
/// Keeps switched-off library items off the level. Prefix zeroes their spawn rarity just for the
/// length of SpawnScrapInLevel, the finalizer restores it.
/// If switching EVERYTHING off would leave nothing on this moon, the filter stays out of the way
/// for that round (a warning goes to the log) rather than spawning no scrap at all.
/// </summary>
[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
internal static class ScrapSpawnFilter
{
    /// <summary>
    /// Holds the original rarities between Prefix and Finalizer; it is cleared at the start and end
    /// of each call.
    /// </summary>
    private static readonly List<(SpawnableItemWithRarity item, int rarity)> changed = new();

    [HarmonyPrefix]
    // Runs after the other prefixes.
    [HarmonyPriority(Priority.Last)]
    private static void Prefix(RoundManager __instance)
    {
        changed.Clear();
        var list = __instance.currentLevel?.spawnableScrap;
        if (list == null || !ScrapCatalog.AnyDisabled)
        {
            return;
        }
        // Sums rarity weights of enabled items; zero means the filter would leave nothing to
        // spawn.
        int available = 0;
        foreach (var s in list)
        {
            if (s?.spawnableItem != null && s.rarity > 0
                && ScrapCatalog.IsEnabled(s.spawnableItem.itemName?.Trim() ?? ""))
            {
                available += s.rarity;
            }
        }
        if (available <= 0)
        {
            Plugin.Log.LogWarning("Every scrap item on this moon is switched off; spawning the normal scrap instead.");
            return;
        }
        foreach (var s in list)
        {
            if (s?.spawnableItem == null || s.rarity <= 0)
            {
                continue;
            }
            if (!ScrapCatalog.IsEnabled(s.spawnableItem.itemName?.Trim() ?? ""))
            {
                changed.Add((s, s.rarity));
                // Zeroing rarity rather than removing the entry keeps the list intact for the
                // restore.
                s.rarity = 0;
            }
        }
        if (changed.Count > 0)
        {
            Plugin.Log.LogInfo($"Scrap library: {changed.Count} switched-off item(s) won't spawn this round.");
        }
    }

    // Runs on exceptions too, so one bad round can't leave rarities zeroed for the whole session.
    [HarmonyFinalizer]
    private static void Finalizer()
    {
        foreach (var (item, rarity) in changed)
        {
            // Writes the saved value back even if something else changed rarity during the call.
            item.rarity = rarity;
        }
        changed.Clear();
    }
}
