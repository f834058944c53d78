using System.Globalization;
using System.IO;
using System.Linq;
using CosmeticsMenuPlus.Example;
using HarmonyLib;
using MoreCompany.Cosmetics;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CosmeticsMenuPlus.Tests;

// Jobs 1-11 (the cosmetics browser) driven as a user would, then the rules they rest on.
public class CosmeticsTests
{
    private const string Rows = "Browser/Outfits[1]/Scroll/Content/Outfit";

    private static string Do(string command)
    {
        string printed = Game.Host.Run(command);
        Assert.DoesNotContain("error:", printed);
        return printed;
    }

    // The ids of the cells the grid shows, in order.
    private static string[] Cells() => Game.Host.Find("Browser/Scroll/Content").Cast<Transform>()
        .Where(t => t.gameObject.activeSelf && t.name.StartsWith("Item_")).Select(t => t.name.Substring(5)).ToArray();

    private static string[] Visible(params string[] ids) => ids.Where(id => !Store.Hidden.Contains(id)).ToArray();

    private static string Text(string path) => Game.Host.Find(path).GetComponent<TMP_Text>().text;

    private static string[] Lines(string name) => File.ReadAllLines(Game.ConfigFile("landelia.cosmeticsmenuplus." + name));

    private static string[] ModFile() => File.ReadAllLines(Path.Combine(Game.Host.GameFolder, "morecompanycosmetics.txt"));

    private static string[] Worn() => CosmeticRegistry.locallySelectedCosmetics.ToArray();

    private static CosmeticApplication Preview() =>
        Game.Host.Find("ObjectHolder/ScavengerModel").GetComponentInChildren<CosmeticApplication>(true);

    private static bool Outlined(string id) => Game.Host.Find("Item_" + id).GetComponent<Outline>().enabled;

    private static bool Enabled(string button) => Game.Host.Find(button).GetComponent<Button>().interactable;

    // The ids saved under an outfit's header in the outfits file.
    private static string[] OutfitItems(string name) => Lines("outfits.txt").SkipWhile(l => l != "outfit|" + name + "|").Skip(1)
        .TakeWhile(l => l.StartsWith("item|")).Select(l => l.Split('|')[1]).ToArray();

    private static void OpenOutfits()
    {
        if (!Game.Active("Browser/Outfits[1]")) Do("click Browser/Outfits");
    }

    private static int Row(string name) => Store.Outfits.FindIndex(o => o.Name == name);

    [Fact]
    public void Job01_PluginStartBindsConfigPatchesAndLogs()
    {
        Game.Menu();
        string cfg = File.ReadAllText(Game.ConfigFile(Plugin.GUID + ".cfg"));
        Assert.Matches(@"(?m)^LastSlot = \w+$", cfg);
        Assert.Matches(@"(?m)^ActiveOutfit = ", cfg);
        Patches spawn = Harmony.GetPatchInfo(AccessTools.Method(typeof(CosmeticRegistry), nameof(CosmeticRegistry.SpawnCosmeticGUI)));
        Assert.Contains(Plugin.GUID, spawn.Postfixes.Select(p => p.owner));
        Assert.Contains("CosmeticsMenuPlus 1.0.0 loaded.", Game.StartLog);
    }

    [Fact]
    public void Job02_BrowserReplacesTheGridAndFallsBackWhenBuildingThrows()
    {
        Host h = Game.Menu();
        foreach (string part in new[] { "CosmeticsHolder", "CosmeticsHolderBG", "Scrollbar", "EnableButton", "DisableCosmeticsText" })
            Assert.False(h.Find("CosmeticsScreen/" + part).gameObject.activeSelf, part);
        foreach (string part in new[] { "Browse", "Wearing", "Input", "Rail_All", "Rail_RightLeg", "PackFilter", "Scroll", "Outfits", "Undo", "ClearAll" })
            Assert.True(Game.Active("Browser/" + part), part);
        Assert.True(Game.Active("PreviewPanel") && Game.Active("ResetView"));
        Assert.NotEmpty(Cells());
        // 1280x720 is smaller than the layout, so the screen is scaled down to fit.
        Assert.InRange(h.Find("CosmeticsScreen").localScale.x, 0.3f, 0.99f);

        // In game, a spawn while the round's unlockables are missing throws half-way through
        // Build (at the preview's suit): the mod's own grid must come back whole.
        Do("host");
        StartOfRound round = StartOfRound.Instance;
        UnlockablesList suits = round.unlockablesList;
        round.unlockablesList = null;
        try { CosmeticRegistry.SpawnCosmeticGUI(false); }
        finally { round.unlockablesList = suits; }
        Do("wait 0");
        Transform screen = CosmeticRegistry.cosmeticGUIGlobalScale.Find("CosmeticsScreen");
        foreach (string part in new[] { "CosmeticsHolder", "CosmeticsHolderBG", "Scrollbar", "EnableButton", "DisableCosmeticsText" })
            Assert.True(screen.Find(part).gameObject.activeSelf, part);
        Assert.Null(screen.Find("CosmeticsMenuPlus"));
        Assert.Null(screen.Find("PreviewPanel"));
        Do("leave");
    }

