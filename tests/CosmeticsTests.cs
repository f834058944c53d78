/*
 * Drives the cosmetics browser through Game.Do command strings (click, rightclick, type, wait,
 * key, host, leave), then checks the result in three places: the scene reached through Game.Host,
 * the plugin's and the game's text files, and the in-memory Store, CosmeticRegistry and Plugin
 * settings. The helpers turn what is on screen into plain arrays, so a test can compare ids in
 * order. State carries from one test to the next. Tests therefore first bring an item to a known
 * state, by taking it off or unstarring it, and end by clearing what they wore, saved or starred.
 * Outfit rows are reached by their index in Store.Outfits, through Rows and Row.
 */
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

// The cosmetics browser driven as a user would, then the rules it rests on.
public class CosmeticsTests
{
    /// <summary>
    /// Outfit rows are children of this path, picked as Rows[i] with i from Row; in these tests
    /// Cell[0] wears an outfit, Cell[1]/Input renames it and Cell[3] deletes it.
    /// </summary>
    internal const string Rows = "Browser/Outfits[1]/Scroll/Content/Outfit";

    // The ids of the cells the grid shows, in order.
    private static string[] Cells() => Game.Host.Find("Browser/Scroll/Content").Cast<Transform>()
        .Where(t => t.gameObject.activeSelf && t.name.StartsWith("Item_")).Select(t => t.name.Substring(5)).ToArray();

    /// <summary>
    /// Drops ids the user has hidden, since hidden items never reach the grid: with red_cap hidden,
    /// the five hats give the other four, so expectations hold whatever an earlier run hid.
    /// </summary>
    private static string[] Visible(params string[] ids) => ids.Where(id => !Store.Hidden.Contains(id)).ToArray();

    /// <summary>
    /// MoreCompany's selection file in the game folder; a worn id is expected to be listed there
    /// and to vanish when taken off.
    /// </summary>
    private static string[] ModFile() => File.ReadAllLines(Path.Combine(Game.Host.GameFolder, "morecompanycosmetics.txt"));

    /// <summary>
    /// ToArray takes a snapshot, so later clicks can't change an array that is already being
    /// compared.
    /// </summary>
    private static string[] Worn() => CosmeticRegistry.locallySelectedCosmetics.ToArray();

    /// <summary>
    /// The true argument lets the search reach inactive children too.
    /// </summary>
    private static CosmeticApplication Preview() =>
        Game.Host.Find("ObjectHolder/ScavengerModel").GetComponentInChildren<CosmeticApplication>(true);

    /// <summary>
    /// An enabled Outline on a cell is how the grid marks a worn item.
    /// </summary>
    private static bool Outlined(string id) => Game.Host.Find("Item_" + id).GetComponent<Outline>().enabled;

    /// <summary>
    /// Reads Button.interactable, which the history test uses to tell whether an undo or redo step
    /// is left.
    /// </summary>
    private static bool Enabled(string button) => Game.Host.Find(button).GetComponent<Button>().interactable;

    // The ids saved under an outfit's header in the outfits file.
    private static string[] OutfitItems(string name) => Game.Lines("outfits.txt").SkipWhile(l => l != "outfit|" + name + "|").Skip(1)
        .TakeWhile(l => l.StartsWith("item|")).Select(l => l.Split('|')[1]).ToArray();

    /// <summary>
    /// Clicks only when the panel is not active yet, so calling this while the rows are already
    /// open sends no click.
    /// </summary>
    private static void OpenOutfits()
    {
        if (!Game.Active("Browser/Outfits[1]")) Game.Do("click Browser/Outfits");
    }

    /// <summary>
    /// FindIndex gives -1 for a missing name; the index matches a row only because rows are
    /// expected in Store.Outfits order, so tests ask again after each save or delete instead of
    /// keeping an index.
    /// </summary>
    internal static int Row(string name) => Store.Outfits.FindIndex(o => o.Name == name);

