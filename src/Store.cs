/*
 * Keeps favourites, hidden ids and saved outfits in memory and mirrors each to its own text file
 * in the BepInEx config folder. Load fills them once, and every change rewrites the whole file.
 * Favourites and hidden use one id per line, while outfits use header lines followed by item lines
 * whose colours go through Tint's text format. The unloaded state lives instead in MoreCompany's
 * comma-separated disabledCosmetics setting. Load must run before any change is written, or that
 * write replaces the file with only what is in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using MoreCompany;

namespace CosmeticsMenuPlus;

// Where your picks live between sessions, in plain text files in BepInEx/config where you can read and
// edit them.
internal static class Store
{
    private static readonly string FavoritesPath = Path.Combine(Paths.ConfigPath, "landelia.cosmeticsmenuplus.favorites.txt");
    private static readonly string HiddenPath = Path.Combine(Paths.ConfigPath, "landelia.cosmeticsmenuplus.hidden.txt");
    private static readonly string OutfitsPath = Path.Combine(Paths.ConfigPath, "landelia.cosmeticsmenuplus.outfits.txt");
    public static readonly HashSet<string> Favorites = new HashSet<string>();
    public static readonly HashSet<string> Hidden = new HashSet<string>();
    public static readonly List<Outfit> Outfits = new List<Outfit>();
    /// <summary>
    /// Guards Load because the sets would absorb repeats but the Outfits list would gain duplicate
    /// outfits.
    /// </summary>
    private static bool loaded;

    public static void Load()
    {
        if (loaded) return;
        loaded = true;
        Favorites.UnionWith(ReadLines(FavoritesPath));
        Hidden.UnionWith(ReadLines(HiddenPath));

        // Outfits are "outfit|name|suit" headers, each followed by its "item|..." lines up to the
        // next header.
        Outfit current = null;
        foreach (string line in ReadLines(OutfitsPath))
        {
            if (line.StartsWith("outfit|"))
            {
                string[] p = line.Split('|');
                // A missing name becomes "Outfit" and an empty third field means the default suit,
                // so "outfit|Red|" gives Name "Red" and a null Suit.
                current = new Outfit
                {
                    Name = p.Length > 1 ? p[1] : "Outfit",
                    Suit = p.Length > 2 && p[2].Length > 0 ? p[2] : null
                };
                Outfits.Add(current);
            }
            else if (current != null && line.StartsWith("item|"))
            {
                // The id with its tint, or a bare id with no colour at all.
                string payload = line.Substring(5);
                // A five-field line keeps its tint only when it isn't neutral, and a bare id with
                // no '|' is kept uncoloured. Any other item line is dropped, as is any item line
                // that comes before the first header.
                if (Tint.TryParse(payload, out string tid, out Tint tint))
                {
                    current.Items.Add(tid);
                    if (!tint.IsNone) current.Tints[tid] = tint;
                }
                else if (payload.Length > 0 && !payload.Contains('|')) current.Items.Add(payload);
            }
        }
    }

    /// <summary>
    /// Remove returns false when the id is absent, so one call flips membership.
    /// </summary>
    public static void ToggleFavorite(string id) { if (!Favorites.Remove(id)) Favorites.Add(id); Write(FavoritesPath, Favorites); }

    public static void SetHidden(string id, bool hidden)
    {
        if (hidden) Hidden.Add(id); else Hidden.Remove(id);
        Write(HiddenPath, Hidden);
    }

    public static bool IsUnloaded(string id) => MainClass.disabledCosmetics.Value.Split(',').Contains(id);

    // MoreCompany's own key for "unloaded", so MoreCompany's own menu reads the same setting.
    public static void SetUnloaded(string id, bool unloaded)
    {
        // Empty pieces are dropped so an empty setting yields no "" id. Removing before adding
        // keeps the id once and moves it to the end, so unloading "a" in "a,b" gives "b,a".
        var all = MainClass.disabledCosmetics.Value.Split(',').Where(s => s.Length > 0).ToList();
        all.Remove(id);
        if (unloaded) all.Add(id);
        MainClass.disabledCosmetics.Value = string.Join(",", all);
        MainClass.StaticConfig.Save();
    }

    public static void SaveOutfits()
    {
        var lines = new List<string>();
        foreach (Outfit o in Outfits)
        {
            // Clean keeps the format intact, so a name "A|B" is saved as "A/B".
            lines.Add("outfit|" + Clean(o.Name) + "|" + Clean(o.Suit ?? ""));
            foreach (string id in o.Items)
            {
                // An item with no stored colour is written as a neutral five-field line, which
                // Load reads back with no tint entry.
                Tint t = o.Tints.TryGetValue(id, out Tint found) ? found : Tint.None;
                lines.Add("item|" + t.Serialize(id));
            }
        }

        Write(OutfitsPath, lines);
    }

    private static string Clean(string s) => (s ?? "").Replace("|", "/").Replace("\n", " ").Replace("\r", "");

    private static IEnumerable<string> ReadLines(string path)
    {
        if (!File.Exists(path)) return Enumerable.Empty<string>();
        // ToList forces the read inside the try, so a failure is logged and yields nothing.
        try { return File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0).ToList(); }
        catch (Exception e) { Plugin.Log.LogWarning($"Couldn't read {Path.GetFileName(path)}: {e.Message}"); return Enumerable.Empty<string>(); }
    }

    private static void Write(string path, IEnumerable<string> lines)
    {
        // On failure the in-memory state stays as it is and only a warning is logged.
        try { File.WriteAllLines(path, lines); }
        catch (Exception e) { Plugin.Log.LogWarning($"Couldn't save {Path.GetFileName(path)}: {e.Message}"); }
    }
}
