using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CosmeticsMenuPlus.Example;
using HarmonyLib;
using MoreCompany.Cosmetics;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace CosmeticsMenuPlus.Tests;

// Jobs 12-18 (tints, tint sync, suits, preview, scrap library, spawn filter, corner buttons) and
// the rules they rest on.
public class TintScrapTests
{
    private const string Disabled = "landelia.cosmeticsmenuplus.scrap-disabled.txt";
    private const string TintsFile = "landelia.cosmeticsmenuplus.tints.txt";

    // Runs host commands, failing on any the host refused (a hidden or missing object).
    private static string Run(params string[] lines)
    {
        string all = "";
        foreach (string line in lines)
        {
            string o = Game.Host.Run(line);
            Assert.DoesNotContain("error:", o);
            all += o;
        }
        return all;
    }

    private static string Text(string path) => Game.Host.Find(path).GetComponent<TMP_Text>().text;

    private static string[] Lines(string file) => File.Exists(Game.ConfigFile(file)) ? File.ReadAllLines(Game.ConfigFile(file)) : new string[0];

    // The browser as Game.Menu leaves it (Browse, All, all packs), opened in a hosted game; the
    // game's screen is built anew but keeps that view.
    private static void InGame()
    {
        Game.Menu();
        Run("host", "quickmenu open", "click ActivateButton");
    }

    private static void Wear(string id, bool on)
    {
        if (CosmeticRegistry.IsEquipped(id) != on) Run("click Item_" + id);
    }

    // A hosted game with the scrap library open on all scrap of all sources.
    private static void ScrapMode()
    {
        Game.Menu();
        Run("host", "quickmenu open", "click ScrapButton", "click ScrapRail_All");
        for (int i = 0; i < 5 && !Text("PackFilter/Label").StartsWith("All sources"); i++) Run("click NextPack");
    }

    private static string Cells() => string.Join(",", Game.Host.Find("Content").Cast<Transform>().Select(t => t.name));

    private static List<string> Spawned() => RoundManager.Instance.lastSpawned.Select(i => i.itemName).ToList();

    private static int[] Rarities() => RoundManager.Instance.currentLevel.spawnableScrap.Select(s => s.rarity).ToArray();

    [Fact]
    public void TintRecoloursTheWornCosmeticOnThePreviewAndIsKept()
    {
        Game.Menu();
        Wear("red_cap", true);
        // Hue shift 120 turns the red cap (#C8281E) green.
        Run("click Item_red_cap/Tint", "click Reset", "click Preset[3]", "wait 0.3");
        Assert.Contains("#1EC828", Run("show head/red_cap(Clone)"));
        Assert.Contains("red_cap|0|120|1|1", Lines(TintsFile));
        Run("click ModeTint", "wait 0.3");
        Assert.Contains("#00C800", Run("show head/red_cap(Clone)"));
        Assert.Contains("red_cap|1|120|1|1", Lines(TintsFile));
        Run("click Done");
        Assert.True(Game.Host.Find("Item_red_cap/TintDot").GetComponent<Image>().enabled);

        Run("click Item_red_cap/Tint", "click Reset", "click Done");
        Assert.Contains("#C8281E", Run("show head/red_cap(Clone)"));
        Assert.DoesNotContain(Lines(TintsFile), l => l.StartsWith("red_cap|"));
        Assert.False(Game.Host.Find("Item_red_cap/TintDot").GetComponent<Image>().enabled);
        Wear("red_cap", false);

        // A cosmetic made of particles opens the editor with the note instead of the controls.
        Wear("sparkle_aura", true);
        Run("click Item_sparkle_aura/Tint");
        Assert.Contains("can't be tinted", Text("TintEditor/Label[1]"));
        Assert.False(Game.Active("TintEditor/Controls"));
        Run("click Done");
        Wear("sparkle_aura", false);
    }