    /// <summary>
    /// Covers start-up: both config entries are written, a postfix owned by Plugin.GUID sits on
    /// SpawnCosmeticGUI, and the load line reaches the start log.
    /// </summary>
    [Fact]
    public void PluginStartBindsConfigPatchesAndLogs()
    {
        Game.Menu();
        string cfg = File.ReadAllText(Game.ConfigFile(Plugin.GUID + ".cfg"));
        // (?m) makes ^ and $ match at each line; LastSlot needs a word after it, while
        // ActiveOutfit may be empty, so only its key is matched.
        Assert.Matches(@"(?m)^LastSlot = \w+$", cfg);
        Assert.Matches(@"(?m)^ActiveOutfit = ", cfg);
        Patches spawn = Harmony.GetPatchInfo(AccessTools.Method(typeof(CosmeticRegistry), nameof(CosmeticRegistry.SpawnCosmeticGUI)));
        Assert.Contains(Plugin.GUID, spawn.Postfixes.Select(p => p.owner));
        Assert.Contains("CosmeticsMenuPlus 1.0.0 loaded.", Game.StartLog);
    }

    [Fact]
    public void BrowserReplacesTheGridAndFallsBackWhenBuildingThrows()
    {
        Host h = Game.Menu();
        // The game's own cosmetics screen parts, which the browser hides and which must come back
        // when building fails.
        string[] own = { "CosmeticsHolder", "CosmeticsHolderBG", "Scrollbar", "EnableButton", "DisableCosmeticsText" };
        foreach (string part in own)
            Assert.False(h.Find("CosmeticsScreen/" + part).gameObject.activeSelf, part);
        foreach (string part in new[] { "Browse", "Wearing", "Input", "Rail_All", "Rail_RightLeg", "PackFilter", "Scroll", "Outfits", "Undo", "ClearAll" })
            Assert.True(Game.Active("Browser/" + part), part);
        Assert.True(Game.Active("PreviewPanel") && Game.Active("ResetView"));
        Assert.NotEmpty(Cells());
        // 1280x720 is smaller than the layout, so the screen is scaled down to fit.
        Assert.InRange(h.Find("CosmeticsScreen").localScale.x, 0.3f, 0.99f);

        // In game, a spawn while the round's unlockables are missing throws half-way through
        // Build (at the preview's suit): the mod's own grid must come back whole.
        Game.Do("host");
        StartOfRound round = StartOfRound.Instance;
        UnlockablesList suits = round.unlockablesList;
        // Nulling the list makes the build throw; finally puts it back, so later tests see a whole
        // round even if the spawn call fails.
        round.unlockablesList = null;
        // There is no catch here, so the test also expects SpawnCosmeticGUI to return without
        // throwing: the failure is handled inside the call.
        try { CosmeticRegistry.SpawnCosmeticGUI(false); }
        finally { round.unlockablesList = suits; }
        // Lets one host step pass before the screen is inspected.
        Game.Do("wait 0");
        Transform screen = CosmeticRegistry.cosmeticGUIGlobalScale.Find("CosmeticsScreen");
        foreach (string part in own)
            Assert.True(screen.Find(part).gameObject.activeSelf, part);
        // Neither the browser's root nor its preview may be left half-built under the screen.
        Assert.Null(screen.Find("CosmeticsMenuPlus"));
        Assert.Null(screen.Find("PreviewPanel"));
        Game.Do("leave");
    }