    [Fact]
    public void Job03_BrowseBySlotAndPackAndRememberTheSlot()
    {
        string[] hats = { "blue_beanie", "glitter_crown", "hard_hat", "party_hat", "red_cap" };
        Game.Menu();
        Do("click Rail_Head");
        Assert.Equal(Visible(hats), Cells());
        Do("click NextPack");
        Assert.Equal(Visible("blue_beanie", "red_cap"), Cells());
        Assert.Equal("basics  ·  " + Cells().Length, Text("PackFilter/Label"));
        Do("click PrevPack");
        Assert.Matches(@"(?m)^LastSlot = Head$", File.ReadAllText(Game.ConfigFile(Plugin.GUID + ".cfg")));
        // The next time the menu is made, it opens on Head.
        Do("host");
        Do("leave");
        Do("click ActivateButton");
        Assert.Equal(Visible(hats), Cells());
    }

    [Fact]
    public void Job04_SearchAfterTypingPausesByNamePackOrId()
    {
        Game.Menu();
        Do("click Rail_Head");
        string[] hats = Cells();
        Do("type Browser/Input workwear");
        Assert.Equal(hats, Cells());
        Do("wait 0.2");
        Assert.Equal(Visible("arm_brace", "hard_hat", "shin_guard", "steel_toe", "wrist_light"), Cells());
        Do("type Browser/Input GREEN w");
        Do("wait 0.2");
        Assert.Equal(Visible("green_watch"), Cells());
        Do("type Browser/Input D_C");
        Do("wait 0.2");
        Assert.Equal(Visible("red_cap"), Cells());
        Do("type Browser/Input zzz");
        Do("wait 0.2");
        Assert.Empty(Cells());
        Assert.Equal("No cosmetics match \"zzz\".", Text("Browser/Scroll/Content/Label"));
    }

    [Fact]
    public void Job05_ClickWearsThenTakesOff()
    {
        Game.Menu();
        if (CosmeticRegistry.IsEquipped("red_cap")) Do("click Item_red_cap");
        int Heads() => int.TryParse(Text("Rail_Head/Label[1]"), out int n) ? n : 0;
        int before = Heads();
        Do("click Item_red_cap");
        Assert.True(Outlined("red_cap"));
        Assert.Equal(before + 1, Heads());
        Assert.Contains("red_cap", ModFile());
        Assert.Contains("red_cap", Preview().spawnedCosmeticsIds);
        Do("click Item_red_cap");
        Assert.False(Outlined("red_cap"));
        Assert.Equal(before, Heads());
        Assert.DoesNotContain("red_cap", ModFile());
        Assert.DoesNotContain("red_cap", Preview().spawnedCosmeticsIds);
    }

    [Fact]
    public void Job06_CurrentListsWornThenTakenOffBySlot()
    {
        Game.Menu();
        Do("click ClearAll");
        Do("click Item_red_cap");
        Do("click Item_tool_belt");
        Do("click Item_tool_belt");
        Do("click Wearing");
        Assert.Equal("red_cap", Cells()[0]);
        Assert.Contains("tool_belt", Cells());
        Assert.True(Outlined("red_cap"));
        Assert.False(Outlined("tool_belt"));
        Do("click Rail_Hip");
        Assert.Contains("tool_belt", Cells());
        Assert.All(Cells(), id => Assert.Equal(Slot.Hip, CosmeticCatalog.ById[id].Slot));
        Do("click ClearAll");
    }