    [Fact]
    public void TintUploadIsRelayedToOtherPlayersAndRecoloursThatPlayer()
    {
        InGame();
        Wear("red_cap", true);
        Run("click Item_red_cap/Tint", "click Reset", "click Preset[3]", "click Done");
        // Your own player wears your colour.
        Assert.Contains("#1EC828", Run("show /Player0"));

        Run("connect 2", "connect 3", "sent");
        // Client 3's plugin speaks up and gets the colours of those already here (the host's).
        Run("receive 3 CMP_SV_Tints int:3 string:\"\" bool:true");
        Assert.Contains("CMP_CL_Tints -> 3: int:0 string:\"red_cap|0|120|1|1", Run("sent"));
        Run("receive 2 MC_SV_SyncCosmetics int:2 string:hard_hat bool:true",
            "receive 2 CMP_SV_Tints int:2 string:hard_hat|1|200|1|1 bool:false");
        Assert.Contains("CMP_CL_Tints -> 3: int:2 string:\"hard_hat|1|200|1|1\"", Run("sent"));
        Assert.Contains("#00A0F0", Run("show /Player2"));

        Run("click Item_red_cap/Tint", "click Reset", "click Done", "click Item_red_cap", "leave");
    }

    [Fact]
    public void SuitCellDressesThePlayerAndThePreviewAndTheActiveOutfit()
    {
        InGame();
        Run("click Outfits", "click SaveCurrent", "click ChangeSuit", "click Suit_2");
        Assert.Equal(2, StartOfRound.Instance.localPlayerController.currentSuitID);
        Assert.Contains("LOD1 material Hazard suit", Run("show ObjectHolder"));
        Assert.Contains("LOD1 material Hazard suit", Run("show /Player0"));
        string active = Plugin.ActiveOutfit.Value;
        Assert.Contains("outfit|" + active + "|Hazard suit", Lines("landelia.cosmeticsmenuplus.outfits.txt"));

        int row = Store.Outfits.FindIndex(o => o.Name == active);
        Run("click Outfits", "click Browser/Outfits[1]/Scroll/Content/Outfit[" + row + "]/Cell[3]", "leave");
    }

    [Fact]
    public void DragSpinsAndScrollZoomsThePreviewAndResetViewPutsItBack()
    {
        Game.Menu();
        Run("click ResetView");
        Transform spin = Game.Host.Find("ScavengerModel/metarig/spine"), holder = Game.Host.Find("ObjectHolder");
        float turned = spin.localRotation.eulerAngles.y, scale = holder.localScale.x;
        Run("drag PreviewPanel 100 0");
        Assert.NotEqual(turned, spin.localRotation.eulerAngles.y, 1);
        Run("scroll PreviewPanel 1");
        Assert.True(holder.localScale.x > scale * 1.05f);
        Run("click ResetView");
        Assert.Equal(turned, spin.localRotation.eulerAngles.y, 1);
        Assert.Equal(scale, holder.localScale.x, 3);
    }

    [Fact]
    public void ScrapButtonOpensTheLibraryWhereAClickSwitchesAnItemOff()
    {
        ScrapMode();
        Assert.True(Game.Active("ScrapRail_All") && Game.Active("ScrapBar") && !Game.Active("Rail_All"));
        Run("click AllOn", "click \"Scrap_Toy cube\"", "wait 1");
        Assert.Equal(new[] { "Toy cube" }, Lines(Disabled));
        Assert.Equal("1 off", Text("ScrapRail_All/Label[1]"));
        Assert.Equal("Off  1", Text("Wearing/Label"));
        Assert.Equal("Toy cube   $10-18   0 lb", Text("CosmeticsScreen/Label"));
        Assert.Contains("material Toy cube", Run("show ScrapHolder"));
        // The pictures are taken once into the cache and shown on the cells.
        string cache = Path.Combine(Game.Host.GameFolder, "BepInEx", "cache", "CosmeticsMenuPlus", "scrap-v2");
        Assert.Single(Directory.GetFiles(cache, "Toy cube_*.png"));
        Assert.Equal(128, Game.Host.Find("Scrap_Toy cube/Icon").GetComponent<RawImage>().texture.width);

        Run("click \"Scrap_Toy cube\"");
        Assert.Empty(Lines(Disabled));
        Run("leave");
    }