    [Fact]
    public void BrowseBySlotAndPackAndRememberTheSlot()
    {
        // The five Head cosmetics across all packs; NextPack then narrows them to the basics pack.
        string[] hats = { "blue_beanie", "glitter_crown", "hard_hat", "party_hat", "red_cap" };
        Game.Menu();
        Game.Do("click Rail_Head");
        Assert.Equal(Visible(hats), Cells());
        Game.Do("click NextPack");
        Assert.Equal(Visible("blue_beanie", "red_cap"), Cells());
        // The pack label reads the pack name, two spaces, a middle dot, two spaces, then the
        // number of cells shown.
        Assert.Equal("basics  ·  " + Cells().Length, Game.Text("PackFilter/Label"));
        Game.Do("click PrevPack");
        // The slot clicked is already in the config file while the menu is still open.
        Assert.Matches(@"(?m)^LastSlot = Head$", File.ReadAllText(Game.ConfigFile(Plugin.GUID + ".cfg")));
        // The next time the menu is made, it opens on Head.
        Game.Do("host");
        Game.Do("leave");
        Game.Do("click ActivateButton");
        Assert.Equal(Visible(hats), Cells());
    }

    [Fact]
    public void SearchAfterTypingPausesByNamePackOrId()
    {
        Game.Menu();
        Game.Do("click Rail_Head");
        string[] hats = Cells();
        // Typing alone changes nothing; the grid filters only after 0.2 seconds of waiting.
        Game.Do("type Browser/Input workwear");
        Assert.Equal(hats, Cells());
        Game.Do("wait 0.2");
        // "workwear" matches a pack name, and the hits come from every slot even though the Head
        // rail is selected.
        Assert.Equal(Visible("arm_brace", "hard_hat", "shin_guard", "steel_toe", "wrist_light"), Cells());
        // "GREEN w" finds Green Watch, so the match ignores case and spans the space.
        Game.Do("type Browser/Input GREEN w");
        Game.Do("wait 0.2");
        Assert.Equal(Visible("green_watch"), Cells());
        // "D_C" finds red_cap through its id, again ignoring case.
        Game.Do("type Browser/Input D_C");
        Game.Do("wait 0.2");
        Assert.Equal(Visible("red_cap"), Cells());
        Game.Do("type Browser/Input zzz");
        Game.Do("wait 0.2");
        Assert.Empty(Cells());
        // An empty result shows this message in the content's label instead of cells.
        Assert.Equal("No cosmetics match \"zzz\".", Game.Text("Browser/Scroll/Content/Label"));
    }

    [Fact]
    public void ClickWearsThenTakesOff()
    {
        Game.Menu();
        // Starts from the cap being off, whatever an earlier test left.
        if (CosmeticRegistry.IsEquipped("red_cap")) Game.Do("click Item_red_cap");
        // Reads the worn count beside the Head rail, taking 0 when the label is not a number.
        int Heads() => int.TryParse(Game.Text("Rail_Head/Label[1]"), out int n) ? n : 0;
        int before = Heads();
        Game.Do("click Item_red_cap");
        Assert.True(Outlined("red_cap"));
        Assert.Equal(before + 1, Heads());
        Assert.Contains("red_cap", ModFile());
        Assert.Contains("red_cap", Preview().spawnedCosmeticsIds);
        // The main menu's screen is fitted to half its size, and the preview's cosmetic with it.
        Assert.Equal(0.5f, Preview().spawnedCosmetics.Single(c => c.cosmeticId == "red_cap").transform.localScale.x, 2);
        Game.Do("click Item_red_cap");
        Assert.False(Outlined("red_cap"));
        Assert.Equal(before, Heads());
        Assert.DoesNotContain("red_cap", ModFile());
        Assert.DoesNotContain("red_cap", Preview().spawnedCosmeticsIds);
    }

    [Fact]
    public void CurrentListsWornThenTakenOffBySlot()
    {
        Game.Menu();
        // ClearAll first, so the Wearing view holds only this test's items.
        Game.Do("click ClearAll");
        Game.Do("click Item_red_cap");
        Game.Do("click Item_tool_belt");
        // The second click takes the belt off again.
        Game.Do("click Item_tool_belt");
        Game.Do("click Wearing");
        // The Wearing view lists the cap first and still lists the belt after it was taken off,
        // only without its outline.
        Assert.Equal("red_cap", Cells()[0]);
        Assert.Contains("tool_belt", Cells());
        Assert.True(Outlined("red_cap"));
        Assert.False(Outlined("tool_belt"));
        // A slot rail inside the Wearing view narrows it to that slot.
        Game.Do("click Rail_Hip");
        Assert.Contains("tool_belt", Cells());
        Assert.All(Cells(), id => Assert.Equal(Slot.Hip, CosmeticCatalog.ById[id].Slot));
        Game.Do("click ClearAll");
    }