    [Fact]
    public void Job07_FavoritesStarListAndFile()
    {
        Game.Menu();
        if (Store.Favorites.Contains("orange_vest")) Do("click Item_orange_vest/Fav");
        Do("click Item_orange_vest/Fav");
        Assert.Equal(Ui.Accent, Game.Host.Find("Item_orange_vest/Fav/Label").GetComponent<TMP_Text>().color);
        Assert.Contains("orange_vest", Lines("favorites.txt"));
        Do("click Rail_Favorites");
        Assert.Contains("orange_vest", Cells());
        // Kept in the file from the last session.
        Assert.Contains("steel_toe", Cells());
        Do("click Item_orange_vest/Fav");
        Assert.DoesNotContain("orange_vest", Cells());
        Assert.DoesNotContain("orange_vest", Lines("favorites.txt"));
    }

    [Fact]
    public void Job08_HideAndUnhide()
    {
        Game.Menu();
        Do("rightclick Item_knee_pad");
        Assert.DoesNotContain("knee_pad", Cells());
        Assert.Contains("knee_pad", Lines("hidden.txt"));
        Do("click Rail_LeftLeg");
        Assert.DoesNotContain("knee_pad", Cells());
        Do("type Browser/Input knee");
        Do("wait 0.2");
        Assert.DoesNotContain("knee_pad", Cells());
        Do("click Rail_Hidden");
        Assert.Contains("knee_pad", Cells());
        // In the Hidden view a click un-hides.
        Do("click Item_knee_pad");
        Assert.DoesNotContain("knee_pad", Lines("hidden.txt"));
        Assert.Equal(Store.Hidden.Count > 0, Game.Active("Rail_Hidden"));
        Do("click Rail_LeftLeg");
        Assert.Contains("knee_pad", Cells());
    }

    [Fact]
    public void Job09_ClearAllTakesEverythingOffAndLetsTheOutfitGo()
    {
        Game.Menu();
        Do("click ClearAll");
        Do("click Item_orange_vest");
        Do("click Item_tool_belt");
        OpenOutfits();
        Do("click SaveCurrent");
        string name = Plugin.ActiveOutfit.Value;
        Assert.Equal("Outfit: " + name, Text("Browser/Outfits/Label"));
        Do("click ClearAll");
        Assert.Empty(Worn());
        Assert.Empty(ModFile());
        Assert.Empty(Preview().spawnedCosmeticsIds);
        Assert.Contains("ActiveOutfit = ", File.ReadAllLines(Game.ConfigFile(Plugin.GUID + ".cfg")));
        Assert.Equal("Outfits", Text("Browser/Outfits/Label"));
        // The outfit keeps what it had.
        Assert.Equal(new[] { "orange_vest", "tool_belt" }, OutfitItems(name));
        // Undo puts it back on, active again.
        Do("click Undo");
        Assert.Equal(new[] { "orange_vest", "tool_belt" }, Worn());
        Assert.Equal(name, Plugin.ActiveOutfit.Value);
        Do("click ClearAll");
    }

    [Fact]
    public void Job10_UndoRedoButtonsAndKeysButNotWhileTyping()
    {
        Game.Menu();
        Do("click ClearAll");
        if (Store.Favorites.Contains("red_cap")) Do("click Item_red_cap/Fav");
        bool Dot() => Game.Host.Find("Item_red_cap/TintDot").GetComponent<Image>().enabled;
        Do("click Item_red_cap");
        Do("click Item_red_cap/Tint");
        Do("click Controls/Preset[3]");
        Do("click Done");
        Do("click Item_red_cap/Fav");
        Do("rightclick Item_blue_beanie");
        Assert.True(Dot());

        Do("click Undo");
        Assert.Contains("blue_beanie", Cells());
        Do("key ctrl+z");
        Assert.DoesNotContain("red_cap", Lines("favorites.txt"));
        Do("key ctrl+z");
        Assert.False(Dot());
        Assert.DoesNotContain(Lines("tints.txt"), l => l.StartsWith("red_cap|"));
        Do("key ctrl+z");
        Assert.Empty(Worn());

        Do("type Browser/Input x");
        Do("key ctrl+y");
        Assert.Empty(Worn());
        Do("click Rail_All");
        Do("key ctrl+y");
        Assert.Equal(new[] { "red_cap" }, Worn());
        Do("key ctrl+shift+z");
        Assert.True(Dot());
        Assert.Contains(Lines("tints.txt"), l => l.StartsWith("red_cap|0|120|"));
        Do("click Redo");
        Assert.Contains("red_cap", Lines("favorites.txt"));

        for (int i = 0; i < 3; i++) Do("click Undo");
        Assert.Empty(Worn());
        Assert.DoesNotContain("red_cap", Store.Favorites);
        Assert.False(Dot());
    }

