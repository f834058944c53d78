using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CosmeticsMenuPlus;

/// <summary>One kind of scrap - from the game's item list, so moon and mod items all show up.</summary>
internal class ScrapEntry
{
    public Item Item = null!;
    /// <summary>The item's trimmed name; also the key of the switch-off list.</summary>
    public string Key = "";
    public string Name = "";
    public string Source = "";
    public int MinValue;
    public int MaxValue;
    public int Pounds;
    public bool TwoHanded;
    public bool Metal;
    /// <summary>
    /// Prefixed so scrap favourites share a key space with other favourites without clashing.
    /// </summary>
    public string FavoriteKey => "scrap:" + Key;
}

/// <summary>
/// The scrap library, read from the game: every item flagged as scrap, with where it
/// came from and what it costs. Lookup is a dictionary, so per-row lookups cost nothing. Moon sets
/// from other mods show up under their mod's name when LethalLevelLoader is around.
/// </summary>
internal static class ScrapCatalog
{
    public static readonly List<ScrapEntry> Entries = new();
    public static readonly Dictionary<string, ScrapEntry> ByKey = new();
    /// <summary>Where each scrap comes from, for the moon-set tabs.</summary>
    public static readonly List<string> Sources = new();

    // Switched off in the library: these items won't spawn.
    private static readonly string DisabledPath = Path.Combine(Paths.ConfigPath, "landelia.cosmeticsmenuplus.scrap-disabled.txt");
    /// <summary>Item names switched off in the library - kept off wherever they come from.</summary>
    public static readonly HashSet<string> Disabled = new();
    /// <summary>
    /// Set before reading, so a failed read is not retried and the set starts empty.
    /// </summary>
    private static bool loaded;

    public static bool IsEnabled(string key)
    {
        Load();
        return !Disabled.Contains(key);
    }

    /// <summary>Whether anything is switched off - the whole-scrap patch's fast path.</summary>
    public static bool AnyDisabled
    {
        get
        {
            Load();
            return Disabled.Count > 0;
        }
    }

    public static void SetEnabled(string key, bool enabled)
    {
        Load();
        if (enabled)
        {
            // Entries are matched by exact string; callers pass the trimmed item name.
            Disabled.Remove(key);
        }
        else
        {
            Disabled.Add(key);
        }
        Save();
    }

    /// <summary>Replaces the whole set at once - quick-filter apply/restore, one disk write.</summary>
    public static void SetDisabled(IEnumerable<string> keys)
    {
        Load();
        Disabled.Clear();
        Disabled.UnionWith(keys);
        Save();
    }

    private static void Load()
    {
        if (loaded)
        {
            return;
        }
        loaded = true;
        try
        {
            if (File.Exists(DisabledPath))
            {
                // Lines are trimmed and blanks dropped, matching how Save writes one key per line.
                Disabled.UnionWith(File.ReadAllLines(DisabledPath).Select(l => l.Trim()).Where(l => l.Length > 0));
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Couldn't read the scrap list: " + e.Message);
        }
    }

    private static void Save()
    {
        try
        {
            // Sorted so the file stays stable between saves.
            File.WriteAllLines(DisabledPath, Disabled.OrderBy(k => k));
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Couldn't save the scrap list: " + e.Message);
        }
    }

    /// <summary>Rebuild the list from the items loaded right now (call after level loading settles).</summary>
    public static void Refresh()
    {
        Load();
        var all = new List<Item>();
        // Includes items not in the game's list, such as moon or mod assets already loaded;
        // duplicates are removed by key below.
        all.AddRange(Resources.FindObjectsOfTypeAll<Item>());
        // Also take the game's own item list.
        if (StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null)
        {
            all.AddRange(StartOfRound.Instance.allItemsList.itemsList);
        }
        var sources = SourcesFromLevelLoader();
        // Falls back to 0.4 when there is no round manager or its multiplier isn't positive.
        float mult = RoundManager.Instance != null && RoundManager.Instance.scrapValueMultiplier > 0f
            ? RoundManager.Instance.scrapValueMultiplier : 0.4f;
        Entries.Clear();
        ByKey.Clear();
        foreach (var item in all)
        {
            if (item == null || !item.isScrap || item.spawnPrefab == null || string.IsNullOrWhiteSpace(item.itemName))
            {
                continue;
            }
            var key = item.itemName.Trim();
            // The first item with a given name wins, so items that share a name collapse into one
            // entry and one switch.
            if (ByKey.ContainsKey(key))
            {
                continue;
            }
            var e = new ScrapEntry
            {
                Item = item,
                Key = key,
                Name = key,
                Source = sources.TryGetValue(item, out var s) ? s : "Other",
                MinValue = Mathf.RoundToInt(item.minValue * mult),
                MaxValue = Mathf.RoundToInt(item.maxValue * mult),
                Pounds = Mathf.RoundToInt(Mathf.Clamp(item.weight - 1f, 0f, 10f) * 105f),
                TwoHanded = item.twoHanded,
                Metal = item.isConductiveMetal,
            };
            Entries.Add(e);
            ByKey[key] = e;
        }
        Entries.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        Sources.Clear();
        // Mapping "Lethal Company" to "" makes the vanilla tab sort first, with the rest
        // alphabetical.
        Sources.AddRange(Entries.Select(e => e.Source).Distinct().OrderBy(s => s == "Lethal Company" ? "" : s));
    }

    /// <summary>Reads LethalLevelLoader's vanilla/moon/modded tags via reflection, or {} if it isn't there.</summary>
    private static Dictionary<Item, string> SourcesFromLevelLoader()
    {
        var result = new Dictionary<Item, string>();
        try
        {
            // Reflection means no hard dependency; without the type every item falls back to
            // "Other".
            var type = AccessTools.TypeByName("LethalLevelLoader.PatchedContent");
            var prop = type?.GetProperty("ExtendedItems", BindingFlags.Public | BindingFlags.Static);
            if (prop?.GetValue(null) is not System.Collections.IEnumerable items)
            {
                return result;
            }
            foreach (var extended in items)
            {
                var ext = extended.GetType();
                if (ext.GetProperty("Item")?.GetValue(extended) is not Item item)
                {
                    continue;
                }
                var contentType = ext.GetProperty("ContentType")?.GetValue(extended)?.ToString();
                var modName = ext.GetProperty("ModName")?.GetValue(extended) as string;
                // Vanilla content becomes "Lethal Company"; modded content uses the mod name, or
                // "Modded" when none is given.
                result[item] = contentType == "Vanilla" ? "Lethal Company"
                    : string.IsNullOrWhiteSpace(modName) ? "Modded" : modName.Trim();
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Couldn't read scrap sources from LethalLevelLoader: " + e.Message);
        }
        return result;
    }
}