    [Fact]
    public void SwitchedOffItemNeverSpawns()
    {
        ScrapMode();
        Run("click AllOn", "land");
        Assert.Contains("Toy cube", Spawned());
        int[] rarities = Rarities();
        Run("click \"Scrap_Toy cube\"", "land");
        Assert.NotEmpty(Spawned());
        Assert.DoesNotContain("Toy cube", Spawned());
        Assert.Equal(rarities, Rarities());
        Run("click \"Scrap_Toy cube\"", "leave");
    }

    [Fact]
    public void CornerButtonsFollowTheQuickMenuAndHideWhileTheScreenIsOpen()
    {
        void Corners(bool shown)
        {
            Assert.Equal(shown, Game.Active("ActivateButton"));
            Assert.Equal(shown, Game.Active("ScrapButton"));
        }
        Game.Menu();
        Corners(false);
        Run("click ExitButton");
        Corners(true);
        Run("host");
        Corners(false);
        Run("quickmenu open");
        Corners(true);
        Run("click ActivateButton");
        Corners(false);
        Run("click ExitButton");
        Corners(true);
        Run("quickmenu close");
        Corners(false);
        Run("leave");
    }

    private static int zeroed;

    private static void Throw(RoundManager __instance)
    {
        zeroed = __instance.currentLevel.spawnableScrap.Count(s => s.rarity == 0);
        throw new InvalidOperationException("round failed");
    }