    [Fact]
    public void Job11_OutfitsSaveFollowWearAndDelete()
    {
        Game.Menu();
        Do("click ClearAll");
        Do("click Item_red_cap");
        Do("click Item_orange_vest");
        OpenOutfits();
        Do("click SaveCurrent");
        string name = Plugin.ActiveOutfit.Value;
        Assert.Equal(new[] { "red_cap", "orange_vest" }, OutfitItems(name));
        // The active outfit follows later changes.
        Do("click Item_tool_belt");
        Assert.Equal(new[] { "red_cap", "orange_vest", "tool_belt" }, OutfitItems(name));

        // Wearing the outfit from the last session puts its items and its tint on the preview.
        OpenOutfits();
        Do($"click {Rows}[{Row("Seeded")}]/Cell[0]");
        Assert.Equal("Seeded", Plugin.ActiveOutfit.Value);
        Assert.Equal(new[] { "hard_hat", "bow_tie", "red_cap" }, Worn());
        CosmeticInstance bow = Preview().spawnedCosmetics.Single(c => c.cosmeticId == "bow_tie");
        Color.RGBToHSV(bow.GetComponentInChildren<Renderer>().sharedMaterial.GetColor("_BaseColor"), out float hue, out float sat, out _);
        Assert.Equal(200f / 360f, hue, 2);
        Assert.Equal(0.5f, sat, 2);

        OpenOutfits();
        Do($"click {Rows}[{Row(name)}]/Cell[0]");
        Assert.Equal(new[] { "red_cap", "orange_vest", "tool_belt" }, Worn());
        Assert.Equal("Outfit: " + name, Text("Browser/Outfits/Label"));
        OpenOutfits();
        Do($"click {Rows}[{Row(name)}]/Cell[3]");
        Assert.DoesNotContain("outfit|" + name + "|", Lines("outfits.txt"));
        Assert.Equal("", Plugin.ActiveOutfit.Value);
        Do("click ClearAll");
    }

    [Fact]
    public void TintParse_FiveFieldsClampsHueWrapInvariantNumbers()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // A culture with a decimal comma, as many players have.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.True(Tint.TryParse("cap|1|450.5|3|0.1", out string id, out Tint t));
            Assert.Equal(("cap", TintMode.Tint, 90.5f, 2f, 0.3f), (id, t.Mode, t.Hue, t.Saturation, t.Brightness));
            Assert.Equal("cap|1|90.5|2|0.3", t.Serialize("cap"));
            Assert.True(Tint.TryParse("cap|0|-30|-1|9", out _, out t));
            Assert.Equal((TintMode.HueShift, 330f, 0f, 1.7f), (t.Mode, t.Hue, t.Saturation, t.Brightness));
            foreach (string bad in new[] { "cap|0|0|1", "cap|0|0|1|1|1", "|0|0|1|1", "cap|x|0|1|1", "cap|0|12,5|1|1" })
                Assert.False(Tint.TryParse(bad, out _, out _), bad);
            // Hue 360 wraps to 0, and values a text round trip leaves near 1 still count as neutral.
            Assert.True(Tint.TryParse("cap|0|360|1.001|0.999", out _, out t));
            Assert.True(t.IsNone);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void OutfitsFile_BareIdsNeutralTintsStrayLinesAndPipesInNames()
    {
        Game.Menu();
        // Game.cs seeded the file before the plugin started.
        Outfit seeded = Store.Outfits.Single(o => o.Name == "Seeded");
        Assert.Equal(new[] { "hard_hat", "bow_tie", "red_cap" }, seeded.Items);
        Assert.Equal(new[] { "bow_tie" }, seeded.Tints.Keys);
        Assert.Null(seeded.Suit);
        Assert.DoesNotContain(Store.Outfits, o => o.Items.Contains("stray_cap"));

        // A name with '|' is saved with '/', so its header still reads as name and suit.
        OpenOutfits();
        Do("click SaveCurrent");
        int row = Row(Plugin.ActiveOutfit.Value);
        Do($"type {Rows}[{row}]/Cell[1]/Input Red|Blue");
        string[] lines = Lines("outfits.txt");
        Do($"click {Rows}[{row}]/Cell[3]");
        Assert.Contains("outfit|Red/Blue|", lines);
        Assert.Equal(new[] { "outfit|Seeded|", "item|hard_hat|0|0|1|1", "item|bow_tie|1|200|0.5|1.2", "item|red_cap|0|0|1|1" },
            lines.SkipWhile(l => l != "outfit|Seeded|").Take(4));
    }

