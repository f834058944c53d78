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

    public static Host Host => host ??= Host.Start(Directory.CreateTempSubdirectory("cmp-tests-").FullName);

    public static string ConfigFile(string name) => Path.Combine(Host.GameFolder, "BepInEx", "config", name);

    // The main menu with the browser freshly opened on the cosmetics side.
    public static Host Menu()
    {
        Host h = Host;
        if (StartOfRound.Instance != null) h.Run("leave");
        if (h.Find("CosmeticsScreen")?.gameObject.activeSelf == true) h.Run("click ExitButton");
        h.Run("click ActivateButton");
        return h;
    }

    public static bool Active(string path) => Host.Find(path) is Transform t && t.gameObject.activeInHierarchy;
}