    [Fact]
    public void FavoritesStarListAndFile()
    {
        Game.Menu();
        // Starts from the vest unstarred.
        if (Store.Favorites.Contains("orange_vest")) Game.Do("click Item_orange_vest/Fav");
        Game.Do("click Item_orange_vest/Fav");
        // A starred cell's star label takes Ui.Accent.
        Assert.Equal(Ui.Accent, Game.Host.Find("Item_orange_vest/Fav/Label").GetComponent<TMP_Text>().color);
        Assert.Contains("orange_vest", Game.Lines("favorites.txt"));
        Game.Do("click Rail_Favorites");
        Assert.Contains("orange_vest", Cells());
        // Kept in the file from the last session.
        Assert.Contains("steel_toe", Cells());
        Game.Do("click Item_orange_vest/Fav");
        Assert.DoesNotContain("orange_vest", Cells());
        Assert.DoesNotContain("orange_vest", Game.Lines("favorites.txt"));
        // Scrap stars share the file, but the rail counts only what its view lists.
        Game.Do("host", "quickmenu open", "click ScrapButton", "click Scrap_Candy/Fav", "click ExitButton", "click ActivateButton");
        Assert.Equal(Cells().Length.ToString(), Game.Text("Rail_Favorites/Label[1]"));
    }

    [Fact]
    public void HideAndUnhide()
    {
        Game.Menu();
        // A right-click hides the item.
        Game.Do("rightclick Item_knee_pad");
        Assert.DoesNotContain("knee_pad", Cells());
        Assert.Contains("knee_pad", Game.Lines("hidden.txt"));
        Game.Do("click Rail_LeftLeg");
        // A hidden item stays out of its slot rail and out of search results too.
        Assert.DoesNotContain("knee_pad", Cells());
        Game.Do("type Browser/Input knee");
        Game.Do("wait 0.2");
        Assert.DoesNotContain("knee_pad", Cells());
        Game.Do("click Rail_Hidden");
        Assert.Contains("knee_pad", Cells());
        // In the Hidden view a click un-hides.
        Game.Do("click Item_knee_pad");
        Assert.DoesNotContain("knee_pad", Game.Lines("hidden.txt"));
        // Rail_Hidden is shown only while something is still hidden.
        Assert.Equal(Store.Hidden.Count > 0, Game.Active("Rail_Hidden"));
        Game.Do("click Rail_LeftLeg");
        Assert.Contains("knee_pad", Cells());
    }

    [Fact]
    public void ClearAllTakesEverythingOffAndLetsTheOutfitGo()
    {
        Game.Menu();
        Game.Do("click ClearAll", "click Item_orange_vest", "click Item_tool_belt");
        OpenOutfits();
        Game.Do("click SaveCurrent");
        // SaveCurrent makes the new outfit active, so its name is read from the setting.
        string name = Plugin.ActiveOutfit.Value;
        Game.Do("click ClearAll");
        Assert.Empty(Worn());
        Assert.Empty(ModFile());
        Assert.Empty(Preview().spawnedCosmeticsIds);
        // Lines are compared whole, so this proves the setting was emptied, not merely present.
        Assert.Contains("ActiveOutfit = ", File.ReadAllLines(Game.ConfigFile(Plugin.GUID + ".cfg")));
        // With no outfit active the button's label falls back to plain "Outfits".
        Assert.Equal("Outfits", Game.Text("Browser/Outfits/Label"));
        // Undo puts it back on, active again.
        Game.Do("click Undo");
        Assert.Equal(new[] { "orange_vest", "tool_belt" }, Worn());
        Assert.Equal(name, Plugin.ActiveOutfit.Value);
        Game.Do("click ClearAll");
    }