    [Fact]
    public void History_KeepsSixtyStepsAndANewChangeClearsRedo()
    {
        Game.Menu();
        for (int i = 0; i < 62; i++) Do("click Item_knee_pad/Fav");
        for (int i = 0; i < 59; i++) Do("click Undo");
        Assert.True(Enabled("Browser/Undo"));
        Do("click Undo");
        Assert.False(Enabled("Browser/Undo"));
        Assert.True(Enabled("Browser/Redo"));
        Do("click Item_knee_pad/Fav");
        Assert.False(Enabled("Browser/Redo"));
        // 62 toggles, 60 undone, one more: one more click puts the star back as it was.
        Do("click Item_knee_pad/Fav");
    }

    [Fact]
    public void OutfitNames_StayUnique()
    {
        Game.Menu();
        OpenOutfits();
        for (int i = 0; i < 3; i++) Do("click SaveCurrent");
        int n = Store.Outfits.Count - 3;
        Assert.Equal(3, Store.Outfits.Skip(n).Select(o => o.Name).Distinct().Count());
        string[] Names() => Store.Outfits.Skip(n).Select(o => o.Name).ToArray();
        Do($"type {Rows}[{n + 1}]/Cell[1]/Input Work");
        Do($"type {Rows}[{n + 2}]/Cell[1]/Input \" Work \"");
        Do($"type {Rows}[{n}]/Cell[1]/Input Work");
        Assert.Equal(new[] { "Work (3)", "Work", "Work (2)" }, Names());
        // Keeping its own name adds nothing; a blank name keeps the old one.
        Do($"type {Rows}[{n + 1}]/Cell[1]/Input Work");
        Do($"type {Rows}[{n + 2}]/Cell[1]/Input \" \"");
        Assert.Equal(new[] { "Work (3)", "Work", "Work (2)" }, Names());
        Assert.Contains("outfit|Work (2)|", Lines("outfits.txt"));
        for (int i = 0; i < 3; i++) Do($"click {Rows}[{n}]/Cell[3]");
    }

    [Fact]
    public void PackCycle_SkipsPacksWithNothingInTheView()
    {
        Game.Menu();
        // Right arm has basics and workwear; party has nothing there.
        Do("click Rail_RightArm");
        foreach (string pack in new[] { "basics", "workwear", "All packs" })
        {
            Do("click NextPack");
            Assert.StartsWith(pack + "  · ", Text("PackFilter/Label"));
        }
        foreach (string pack in new[] { "workwear", "basics", "All packs" })
        {
            Do("click PrevPack");
            Assert.StartsWith(pack + "  · ", Text("PackFilter/Label"));
        }
        // With nothing in any pack the cycle stays on All packs.
        Do("type Browser/Input zzz");
        Do("wait 0.2");
        Do("click NextPack");
        Assert.Equal("All packs  ·  0", Text("PackFilter/Label"));
    }

    [Fact]
    public void Catalog_SlotsPacksAndTintable()
    {
        Game.Menu();
        Assert.Equal(new[] { "basics", "party", "workwear" }, CosmeticCatalog.Packs);
        var e = CosmeticCatalog.ById;
        Assert.Equal((Slot.RightArm, "basics", "Green Watch"), (e["green_watch"].Slot, e["green_watch"].Pack, e["green_watch"].Name));
        Assert.Equal(new[] { Slot.Head, Slot.Chest, Slot.Hip, Slot.RightArm, Slot.LeftLeg, Slot.RightLeg },
            new[] { "hard_hat", "bow_tie", "streamer_sash", "arm_brace", "knee_pad", "shin_guard" }.Select(id => e[id].Slot));
        Assert.True(e["party_hat"].Tintable);
        // A custom shader, and particles.
        Assert.False(e["glitter_crown"].Tintable);
        Assert.False(e["sparkle_aura"].Tintable);
    }
}
