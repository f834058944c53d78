using System;
using System.IO;
using CosmeticsMenuPlus.Example;
using UnityEngine;
using Xunit;

// The plugin keeps static state, as in the game, so the tests run one at a time on one host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CosmeticsMenuPlus.Tests;

// The plugin is loaded once per process, as in the game: every test drives this one host and
// starts from the menu as a user would.
internal static class Game
{
    private static Host host;

    // What BepInEx's console showed while the plugins loaded.
    public static string StartLog { get; private set; }

    public static Host Host => host ??= Start();

    private static Host Start()
    {
        string folder = Directory.CreateTempSubdirectory("cmp-tests-").FullName;
        // Files a user left from an earlier session; the plugin reads them once, when the menu is
        // first built: a line before the first header, a bare id, a tint, a neutral tint, junk.
        string config = Path.Combine(folder, "BepInEx", "config");
        Directory.CreateDirectory(config);
        File.WriteAllLines(Path.Combine(config, "landelia.cosmeticsmenuplus.outfits.txt"), new[]
        {
            "item|stray_cap", "outfit|Seeded|", "item|hard_hat", "item|bow_tie|1|200|0.5|1.2", "item|red_cap|0|0|1|1", "item|junk|1",
        });
        File.WriteAllText(Path.Combine(config, "landelia.cosmeticsmenuplus.favorites.txt"), "steel_toe\n");
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try { return Host.Start(folder); }
        finally
        {
            Console.SetOut(console);
            StartLog = log.ToString();
        }
    }

    public static string ConfigFile(string name) => Path.Combine(Host.GameFolder, "BepInEx", "config", name);

    // One of the plugin's files in the config folder; a missing one reads as empty.
    public static string[] Lines(string name)
    {
        string file = ConfigFile(Plugin.GUID + "." + name);
        return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
    }

    // The main menu with the browser freshly opened on the cosmetics side: Browse tab, All slot,
    // no search, all packs.
    public static Host Menu()
    {
        Host h = Host;
        if (StartOfRound.Instance != null) h.Run("leave");
        if (h.Find("CosmeticsScreen")?.gameObject.activeSelf == true) h.Run("click ExitButton");
        h.Run("click ActivateButton");
        h.Run("click Browse");
        h.Run("click Rail_All");
        for (int i = 0; i < 8 && !Text("PackFilter/Label").StartsWith("All packs"); i++) h.Run("click NextPack");
        return h;
    }

    public static bool Active(string path) => Host.Find(path) is Transform t && t.gameObject.activeInHierarchy;

    // Runs host commands, failing on any the host refused (a hidden or missing object).
    public static string Do(params string[] lines)
    {
        string all = "";
        foreach (string line in lines)
        {
            string printed = Host.Run(line);
            Assert.DoesNotContain("error:", printed);
            all += printed;
        }
        return all;
    }

    public static string Text(string path) => Host.Find(path).GetComponent<TMPro.TMP_Text>().text;
}