    [Fact]
    public void SpawnFilterFallsBackWhenAllIsOffAndRestoresRaritiesAfterAThrow()
    {
        Game.Menu();
        Run("host");
        List<string> saved = ScrapCatalog.Disabled.ToList();
        int[] rarities = Rarities();
        // Everything on the moon off: the normal scrap spawns and a warning is logged.
        ScrapCatalog.SetDisabled(RoundManager.Instance.currentLevel.spawnableScrap.Select(s => s.spawnableItem.itemName));
        var log = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(log);
        try { Run("land"); }
        finally { Console.SetOut(console); }
        Assert.NotEmpty(Spawned());
        Assert.Contains("[Warning:CosmeticsMenuPlus] Every scrap item on this moon is switched off", log.ToString());
        Assert.Equal(rarities, Rarities());

        // The round throws after the filter zeroed one rarity: the finalizer still puts it back.
        ScrapCatalog.SetDisabled(new[] { "Toy cube" });
        var harmony = new Harmony("tests.throwing-round");
        harmony.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel)),
            new HarmonyMethod(typeof(TintScrapTests), nameof(Throw)) { priority = Priority.Last, after = new[] { Plugin.GUID } });
        try { Assert.Contains("round failed", Game.Host.Run("land")); }
        finally { harmony.UnpatchAll(harmony.Id); }
        Assert.Equal(1, zeroed);
        Assert.Equal(rarities, Rarities());
        Assert.DoesNotContain(0, rarities);
        ScrapCatalog.SetDisabled(saved);
        Run("leave");
    }

    [Fact]
    public void TintSyncIgnoresAClaimForAnotherPlayerAndClearsAPlayerWhoLeaves()
    {
        Game.Menu();
        Run("host", "connect 2", "connect 3",
            "receive 3 CMP_SV_Tints int:3 string:\"\" bool:true",
            "receive 2 MC_SV_SyncCosmetics int:2 string:hard_hat bool:true", "sent",
            // Client 3 speaks for player 2: ignored, nothing recoloured or relayed.
            "receive 3 CMP_SV_Tints int:2 string:hard_hat|1|200|1|1 bool:false");
        Assert.Contains("material hard_hat #F0C814", Run("show /Player2"));
        Assert.DoesNotContain("CMP_CL_Tints", Run("sent"));

        Run("receive 2 CMP_SV_Tints int:2 string:hard_hat|1|200|1|1 bool:false", "sent");
        Assert.Contains("#00A0F0", Run("show /Player2"));
        Run("disconnect 2");
        Assert.Contains("material hard_hat #F0C814", Run("show /Player2"));
        Assert.Contains("CMP_CL_Tints -> 3: int:2 string:\"\"", Run("sent"));
        Run("leave");
    }

    private static Item Edge(string name, int value, float pounds)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.isScrap = true;
        item.minValue = item.maxValue = value;
        item.weight = 1f + pounds / 105f;
        item.spawnPrefab = new GameObject(name);
        item.spawnPrefab.SetActive(false);
        return item;
    }

    [Fact]
    public void ScrapValuableAndHeavyFiltersTakeTheirBoundaries()
    {
        // Worth 80 and 30 lb exactly count; 79 and 29 don't (values are scaled by 0.4).
        Item[] edges = { Edge("Edge in", 200, 30f), Edge("Edge out", 197, 29f) };
        try
        {
            ScrapMode();
            Run("click ScrapRail_Valuable");
            Assert.Equal("Scrap_Cash register,Scrap_Edge in,Scrap_Golden idol", Cells());
            Run("click ScrapRail_Heavy");
            Assert.Equal("Scrap_Cash register,Scrap_Edge in,Scrap_Moon rock", Cells());
            Run("click ScrapRail_All", "leave");
        }
        finally
        {
            foreach (Item i in edges) { Object.Destroy(i.spawnPrefab); Object.Destroy(i); }
        }
    }

    [Fact]
    public void ThumbnailCacheMissesAFileAndKeepsAlikeNamesApart()
    {
        string cache = Path.Combine(Game.Host.GameFolder, "BepInEx", "cache", "CosmeticsMenuPlus", "scrap-v2");
        Assert.False(ScrapThumbnails.TryGet("T2/x", out Texture2D none));
        Assert.Null(none);
        // "T2/x" and "T2_x" sanitise to the same name but get a file each.
        ScrapThumbnails.Capture("T2/x", new Vector2(100f, 100f), 64);
        ScrapThumbnails.Capture("T2_x", new Vector2(100f, 100f), 64);
        string[] files = Directory.GetFiles(cache, "T2_x_*.png");
        try
        {
            Assert.Equal(2, files.Length);
            Assert.True(ScrapThumbnails.TryGet("T2/x", out Texture2D shot));
            // A texture lost from memory is read back from its file.
            Object.DestroyImmediate(shot);
            Assert.True(ScrapThumbnails.TryGet("T2/x", out Texture2D again));
            Assert.NotSame(shot, again);
            Assert.Equal(ScrapThumbnails.Size, again.width);
        }
        finally
        {
            foreach (string f in files) File.Delete(f);
        }
    }

    [Fact]
    public void RecolorSharesACopyPerKeyAndPruneDropsTheRest()
    {
        var source = new Material(Shader.Find("HDRP/Lit")) { name = "T2 source" };
        source.SetColor("_BaseColor", new Color(0.8f, 0.2f, 0.1f));
        Renderer Part()
        {
            var r = new GameObject("T2 part", typeof(MeshRenderer)).GetComponent<MeshRenderer>();
            r.sharedMaterial = source;
            return r;
        }
        Renderer a = Part(), b = Part();
        var sparks = new GameObject("Sparks", typeof(ParticleSystemRenderer)).GetComponent<ParticleSystemRenderer>();
        sparks.sharedMaterial = source;
        sparks.transform.SetParent(a.transform, false);
        var keep = new Tint { Mode = TintMode.HueShift, Hue = 90f, Saturation = 1f, Brightness = 1f };
        var drop = new Tint { Mode = TintMode.Tint, Hue = 47f, Saturation = 0.5f, Brightness = 0.5f };

        Recolor.Apply(a.gameObject, keep);
        Recolor.Apply(b.gameObject, keep);
        Material shared = a.sharedMaterial;
        Assert.NotSame(source, shared);
        Assert.Same(shared, b.sharedMaterial);
        Assert.Same(source, sparks.sharedMaterial);
        Recolor.Apply(b.gameObject, drop);
        Material other = b.sharedMaterial;
        Assert.NotSame(shared, other);

        // The colours in use elsewhere (the preview's) are kept too.
        Recolor.Prune(new HashSet<string>(Tints.KeysInUse()) { keep.Key });
        Game.Host.Run("wait 0");
        Assert.Same(shared, a.sharedMaterial);
        Assert.Same(source, b.sharedMaterial);
        Assert.True(other == null);
        Recolor.Apply(a.gameObject, Tint.None);
        Assert.Same(source, a.sharedMaterial);
        Object.Destroy(a.gameObject);
        Object.Destroy(b.gameObject);
    }
}