    [Fact]
    public void UndoRedoButtonsAndKeysButNotWhileTyping()
    {
        Game.Menu();
        Game.Do("click ClearAll");
        if (Store.Favorites.Contains("red_cap")) Game.Do("click Item_red_cap/Fav");
        // The small dot on a cell shows that the item carries a tint.
        bool Dot() => Game.Host.Find("Item_red_cap/TintDot").GetComponent<Image>().enabled;
        // Four undo steps in order: wear the cap, tint it with the fourth preset, star it, hide
        // the beanie.
        Game.Do("click Item_red_cap", "click Item_red_cap/Tint", "click Controls/Preset[3]", "click Done",
            "click Item_red_cap/Fav", "rightclick Item_blue_beanie");
        Assert.True(Dot());

        // Each undo reverses the newest remaining step: first the hide, then the star, then the
        // tint, then the wearing.
        Game.Do("click Undo");
        Assert.Contains("blue_beanie", Cells());
        Game.Do("key ctrl+z");
        Assert.DoesNotContain("red_cap", Game.Lines("favorites.txt"));
        Game.Do("key ctrl+z");
        Assert.False(Dot());
        Assert.DoesNotContain(Game.Lines("tints.txt"), l => l.StartsWith("red_cap|"));
        Game.Do("key ctrl+z");
        Assert.Empty(Worn());

        // While the search box has focus ctrl+y redoes nothing; clicking a rail takes focus away
        // and the same key works.
        Game.Do("type Browser/Input x", "key ctrl+y");
        Assert.Empty(Worn());
        Game.Do("click Rail_All", "key ctrl+y");
        Assert.Equal(new[] { "red_cap" }, Worn());
        // ctrl+shift+z is redo as well and brings the tint back; mode 0 with hue 120 is the
        // preset's hue shift.
        Game.Do("key ctrl+shift+z");
        Assert.True(Dot());
        Assert.Contains(Game.Lines("tints.txt"), l => l.StartsWith("red_cap|0|120|"));
        Game.Do("click Redo");
        Assert.Contains("red_cap", Game.Lines("favorites.txt"));

        // A scrap star is no undo step, so an undo leaves it on.
        Game.Do("host", "quickmenu open", "click ScrapButton", "click \"Scrap_Toy cube/Fav\"", "click ExitButton",
            "click ActivateButton", "click Undo");
        // The undo passes over the scrap star and takes back the cap's star, the newest cosmetic
        // step.
        Assert.DoesNotContain("red_cap", Store.Favorites);
        Assert.Contains("scrap:Toy cube", Game.Lines("favorites.txt"));
    }

    [Fact]
    public void OutfitsSaveFollowWearAndDelete()
    {
        Game.Menu();
        Game.Do("click ClearAll", "click Item_red_cap", "click Item_orange_vest");
        OpenOutfits();
        Game.Do("click SaveCurrent");
        string name = Plugin.ActiveOutfit.Value;
        // Items are saved in the order they were put on.
        Assert.Equal(new[] { "red_cap", "orange_vest" }, OutfitItems(name));
        // The active outfit follows later changes, and deleting it lets it go.
        Game.Do("click Item_tool_belt");
        Assert.Equal(new[] { "red_cap", "orange_vest", "tool_belt" }, OutfitItems(name));
        OpenOutfits();
        Game.Do($"click {Rows}[{Row(name)}]/Cell[3]");
        Assert.DoesNotContain("outfit|" + name + "|", Game.Lines("outfits.txt"));
        // Deleting the active outfit empties the ActiveOutfit setting.
        Assert.Equal("", Plugin.ActiveOutfit.Value);

        // Wearing the outfit from the last session puts its items and its tint on the preview.
        OpenOutfits();
        Game.Do($"click {Rows}[{Row("Seeded")}]/Cell[0]");
        Assert.Equal("Outfit: Seeded", Game.Text("Browser/Outfits/Label"));
        Assert.Equal(new[] { "hard_hat", "bow_tie", "red_cap" }, Worn());
        CosmeticInstance bow = Preview().spawnedCosmetics.Single(c => c.cosmeticId == "bow_tie");
        // bow_tie's saved tint is mode 1, hue 200, saturation 0.5, so its _BaseColor must read
        // back as hue 200/360 ≈ 0.556 and saturation 0.5, to two decimals.
        Color.RGBToHSV(bow.GetComponentInChildren<Renderer>().sharedMaterial.GetColor("_BaseColor"), out float hue, out float sat, out _);
        Assert.Equal(200f / 360f, hue, 2);
        Assert.Equal(0.5f, sat, 2);
        Game.Do("click ClearAll");
    }

