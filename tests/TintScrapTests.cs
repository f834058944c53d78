/*
 * Drives the tint editor, tint sync messages, suits, the preview and the scrap library through
 * Game.Do, mostly in a hosted game, and checks results through the text the "show" and "sent"
 * commands return and through RoundManager's spawns. "sent" also empties its record, so each check
 * sees only messages from after the last call. The last tests call Tint, Recolor, ScrapCatalog and
 * ScrapThumbnails directly, on objects they make and destroy themselves. Helpers bring the browser
 * to a known mode first: InGame for a hosted game, ScrapMode for the scrap library on all sources,
 * Wear to set one item on or off. Each test puts back what it changed and leaves the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CosmeticsMenuPlus.Example;
using HarmonyLib;
using MoreCompany.Cosmetics;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace CosmeticsMenuPlus.Tests;

// Tints, tint sync, suits, the preview, the scrap library, the spawn filter and the corner buttons,
// driven as a user would, and the rules they rest on.
public class TintScrapTests
{
    // The browser as Game.Menu leaves it (Browse, All, all packs), opened in a hosted game; the
    // game's screen is built anew but keeps that view.
    private static void InGame()
    {
        Game.Menu();
        Game.Do("host", "quickmenu open", "click ActivateButton");
    }

    private static void Wear(string id, bool on)
    {
        // Clicks only when the state differs, so asking for the current state clicks nothing.
        if (CosmeticRegistry.IsEquipped(id) != on) Game.Do("click Item_" + id);
    }

    // A hosted game with the scrap library open on all scrap of all sources.
    private static void ScrapMode()
    {
        Game.Menu();
        Game.Do("host", "quickmenu open", "click ScrapButton", "click ScrapRail_All");
        // NextPack cycles the source filter until the label reads All sources; five tries bound
        // the loop if it never does.
        for (int i = 0; i < 5 && !Game.Text("PackFilter/Label").StartsWith("All sources"); i++) Game.Do("click NextPack");
    }

    /// <summary>
    /// Unlike CosmeticsTests.Cells, every child of Content counts, active or not, joined with
    /// commas into one string to compare.
    /// </summary>
    private static string Cells() => string.Join(",", Game.Host.Find("Content").Cast<Transform>().Select(t => t.name));

    /// <summary>
    /// Item names of RoundManager's last spawned items.
    /// </summary>
    private static List<string> Spawned() => RoundManager.Instance.lastSpawned.Select(i => i.itemName).ToList();

    /// <summary>
    /// Rarities of the moon's scrap list, in order, to compare before and after a landing.
    /// </summary>
    private static int[] Rarities() => RoundManager.Instance.currentLevel.spawnableScrap.Select(s => s.rarity).ToArray();

    [Fact]
    public void TintRecoloursTheWornCosmeticOnThePreviewAndIsKept()
    {
        Game.Menu();
        Wear("red_cap", true);
        // Hue shift 120 turns the red cap (#C8281E) green.
        Game.Do("click Item_red_cap/Tint", "click Reset", "click Preset[3]", "wait 0.3");
        // A 120° hue shift rotates the channels: red C8, green 28, blue 1E become red 1E, green
        // C8, blue 28.
        Assert.Contains("#1EC828", Game.Do("show head/red_cap(Clone)"));
        // Mode 0, hue shift 120, neutral saturation and brightness.
        Assert.Contains("red_cap|0|120|1|1", Game.Lines("tints.txt"));
        Game.Do("click ModeTint", "wait 0.3");
        // Tint mode sets hue 120 at full saturation and keeps the brightest channel, C8, giving
        // 00C800.
        Assert.Contains("#00C800", Game.Do("show head/red_cap(Clone)"));
        Assert.Contains("red_cap|1|120|1|1", Game.Lines("tints.txt"));
        Game.Do("click Done");
        // Done keeps the tint, and the cell shows its dot.
        Assert.True(Game.Host.Find("Item_red_cap/TintDot").GetComponent<Image>().enabled);

        Game.Do("click Item_red_cap/Tint", "click Reset", "click Done");
        // Reset then Done gives back the original colour and drops the line from tints.txt.
        Assert.Contains("#C8281E", Game.Do("show head/red_cap(Clone)"));
        Assert.DoesNotContain(Game.Lines("tints.txt"), l => l.StartsWith("red_cap|"));
        Assert.False(Game.Host.Find("Item_red_cap/TintDot").GetComponent<Image>().enabled);
        Wear("red_cap", false);

        // A cosmetic made of particles or on a custom shader shows no Tint button, worn or not.
        Wear("sparkle_aura", true);
        Wear("glitter_crown", true);
        // Neither item offers a Tint button.
        Assert.False(Game.Active("Item_sparkle_aura/Tint") || Game.Active("Item_glitter_crown/Tint"));
        Game.Do("click ClearAll");
    }

    [Fact]
    public void TintUploadIsRelayedToOtherPlayersAndRecoloursThatPlayer()
    {
        InGame();
        Wear("red_cap", true);
        Game.Do("click Item_red_cap/Tint", "click Reset", "click Preset[3]", "click Done");
        // Your own player wears your colour.
        Assert.Contains("#1EC828", Game.Do("show /Player0"));

        // Two clients join, and "sent" empties the record of the joins' traffic.
        Game.Do("connect 2", "connect 3", "sent");
        // Client 3's plugin speaks up and gets the colours of those already here (the host's).
        Game.Do("receive 3 CMP_SV_Tints int:3 string:\"\" bool:true");
        Assert.Contains("CMP_CL_Tints -> 3: int:0 string:\"red_cap|0|120|1|1", Game.Do("sent"));
        // Player 2 syncs its MoreCompany cosmetics first, then its tints, which are relayed to
        // client 3.
        Game.Do("receive 2 MC_SV_SyncCosmetics int:2 string:hard_hat bool:true",
            "receive 2 CMP_SV_Tints int:2 string:hard_hat|1|200|1|1 bool:false");
        Assert.Contains("CMP_CL_Tints -> 3: int:2 string:\"hard_hat|1|200|1|1\"", Game.Do("sent"));
        // The hard hat's F0C814 tinted to hue 200 at full saturation keeps its brightest channel
        // F0: blue F0, red 00, green F0 × (1 − 20/60) = A0.
        Assert.Contains("#00A0F0", Game.Do("show /Player2"));

        Game.Do("click Item_red_cap/Tint", "click Reset", "click Done", "click Item_red_cap", "leave");
    }

    [Fact]
    public void SuitCellDressesThePlayerAndThePreviewAndTheActiveOutfit()
    {
        InGame();
        // Saving first gives an active outfit for the suit to be stored in.
        Game.Do("click Outfits", "click SaveCurrent", "click ChangeSuit", "click Suit_2");
        Assert.Equal(2, StartOfRound.Instance.localPlayerController.currentSuitID);
        Assert.Contains("LOD1 material Hazard suit", Game.Do("show ObjectHolder"));
        Assert.Contains("LOD1 material Hazard suit", Game.Do("show /Player0"));
        string active = Plugin.ActiveOutfit.Value;
        // The suit's name becomes the header's second field.
        Assert.Contains("outfit|" + active + "|Hazard suit", Game.Lines("outfits.txt"));

        // A second outfit in another suit; undoing the wearing of the first leaves its suit alone.
        Game.Do("click Outfits", "click SaveCurrent", "click Suit_0");
        string other = Plugin.ActiveOutfit.Value;
        // The undo reverses only the wearing of the first outfit.
        Game.Do($"click {CosmeticsTests.Rows}[{CosmeticsTests.Row(active)}]/Cell[0]", "click Undo");
        // Undo brings back suit 0 and makes the second outfit active again.
        Assert.Equal((0, other), (StartOfRound.Instance.localPlayerController.currentSuitID, Plugin.ActiveOutfit.Value));
        // The undo does not rewrite the first outfit's saved suit.
        Assert.Contains("outfit|" + active + "|Hazard suit", Game.Lines("outfits.txt"));
        // Both strings are built before either click; the second outfit was saved later and sits
        // below, so deleting it first leaves the other's index unchanged.
        Game.Do("click Outfits", $"click {CosmeticsTests.Rows}[{CosmeticsTests.Row(other)}]/Cell[3]",
            $"click {CosmeticsTests.Rows}[{CosmeticsTests.Row(active)}]/Cell[3]", "leave");
    }

    [Fact]
    public void DragSpinsAndScrollZoomsThePreviewAndResetViewPutsItBack()
    {
        // Shared by both views: spinPath names the transform that turns, holderPath the one that
        // scales.
        void SpinZoomReset(string spinPath, string holderPath)
        {
            // Reset first, so the baseline is the reset pose whatever an earlier test left.
            Game.Do("click ResetView");
            Transform spin = Game.Host.Find(spinPath), holder = Game.Host.Find(holderPath);
            float turned = spin.localRotation.eulerAngles.y, scale = holder.localScale.x;
            // A drag from the grid leaves the model alone.
            Game.Do("drag Browser/Scroll 100 0");
            Assert.Equal(turned, spin.localRotation.eulerAngles.y, 1);
            Game.Do("drag PreviewPanel 100 0");
            Assert.NotEqual(turned, spin.localRotation.eulerAngles.y, 1);
            Game.Do("scroll PreviewPanel 1");
            // One scroll step must zoom by more than 5 percent.
            Assert.True(holder.localScale.x > scale * 1.05f);
            Game.Do("click ResetView");
            // ResetView restores the angle to one decimal and the scale to three.
            Assert.Equal(turned, spin.localRotation.eulerAngles.y, 1);
            Assert.Equal(scale, holder.localScale.x, 3);
        }
        Game.Menu();
        SpinZoomReset("ScavengerModel/metarig/spine", "ObjectHolder");
        // In scrap mode the scrap item has its own view.
        ScrapMode();
        // In the library a click shows the item in the preview and also switches it off.
        Game.Do("click \"Scrap_Golden idol\"");
        SpinZoomReset("ScrapHolder/Spin", "ScrapHolder");
        // Switches Golden idol back on.
        Game.Do("click AllOn");
    }

    [Fact]
    public void ScrapButtonOpensTheLibraryWhereAClickSwitchesAnItemOff()
    {
        ScrapMode();
        Assert.True(Game.Active("ScrapRail_All") && Game.Active("ScrapBar") && !Game.Active("Rail_All"));
        // AllOn first, so Toy cube is the only item off; one second passes before the files and
        // thumbnails are read.
        Game.Do("click AllOn", "click \"Scrap_Toy cube\"", "wait 1");
        Assert.Equal(new[] { "Toy cube" }, Game.Lines("scrap-disabled.txt"));
        Assert.Equal("1 off", Game.Text("ScrapRail_All/Label[1]"));
        Assert.Equal("Off  1", Game.Text("Wearing/Label"));
        // The selected item's name, value range and weight.
        Assert.Equal("Toy cube   $10-18   0 lb", Game.Text("CosmeticsScreen/Label"));
        Assert.Contains("material Toy cube", Game.Do("show ScrapHolder"));
        // The pictures are taken once into the cache and shown on the cells.
        string cache = Path.Combine(Game.Host.GameFolder, "BepInEx", "cache", "CosmeticsMenuPlus", "scrap-v2");
        // Exactly one cached picture per item; the file name adds a suffix after the item's name.
        Assert.Single(Directory.GetFiles(cache, "Toy cube_*.png"));
        Assert.Equal(128, Game.Host.Find("Scrap_Toy cube/Icon").GetComponent<RawImage>().texture.width);

        Game.Do("click \"Scrap_Toy cube\"");
        // A second click switches the item back on and empties the file.
        Assert.Empty(Game.Lines("scrap-disabled.txt"));
        Game.Do("leave");
    }

    [Fact]
    public void SwitchedOffItemNeverSpawns()
    {
        ScrapMode();
        Game.Do("click AllOn", "land");
        Assert.Contains("Toy cube", Spawned());
        int[] rarities = Rarities();
        Game.Do("click \"Scrap_Toy cube\"", "land");
        Assert.NotEmpty(Spawned());
        Assert.DoesNotContain("Toy cube", Spawned());
        // The filter leaves the moon's rarity list as it found it.
        Assert.Equal(rarities, Rarities());
        Game.Do("click \"Scrap_Toy cube\"", "leave");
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
        // Game.Menu leaves the cosmetics screen open, so the corner buttons are hidden.
        Corners(false);
        Game.Do("click ExitButton");
        Corners(true);
        // Hosting hides them until the quick menu opens.
        Game.Do("host");
        Corners(false);
        Game.Do("quickmenu open");
        Corners(true);
        Game.Do("click ActivateButton");
        Corners(false);
        Game.Do("click ExitButton");
        Corners(true);
        // Closing the quick menu hides them again.
        Game.Do("quickmenu close");
        Corners(false);
        Game.Do("leave");
    }

    /// <summary>
    /// Set by Throw: how many rarities were zero when the patched method ran.
    /// </summary>
    private static int zeroed;

    /// <summary>
    /// Patched as a prefix that runs last and after the plugin's patches, so it sees the rarities
    /// the filter has already set to zero, then throws so the round fails.
    /// </summary>
    private static void Throw(RoundManager __instance)
    {
        zeroed = __instance.currentLevel.spawnableScrap.Count(s => s.rarity == 0);
        throw new InvalidOperationException("round failed");
    }

    [Fact]
    public void SpawnFilterFallsBackWhenAllIsOffAndRestoresRaritiesAfterAThrow()
    {
        Game.Menu();
        Game.Do("host");
        // The player's switched-off list, put back at the end.
        List<string> saved = ScrapCatalog.Disabled.ToList();
        int[] rarities = Rarities();
        // Everything on the moon off: the normal scrap spawns and a warning is logged.
        ScrapCatalog.SetDisabled(RoundManager.Instance.currentLevel.spawnableScrap.Select(s => s.spawnableItem.itemName));
        var log = new StringWriter();
        TextWriter console = Console.Out;
        // The warning reaches Console.Out, which is captured here and restored in finally.
        Console.SetOut(log);
        try { Game.Do("land"); }
        finally { Console.SetOut(console); }
        Assert.NotEmpty(Spawned());
        Assert.Contains("[Warning:CosmeticsMenuPlus] Every scrap item on this moon is switched off", log.ToString());
        // Even on the fallback path the rarities come back unchanged.
        Assert.Equal(rarities, Rarities());

        // The round throws after the filter zeroed one rarity: the finalizer still puts it back.
        ScrapCatalog.SetDisabled(new[] { "Toy cube" });
        var harmony = new Harmony("tests.throwing-round");
        harmony.Patch(AccessTools.Method(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel)),
            new HarmonyMethod(typeof(TintScrapTests), nameof(Throw)) { priority = Priority.Last, after = new[] { Plugin.GUID } });
        // Run returns the host's output, where the failure's message must appear.
        try { Assert.Contains("round failed", Game.Host.Run("land")); }
        finally { harmony.UnpatchAll(harmony.Id); }
        Assert.Equal(1, zeroed);
        Assert.Equal(rarities, Rarities());
        // No rarity was zero to begin with, so the zero Throw counted came from the filter.
        Assert.DoesNotContain(0, rarities);
        ScrapCatalog.SetDisabled(saved);
        Game.Do("leave");
    }

    [Fact]
    public void TintSyncIgnoresAClaimForAnotherPlayerAndClearsAPlayerWhoLeaves()
    {
        Game.Menu();
        // Client 3 asks for existing tints and player 2 syncs a hard hat; "sent" then empties the
        // record.
        Game.Do("host", "connect 2", "connect 3",
            "receive 3 CMP_SV_Tints int:3 string:\"\" bool:true",
            "receive 2 MC_SV_SyncCosmetics int:2 string:hard_hat bool:true", "sent",
            // Client 3 speaks for player 2: ignored, nothing recoloured or relayed.
            "receive 3 CMP_SV_Tints int:2 string:hard_hat|1|200|1|1 bool:false");
        // F0C814 is the hard hat's own colour, so the claim for another player changed nothing.
        Assert.Contains("material hard_hat #F0C814", Game.Do("show /Player2"));
        Assert.DoesNotContain("CMP_CL_Tints", Game.Do("sent"));

        // Player 2's own colours, then player 2 leaves.
        Game.Do("receive 2 CMP_SV_Tints int:2 string:hard_hat|1|200|1|1 bool:false", "sent", "disconnect 2");
        // After leaving, player 2's model shows the hard hat's own colour again.
        Assert.Contains("material hard_hat #F0C814", Game.Do("show /Player2"));
        // Client 3 is told player 2's tints are now empty.
        Assert.Contains("CMP_CL_Tints -> 3: int:2 string:\"\"", Game.Do("sent"));
        Game.Do("leave");
    }

    /// <summary>
    /// Makes a bare scrap item with a fixed value and weight.
    /// </summary>
    private static Item Edge(string name, int value, float pounds)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.isScrap = true;
        item.minValue = item.maxValue = value;
        // Pounds 0 give weight 1, and each pound adds 1/105, so 30 lb is 1 + 30/105.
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
            Game.Do("click ScrapRail_Valuable");
            // Cells come in name order, and Edge in joins the game's own valuable items.
            Assert.Equal("Scrap_Cash register,Scrap_Edge in,Scrap_Golden idol", Cells());
            Game.Do("click ScrapRail_Heavy");
            Assert.Equal("Scrap_Cash register,Scrap_Edge in,Scrap_Moon rock", Cells());
            Game.Do("click ScrapRail_All", "leave");
        }
        finally
        {
            // Destroyed in finally, so a failed check leaves no extra scrap for later tests.
            foreach (Item i in edges) { Object.Destroy(i.spawnPrefab); Object.Destroy(i); }
        }
    }

    [Fact]
    public void ThumbnailCacheMissesAFileAndKeepsAlikeNamesApart()
    {
        string cache = Path.Combine(Game.Host.GameFolder, "BepInEx", "cache", "CosmeticsMenuPlus", "scrap-v2");
        // An id never captured gives false and a null texture.
        Assert.False(ScrapThumbnails.TryGet("T2/x", out Texture2D none));
        Assert.Null(none);
        // "T2/x" and "T2_x" sanitise to the same name but get a file each.
        ScrapThumbnails.Capture("T2/x", new Vector2(100f, 100f), 64);
        ScrapThumbnails.Capture("T2_x", new Vector2(100f, 100f), 64);
        // Both files match this pattern, since the suffix after the shared name tells them apart.
        string[] files = Directory.GetFiles(cache, "T2_x_*.png");
        try
        {
            Assert.Equal(2, files.Length);
            Assert.True(ScrapThumbnails.TryGet("T2/x", out Texture2D shot));
            // A texture lost from memory is read back from its file.
            Object.DestroyImmediate(shot);
            Assert.True(ScrapThumbnails.TryGet("T2/x", out Texture2D again));
            // The read-back texture is a new object, not the destroyed one.
            Assert.NotSame(shot, again);
            Assert.Equal(ScrapThumbnails.Size, again.width);
        }
        finally
        {
            // The test's files are deleted even when a check fails.
            foreach (string f in files) File.Delete(f);
        }
    }

    [Fact]
    public void RecolorSharesACopyPerKeyAndPruneDropsTheRest()
    {
        // A source material with an orange-red _BaseColor, for Recolor to copy.
        var source = new Material(Shader.Find("HDRP/Lit")) { name = "T2 source" };
        source.SetColor("_BaseColor", new Color(0.8f, 0.2f, 0.1f));
        Renderer Part()
        {
            var r = new GameObject("T2 part", typeof(MeshRenderer)).GetComponent<MeshRenderer>();
            r.sharedMaterial = source;
            return r;
        }
        Renderer a = Part(), b = Part();
        // A particle renderer under a, on the same material, which Recolor must leave alone.
        var sparks = new GameObject("Sparks", typeof(ParticleSystemRenderer)).GetComponent<ParticleSystemRenderer>();
        sparks.sharedMaterial = source;
        sparks.transform.SetParent(a.transform, false);
        var keep = new Tint { Mode = TintMode.HueShift, Hue = 90f, Saturation = 1f, Brightness = 1f };
        var drop = new Tint { Mode = TintMode.Tint, Hue = 47f, Saturation = 0.5f, Brightness = 0.5f };

        Recolor.Apply(a.gameObject, keep);
        Recolor.Apply(b.gameObject, keep);
        Material shared = a.sharedMaterial;
        Assert.NotSame(source, shared);
        // The same tint on two objects gives one shared copy, not one each.
        Assert.Same(shared, b.sharedMaterial);
        Assert.Same(source, sparks.sharedMaterial);
        // A different tint gets a copy of its own.
        Recolor.Apply(b.gameObject, drop);
        Material other = b.sharedMaterial;
        Assert.NotSame(shared, other);

        // The colours in use elsewhere (the preview's) are kept too.
        Recolor.Prune(new HashSet<string>(Tints.KeysInUse()) { keep.Key });
        // A host step passes before the checks, as Unity's Destroy completes only at the end of a
        // frame.
        Game.Host.Run("wait 0");
        Assert.Same(shared, a.sharedMaterial);
        // b, whose tint key was pruned, is put back on the source material.
        Assert.Same(source, b.sharedMaterial);
        // Unity's == reports a destroyed object as null, so this checks the pruned copy was
        // destroyed.
        Assert.True(other == null);
        Recolor.Apply(a.gameObject, Tint.None);
        // Tint.None puts the original material back.
        Assert.Same(source, a.sharedMaterial);
        Object.Destroy(a.gameObject);
        Object.Destroy(b.gameObject);
    }
}
