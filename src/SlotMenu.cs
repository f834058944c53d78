/*
 * Builds a cosmetics browser over an existing screen. It hides the screen's own controls and keeps
 * every piece of state in static fields, which Build resets before creating the widgets. Refresh
 * clears the grid and rebuilds it for the current mode, slot, pack and search. Each cell registers
 * a closure in itemRefreshers, and RefreshVisuals reruns those closures to restyle cells without
 * rebuilding them. Equipping, favoriting, hiding, suit and tint edits first push a snapshot for
 * undo and redo, then save, sync when in game and update the active outfit. The same screen can
 * switch to a scrap mode that switches spawnable items on and off, shows their meshes on a second
 * preview and takes thumbnails in a coroutine, while a tint editor temporarily covers the grid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using MoreCompany;
using MoreCompany.Behaviors;
using MoreCompany.Cosmetics;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace CosmeticsMenuPlus
{
    /// <summary>
    /// Replaces MoreCompany's cosmetic grid with a browser that shows one slot
    /// at a time, picked from a rail of buttons down the left. The same screen
    /// also hosts a scrap menu. The original parts are hidden, not removed.
    /// </summary>
    internal static class SlotMenu
    {
        /// <summary>
        /// Half of the 960 by 530 root rect made in Build (960 / 2 = 480, 530 / 2 = 265), so
        /// FitToScreen can compare them with the visible half extents.
        /// </summary>
        private const float DesignHalfWidth = 480f;
        private const float DesignHalfHeight = 265f;
        /// <summary>
        /// Shared by the cosmetics, suit and scrap grids: 5 cells of 86 with 4 gaps of 6 and 6 of
        /// padding on each side give 430 + 24 + 12 = 466, which fits the 468 grid width.
        /// </summary>
        private const int GridColumns = 5;

        /// <summary>
        /// Looked up by name under the screen. Build deactivates them and RestoreOriginal activates
        /// them again, and a name that isn't found is skipped by the null check.
        /// </summary>
        private static readonly string[] OriginalParts =
        {
            "CosmeticsHolderBG",
            "CosmeticsHolderBorder",
            "Scrollbar",
            "CosmeticsHolder",
            "EnableButton",
            "DisableButton",
            "DisableCosmeticsText",
        };

        // One button per slot, plus the All, Favorites and Hidden views.
        private static readonly Slot[] RailSlots =
        {
            Slot.All, Slot.Favorites, Slot.Head, Slot.Chest, Slot.Hip,
            Slot.RightArm, Slot.LeftLeg, Slot.RightLeg, Slot.Hidden,
        };

        // Local positions are measured from the middle of the screen. The
        // browser sits on the left and the model preview on the right.
        private static readonly Vector2 LeftPos = new Vector2(-160f, 0f);
        /// <summary>
        /// Sizes are in the screen's local units before FitToScreen scales the whole screen.
        /// </summary>
        private static readonly Vector2 LeftSize = new Vector2(620f, 510f);
        private static readonly Vector2 PreviewPos = new Vector2(315f, 0f);
        private static readonly Vector2 PreviewSize = new Vector2(310f, 510f);
        /// <summary>
        /// Grid placement inside the browser panel, to the right of the rail, which sits at x =
        /// -239.
        /// </summary>
        private static readonly Vector2 GridPos = new Vector2(66f, -19f);
        private static readonly Vector2 GridSize = new Vector2(468f, 370f);

        /// <summary>
        /// Filled by BuildRail and cleared in Build. RefreshVisuals restyles each row and writes
        /// its count, and ApplyModeChrome shows or hides the rows.
        /// </summary>
        private static readonly Dictionary<Slot, (Button row, TextMeshProUGUI count)> railButtons = new Dictionary<Slot, (Button row, TextMeshProUGUI count)>();
        /// <summary>
        /// One closure per cell built by the latest Refresh. The list is cleared together with the
        /// grid, so no closure points at a destroyed cell.
        /// </summary>
        private static readonly List<Action> itemRefreshers = new List<Action>();

        /// <summary>
        /// Rail selection; Build restores it from the saved config value.
        /// </summary>
        private static Slot slot = Slot.All;
        /// <summary>
        /// Trimmed search text. An empty string means no search, and every filter checks its
        /// Length.
        /// </summary>
        private static string query = "";
        /// <summary>
        /// Ids taken off while the menu exists, so the Current view can still list them and put
        /// them back on. Build does not clear it.
        /// </summary>
        private static readonly List<string> removedThisSession = new List<string>();
        /// <summary>
        /// Suit id last put on the preview model, with -1 for none; ApplySuitToPreview skips a call
        /// that would repeat it.
        /// </summary>
        private static int previewSuitId = -1;

        private static bool inGame;
        /// <summary>
        /// The second tab: Current in cosmetics mode and Off in scrap mode.
        /// </summary>
        private static bool wearingView;
        /// <summary>
        /// True while the grid shows suits instead of cosmetics.
        /// </summary>
        private static bool suitView;
        private static Transform screen;
        private static Transform holder;
        private static RectTransform left;
        private static RectTransform content;
        private static RectTransform popover;
        private static ScrollRect scroll;
        private static TextMeshProUGUI packLabel;
        private static GameObject packRow;
        private static TMP_InputField search;
        private static Button outfitButton;
        private static Button undoButton;
        private static Button redoButton;
        private static TextMeshProUGUI outfitLabel;
        private static Button browseTab;
        private static Button wearingTab;
        private static Button suitButton;

        /// <summary>
        /// Added to every cosmetic cell, where a right click toggles whether the item is hidden.
        /// </summary>
        private class RightClick : MonoBehaviour, IPointerClickHandler
        {
            public Action action;

            public void OnPointerClick(PointerEventData e)
            {
                Mouse mouse = Mouse.current;
                // With a mouse from the Input System present, only a right release with no left
                // release in the same frame counts; without one the event's own button decides.
                bool right = mouse != null ? mouse.rightButton.wasReleasedThisFrame && !mouse.leftButton.wasReleasedThisFrame : e.button == PointerEventData.InputButton.Right;
                if (right) action?.Invoke();
            }
        }

        /// <summary>
        /// Waits until typing pauses before rebuilding the grid.
        /// </summary>
        private class SearchDebounce : MonoBehaviour
        {
            /// <summary>
            /// Static so the static Queue and Cancel calls and the single component's Update share
            /// them.
            /// </summary>
            private static string pending;
            private static float applyAt;

            public static void Queue(string text)
            {
                pending = text;
                // Each keystroke pushes the deadline back: keys at 12.00 and 12.10 seconds apply
                // the text at about 12.25.
                applyAt = Time.unscaledTime + 0.15f;
            }

            public static void Cancel()
            {
                pending = null;
            }

            private void Update()
            {
                // Nothing queued yet, or typing has not paused long enough.
                if (pending == null || Time.unscaledTime < applyAt) return;
                string text = pending;
                pending = null;
                // Text that trims to the current query, such as an added trailing space, does not
                // rebuild the grid.
                if (text == query) return;
                query = text;
                // A search leaves the suit picker so the matching cosmetics are shown.
                if (query.Length > 0) suitView = false;
                Refresh();
            }
        }

        /// <summary>
        /// Rebuilds the view each time the menu is reopened and puts the worn
        /// suit back on the preview model.
        /// </summary>
        private class RefreshOnEnable : MonoBehaviour
        {
            private void OnEnable()
            {
                // The screen is still closed while Build runs, so the first opening rebuilds too,
                // in the mode picked before it opened (Refresh does nothing before the grid exists).
                Refresh();
                // ApplySuitToPreview returns early when this suit is already on the preview, so
                // reopening with the same suit costs nothing.
                if (inGame) ApplySuitToPreview(LocalPlayer()?.currentSuitID ?? -1);
            }
        }

        /// <summary>
        /// One undo/redo step: the worn cosmetics with their tints, the suit,
        /// favorites, hidden items and the active outfit.
        /// </summary>
        private class HistoryState
        {
            /// <summary>
            /// A copy taken by Capture, so later changes to the live lists do not alter a stored
            /// step.
            /// </summary>
            public List<string> Worn;
            public Dictionary<string, Tint> Tints;
            /// <summary>
            /// -1 outside a game, and Restore then leaves the suit alone.
            /// </summary>
            public int Suit;
            public HashSet<string> Favorites;
            public HashSet<string> Hidden;
            public string ActiveOutfit;
        }

        /// <summary>
        /// When a 61st step is pushed, the oldest is dropped from the front.
        /// </summary>
        private const int HistoryLimit = 60;
        private static readonly List<HistoryState> undoStack = new List<HistoryState>();
        private static readonly List<HistoryState> redoStack = new List<HistoryState>();
        /// <summary>
        /// Set during Restore, so that the calls Restore makes, such as WearSuit, do not push new
        /// steps onto the stack being undone.
        /// </summary>
        private static bool restoring;

        /// <summary>
        /// Ctrl+Z undoes, Ctrl+Y or Ctrl+Shift+Z redoes, unless a text field
        /// has the focus.
        /// </summary>
        private class HistoryKeys : MonoBehaviour
        {
            private void Update()
            {
                Keyboard keyboard = Keyboard.current;
                // Scrap changes are not recorded, so the shortcuts do nothing in scrap mode.
                if (keyboard == null || !keyboard.ctrlKey.isPressed || scrapMode) return;
                if (search != null && search.isFocused) return;

                // Editing a name is normal typing, not a step to undo.
                GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                if (selected != null && selected.GetComponent<TMP_InputField>() != null) return;

                // Shift turns Ctrl+Z into redo; without Shift it undoes.
                if (keyboard.zKey.wasPressedThisFrame) { if (keyboard.shiftKey.isPressed) Redo(); else Undo(); }
                else if (keyboard.yKey.wasPressedThisFrame) Redo();
            }
        }

        private enum ScrapFilter
        {
            All, Favorites, OneHanded, TwoHanded, Metal, Heavy, Valuable,
        }

        /// <summary>
        /// Rail order from top to bottom. The labels match the thresholds used in InScrapFilter: 30
        /// lb for Heavy and an average value of 80 for Valuable.
        /// </summary>
        private static readonly (ScrapFilter, string)[] ScrapRail =
        {
            (ScrapFilter.All, "All"),
            (ScrapFilter.Favorites, "Favorites"),
            (ScrapFilter.OneHanded, "One-handed"),
            (ScrapFilter.TwoHanded, "Two-handed"),
            (ScrapFilter.Metal, "Metal"),
            (ScrapFilter.Heavy, "Heavy 30lb+"),
            (ScrapFilter.Valuable, "Worth 80+"),
        };

        private static readonly Dictionary<ScrapFilter, (Button row, TextMeshProUGUI count)> scrapRailButtons =
            new Dictionary<ScrapFilter, (Button row, TextMeshProUGUI count)>();
        /// <summary>
        /// Not reset by Build, so the scrap filter survives a rebuild within the same session.
        /// </summary>
        private static ScrapFilter scrapFilter = ScrapFilter.All;

        /// <summary>
        /// Layers and names of the parts of an item prefab that are not the
        /// item itself, such as scan nodes, triggers and colliders.
        /// </summary>
        private static readonly string[] HelperLayers = { "ScanNode", "Triggers", "InteractableObject", "Ignore Raycast" };
        /// <summary>
        /// Compared in lower case as substrings of each object name from the renderer up to the
        /// prefab root.
        /// </summary>
        private static readonly string[] HelperNames = { "scannode", "scan node", "trigger", "collider", "hitbox", "bounds" };
        private static bool scrapMode;
        /// <summary>
        /// Null means all sources, like a null pack in cosmetics mode.
        /// </summary>
        private static string scrapSource;
        /// <summary>
        /// The item shown on the scrap preview and outlined in the grid.
        /// </summary>
        private static ScrapEntry selectedScrap;

        private static GameObject scrapBar;
        private static Button clearButton;
        private static Transform scrapHolder;
        private static Transform scrapSpin;
        private static PreviewControls scrapPreview;
        private static TextMeshProUGUI scrapInfo;
        private static GameObject scrapButton;
        private static GameObject activateButton;

        private static ThumbnailRunner runner;
        /// <summary>
        /// True while a thumbnail run is going. It blocks Redo pictures and a second run, and stops
        /// ShowScrapModel from replacing the model being photographed.
        /// </summary>
        private static bool generating;

        /// <summary>
        /// Runs the thumbnail coroutine. When it is disabled the run has stopped.
        /// </summary>
        private class ThumbnailRunner : MonoBehaviour
        {
            /// <summary>
            /// Clearing the flag here lets StartThumbnails begin a new run after the screen opens
            /// again.
            /// </summary>
            private void OnDisable() { generating = false; }
        }

        public static void Build(Transform globalScale, bool isInGame)
        {
            // Kept for suit handling: suits, the suit button and suit names apply only in a game.
            inGame = isInGame;
            screen = globalScale.Find("CosmeticsScreen");
            holder = screen.Find("ObjectHolder");

            // Takes the font of the first text in the hierarchy that has one, inactive objects
            // included, so new labels match the game's text.
            Ui.Font = globalScale.GetComponentsInChildren<TMP_Text>(true).Select(t => t.font).FirstOrDefault(f => f != null);
            // Stored favorites, hidden items and outfits are read before the catalog is built, and
            // the views filter against them.
            Store.Load();
            CosmeticCatalog.Refresh();
            // Per-build state is reset here. Undo and redo stacks, removedThisSession, the pack
            // filter and the scrap filter are static and carried over.
            railButtons.Clear();
            itemRefreshers.Clear();
            previewSuitId = -1;
            query = "";
            popover = null;
            suitView = false;
            scrapMode = false;
            selectedScrap = null;
            // Falls back to All when the saved text does not parse as a Slot or names a slot that
            // has no rail button.
            if (!Enum.TryParse(Plugin.LastSlot.Value, out slot) || Array.IndexOf(RailSlots, slot) < 0) slot = Slot.All;

            // Deactivated rather than destroyed so RestoreOriginal can bring them back.
            foreach (string name in OriginalParts) screen.Find(name)?.gameObject.SetActive(false);

            // The model on this screen shows the worn cosmetics only while
            // syncing is on.
            if (!MainClass.cosmeticsSyncOther.Value)
            {
                MainClass.cosmeticsSyncOther.Value = true;
                MainClass.StaticConfig.Save();
            }

            DisplayScale.Capture(holder.Find("ScavengerModel"));
            // Scales the whole screen once, before the menu's children are made under it.
            FitToScreen();

            // Centred on the screen. Its size matches the DesignHalfWidth and DesignHalfHeight
            // used by FitToScreen.
            RectTransform root = Ui.Rect("CosmeticsMenuPlus", screen, Vector2.zero, new Vector2(960f, 530f));
            // These behaviours live on the menu root, so their OnEnable and Update run only while
            // the menu is shown.
            root.gameObject.AddComponent<RefreshOnEnable>();
            root.gameObject.AddComponent<HistoryKeys>();
            root.gameObject.AddComponent<SearchDebounce>();
            left = Ui.Rect("Browser", root, LeftPos, LeftSize);
            Ui.Image(left, Ui.Panel);

            // Order matters: these create the controls that Refresh and ApplyModeChrome touch,
            // SetupPreview creates PreviewPanel, which SetupScrapPreview finds by name, and
            // BuildScrapRail creates the thumbnail runner.
            BuildTabs();
            BuildRail();
            BuildGridArea();
            BuildBottomBar();
            BuildTintEditor(left);
            SetupPreview(root);
            BuildScrapRail();
            SetupScrapPreview();
            // Adds CornerButtons by finding the root by name, so the root must already exist.
            BuildScrapButton(globalScale);

            // Fills the grid once while the screen is still closed.
            Refresh();
            Tints.ReapplyLocal();
        }

        /// <summary>
        /// Scales the screen down when the visible area is smaller than the
        /// layout it was designed for.
        /// </summary>
        private static void FitToScreen()
        {
            RectTransform rt = (RectTransform)screen;
            // A screen-space overlay canvas needs a null camera for the RectTransformUtility
            // conversions below.
            Canvas canvas = screen.GetComponentInParent<Canvas>(true);
            Camera camera = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.rootCanvas.worldCamera : null;

            // The bottom-left and top-right corners of the window are converted into the screen's
            // local space; if either conversion fails, the scale is left unchanged.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, Vector2.zero, camera, out Vector2 bl)) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, new Vector2(Screen.width, Screen.height), camera, out Vector2 tr)) return;

            // The visible area as half extents in local units, the same measure as the design
            // constants.
            float halfW = (tr.x - bl.x) / 2f;
            float halfH = (tr.y - bl.y) / 2f;

            // Keeps a margin of 10 units at the sides and 5 at the top and bottom. Example: half
            // extents of 400 by 300 give min(1, 390 / 480 = 0.8125, 295 / 265 ≈ 1.11) = 0.8125.
            float fit = Mathf.Min(1f, (halfW - 10f) / DesignHalfWidth, (halfH - 5f) / DesignHalfHeight);
            // Fits at or below 0.2 are ignored, and fits within 0.1% of 1 leave the scale alone;
            // the fit multiplies the existing scale.
            if (fit > 0.2f && fit < 0.999f) screen.localScale *= fit;
        }

        public static void RestoreOriginal(Transform globalScale)
        {
            Transform screen = globalScale.Find("CosmeticsScreen");
            if (screen == null) return;
            // Brings back what Build deactivated.
            foreach (string name in OriginalParts) screen.Find(name)?.gameObject.SetActive(true);
            // These objects are made under the screen, the preview panel, the scrap holder and the
            // scrap info label outside the menu root, so each has to be destroyed here.
            foreach (string extra in new[] { "CosmeticsMenuPlus", "PreviewPanel", "ScrapHolder", "Label" })
            {
                Transform t = screen.Find(extra);
                if (t != null) UnityEngine.Object.Destroy(t.gameObject);
            }
            // The scrap button is a copy of the mod's button beside the screen.
            Transform copy = globalScale.Find("ScrapButton");
            if (copy != null) UnityEngine.Object.Destroy(copy.gameObject);
        }

        private static void BuildTabs()
        {
            browseTab = Ui.MakeButton(left, "Browse", new Vector2(-248f, 225f), new Vector2(104f, 32f), "Browse", () => SetView(false), 15f);
            wearingTab = Ui.MakeButton(left, "Wearing", new Vector2(-138f, 225f), new Vector2(104f, 32f), "Current", () => SetView(true), 15f);
            search = Ui.InputField(left, new Vector2(111f, 225f), new Vector2(378f, 32f), "Search cosmetics", 15f);
            // Only queues the trimmed text; SearchDebounce.Update applies it once typing pauses.
            search.onValueChanged.AddListener(v => SearchDebounce.Queue(v.Trim()));
        }

        private static void BuildRail()
        {
            // Buttons start at y = 185 and step down 38, with 46 after Favorites and after
            // RightLeg to leave gaps before the slot group and before Hidden: All at 185,
            // Favorites at 147, Head at 101.
            float y = 185f;
            foreach (Slot s in RailSlots)
            {
                // The label is passed as null and added below as a separate left-aligned label
                // beside a right-aligned count.
                Button b = Ui.MakeButton(left, "Rail_" + s, new Vector2(-239f, y), new Vector2(122f, 32f), null, () => SelectSlot(s));
                Ui.Label(b.transform, CosmeticCatalog.SlotLabel(s), 14f, Ui.Text, TextAlignmentOptions.Left,
                    new Vector2(-12f, 0f), new Vector2(90f, 30f));
                TextMeshProUGUI count = Ui.Label(b.transform, "", 13f, Ui.TextMuted, TextAlignmentOptions.Right,
                    new Vector2(44f, 0f), new Vector2(26f, 30f));
                railButtons[s] = (b, count);
                // The gap follows the current button, so the extra space appears below Favorites
                // and below RightLeg.
                y -= (s == Slot.Favorites || s == Slot.RightLeg) ? 46f : 38f;
            }
        }

        private static void BuildGridArea()
        {
            // Same height as the first rail button. In scrap mode the same arrows cycle sources
            // instead of packs.
            packRow = Ui.Rect("PackFilter", left, new Vector2(GridPos.x, 185f), new Vector2(GridSize.x, 32f)).gameObject;
            Ui.MakeButton(packRow.transform, "PrevPack", new Vector2(-218f, 0f), new Vector2(32f, 32f), "<", () => CyclePack(-1), 16f);
            Ui.MakeButton(packRow.transform, "NextPack", new Vector2(218f, 0f), new Vector2(32f, 32f), ">", () => CyclePack(1), 16f);
            packLabel = Ui.Label(packRow.transform, "", 14f, Ui.Text, TextAlignmentOptions.Center,
                Vector2.zero, new Vector2(390f, 30f));

            // Every grid, suit list and empty note is built into this content rect.
            content = Ui.ScrollView(left, GridPos, GridSize, out scroll);
        }

        private static void BuildBottomBar()
        {
            // The button text is null here, so the label below shows the active outfit's name.
            outfitButton = Ui.MakeButton(left, "Outfits", new Vector2(-215f, -228f), new Vector2(170f, 30f), null, ToggleOutfitManager, 18f);
            outfitLabel = Ui.Label(outfitButton.transform, "", 13f, Ui.Text, TextAlignmentOptions.Center);

            undoButton = Ui.MakeButton(left, "Undo", new Vector2(-92f, -228f), new Vector2(60f, 30f), "Undo", Undo, 12f);
            redoButton = Ui.MakeButton(left, "Redo", new Vector2(-26f, -228f), new Vector2(60f, 30f), "Redo", Redo, 12f);

            clearButton = Ui.MakeButton(left, "ClearAll", new Vector2(270f, -228f), new Vector2(60f, 30f), "Clear", ClearAll, 12f);

            // Undo and redo start disabled unless the static stacks already hold steps from an
            // earlier build.
            UpdateHistoryButtons();
        }

        private static PreviewControls preview;
        private static string pack;

        private static void SetupPreview(RectTransform root)
        {
            Transform model = holder.Find("ScavengerModel");

            // Background of the model preview.
            RectTransform panel = Ui.Rect("PreviewPanel", screen, PreviewPos, PreviewSize);
            Ui.Image(panel, new Color(0.05f, 0.03f, 0.02f, 0.6f), false);
            // Taking the holder's sibling index moves the holder one place later, so the model
            // draws over the panel.
            panel.SetSiblingIndex(holder.GetSiblingIndex());
            // Centre the model on the preview panel.
            // Only x and y move. The holder's z is kept.
            holder.localPosition = new Vector3(PreviewPos.x, 0f, holder.localPosition.z);

            // Picks the preview that matches the mode at click time, since both previews share the
            // panel.
            Ui.MakeButton(root, "ResetView", new Vector2(PreviewPos.x + 95f, -228f), new Vector2(100f, 30f), "Reset view", () => (scrapMode ? scrapPreview : preview)?.ResetView(), 12f);
            suitButton = Ui.MakeButton(root, "ChangeSuit", new Vector2(PreviewPos.x - 23f, -228f), new Vector2(120f, 30f), "Change suit", ToggleSuitPicker, 12f);
            // Suits exist only in a game.
            suitButton.gameObject.SetActive(inGame);

            // Move the close button into the corner of the preview panel.
            RectTransform exit = screen.Find("ExitButton") as RectTransform;
            if (exit != null)
            {
                // Shrunk and moved to the panel's top right corner; SetAsLastSibling draws it over
                // the new panels.
                exit.anchoredPosition = new Vector2(PreviewPos.x + 133f, 232f);
                exit.localScale = Vector3.one * 0.28f;
                exit.SetAsLastSibling();
            }

            // Without a model no preview controls are made, and the code that uses preview checks
            // it for null.
            if (model == null) return;
            Transform spinArea = screen.Find("SpinAreaButton");
            // Spins the object the existing dragger already spun, if there is one, and turns that
            // dragger's area off so only the panel takes drag input.
            SpinDragger drag = spinArea != null ? spinArea.GetComponent<SpinDragger>() : null;
            Transform target = drag != null && drag.target != null ? drag.target.transform : model;
            if (spinArea != null) spinArea.gameObject.SetActive(false);

            // Input over the panel turns spinTarget and moves the holder within the screen's
            // space.
            preview = panel.gameObject.AddComponent<PreviewControls>();
            preview.spinTarget = target;
            preview.holder = holder;
            preview.space = (RectTransform)screen;
            preview.area = panel;
            preview.Init();

            // Shows the suit the local player wears when the menu is built in game.
            if (inGame) ApplySuitToPreview(LocalPlayer()?.currentSuitID ?? -1);
        }

        private static void SetView(bool wearing)
        {
            wearingView = wearing;
            // Switching tabs always leaves the suit picker.
            suitView = false;
            Refresh();
        }

        private static void SelectSlot(Slot s)
        {
            slot = s;
            suitView = false;
            // Saved so the next Build opens on this slot.
            Plugin.LastSlot.Value = s.ToString();
            // A queued search would otherwise land after the slot change and replace it; the field
            // is cleared without firing onValueChanged.
            SearchDebounce.Cancel();
            if (query.Length > 0 || search.text.Length > 0) search.SetTextWithoutNotify(query = "");
            Refresh();
        }

        private static void CyclePack(int dir)
        {
            // The same arrows cycle sources in scrap mode.
            if (scrapMode) { CycleScrapSource(dir); return; }
            List<string> packs = CosmeticCatalog.Packs;
            if (packs.Count == 0) return;
            // Null (all packs) is position -1 in a ring of packs.Count + 1 positions. A pack no
            // longer in the list gives -1 from IndexOf and is treated as all.
            int i = pack == null ? -1 : packs.IndexOf(pack);
            // Skips packs with nothing for the current view. Null always breaks the loop, so it
            // stops on all packs at the latest; example: packs A, B, C at B, forward, with C
            // empty: C is skipped and the filter becomes all packs.
            for (int tried = 0; tried <= packs.Count; tried++)
            {
                i += dir;
                if (i >= packs.Count) i = -1;
                if (i < -1) i = packs.Count - 1;
                pack = i < 0 ? null : packs[i];
                // ItemsForView reads the static pack, so pack is set before the check.
                if (pack == null || ItemsForView().Count > 0) break;
            }
            Refresh();
        }

        // ---------------------------------------------------------------------
        // Equipping.
        // ---------------------------------------------------------------------

        private static void Toggle(string id)
        {
            // The snapshot is taken before the change so undo returns to it.
            PushHistory();
            CosmeticRegistry.ToggleCosmetic(id);
            AfterEquipChange();

            // Keeps removedThisSession in step with what is worn.
            if (CosmeticRegistry.IsEquipped(id)) removedThisSession.Remove(id);
            else if (!removedThisSession.Contains(id)) removedThisSession.Add(id);

            AutoSaveOutfit();
            // Only restyles cells, so an item taken off in the Current view stays listed and can
            // be put back on.
            RefreshVisuals();
        }

        private static void ToggleFavorite(string id)
        {
            PushHistory();
            Store.ToggleFavorite(id);
            // The Favorites view rebuilds because the item may join or leave the list; other views
            // only restyle the star.
            if (slot == Slot.Favorites) Refresh();
            else RefreshVisuals();
        }

        private static void ToggleHidden(string id)
        {
            PushHistory();
            Store.SetHidden(id, !Store.Hidden.Contains(id));
            // Unhiding the last hidden item removes the Hidden row, so the view falls back to All.
            if (slot == Slot.Hidden && Store.Hidden.Count == 0) slot = Slot.All;
            Refresh();
        }

        private static void ClearAll()
        {
            PushHistory();
            // Clearing the active outfit keeps later autosaves from writing the empty selection
            // into it.
            SetActiveOutfit(null);
            // Everything comes off; the Current view still lists what was removed.
            foreach (string id in CosmeticRegistry.locallySelectedCosmetics)
            {
                if (!removedThisSession.Contains(id)) removedThisSession.Add(id);
            }
            // The ids were copied to removedThisSession first, so the Current view can still offer
            // them.
            CosmeticRegistry.locallySelectedCosmetics.Clear();
            AfterEquipChange();
            SyncIfInGame();
            Refresh();
        }

        /// <summary>
        /// Saves the selection and rebuilds the cosmetics on the display model.
        /// </summary>
        private static void AfterEquipChange()
        {
            MainClass.WriteCosmeticsToFile();
            CosmeticRegistry.UpdateCosmeticsOnDisplayGuy(true);
        }

        private static void SyncIfInGame()
        {
            // Sends only when a round exists with a local player.
            if (StartOfRound.Instance != null && StartOfRound.Instance.localPlayerController != null)
                CosmeticSyncPatch.SyncCosmeticsToOtherClients(null, false, false);
        }

        // ---------------------------------------------------------------------
        // Building the view. It is rebuilt from scratch on every change.
        // ---------------------------------------------------------------------

        internal static void Refresh()
        {
            if (content == null) return;
            // The tint editor and any popover sit over the grid, so both are closed before it is
            // rebuilt; closing the editor also flushes pending tint edits.
            HideTintIfOpen();
            ClosePopover();
            // The catalog is read again on every rebuild.
            CosmeticCatalog.Refresh();
            // Refreshers and cells are cleared together, so no closure outlives its cell.
            itemRefreshers.Clear();
            Ui.Clear(content);
            // A Hidden slot with nothing left in it would show an empty view, so it falls back to
            // All.
            if (slot == Slot.Hidden && Store.Hidden.Count == 0) slot = Slot.All;
            // Sets which controls are active for the mode before the grid is built.
            ApplyModeChrome();

            if (scrapMode)
            {
                // The pack row stays visible in scrap mode, where it cycles sources.
                packRow.SetActive(true);
                BuildScrapView();
                scroll.verticalNormalizedPosition = 1f;
                RefreshVisuals();
                return;
            }

            // The suit picker has no pack filter.
            packRow.SetActive(!suitView);
            suitButton.GetComponentInChildren<TextMeshProUGUI>().text = suitView ? "Back" : "Change suit";

            if (suitView)
            {
                BuildSuits();
            }
            else
            {
                List<CosmeticEntry> items = ItemsForView();
                if (items.Count == 0) EmptyNote(EmptyText());
                else BuildGrid(items);
                // For example "All packs  ·  12", with the number counting the items listed.
                packLabel.text = (pack ?? "All packs") + "  ·  " + items.Count;
            }

            // Every rebuild scrolls back to the top.
            scroll.verticalNormalizedPosition = 1f;
            UpdateOutfitButton();
            RefreshVisuals();
        }

        private static string EmptyText()
        {
            // A search takes priority over every other message.
            if (query.Length > 0) return "No cosmetics match \"" + query + "\".";
            if (wearingView)
            {
                return slot == Slot.All ? "You're not wearing anything yet. Pick some in Browse." : "Nothing on this slot.";
            }
            return slot == Slot.Favorites ? "No favorites yet. Click the * on any cosmetic." : "No cosmetics here for this pack.";
        }

        private static bool InSlot(CosmeticEntry e, Slot s)
        {
            switch (s)
            {
                // Hidden items are left out of every view except Hidden itself.
                case Slot.All: return !Store.Hidden.Contains(e.Id);
                case Slot.Favorites: return Store.Favorites.Contains(e.Id) && !Store.Hidden.Contains(e.Id);
                case Slot.Hidden: return Store.Hidden.Contains(e.Id);
                default: return e.Slot == s && !Store.Hidden.Contains(e.Id);
            }
        }

        private static bool WornInSlot(CosmeticEntry e, Slot s)
        {
            switch (s)
            {
                // In the Current view hidden items still show, because they are worn or were
                // removed this session.
                case Slot.All: return true;
                case Slot.Favorites: return Store.Favorites.Contains(e.Id);
                case Slot.Hidden: return Store.Hidden.Contains(e.Id);
                default: return e.Slot == s;
            }
        }

        private static List<CosmeticEntry> ItemsForView()
        {
            IEnumerable<CosmeticEntry> src;
            if (wearingView)
            {
                // Worn ids come first, then ones removed this session; Distinct keeps first
                // occurrences, so worn [a, b] and removed [c, a] list a, b, c. Ids not in the
                // catalog are dropped.
                src = CosmeticRegistry.locallySelectedCosmetics.Concat(removedThisSession).Distinct()
                    .Where(CosmeticCatalog.ById.ContainsKey).Select(id => CosmeticCatalog.ById[id])
                    .Where(e => WornInSlot(e, slot));
            }
            else
            {
                // Searching looks across everything that isn't hidden, not
                // only the open slot.
                src = CosmeticCatalog.Entries.Where(e =>
                    query.Length > 0 ? !Store.Hidden.Contains(e.Id) : InSlot(e, slot));
            }
            // A case-insensitive substring match on name, pack or id.
            if (query.Length > 0)
            {
                string q = query.ToLowerInvariant();
                src = src.Where(e => e.Name.ToLowerInvariant().Contains(q)
                    || e.Pack.ToLowerInvariant().Contains(q)
                    || e.Id.ToLowerInvariant().Contains(q));
            }
            // The pack filter applies after the slot and search filters.
            if (pack != null) src = src.Where(e => e.Pack == pack);
            return src.ToList();
        }

        /// <summary>
        /// Updates everything that changes while the menu is open, without
        /// rebuilding any buttons.
        /// </summary>
        private static void RefreshVisuals()
        {
            // Runs before the scrap check so scrap cells are restyled too.
            foreach (Action action in itemRefreshers) action();
            if (scrapMode) { RefreshScrapVisuals(); return; }

            List<string> worn = CosmeticRegistry.locallySelectedCosmetics;
            // Browse is highlighted unless the Current tab or the suit picker is showing.
            Ui.SetIdleColor(browseTab, wearingView || suitView ? Ui.Button : Ui.AccentDim);
            Ui.SetIdleColor(wearingTab, wearingView && !suitView ? Ui.AccentDim : Ui.Button);

            foreach (KeyValuePair<Slot, (Button row, TextMeshProUGUI count)> pair in railButtons)
            {
                Slot s = pair.Key;
                // No rail row is highlighted while searching or in the suit picker, because
                // neither is limited to one slot.
                Ui.SetIdleColor(pair.Value.row, s == slot && query.Length == 0 && !suitView ? Ui.AccentDim : Ui.Button);

                int count;
                switch (s)
                {
                    // All counts every worn id, including ones missing from the catalog.
                    case Slot.All: count = worn.Count; break;
                    // Scrap stars share the favorites file, so only catalog cosmetics are counted.
                    case Slot.Favorites: count = Store.Favorites.Count(CosmeticCatalog.ById.ContainsKey); break;
                        // Only shown while something is hidden.
                    case Slot.Hidden: count = Store.Hidden.Count; pair.Value.row.gameObject.SetActive(count > 0); break;
                    // The worn items that are in the catalog and belong to this slot.
                    default: count = worn.Count(id => CosmeticCatalog.ById.TryGetValue(id, out CosmeticEntry en) && en.Slot == s); break;
                }
                // Zero shows as blank rather than 0.
                pair.Value.count.text = count > 0 ? count.ToString() : "";
            }
        }

        private static void BuildGrid(List<CosmeticEntry> items)
        {
            // All three grids use the same cell sizes, so the 5 columns fit the 468 width.
            GridLayoutGroup grid = content.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(86f, 98f);
            grid.spacing = new Vector2(6f, 6f);
            grid.padding = new RectOffset(6, 6, 6, 6);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = GridColumns;

            foreach (CosmeticEntry entry in items)
            {
                string id = entry.Id;
                // In the Hidden view of Browse, a left click unhides the item instead of putting
                // it on.
                bool hiddenView = slot == Slot.Hidden && !wearingView;

                Button cell = Ui.MakeButton(content, "Item_" + id, Vector2.zero, Vector2.zero, null,
                    () => { if (hiddenView) ToggleHidden(id); else Toggle(id); }, 18f);
                // A right click toggles hidden in every view.
                cell.gameObject.AddComponent<RightClick>().action = () => ToggleHidden(id);

                // An outline marks what is worn.
                Outline outline = cell.gameObject.AddComponent<Outline>();
                outline.effectColor = Ui.Accent;
                outline.effectDistance = new Vector2(2f, -2f);

                // Raised 9 units so the name label at -39 fits under it in the 98-high cell.
                Icon(cell.transform, entry, new Vector2(0f, 9f), 68f);
                Ui.Label(cell.transform, entry.Name, 11f, Ui.Text, TextAlignmentOptions.Center,
                    new Vector2(0f, -39f), new Vector2(84f, 18f));

                // Favorite, tint and the colour dot are kept apart so each can
                // update on its own.
                RectTransform favSlot = Ui.Rect("Fav", cell.transform, new Vector2(-31f, 37f), new Vector2(20f, 20f));
                Button fav = SmallButton(favSlot, "*", () => ToggleFavorite(id), 17f);
                Ui.SetIdleColor(fav, new Color(0f, 0f, 0f, 0.35f));
                TextMeshProUGUI favText = fav.GetComponentInChildren<TextMeshProUGUI>();

                RectTransform tintSlot = Ui.Rect("Tint", cell.transform, new Vector2(28f, 38f), new Vector2(28f, 18f));
                Button tint = SmallButton(tintSlot, "Tint", () => OpenTint(entry), 9f);

                RectTransform dotSlot = Ui.Rect("TintDot", cell.transform, new Vector2(-1f, 38f), new Vector2(10f, 10f));
                Image dot = Ui.Image(dotSlot, Color.white, false);

                // Reads live state each time it runs, so a later RefreshVisuals restyles the cell
                // without rebuilding it.
                itemRefreshers.Add(() =>
                {
                    bool on = CosmeticRegistry.IsEquipped(id);
                    outline.enabled = on;
                    Ui.SetIdleColor(cell, on ? Ui.AccentDim : Ui.Button);
                    // The Tint button appears only on worn items that can be tinted, and never in
                    // the Hidden view.
                    tint.gameObject.SetActive(on && entry.Tintable && !hiddenView);
                    Ui.SetIdleColor(tint, Ui.Button);

                    // The dot shows only when a tint is set, in the colour from SwatchColor.
                    bool tinted = !Tints.GetLocal(id).IsNone;
                    dot.enabled = tinted;
                    if (tinted) dot.color = SwatchColor(id);
                    favText.color = Store.Favorites.Contains(id) ? Ui.Accent : new Color(1f, 1f, 1f, 0.25f);
                });
            }
        }

        // ---------------------------------------------------------------------
        // Suits.
        // ---------------------------------------------------------------------

        private static GameNetcodeStuff.PlayerControllerB LocalPlayer()
        {
            return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        }

        private static List<UnlockableSuit> AvailableSuits()
        {
            // Outside a game, or before a round exists, there are no suits.
            if (!inGame || StartOfRound.Instance == null) return new List<UnlockableSuit>();
            // Includes inactive suits and keeps the first one found for each synced id, sorted by
            // id.
            return UnityEngine.Object.FindObjectsOfType<UnlockableSuit>(true)
                .Where(s => s != null)
                .GroupBy(s => s.syncedSuitID.Value).Select(g => g.First())
                .OrderBy(s => s.syncedSuitID.Value).ToList();
        }

        private static string SuitName(int suitId)
        {
            // The suit id indexes the unlockables list; a negative or out-of-range id gives null.
            if (StartOfRound.Instance == null || suitId < 0) return null;
            List<UnlockableItem> unlockables = StartOfRound.Instance.unlockablesList.unlockables;
            return suitId < unlockables.Count ? unlockables[suitId].unlockableName : null;
        }

        private static void WearSuit(UnlockableSuit suit, int suitId, bool recordHistory = true)
        {
            GameNetcodeStuff.PlayerControllerB player = LocalPlayer();
            if (player == null || suit == null) return;
            // A step is pushed only when the suit actually changes and the caller asks for one;
            // Wear passes false because it has already pushed.
            if (recordHistory && player.currentSuitID != suitId) PushHistory();
            suit.SwitchSuitToThis(player);
            ApplySuitToPreview(suitId);
            // Writes the new suit into the active outfit, if there is one.
            AutoSaveOutfit();
            RefreshVisuals();
        }

        private static void ToggleSuitPicker()
        {
            suitView = !suitView;
            Refresh();
        }

        private static void BuildSuits()
        {
            List<UnlockableSuit> suits = AvailableSuits();
            if (suits.Count == 0) { EmptyNote("No suits on the rack yet."); return; }

            GridLayoutGroup grid = content.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(86f, 98f);
            grid.spacing = new Vector2(6f, 6f);
            grid.padding = new RectOffset(6, 6, 6, 6);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = GridColumns;

            List<UnlockableItem> unlockables = StartOfRound.Instance.unlockablesList.unlockables;
            foreach (UnlockableSuit suit in suits)
            {
                int suitId = suit.syncedSuitID.Value;
                // An id outside the unlockables list leaves item null, and the cell falls back to
                // the suit's own material and the name "Suit N".
                UnlockableItem item = suitId >= 0 && suitId < unlockables.Count ? unlockables[suitId] : null;

                Button cell = Ui.MakeButton(content, "Suit_" + suitId, Vector2.zero, Vector2.zero, null,
                    () => WearSuit(suit, suitId));

                Outline outline = cell.gameObject.AddComponent<Outline>();
                outline.effectColor = Ui.Accent;
                outline.effectDistance = new Vector2(2f, -2f);

                // Drawn from the suit's material so the cell shows its pattern.
                RectTransform swatch = Ui.Rect("Swatch", cell.transform, new Vector2(0f, 9f), new Vector2(68f, 68f));
                RawImage shot = swatch.gameObject.AddComponent<RawImage>();
                shot.raycastTarget = false;
                Material mat = item?.suitMaterial ?? suit.suitMaterial;
                Texture tex = SuitTexture(mat);
                // uvRect 0.25 to 0.75 shows the middle half of the texture, enlarged; with no
                // texture the cell uses the base colour or a muted grey.
                if (tex != null) { shot.texture = tex; shot.uvRect = new Rect(0.25f, 0.25f, 0.5f, 0.5f); }
                else { shot.color = mat != null && mat.HasProperty("_BaseColor") ? mat.GetColor("_BaseColor") : Ui.TextMuted; }

                Ui.Label(cell.transform, item?.unlockableName ?? "Suit " + suitId, 11f, Ui.Text, TextAlignmentOptions.Center,
                    new Vector2(0f, -39f), new Vector2(84f, 18f));

                itemRefreshers.Add(() =>
                {
                    // Compared with the local player's current suit each time the refresher runs.
                    bool worn = (LocalPlayer()?.currentSuitID ?? -1) == suitId;
                    outline.enabled = worn;
                    Ui.SetIdleColor(cell, worn ? Ui.AccentDim : Ui.Button);
                });
            }
        }

        private static void ClosePopover()
        {
            if (popover == null) return;
            // Deactivated first because Destroy takes effect only at the end of the frame, and
            // this removes it from view at once.
            popover.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(popover.gameObject);
            popover = null;
        }

        /// <summary>
        /// Puts the given suit's material on the preview model.
        /// </summary>
        private static void ApplySuitToPreview(int suitId)
        {
            // Skips negative ids, the suit already shown and calls made with no round.
            if (suitId < 0 || suitId == previewSuitId || StartOfRound.Instance == null) return;
            List<UnlockableItem> unlockables = StartOfRound.Instance.unlockablesList.unlockables;
            if (suitId >= unlockables.Count || unlockables[suitId].suitMaterial == null) return;

            Transform model = holder.Find("ScavengerModel");
            if (model == null) return;
            // Only direct children of the model are changed.
            foreach (Transform child in model)
            {
                SkinnedMeshRenderer smr = child.GetComponent<SkinnedMeshRenderer>();
                if (smr != null) smr.sharedMaterial = unlockables[suitId].suitMaterial;
            }
            previewSuitId = suitId;
        }

        /// <summary>
        /// _BaseColorMap on these materials, mainTexture as the fallback.
        /// </summary>
        private static Texture SuitTexture(Material mat)
        {
            if (mat == null) return null;
            // Falls back to mainTexture when the material has no base colour map or it is empty.
            if (mat.HasProperty("_BaseColorMap") && mat.GetTexture("_BaseColorMap") != null)
                return mat.GetTexture("_BaseColorMap");
            return mat.mainTexture;
        }

        // ---------------------------------------------------------------------
        // Small helpers.
        // ---------------------------------------------------------------------

        /// <summary>
        /// A button whose hit area is exactly the given rect, for markers
        /// sitting on top of a grid cell.
        /// </summary>
        private static Button SmallButton(RectTransform slot, string text, Action onClick, float fontSize)
        {
            Image image = Ui.Image(slot, Color.white);
            Button button = slot.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            // Wrapped so the Action can be passed to the UnityEvent listener.
            button.onClick.AddListener(() => onClick());
            Ui.Label(slot, text, fontSize, Ui.Text, TextAlignmentOptions.Center);
            Ui.SetIdleColor(button, Ui.Button);
            return button;
        }

        private static void Icon(Transform parent, CosmeticEntry entry, Vector2 pos, float size)
        {
            RectTransform rt = Ui.Rect("Icon", parent, pos, new Vector2(size, size));
            RawImage image = rt.gameObject.AddComponent<RawImage>();
            image.raycastTarget = false;

            if (entry.Instance != null && entry.Instance.icon != null)
            {
                image.texture = entry.Instance.icon;
            }
            else
            {
                // Without an icon the cell shows a dim square of the same size.
                image.color = new Color(0f, 0f, 0f, 0.3f);
            }
        }

        private static void EmptyNote(string text)
        {
            // The empty message uses a vertical layout instead of a grid, so the text spans the
            // full width.
            VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(16, 16, 24, 16);
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandHeight = false;
            TextMeshProUGUI label = Ui.Label(content, text, 15f, Ui.TextMuted, TextAlignmentOptions.Center);
            label.enableWordWrapping = true;
            label.gameObject.AddComponent<LayoutElement>().preferredHeight = 60f;
        }

        private static HistoryState Capture()
        {
            // A copy of the worn list; the tints, favorites and hidden sets are copied too, so the
            // step stays fixed.
            List<string> worn = CosmeticRegistry.locallySelectedCosmetics.ToList();
            return new HistoryState
            {
                Worn = worn,
                Tints = worn.ToDictionary(id => id, Tints.GetLocal),
                Suit = inGame ? LocalPlayer()?.currentSuitID ?? -1 : -1,
                Favorites = new HashSet<string>(Store.Favorites),
                Hidden = new HashSet<string>(Store.Hidden),
                ActiveOutfit = Plugin.ActiveOutfit.Value,
            };
        }

        private static void PushHistory()
        {
            // Steps are not recorded while Restore is putting a state back.
            if (restoring) return;
            undoStack.Add(Capture());
            // Drops the oldest step once the limit is passed.
            if (undoStack.Count > HistoryLimit) undoStack.RemoveAt(0);
            // A new change makes the redo steps invalid.
            redoStack.Clear();
            UpdateHistoryButtons();
        }

        /// <summary>
        /// Undo pops from the undo stack and pushes the current state onto redo; Redo does the
        /// reverse.
        /// </summary>
        private static void Undo() { Step(undoStack, redoStack); }
        private static void Redo() { Step(redoStack, undoStack); }

        private static void Step(List<HistoryState> from, List<HistoryState> to)
        {
            // Nothing to step to: the call does nothing.
            if (from.Count == 0) return;

            // Tint edits still waiting are applied first.
            TintDebounce.FlushNow();

            HistoryState state = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            // The present state goes onto the other stack before the restore. Example: undo [S1,
            // S2] and redo [] become undo [S1] and redo [now], with S2 applied.
            to.Add(Capture());
            Restore(state);
        }

        /// <summary>
        /// Puts a state back, then saves and rebuilds the same way equipping does.
        /// </summary>
        private static void Restore(HistoryState state)
        {
            // Set before any call that could push history and cleared in finally, even if a step
            // throws.
            restoring = true;
            try
            {
                List<string> worn = CosmeticRegistry.locallySelectedCosmetics;
                // Ids that the restored state drops join removedThisSession so the Current view
                // still lists them.
                foreach (string id in worn)
                {
                    if (!state.Worn.Contains(id) && !removedThisSession.Contains(id)) removedThisSession.Add(id);
                }
                worn.Clear();

                foreach (string id in state.Worn)
                {
                    // Ids that are not installed now are skipped; each restored id gets the stored
                    // tint, or none if it had none.
                    if (!CosmeticRegistry.cosmeticInstances.ContainsKey(id)) continue;
                    worn.Add(id);
                    removedThisSession.Remove(id);
                    Tints.SetLocal(id, state.Tints.TryGetValue(id, out Tint tint) ? tint : Tint.None);
                }
                // Tints are saved once after the loop, then the model is rebuilt and unused
                // recolours are pruned.
                Tints.Save();

                AfterEquipChange();
                Tints.ReapplyLocal();
                Recolor.Prune(Tints.KeysInUse());

                if (!state.Favorites.SetEquals(Store.Favorites))
                {
                    // Store only exposes a toggle, so only the ids whose state differs are
                    // toggled. ToList takes a copy because the set changes inside the loop.
                    // Scrap stars are not undo steps, so their keys are left as they are.
                    foreach (string id in Store.Favorites.Union(state.Favorites).ToList())
                        if (!id.StartsWith("scrap:") && Store.Favorites.Contains(id) != state.Favorites.Contains(id)) Store.ToggleFavorite(id);
                }
                if (!state.Hidden.SetEquals(Store.Hidden))
                {
                    // Each id in either set is set to its value in the stored state.
                    foreach (string id in Store.Hidden.Union(state.Hidden).ToList()) Store.SetHidden(id, state.Hidden.Contains(id));
                }

                // Which outfit is active is part of the state too. It is set before the suit,
                // because WearSuit saves into the active outfit.
                Plugin.ActiveOutfit.Value = Store.Outfits.Any(o => o.Name == state.ActiveOutfit) ? state.ActiveOutfit : "";

                // Only in a game, only with a stored suit and only when it differs; WearSuit
                // pushes no step here because restoring is still set.
                if (inGame && state.Suit >= 0 && state.Suit != (LocalPlayer()?.currentSuitID ?? -1))
                {
                    UnlockableSuit suit = AvailableSuits().FirstOrDefault(s => s.syncedSuitID.Value == state.Suit);
                    if (suit != null) WearSuit(suit, state.Suit, true);
                }

                // Brings the restored active outfit in step with the restored selection before
                // syncing and rebuilding.
                AutoSaveOutfit();
                SyncIfInGame();
                Refresh();
            }
            finally
            {
                restoring = false;
            }
            // After the flag is cleared, so the buttons match the new stack sizes.
            UpdateHistoryButtons();
        }

        private static void UpdateHistoryButtons()
        {
            // Guards calls made before BuildBottomBar created the buttons.
            if (undoButton == null) return;
            undoButton.interactable = undoStack.Count > 0;
            redoButton.interactable = redoStack.Count > 0;
        }

        private static Outfit ActiveOutfit
        {
            // Matched by name, so renaming an outfit must also update the stored active name.
            get { return string.IsNullOrEmpty(Plugin.ActiveOutfit.Value) ? null : Store.Outfits.FirstOrDefault(o => o.Name == Plugin.ActiveOutfit.Value); }
        }

        private static void SetActiveOutfit(Outfit outfit)
        {
            Plugin.ActiveOutfit.Value = outfit?.Name ?? "";
        }

        /// <summary>
        /// Keeps the active outfit in step with what is worn.
        /// </summary>
        private static void AutoSaveOutfit()
        {
            Outfit outfit = ActiveOutfit;
            if (outfit == null) return;
            Snapshot(outfit);
            Store.SaveOutfits();
        }

        private static Outfit CreateOutfitFromCurrent()
        {
            // Named and filled from the current state, added, saved to disk and made active.
            Outfit outfit = new Outfit { Name = NextOutfitName() };
            Snapshot(outfit);
            Store.Outfits.Add(outfit);
            Store.SaveOutfits();
            SetActiveOutfit(outfit);
            return outfit;
        }

        private static string NextOutfitName()
        {
            HashSet<string> used = new HashSet<string>(Store.Outfits.Select(o => o.Name));
            // Starts at the count plus one and climbs past used names: "Outfit 1" and "Outfit 3"
            // give n = 3, which is taken, so the result is "Outfit 4".
            int n = Store.Outfits.Count + 1;
            while (used.Contains("Outfit " + n)) n++;
            return "Outfit " + n;
        }

        private static string UniqueName(string wanted, Outfit self)
        {
            string name = wanted;
            int n = 2;
            // Ignores the outfit being renamed; if "Red" is taken this tries "Red (2)", then "Red
            // (3)".
            while (Store.Outfits.Any(o => o != self && o.Name == name)) { name = wanted + " (" + n + ")"; n++; }
            return name;
        }

        /// <summary>
        /// Records what is being worn now. Items of the outfit that are not
        /// installed right now are kept, with their tints.
        /// </summary>
        private static void Snapshot(Outfit outfit)
        {
            // Items that are not installed now are kept with their tints, so the outfit keeps them
            // for later.
            List<string> backed = outfit.Items.Where(id => !CosmeticRegistry.cosmeticInstances.ContainsKey(id)).ToList();
            Dictionary<string, Tint> backedTints = backed.Where(outfit.Tints.ContainsKey).ToDictionary(id => id, id => outfit.Tints[id]);
            outfit.Items.Clear();
            outfit.Tints.Clear();

            foreach (string id in backed) outfit.Items.Add(id);
            foreach (var pair in backedTints) outfit.Tints[pair.Key] = pair.Value;

            // Every worn id is added, but a tint is stored only when one is set.
            foreach (string id in CosmeticRegistry.locallySelectedCosmetics)
            {
                outfit.Items.Add(id);
                Tint tint = Tints.GetLocal(id);
                if (!tint.IsNone) outfit.Tints[id] = tint;
            }

            // Stores the suit by name; if the current suit has no name, the old value is kept.
            if (inGame) outfit.Suit = SuitName(LocalPlayer()?.currentSuitID ?? -1) ?? outfit.Suit;
        }

        private static void Wear(Outfit outfit)
        {
            // One step covers the whole outfit change, including any suit change below.
            PushHistory();
            // When no outfit is active and the current selection matches no saved outfit, it is
            // saved as a new one first so switching does not lose it.
            if (ActiveOutfit == null && CosmeticRegistry.locallySelectedCosmetics.Count > 0 &&
                !Store.Outfits.Any(IsWearing))
                CreateOutfitFromCurrent();

            SetActiveOutfit(outfit);
            // Worn ids that the new outfit does not include join removedThisSession.
            foreach (string id in CosmeticRegistry.locallySelectedCosmetics)
                if (!outfit.Items.Contains(id) && !removedThisSession.Contains(id)) removedThisSession.Add(id);

            CosmeticRegistry.locallySelectedCosmetics.Clear();
            foreach (string id in outfit.Items)
            {
                // Outfit items that are not installed are skipped; each worn item gets the
                // outfit's tint or none.
                if (!CosmeticRegistry.cosmeticInstances.ContainsKey(id)) continue;
                CosmeticRegistry.locallySelectedCosmetics.Add(id);
                Tints.SetLocal(id, outfit.Tints.TryGetValue(id, out Tint tint) ? tint : Tint.None);
                removedThisSession.Remove(id);
            }
            Tints.Save();

            AfterEquipChange();
            Tints.ReapplyLocal();
            Recolor.Prune(Tints.KeysInUse());

            // The suit is matched by name against the suits in the round; WearSuit then saves into
            // this outfit, which is already active.
            if (inGame && outfit.Suit != null)
            {
                UnlockableSuit suit = AvailableSuits().FirstOrDefault(s => SuitName(s.syncedSuitID.Value) == outfit.Suit);
                if (suit != null) WearSuit(suit, suit.syncedSuitID.Value, false);
            }

            SyncIfInGame();
            Refresh();
        }

        /// <summary>
        /// Full equality rather than a subset check, tints included.
        /// </summary>
        private static bool IsWearing(Outfit outfit)
        {
            List<string> worn = CosmeticRegistry.locallySelectedCosmetics;
            // Only installed items are compared, with equal counts and the same ids, so missing
            // items don't stop a match.
            List<string> backed = outfit.Items.Where(CosmeticRegistry.cosmeticInstances.ContainsKey).ToList();
            if (backed.Count != worn.Count || backed.Any(id => !worn.Contains(id))) return false;

            foreach (string id in backed)
            {
                Tint tint = outfit.Tints.TryGetValue(id, out Tint t) ? t : Tint.None;
                // Tints are compared by Key, with a missing outfit tint treated as none.
                if (tint.Key != Tints.GetLocal(id).Key) return false;
            }
            return true;
        }

        private static void UpdateOutfitButton()
        {
            if (outfitLabel == null) return;
            Outfit active = ActiveOutfit;
            outfitLabel.text = active != null ? "Outfit: " + active.Name : "Outfits";
            // The button is highlighted while the outfit popover is open.
            Ui.SetIdleColor(outfitButton, popover != null && popover.name == "Outfits" ? Ui.AccentDim : Ui.Button);
        }

        private static void ToggleOutfitManager()
        {
            // A second click closes an open outfit popover; any other popover is replaced.
            if (popover != null && popover.name == "Outfits") { ClosePopover(); UpdateOutfitButton(); return; }
            ClosePopover();

            // 48 units plus 38 per row, with at least one row and at most 330: 3 outfits give 162,
            // 8 give 352, capped to 330.
            int rows = Mathf.Max(1, Store.Outfits.Count);
            float height = Mathf.Min(48f + rows * 38f, 330f);
            // The centre sits at -212 + height / 2, so the bottom edge stays at -212, just above
            // the bottom bar whose top is at -213.
            popover = Ui.Rect("Outfits", left, new Vector2(-95f, -212f + height / 2f), new Vector2(430f, height));
            Ui.Image(popover, new Color(0.08f, 0.05f, 0.03f, 0.97f));

            Ui.Label(popover, "Outfits", 14f, Ui.Text, TextAlignmentOptions.Left, new Vector2(-130f, height / 2f - 17f), new Vector2(150f, 24f));
            Ui.MakeButton(popover, "SaveCurrent", new Vector2(95f, height / 2f - 17f), new Vector2(130f, 24f), "+ Save current",
                () => { CreateOutfitFromCurrent(); ClosePopover(); Refresh(); ToggleOutfitManager(); }, 12f);
            Ui.MakeButton(popover, "Close", new Vector2(190f, height / 2f - 17f), new Vector2(36f, 24f), "x",
                () => { ClosePopover(); UpdateOutfitButton(); }, 13f);
            UpdateOutfitButton();

            if (Store.Outfits.Count == 0)
            {
                TextMeshProUGUI note = Ui.Label(popover, "No outfits yet. Put some cosmetics on, then press Save current.", 13f, Ui.TextMuted, TextAlignmentOptions.Center,
                    new Vector2(0f, -14f), new Vector2(400f, 30f));
                note.enableWordWrapping = true;
                return;
            }

            RectTransform area = Ui.ScrollView(popover, new Vector2(0f, -14f), new Vector2(420f, height - 36f), out ScrollRect _);
            VerticalLayoutGroup rowsGroup = area.gameObject.AddComponent<VerticalLayoutGroup>();
            rowsGroup.spacing = 4f;
            rowsGroup.padding = new RectOffset(4, 4, 4, 4);
            rowsGroup.childControlWidth = rowsGroup.childControlHeight = true;
            rowsGroup.childForceExpandHeight = false;

            // Iterates over a copy because Delete removes from the list.
            foreach (Outfit outfit in Store.Outfits.ToList())
            {
                RectTransform row = Ui.Rect("Outfit", area, Vector2.zero, Vector2.zero);
                // A row is highlighted when its outfit matches what is worn now.
                Ui.Image(row, IsWearing(outfit) ? Ui.AccentDim : Ui.Button, false);
                row.gameObject.AddComponent<LayoutElement>().preferredHeight = 34f;

                SmallButton(RowCell(row, 4f, 54f), "Wear", () => Wear(outfit), 13f);

                TMP_InputField name = Ui.InputField(RowCell(row, 64f, 170f), Vector2.zero, Vector2.zero, "Outfit name", 13f, true);
                name.SetTextWithoutNotify(outfit.Name);
                name.onEndEdit.AddListener(v =>
                {
                    // Checked before the rename because ActiveOutfit matches by name; the stored
                    // active name is then updated to the new one.
                    bool active = ActiveOutfit == outfit;
                    // A blank name keeps the old name, and the field shows it again.
                    if (!string.IsNullOrWhiteSpace(v)) outfit.Name = UniqueName(v.Trim(), outfit);
                    name.SetTextWithoutNotify(outfit.Name);
                    if (active) SetActiveOutfit(outfit);
                    Store.SaveOutfits();
                    UpdateOutfitButton();
                });

                // Overwrites the outfit with what is worn now.
                SmallButton(RowCell(row, 240f, 100f), "Update", () => { Snapshot(outfit); Store.SaveOutfits(); RefreshVisuals(); }, 12f);
                SmallButton(RowCell(row, 346f, 64f), "Delete", () =>
                {
                    if (ActiveOutfit == outfit) SetActiveOutfit(null);
                    Store.Outfits.Remove(outfit);
                    Store.SaveOutfits();
                    // Reopens with fresh rows only when outfits remain.
                    ClosePopover(); Refresh(); if (Store.Outfits.Count > 0) ToggleOutfitManager();
                }, 12f);
            }
        }

        /// <summary>
        /// Hues in degrees for the preset buttons, eight of them at x from -175 to 175 in steps of
        /// 50.
        /// </summary>
        private static readonly float[] PresetHues = { 0f, 30f, 60f, 120f, 180f, 220f, 280f, 330f };

        private static RectTransform RowCell(Transform row, float x, float width)
        {
            RectTransform rt = Ui.Rect("Cell", row, Vector2.zero, new Vector2(width, 28f));
            // Anchored and pivoted at the row's left edge, so x counts from the left side of the
            // row.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0f);
            return rt;
        }

        private static void BuildScrapRail()
        {
            scrapRailButtons.Clear();

            float y = 185f;
            foreach (var (filter, label) in ScrapRail)
            {
                Button b = Ui.MakeButton(left, "ScrapRail_" + filter, new Vector2(-239f, y), new Vector2(122f, 32f),
                    null, () => SelectScrapFilter(filter));
                Ui.Label(b.transform, label, 14f, Ui.Text, TextAlignmentOptions.Left,
                    new Vector2(-12f, 0f), new Vector2(90f, 30f));
                TextMeshProUGUI count = Ui.Label(b.transform, "", 13f, Ui.TextMuted, TextAlignmentOptions.Right,
                    new Vector2(44f, 0f), new Vector2(26f, 30f));
                scrapRailButtons[filter] = (b, count);
                // Extra space only after Favorites, separating it from the property filters.
                y -= filter == ScrapFilter.Favorites ? 46f : 38f;
            }

            // Takes the place of the bottom bar in scrap mode; ApplyModeChrome swaps them.
            scrapBar = Ui.Rect("ScrapBar", left, new Vector2(0f, -228f), new Vector2(600f, 30f)).gameObject;
            Ui.MakeButton(scrapBar.transform, "AllOn", new Vector2(-255f, 0f), new Vector2(90f, 30f), "All on",
                () => SetVisibleScrap(true), 12f);
            Ui.MakeButton(scrapBar.transform, "AllOff", new Vector2(-160f, 0f), new Vector2(90f, 30f), "All off",
                () => SetVisibleScrap(false), 12f);
            Ui.MakeButton(scrapBar.transform, "RedoPictures", new Vector2(-50f, 0f), new Vector2(110f, 30f), "Redo pictures",
                () => { if (!generating) { ScrapThumbnails.ClearAll(); Refresh(); } }, 12f);
            Ui.Label(scrapBar.transform, "Only applies to lobbies you host", 12f, Ui.TextMuted, TextAlignmentOptions.Center,
                new Vector2(170f, 0f), new Vector2(240f, 30f));

            // Put on the menu root, so the run stops when the menu is deactivated.
            runner = left.parent.gameObject.AddComponent<ThumbnailRunner>();
            generating = false;
        }

        private static void SetupScrapPreview()
        {
            // Needs the panel made by SetupPreview, so it must run after it.
            RectTransform panel = screen.Find("PreviewPanel") as RectTransform;
            if (panel == null) return;

            GameObject group = new GameObject("ScrapHolder");
            // Same layer and the same position as the model holder, so the scrap model draws in
            // the same place.
            group.layer = holder.gameObject.layer;
            scrapHolder = group.transform;
            scrapHolder.SetParent(screen, false);
            scrapHolder.localPosition = new Vector3(PreviewPos.x, 0f, holder.localPosition.z);
            // Placed right after the holder in draw order.
            scrapHolder.SetSiblingIndex(holder.GetSiblingIndex() + 1);

            scrapSpin = new GameObject("Spin") { layer = group.layer }.transform;
            scrapSpin.SetParent(scrapHolder, false);

            // A second set of controls on the same panel, off until ApplyModeChrome turns it on in
            // scrap mode.
            scrapPreview = panel.gameObject.AddComponent<PreviewControls>();
            scrapPreview.spinTarget = scrapSpin;
            scrapPreview.holder = scrapHolder;
            scrapPreview.space = (RectTransform)screen;
            scrapPreview.area = panel;
            scrapPreview.Init();
            scrapPreview.enabled = false;

            // Made under the screen rather than the menu root, so RestoreOriginal removes it by
            // the name "Label".
            scrapInfo = Ui.Label(screen, "", 14f, Ui.Text, TextAlignmentOptions.Center,
                new Vector2(PreviewPos.x - 20f, 232f), new Vector2(250f, 26f));
        }

        private static void BuildScrapButton(Transform globalScale)
        {
            Transform activate = globalScale.Find("ActivateButton");
            if (activate == null) return;

            Button collectButton = activate.GetComponent<Button>();
            // The original button also switches the screen back to cosmetics.
            if (collectButton != null) collectButton.onClick.AddListener(() => SetMode(false));

            // A copy of the existing button keeps its look and size.
            scrapButton = UnityEngine.Object.Instantiate(activate.gameObject, activate.parent);
            scrapButton.name = "ScrapButton";
            RectTransform rt = (RectTransform)scrapButton.transform;
            RectTransform primary = (RectTransform)activate;
            // Placed to the left of the original, by its width.
            rt.anchoredPosition = primary.anchoredPosition -
                new Vector2(primary.sizeDelta.x * primary.localScale.x + 10f, 0f);

            Button button = scrapButton.GetComponent<Button>();
            if (button != null)
            {
                // A new event object drops every listener the copy carried, so only the scrap
                // action remains.
                button.onClick = new Button.ButtonClickedEvent();
                // Switches to scrap mode first, then opens the screen, whose OnEnable refresh
                // builds the scrap view.
                button.onClick.AddListener(() => { SetMode(true); screen.gameObject.SetActive(true); });
            }

            // Hide the copied text and child graphics, then give the button
            // its own icon.
            foreach (TMP_Text text in scrapButton.GetComponentsInChildren<TMP_Text>(true))
                text.gameObject.SetActive(false);
            // The button's own Image is kept and gets the icon below; every child graphic is
            // hidden.
            foreach (Graphic g in scrapButton.GetComponentsInChildren<Graphic>(true))
                if (g.gameObject != scrapButton) g.gameObject.SetActive(false);

            Image image = scrapButton.GetComponent<Image>();
            if (image != null)
            {
                image.sprite = ScrapButtonIcon.Get();
                image.color = Color.white;
                image.preserveAspect = true;
                image.type = Image.Type.Simple;
            }

            activateButton = activate.gameObject;
            // Starts visible only if the original button is.
            scrapButton.SetActive(activate.gameObject.activeSelf);
            // Both corner buttons are hidden whenever the menu root is active.
            screen.Find("CosmeticsMenuPlus")?.gameObject.AddComponent<CornerButtons>();
        }

        /// <summary>
        /// Hides both corner buttons while the screen is open and shows them
        /// again when it closes, if the menu they belong to is still open.
        /// </summary>
        private class CornerButtons : MonoBehaviour
        {
            private void OnEnable() { Show(false); }

            private void OnDisable()
            {
                // Outside a game the buttons come back when the screen closes; in a game only if
                // the quick menu is still open.
                bool visible = !inGame;
                if (inGame)
                {
                    QuickMenuManager menu = FindObjectOfType<QuickMenuManager>();
                    visible = menu != null && menu.isMenuOpen;
                }
                Show(visible);
            }

            private static void Show(bool visible)
            {
                if (activateButton != null) activateButton.SetActive(visible);
                if (scrapButton != null) scrapButton.SetActive(visible);
            }
        }

        /// <summary>
        /// Shows the scrap button along with the original one, unless the
        /// screen is already open.
        /// </summary>
        internal static void SyncScrapButton(bool visible)
        {
            // Never shown while the screen is open.
            if (scrapButton != null) scrapButton.SetActive(visible && !screen.gameObject.activeSelf);
        }

        // ---------------------------------------------------------------------
        // Mode switching. Cosmetics and scrap share the screen, so each mode
        // turns the other's controls off.
        // ---------------------------------------------------------------------

        private static void SetMode(bool scrap)
        {
            // Switching to the current mode does nothing.
            if (scrapMode == scrap) return;
            scrapMode = scrap;
            wearingView = suitView = false;
            // When the screen is closed, RefreshOnEnable rebuilds on the next opening.
            if (screen != null && screen.gameObject.activeInHierarchy) Refresh();
        }

        private static void ApplyModeChrome()
        {
            foreach (var pair in railButtons)
                pair.Value.row.gameObject.SetActive(!scrapMode && (pair.Key != Slot.Hidden || Store.Hidden.Count > 0));
            foreach (var pair in scrapRailButtons)
                pair.Value.row.gameObject.SetActive(scrapMode);

            outfitButton.gameObject.SetActive(!scrapMode);
            undoButton.gameObject.SetActive(!scrapMode);
            redoButton.gameObject.SetActive(!scrapMode);
            clearButton.gameObject.SetActive(!scrapMode);
            if (scrapBar != null) scrapBar.SetActive(scrapMode);
            suitButton.gameObject.SetActive(inGame && !scrapMode);

            browseTab.GetComponentInChildren<TextMeshProUGUI>().text = "Browse";
            // The second tab reads Off in scrap mode; RefreshScrapVisuals adds the count.
            wearingTab.GetComponentInChildren<TextMeshProUGUI>().text = scrapMode ? "Off" : "Current";

            // The cosmetic model and its controls are swapped for the scrap holder and its
            // controls.
            Transform model = holder.Find("ScavengerModel");
            if (model != null) model.gameObject.SetActive(!scrapMode);
            if (preview != null) preview.enabled = !scrapMode;
            if (scrapPreview != null) scrapPreview.enabled = scrapMode;
            if (scrapHolder != null) scrapHolder.gameObject.SetActive(scrapMode);
            if (scrapInfo != null) scrapInfo.gameObject.SetActive(scrapMode);
        }

        private static void SelectScrapFilter(ScrapFilter f)
        {
            scrapFilter = f;
            // Same as SelectSlot: cancels a queued search and clears the field without notifying.
            SearchDebounce.Cancel();
            if (query.Length > 0 || search.text.Length > 0) search.SetTextWithoutNotify(query = "");
            Refresh();
        }

        private static void CycleScrapSource(int dir)
        {
            List<string> sources = ScrapCatalog.Sources;
            if (sources.Count == 0) return;
            // A plain ring with all sources at -1; unlike CyclePack it does not skip empty
            // sources.
            int i = scrapSource == null ? -1 : sources.IndexOf(scrapSource);
            i += dir;
            if (i >= sources.Count) i = -1;
            if (i < -1) i = sources.Count - 1;
            scrapSource = i < 0 ? null : sources[i];
            Refresh();
        }

        private static bool InScrapFilter(ScrapEntry e, ScrapFilter f)
        {
            switch (f)
            {
                case ScrapFilter.Favorites: return Store.Favorites.Contains(e.FavoriteKey);
                case ScrapFilter.OneHanded: return !e.TwoHanded;
                case ScrapFilter.TwoHanded: return e.TwoHanded;
                case ScrapFilter.Metal: return e.Metal;
                case ScrapFilter.Heavy: return e.Pounds >= 30;
                // The average of the minimum and maximum value: 60 and 100 give 80, which passes.
                case ScrapFilter.Valuable: return (e.MinValue + e.MaxValue) / 2 >= 80;
                default: return true;
            }
        }

        private static List<ScrapEntry> ScrapForView()
        {
            IEnumerable<ScrapEntry> src = ScrapCatalog.Entries;
            // The Off view lists only disabled items.
            if (wearingView) src = src.Where(e => !ScrapCatalog.IsEnabled(e.Key));
            // A search replaces the rail filter rather than combining with it.
            if (query.Length > 0)
            {
                string q = query.ToLowerInvariant();
                src = src.Where(e => e.Name.ToLowerInvariant().Contains(q) || e.Source.ToLowerInvariant().Contains(q));
            }
            else
            {
                src = src.Where(e => InScrapFilter(e, scrapFilter));
            }
            // The source filter applies last, to both the search and filter results.
            if (scrapSource != null) src = src.Where(e => e.Source == scrapSource);
            return src.ToList();
        }

        private static void BuildScrapView()
        {
            // The scrap catalog is read again on every rebuild.
            ScrapCatalog.Refresh();
            List<ScrapEntry> items = ScrapForView();
            // For example "All sources  ·  9".
            packLabel.text = (scrapSource ?? "All sources") + "  ·  " + items.Count;

            if (items.Count == 0)
            {
                // One message when the catalog is empty and another when only the filters leave
                // nothing.
                EmptyNote(ScrapCatalog.Entries.Count == 0 ? "No scrap found yet. Join a game once and it will all show up here."
                    : (wearingView ? "Nothing is switched off." : "No scrap matches."));
                return;
            }

            // Selects the first listed item when nothing is selected or the selected item has left
            // the catalog.
            if (selectedScrap == null || !ScrapCatalog.ByKey.ContainsKey(selectedScrap.Key)) ShowScrapModel(items[0]);
            // Pictures are made for every item that lacks one, not only the ones listed.
            StartThumbnails();

            GridLayoutGroup grid = content.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(86f, 98f);
            grid.spacing = new Vector2(6f, 6f);
            grid.padding = new RectOffset(6, 6, 6, 6);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = GridColumns;

            foreach (ScrapEntry e in items)
            {
                // The whole cell toggles whether the item may spawn.
                Button cell = Ui.MakeButton(content, "Scrap_" + e.Key, Vector2.zero, Vector2.zero, null,
                    () => ToggleScrap(e));

                Outline outline = cell.gameObject.AddComponent<Outline>();
                outline.effectColor = Ui.Accent;
                outline.effectDistance = new Vector2(2f, -2f);

                RectTransform iconSlot = Ui.Rect("Icon", cell.transform, new Vector2(0f, 9f), new Vector2(66f, 66f));
                RawImage icon = iconSlot.gameObject.AddComponent<RawImage>();
                icon.raycastTarget = false;
                SetScrapIcon(icon, e);

                TextMeshProUGUI name = Ui.Label(cell.transform, e.Name, 11f, Ui.Text, TextAlignmentOptions.Center,
                    new Vector2(0f, -39f), new Vector2(84f, 18f));

                RectTransform favSlot = Ui.Rect("Fav", cell.transform, new Vector2(-31f, 37f), new Vector2(20f, 20f));
                Button fav = SmallButton(favSlot, "*", () => ToggleScrapFavorite(e), 17f);
                Ui.SetIdleColor(fav, new Color(0f, 0f, 0f, 0.35f));
                TextMeshProUGUI favText = fav.GetComponentInChildren<TextMeshProUGUI>();

                // A check box, ticked while the item is on the spawn list.
                RectTransform checkSlot = Ui.Rect("Check", cell.transform, new Vector2(31f, 37f), new Vector2(18f, 18f));
                Image boxBg = Ui.Image(checkSlot, Ui.TextMuted, false);
                Image tick = Ui.Image(Ui.Stretch("Tick", checkSlot, 4f), Ui.Accent, false);

                itemRefreshers.Add(() =>
                {
                    bool onList = ScrapCatalog.IsEnabled(e.Key);
                    // Here the outline marks the item on the preview; being on the spawn list is
                    // shown by the cell colour and the tick.
                    bool selectedNow = selectedScrap != null && selectedScrap.Key == e.Key;
                    outline.enabled = selectedNow;
                    Ui.SetIdleColor(cell, onList ? Ui.AccentDim : Ui.Button);
                    tick.enabled = onList;
                    boxBg.color = onList ? Ui.Accent : Ui.TextMuted;
                    name.color = onList ? Ui.Text : Ui.TextMuted;
                    // The icon is set again on each run so pictures made since the build appear.
                    SetScrapIcon(icon, e);
                    // Items that are off are dimmed, and missing pictures show as a dark square.
                    icon.color = icon.texture == null ? new Color(0f, 0f, 0f, 0.3f) : (onList ? Color.white : new Color(1f, 1f, 1f, 0.35f));
                    favText.color = Store.Favorites.Contains(e.FavoriteKey) ? Ui.Accent : new Color(1f, 1f, 1f, 0.25f);
                });
            }
        }

        private static void RefreshScrapVisuals()
        {
            Ui.SetIdleColor(browseTab, wearingView ? Ui.Button : Ui.AccentDim);
            Ui.SetIdleColor(wearingTab, wearingView ? Ui.AccentDim : Ui.Button);

            foreach (var pair in scrapRailButtons)
            {
                Ui.SetIdleColor(pair.Value.row, pair.Key == scrapFilter && query.Length == 0 ? Ui.AccentDim : Ui.Button);
                // The number of off items under each filter, counted over the whole catalog, so
                // search and source don't change it.
                int off = ScrapCatalog.Entries.Count(e => InScrapFilter(e, pair.Key) && !ScrapCatalog.IsEnabled(e.Key));
                pair.Value.count.text = off > 0 ? off + " off" : "";
            }
            int total = ScrapCatalog.Entries.Count(e => !ScrapCatalog.IsEnabled(e.Key));
            wearingTab.GetComponentInChildren<TextMeshProUGUI>().text = total > 0 ? "Off  " + total : "Off";
        }

        /// <summary>
        /// Switches one item on or off and shows it on the preview.
        /// </summary>
        private static void ToggleScrap(ScrapEntry e)
        {
            ScrapCatalog.SetEnabled(e.Key, !ScrapCatalog.IsEnabled(e.Key));
            ShowScrapModel(e);
            // In the Off view the item may leave the list, so the grid rebuilds; otherwise it only
            // restyles.
            if (wearingView) Refresh(); else RefreshVisuals();
        }

        private static void ToggleScrapFavorite(ScrapEntry e)
        {
            Store.ToggleFavorite(e.FavoriteKey);
            if (scrapFilter == ScrapFilter.Favorites) Refresh(); else RefreshVisuals();
        }

        private static void SetVisibleScrap(bool on)
        {
            // Changes exactly the items the current filter, search and source list; all others
            // keep their state.
            HashSet<string> disabled = new HashSet<string>(ScrapCatalog.Disabled);
            foreach (ScrapEntry e in ScrapForView())
            {
                if (on) disabled.Remove(e.Key);
                else disabled.Add(e.Key);
            }
            ScrapCatalog.SetDisabled(disabled);
            Refresh();
        }

        /// <summary>
        /// The generated picture if there is one, otherwise the item's own icon.
        /// </summary>
        private static void SetScrapIcon(RawImage icon, ScrapEntry e)
        {
            if (ScrapThumbnails.TryGet(e.Key, out Texture2D shot))
            {
                icon.texture = shot;
                icon.uvRect = new Rect(0f, 0f, 1f, 1f);
            }
            else
            {
                Sprite sprite = e.Item.itemIcon;
                if (sprite == null || sprite.texture == null) { icon.texture = null; return; }

                Rect r = sprite.textureRect;
                icon.texture = sprite.texture;
                // Converts the sprite's pixel rect to a normalized uvRect: a 64 by 64 sprite at
                // (128, 0) in a 512 by 512 texture gives (0.25, 0, 0.125, 0.125).
                icon.uvRect = new Rect(r.x / sprite.texture.width, r.y / sprite.texture.height,
                    r.width / sprite.texture.width, r.height / sprite.texture.height);
            }
        }

        /// <summary>
        /// Takes a picture of each item that has none yet, one at a time,
        /// from the preview.
        /// </summary>
        private static void StartThumbnails()
        {
            // Only one run at a time, and only while the runner's object is active, since a
            // coroutine can't start on an inactive object.
            if (generating || runner == null || !runner.isActiveAndEnabled) return;
            List<ScrapEntry> todo = ScrapCatalog.Entries.Where(e => !ScrapThumbnails.Has(e.Key)).ToList();
            if (todo.Count > 0) runner.StartCoroutine(MakeThumbnails(todo));
        }

        private static IEnumerator MakeThumbnails(List<ScrapEntry> todo)
        {
            generating = true;
            try
            {
                Canvas canvas = screen.GetComponentInParent<Canvas>(true);
                Camera cam = canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.rootCanvas.worldCamera : null;

                for (int i = 0; i < todo.Count; i++)
                {
                    // The run stops if the player leaves scrap mode or the screen closes; the next
                    // BuildScrapView starts a new one.
                    if (!scrapMode || scrapHolder == null || !scrapHolder.gameObject.activeInHierarchy) yield break;

                    BuildScrapModel(todo[i]);
                    // Every picture uses the same fixed angle.
                    scrapSpin.localRotation = Quaternion.Euler(0f, -35f, 0f);
                    if (scrapInfo != null) scrapInfo.text = "Making pictures " + (i + 1) + "/" + todo.Count;

                    // One frame lets the new model render, then the end of the frame is awaited so
                    // the capture reads the finished image.
                    yield return null;
                    yield return new WaitForEndOfFrame();

                    // The holder's centre in screen pixels.
                    Vector2 centre = RectTransformUtility.WorldToScreenPoint(cam, scrapHolder.position);
                    // 300 local units around the preview centre converted to pixels gives the
                    // square's side, at least 32 pixels.
                    float width = Mathf.Abs(
                        RectTransformUtility.WorldToScreenPoint(cam, screen.TransformPoint(new Vector3(PreviewPos.x + 150f, 0f, 0f))).x -
                        RectTransformUtility.WorldToScreenPoint(cam, screen.TransformPoint(new Vector3(PreviewPos.x - 150f, 0f, 0f))).x);
                    ScrapThumbnails.Capture(todo[i].Key, centre, Mathf.Max(32, Mathf.RoundToInt(width)));

                    // Restyles cells so each new picture shows as soon as it is made.
                    RefreshVisuals();
                }
            }
            finally
            {
                // Put the selected item back, since the preview showed the last photographed item.
                generating = false;
                if (scrapMode && selectedScrap != null)
                {
                    // Put the selected item back on the preview.
                    BuildScrapModel(selectedScrap);
                    UpdateScrapInfo();
                }
            }
        }

        private static void ShowScrapModel(ScrapEntry e)
        {
            selectedScrap = e;
            // During a run the preview is busy; the run's finally block shows the selected item
            // afterwards.
            if (generating) return;
            BuildScrapModel(e);
            UpdateScrapInfo();
        }

        private static void UpdateScrapInfo()
        {
            if (scrapInfo == null) return;
            ScrapEntry e = selectedScrap;
            // For example "name   $20-40   5 lb", with "   two-handed" added for two-handed items.
            scrapInfo.text = e == null ? ""
                : string.Format("{0}   ${1}-{2}   {3} lb{4}", e.Name, e.MinValue, e.MaxValue, e.Pounds, e.TwoHanded ? "   two-handed" : "");
        }

        /// <summary>
        /// Builds a copy of the visible meshes of the item's prefab under the
        /// spin, scaled to fit and centred on its bounds.
        /// </summary>
        private static void BuildScrapModel(ScrapEntry e)
        {
            if (scrapSpin == null) return;
            // Destroyed back to front and deactivated first, since Destroy is deferred to the end
            // of the frame.
            for (int i = scrapSpin.childCount - 1; i >= 0; i--)
            {
                GameObject old = scrapSpin.GetChild(i).gameObject;
                old.SetActive(false);
                UnityEngine.Object.Destroy(old);
            }
            if (scrapPreview != null) scrapPreview.ResetView();

            GameObject prefab = e != null ? e.Item?.spawnPrefab : null;
            if (prefab == null) return;

            int layer = scrapHolder.gameObject.layer;
            // Measures parts relative to the prefab root, so the prefab's own placement does not
            // matter.
            Matrix4x4 toLocal = prefab.transform.worldToLocalMatrix;

            // Fit scales the copy and Offset, its child, centres it, so the offset is in unscaled
            // units.
            Transform fit = new GameObject("Fit") { layer = layer }.transform;
            fit.SetParent(scrapSpin, false);
            Transform offset = new GameObject("Offset") { layer = layer }.transform;
            offset.SetParent(fit, false);

            Bounds? bounds = null;
            foreach (Renderer r in VisibleParts(prefab))
            {
                Mesh mesh = MeshOf(r);
                // The renderer's transform relative to the prefab root, split below into position,
                // rotation and scale.
                Matrix4x4 m = toLocal * r.transform.localToWorldMatrix;

                GameObject part = new GameObject(r.name) { layer = layer };
                part.transform.SetParent(offset, false);
                part.transform.localPosition = m.GetColumn(3);
                part.transform.localRotation = m.rotation;
                part.transform.localScale = m.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                // Meshes and materials are shared with the prefab, not copied.
                part.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;

                // The 8 corners of each mesh's bounds in root space build one box around all
                // parts.
                foreach (Vector3 corner in Corners(mesh.bounds))
                {
                    Vector3 w = m.MultiplyPoint3x4(corner);
                    if (!bounds.HasValue) bounds = new Bounds(w, Vector3.zero);
                    else
                    {
                        Bounds b = bounds.Value;
                        b.Encapsulate(w);
                        bounds = b;
                    }
                }
            }

            // No usable parts means nothing to fit.
            if (!bounds.HasValue) return;
            float longest = Mathf.Max(bounds.Value.size.x, bounds.Value.size.y, bounds.Value.size.z);
            // The longest side becomes 260 units: a longest side of 0.5 gives a scale of 520;
            // near-zero sizes keep scale 1.
            fit.localScale = Vector3.one * (longest > 0.0001f ? 260f / longest : 1f);
            offset.localPosition = -bounds.Value.center;
        }

        private static Mesh MeshOf(Renderer r)
        {
            // Skinned renderers hold their own mesh; others read it from a MeshFilter on the same
            // object.
            return r is SkinnedMeshRenderer skinned ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
        }

        private static IEnumerable<Vector3> Corners(Bounds b)
        {
            Vector3 min = b.min, max = b.max;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 pick min or max on x, y and z: i = 5 (binary 101) gives max x,
                // min y, max z.
                yield return new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
            }
        }

        /// <summary>
        /// The mesh renderers that make up the item itself, without helper
        /// parts. Enabled and active ones are preferred when there are any.
        /// </summary>
        private static List<Renderer> VisibleParts(GameObject prefab)
        {
            List<Renderer> own = new List<Renderer>();
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh and skinned mesh renderers; others, such as particle renderers, are
                // skipped.
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                if (MeshOf(r) == null || IsHelper(r, prefab.transform)) continue;
                own.Add(r);
            }

            List<Renderer> live = own.Where(r => r.enabled && ActiveInPrefab(r.transform, prefab.transform)).ToList();
            // When no part is enabled and active, all parts are used so the item still shows.
            return live.Count > 0 ? live : own;
        }

        private static bool IsHelper(Renderer r, Transform root)
        {
            foreach (string name in HelperLayers)
            {
                // A layer name that doesn't exist gives -1 and is skipped.
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0 && r.gameObject.layer == layer) return true;
            }
            // Walks from the renderer up to the prefab root, checking each name.
            for (Transform t = r.transform; t != null; t = t.parent)
            {
                string n = t.name.ToLowerInvariant();
                if (HelperNames.Any(n.Contains)) return true;
                if (t == root) break;
            }
            return false;
        }

        private static bool ActiveInPrefab(Transform t, Transform root)
        {
            for (; t != null; t = t.parent)
            {
                // Any object switched off on the way up to the root makes the part inactive.
                if (!t.gameObject.activeSelf) return false;
                if (t == root) return true;
            }
            return true;
        }

        // ---------------------------------------------------------------------
        // Tint editor. It takes the place of the grid while it is open.
        // ---------------------------------------------------------------------

        private static readonly Vector2 TintPos = new Vector2(66f, -2f);
        /// <summary>
        /// Covers both the pack row and the grid: from y = 200 down to -204.
        /// </summary>
        private static readonly Vector2 TintSize = new Vector2(468f, 404f);

        private static RectTransform tintPanel;
        private static CosmeticEntry tintTarget;
        private static Tint editing;
        private static Slider hueSlider;
        private static Slider satSlider;
        private static Slider brightSlider;
        private static TextMeshProUGUI hueValue;
        private static TextMeshProUGUI satValue;
        private static TextMeshProUGUI brightValue;
        private static TextMeshProUGUI tintNote;
        private static Button shiftButton;
        private static Button tintModeButton;
        private static GameObject tintControls;
        /// <summary>
        /// Set while SyncControls moves the sliders, so those moves don't count as edits.
        /// </summary>
        private static bool settingSliders;
        private static TextMeshProUGUI tintTitle;
        /// <summary>
        /// Makes the first change in an editing session push one undo step; OpenTint resets it.
        /// </summary>
        private static bool tintHistoryPushed;

        /// <summary>
        /// Shows slider changes on the preview right away, saves once they
        /// settle and sends them to the other players a little later.
        /// </summary>
        private class TintDebounce : MonoBehaviour
        {
            /// <summary>
            /// Static so that the static calls from the editor and the panel's single component
            /// share them.
            /// </summary>
            private static bool dirty;
            private static bool settlePending;
            private static bool syncPending;
            private static float lastChange;
            private static float syncAt;

            /// <summary>
            /// Each change restarts the 0.2 second wait before saving.
            /// </summary>
            public static void MarkDirty()
            {
                dirty = true;
                settlePending = true;
                lastChange = Time.unscaledTime;
            }

            public static void FlushNow()
            {
                // Applies and sends any pending change now; Step and closing the editor call this.
                if (dirty || settlePending) Apply();
                if (syncPending) Sync();
            }

            private void OnDisable()
            {
                // Runs when the panel is hidden, so pending edits are not lost.
                FlushNow();
            }

            private void Update()
            {
                if (dirty) ApplyPreview();
                // A change at 10.0 seconds is saved in the first frame after 10.2 and sent after
                // about 10.7.
                if (settlePending && Time.unscaledTime - lastChange > 0.2f) Apply();
                if (syncPending && Time.unscaledTime > syncAt) Sync();
            }

            private static void ApplyPreview()
            {
                dirty = false;
                if (tintTarget == null) return;
                // Only the edited item is recoloured, with Preview set just for that call.
                Recolor.Preview = true;
                try
                {
                    Tints.ReapplyLocal(tintTarget.Id);
                }
                finally
                {
                    Recolor.Preview = false;
                }
                HashSet<string> keep = Tints.KeysInUse();
                // The preview key of the current edit is kept so pruning does not drop it.
                keep.Add(Recolor.PreviewKey(editing));
                Recolor.Prune(keep);
            }

            private static void Apply()
            {
                dirty = false;
                settlePending = false;
                // Reapplies all tints, prunes recolours no longer used, saves and updates the
                // active outfit, then schedules a send 0.5 seconds later.
                Tints.ReapplyLocal();
                Recolor.Prune(Tints.KeysInUse());
                Tints.Save();
                AutoSaveOutfit();
                syncPending = true;
                syncAt = Time.unscaledTime + 0.5f;
            }

            private static void Sync()
            {
                syncPending = false;
                // Sends only when a round exists with a local player.
                if (StartOfRound.Instance != null && StartOfRound.Instance.localPlayerController != null)
                    TintSync.SendLocal(false);
            }
        }

        private static void BuildTintEditor(RectTransform parent)
        {
            tintPanel = Ui.Rect("TintEditor", parent, TintPos, TintSize);
            Ui.Image(tintPanel, new Color(0f, 0f, 0f, 0.45f));
            // The component sits on the panel, so its Update runs only while the editor is open.
            tintPanel.gameObject.AddComponent<TintDebounce>();
            tintTitle = Ui.Label(tintPanel, "", 17f, Ui.Text, TextAlignmentOptions.Left,
                new Vector2(0f, 170f), new Vector2(440f, 30f));

            tintControls = Ui.Rect("Controls", tintPanel, Vector2.zero, TintSize).gameObject;
            Transform controls = tintControls.transform;
            shiftButton = Ui.MakeButton(controls, "ModeShift", new Vector2(-80f, 125f), new Vector2(150f, 30f), "Hue shift", () => SetTintMode(TintMode.HueShift), 14f);
            tintModeButton = Ui.MakeButton(controls, "ModeTint", new Vector2(80f, 125f), new Vector2(150f, 30f), "Tint", () => SetTintMode(TintMode.Tint), 14f);

            // Ranges: hue 0 to 360 degrees, saturation 0 to 2, brightness 0.3 to 1.7.
            hueSlider = SliderRow(controls, "Hue", 75f, 0f, 360f, Ui.HueTexture(), v => { editing.Hue = v; Changed(); }, out hueValue);
            satSlider = SliderRow(controls, "Saturation", 35f, 0f, 2f, null, v => { editing.Saturation = v; Changed(); }, out satValue);
            brightSlider = SliderRow(controls, "Brightness", -5f, 0.3f, 1.7f, null, v => { editing.Brightness = v; Changed(); }, out brightValue);

            float x = -175f;
            foreach (float h in PresetHues)
            {
                // Setting the slider fires its callback, which stores the hue and counts as an
                // edit; h is a new variable on each pass.
                Button preset = Ui.MakeButton(controls, "Preset", new Vector2(x, -55f), new Vector2(36f, 36f), null, () => hueSlider.value = h);
                Ui.SetIdleColor(preset, Color.HSVToRGB(h / 360f, 0.75f, 0.9f));
                x += 50f;
            }

            Ui.MakeButton(tintPanel, "Reset", new Vector2(-80f, -115f), new Vector2(150f, 32f), "Reset", ResetTint, 14f);
            Ui.MakeButton(tintPanel, "Done", new Vector2(80f, -115f), new Vector2(150f, 32f), "Done", CloseTint, 14f);

            tintNote = Ui.Label(tintPanel, "", 12f, Ui.TextMuted, TextAlignmentOptions.Center,
                new Vector2(0f, -165f), new Vector2(440f, 44f));
            tintNote.enableWordWrapping = true;
            // Starts hidden until OpenTint.
            tintPanel.gameObject.SetActive(false);
        }

        private static Slider SliderRow(Transform parent, string label, float y, float min, float max, Texture bg, Action<float> onChange, out TextMeshProUGUI valueLabel)
        {
            Ui.Label(parent, label, 14f, Ui.Text, TextAlignmentOptions.Left, new Vector2(-175f, y), new Vector2(100f, 30f));
            valueLabel = Ui.Label(parent, "", 14f, Ui.TextMuted, TextAlignmentOptions.Right, new Vector2(200f, y), new Vector2(50f, 30f));
            return Ui.MakeSlider(parent, new Vector2(30f, y), 260f, min, max, bg, v =>
            {
                // The value labels update even when the change is suppressed.
                if (!settingSliders) onChange(v);
                UpdateValueLabels();
            });
        }

        private static void OpenTint(CosmeticEntry entry)
        {
            if (tintPanel == null || entry == null) return;
            ClosePopover();
            tintTarget = entry;
            // A copy of the item's tint that the sliders change; Changed writes it back.
            editing = Tints.GetLocal(entry.Id);
            tintHistoryPushed = false;

            // The editor covers the grid, so the scroll view and pack row are hidden.
            scroll.gameObject.SetActive(false);
            packRow.SetActive(false);
            tintPanel.gameObject.SetActive(true);
            tintTitle.text = "Tint: " + entry.Name;

            bool tintable = entry.Tintable;
            tintControls.SetActive(tintable);
            SyncControls();
            // Set after SyncControls, because SyncControls clears the note.
            if (!tintable) tintNote.text = "This one can't be tinted. It's made of particles or uses a custom shader.";
        }

        private static void CloseTint()
        {
            if (tintPanel == null) return;
            tintTarget = null;
            tintPanel.gameObject.SetActive(false);
            scroll.gameObject.SetActive(true);
            // Saves and sends any pending edit before the grid rebuild.
            TintDebounce.FlushNow();
            Refresh();
        }

        private static void HideTintIfOpen()
        {
            // Does nothing when the editor is closed, so Refresh can call it every time.
            if (tintPanel == null || !tintPanel.gameObject.activeSelf) return;
            tintTarget = null;
            tintPanel.gameObject.SetActive(false);
            scroll.gameObject.SetActive(true);
            TintDebounce.FlushNow();
        }

        private static void SetTintMode(TintMode mode)
        {
            editing.Mode = mode;
            SyncControls();
            Changed();
        }

        private static void ResetTint()
        {
            // Returns to Tint.None; Changed then stores it, which clears the item's tint.
            editing = Tint.None;
            SyncControls();
            Changed();
        }

        private static void SyncControls()
        {
            // Slider moves made here don't fire Changed.
            settingSliders = true;
            hueSlider.value = editing.Hue;
            satSlider.value = editing.Saturation;
            brightSlider.value = editing.Brightness;
            settingSliders = false;

            Ui.SetIdleColor(shiftButton, editing.Mode == TintMode.HueShift ? Ui.AccentDim : Ui.Button);
            Ui.SetIdleColor(tintModeButton, editing.Mode == TintMode.Tint ? Ui.AccentDim : Ui.Button);
            tintNote.text = "";
            UpdateValueLabels();
        }

        private static void UpdateValueLabels()
        {
            if (hueValue == null) return;
            // Saturation 1.25 shows as 125%, and brightness 0.3 as 30%.
            hueValue.text = Mathf.RoundToInt(hueSlider.value) + "°";
            satValue.text = Mathf.RoundToInt(satSlider.value * 100f) + "%";
            brightValue.text = Mathf.RoundToInt(brightSlider.value * 100f) + "%";
        }

        private static void Changed()
        {
            // Does nothing once the editor has closed.
            if (tintTarget == null) return;
            // One undo step per editing session.
            if (!tintHistoryPushed)
            {
                PushHistory();
                tintHistoryPushed = true;
            }
            // Stored on every move; TintDebounce decides when to preview, save and send.
            Tints.SetLocal(tintTarget.Id, editing);
            TintDebounce.MarkDirty();
        }

        private static Color SwatchColor(string id)
        {
            Tint tint = Tints.GetLocal(id);
            if (tint.IsNone) return Ui.Button;
            // Any mode other than Tint shows its hue at a fixed saturation and brightness; 360
            // degrees wraps to 0, which is red.
            if (tint.Mode != TintMode.Tint) return Color.HSVToRGB(tint.Hue / 360f % 1f, 0.7f, 0.85f);
            return tint.TintColor;
        }
    }
}