    [Fact]
    public void TintParse_FiveFieldsClampsHueWrapInvariantNumbers()
    {
        // Kept so finally can restore the player's culture.
        CultureInfo culture = CultureInfo.CurrentCulture;
        // A culture with a decimal comma, as many players have.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // The fields are id, mode, hue, saturation and brightness.
            Assert.True(Tint.TryParse("cap|1|450.5|3|0.1", out string id, out Tint t));
            // 450.5 wraps by 360 to 90.5, saturation 3 is clamped down to 2 and brightness 0.1 up
            // to 0.3; mode 1 is Tint.
            Assert.Equal(("cap", TintMode.Tint, 90.5f, 2f, 0.3f), (id, t.Mode, t.Hue, t.Saturation, t.Brightness));
            // Serialize writes a decimal point even under de-DE.
            Assert.Equal("cap|1|90.5|2|0.3", t.Serialize("cap"));
            Assert.True(Tint.TryParse("cap|0|-30|-1|9", out _, out t));
            // -30 wraps up to 330, saturation -1 clamps to 0 and brightness 9 down to 1.7; mode 0
            // is HueShift.
            Assert.Equal((TintMode.HueShift, 330f, 0f, 1.7f), (t.Mode, t.Hue, t.Saturation, t.Brightness));
            // Rejected: four fields, six fields, an empty id, a mode that is not a number, and a
            // decimal comma, which counts neither as a point nor as a thousands separator.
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
        // Bare items and neutral tints get no Tints entry, so only bow_tie has one; the empty suit
        // field gives a null Suit, and the stray_cap line ends up in no outfit.
        Assert.Equal(new[] { "hard_hat", "bow_tie", "red_cap" }, seeded.Items);
        Assert.Equal(new[] { "bow_tie" }, seeded.Tints.Keys);
        Assert.Null(seeded.Suit);
        Assert.DoesNotContain(Store.Outfits, o => o.Items.Contains("stray_cap"));

        // A name with '|' is saved with '/', so its header still reads as name and suit.
        OpenOutfits();
        Game.Do("click SaveCurrent");
        int row = Row(Plugin.ActiveOutfit.Value);
        Game.Do($"type {Rows}[{row}]/Cell[1]/Input Red|Blue");
        // The file is read before the row is deleted, so it still holds the renamed header.
        string[] lines = Game.Lines("outfits.txt");
        Game.Do($"click {Rows}[{row}]/Cell[3]");
        Assert.Contains("outfit|Red/Blue|", lines);
        // Every item is written with five fields, a neutral tint as 0|0|1|1, and the header ends
        // with an empty suit field.
        Assert.Equal(new[] { "outfit|Seeded|", "item|hard_hat|0|0|1|1", "item|bow_tie|1|200|0.5|1.2", "item|red_cap|0|0|1|1" },
            lines.SkipWhile(l => l != "outfit|Seeded|").Take(4));
    }

    [Fact]
    public void History_KeepsSixtyStepsAndANewChangeClearsRedo()
    {
        Game.Menu();
        // 62 toggles pass the 60-step cap, so the two oldest steps fall out of the history.
        for (int i = 0; i < 62; i++) Game.Do("click Item_knee_pad/Fav");
        // After 59 undos Undo is still enabled; after the 60th there is none left.
        for (int i = 0; i < 59; i++) Game.Do("click Undo");
        Assert.True(Enabled("Browser/Undo"));
        Game.Do("click Undo");
        Assert.False(Enabled("Browser/Undo"));
        Assert.True(Enabled("Browser/Redo"));
        // A new change made after undoing empties the redo list.
        Game.Do("click Item_knee_pad/Fav");
        Assert.False(Enabled("Browser/Redo"));
        // 62 toggles, 60 undone, one more: one more click puts the star back as it was.
        Game.Do("click Item_knee_pad/Fav");
    }

    [Fact]
    public void OutfitNames_StayUnique()
    {
        Game.Menu();
        OpenOutfits();
        // Three saves in a row must get three different default names.
        for (int i = 0; i < 3; i++) Game.Do("click SaveCurrent");
        int n = Store.Outfits.Count - 3;
        Assert.Equal(3, Store.Outfits.Skip(n).Select(o => o.Name).Distinct().Count());
        string[] Names() => Store.Outfits.Skip(n).Select(o => o.Name).ToArray();
        // Row n+1 takes "Work"; row n+2's " Work " is trimmed, clashes and becomes "Work (2)"; row
        // n then gets "Work (3)".
        Game.Do($"type {Rows}[{n + 1}]/Cell[1]/Input Work");
        Game.Do($"type {Rows}[{n + 2}]/Cell[1]/Input \" Work \"");
        Game.Do($"type {Rows}[{n}]/Cell[1]/Input Work");
        Assert.Equal(new[] { "Work (3)", "Work", "Work (2)" }, Names());
        // Keeping its own name adds nothing; a blank name keeps the old one.
        Game.Do($"type {Rows}[{n + 1}]/Cell[1]/Input Work");
        Game.Do($"type {Rows}[{n + 2}]/Cell[1]/Input \" \"");
        Assert.Equal(new[] { "Work (3)", "Work", "Work (2)" }, Names());
        // The outfits file is rewritten with the suffixed name.
        Assert.Contains("outfit|Work (2)|", Game.Lines("outfits.txt"));
        // Deleting row n three times removes all three, as the later rows move up after each
        // delete.
        for (int i = 0; i < 3; i++) Game.Do($"click {Rows}[{n}]/Cell[3]");
    }

    [Fact]
    public void PackCycle_SkipsPacksWithNothingInTheView()
    {
        Game.Menu();
        // Right arm has basics and workwear; party has nothing there.
        Game.Do("click Rail_RightArm");
        foreach (string pack in new[] { "basics", "workwear", "All packs" })
        {
            // Forward runs basics, workwear, then back to All packs, passing over party.
            Game.Do("click NextPack");
            Assert.StartsWith(pack + "  · ", Game.Text("PackFilter/Label"));
        }
        foreach (string pack in new[] { "workwear", "basics", "All packs" })
        {
            // Backward runs the same packs the other way round and ends on All packs.
            Game.Do("click PrevPack");
            Assert.StartsWith(pack + "  · ", Game.Text("PackFilter/Label"));
        }
        // With nothing in any pack the cycle stays on All packs.
        Game.Do("type Browser/Input zzz");
        Game.Do("wait 0.2");
        Game.Do("click NextPack");
        Assert.Equal("All packs  ·  0", Game.Text("PackFilter/Label"));
    }

    [Fact]
    public void Catalog_ReadableNamesAndTheWristOnTheRightArm()
    {
        Game.Menu();
        // green_watch is a RightArm item of the basics pack, shown as "Green Watch".
        CosmeticEntry e = CosmeticCatalog.ById["green_watch"];
        Assert.Equal((Slot.RightArm, "basics", "Green Watch"), (e.Slot, e.Pack, e.Name));
    }
}
