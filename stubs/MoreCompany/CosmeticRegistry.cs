// Stand-in for the cosmetics mod's registry: the loaded cosmetics, the local selection and the
// cosmetics screen (built here in code as the mod's prefab has it: same names, same wiring).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using MoreCompany.Behaviors;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MoreCompany.Cosmetics;

/// <summary>
/// Keeps the loaded cosmetic prefabs keyed by id and the local selection of ids, and builds the
/// cosmetics screen in code. LoadCosmeticsFromBundle fills the dictionary from a bundle's prefabs,
/// and ToggleCosmetic flips an id in the selection, syncing it to other players only once a local
/// player exists. SpawnCosmeticGUI returns early when nothing is loaded; otherwise it builds the
/// screen, whose preview model's CosmeticApplication dresses itself from the selection in its
/// Awake, and a five-column grid of buttons that toggle an id, save it and redress the preview. In
/// game the screen moves onto the HUD canvas at 0.9 scale; on the main menu it is scaled by 2.
/// </summary>
public class CosmeticRegistry
{
    public static Dictionary<string, CosmeticInstance> cosmeticInstances = new Dictionary<string, CosmeticInstance>();
    public static List<string> locallySelectedCosmetics = new List<string>();
    public static Transform cosmeticGUIGlobalScale;
    public static bool menuIsInGame;
    internal static CosmeticApplication displayGuyCosmeticApplication;

    // Disabled ids are left out, and of two equal ids the first loaded wins.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LoadCosmeticsFromBundle(AssetBundle bundle, string bundleName = null)
    {
        string[] disabled = MainClass.disabledCosmetics.Value.Split(',');
        int added = 0;
        foreach (string asset in bundle.GetAllAssetNames().Where(a => a.EndsWith(".prefab")))
        {
            GameObject prefab = bundle.LoadAsset<GameObject>(asset);
            CosmeticInstance c = prefab != null ? prefab.GetComponent<CosmeticInstance>() : null;
            if (c == null || disabled.Contains(c.cosmeticId) || cosmeticInstances.ContainsKey(c.cosmeticId)) continue;
            cosmeticInstances.Add(c.cosmeticId, c);
            added++;
        }
        MainClass.StaticLogger.LogInfo($"Loaded {added} cosmetics from {bundleName ?? bundle.name}");
    }

    public static void ToggleCosmetic(string cosmeticId)
    {
        if (!locallySelectedCosmetics.Remove(cosmeticId)) locallySelectedCosmetics.Add(cosmeticId);
        if (StartOfRound.Instance != null && StartOfRound.Instance.localPlayerController != null) CosmeticSyncPatch.SyncCosmeticsToOtherClients();
    }

    public static bool IsEquipped(string cosmeticId) => locallySelectedCosmetics.Contains(cosmeticId);

    public static List<string> GetCosmeticsToSync() => locallySelectedCosmetics.Where(cosmeticInstances.ContainsKey).ToList();

    public static void UpdateCosmeticsOnDisplayGuy(bool startEnabled)
    {
        displayGuyCosmeticApplication.ClearCosmetics();
        foreach (string id in locallySelectedCosmetics) displayGuyCosmeticApplication.ApplyCosmetic(id, startEnabled);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SpawnCosmeticGUI(bool mainMenu)
    {
        if (cosmeticInstances.Count == 0) return;
        menuIsInGame = !mainMenu;

        var root = new GameObject("TestOverlay");
        RectTransform canvas = Part("Canvas", root.transform, 0, 0, 0, 0);
        canvas.gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        RectTransform global = Part("GlobalScale", canvas, 0, 0, 0, 0);
        cosmeticGUIGlobalScale = global;
        RectTransform screen = Part("CosmeticsScreen", global, 0, 0, 960, 540);
        screen.gameObject.SetActive(false);

        Part("Blackout", screen, 0, 0, 1920, 1080, new Color(0f, 0f, 0f, 0.9f));
        Transform holder = new GameObject("ObjectHolder").transform;
        holder.SetParent(screen, false);
        holder.localPosition = new Vector3(180f, 0f, -100f);
        Transform model = PlayerControllerB.BuildModel(holder);
        new GameObject("Spot Light").AddComponent<Light>().transform.SetParent(holder, false);
        Part("CosmeticsHolderBG", screen, -200, 0, 480, 440, new Color(0.1f, 0.05f, 0.02f, 0.9f));
        Part("CosmeticsHolderBorder", screen, -200, 0, 490, 450, new Color(1f, 0.4f, 0.1f, 0.3f));
        Part("Scrollbar", screen, 50, 0, 12, 440, Color.gray);
        Part("Content", Part("CosmeticsHolder", screen, -200, 0, 460, 420), 0, 0, 460, 420);

        Button activate = AddButton("ActivateButton", global, 380, -230, 160, 40);
        activate.onClick.AddListener(() => { screen.gameObject.SetActive(true); activate.gameObject.SetActive(false); });
        Part("Text", activate.transform, 0, 0, 160, 40).gameObject.AddComponent<TextMeshProUGUI>().text = "Cosmetics";
        AddButton("ExitButton", screen, 430, 220, 80, 80).onClick.AddListener(() => { screen.gameObject.SetActive(false); activate.gameObject.SetActive(true); });
        SpinDragger spin = Part("SpinAreaButton", screen, 180, 0, 300, 460, Color.clear).gameObject.AddComponent<SpinDragger>();
        spin.target = model.Find("metarig/spine").gameObject;
        spin.dragSpeed = 1.72f;
        AddButton("EnableButton", screen, 70, -240, 40, 40).onClick.AddListener(() => SetSyncOther(true));
        AddButton("DisableButton", screen, 120, -240, 40, 40).onClick.AddListener(() => SetSyncOther(false));
        Part("DisableCosmeticsText", screen, -90, -240, 240, 40).gameObject.AddComponent<TextMeshProUGUI>().text = "Show cosmetics";

        // The preview model dresses itself when the screen first opens (its Awake).
        displayGuyCosmeticApplication = model.Find("metarig").gameObject.AddComponent<CosmeticApplication>();
        displayGuyCosmeticApplication.parentType = ParentType.DisplayGuy;

        if (menuIsInGame)
        {
            // In game the screen lives on the game's HUD canvas, opened from the quick menu.
            global.SetParent(GameObject.Find("Systems/UI/Canvas").transform, false);
            global.localPosition = Vector3.zero;
            global.localScale = Vector3.one * 0.9f;
            Object.Destroy(root);
            holder.localPosition = new Vector3(210f, 0f, -100f);
            activate.gameObject.SetActive(false);
        }
        else global.localScale = Vector3.one * 2f;
        PopulateCosmetics(screen.Find("CosmeticsHolder/Content"));
    }

    // One button per cosmetic: a click wears or takes it off, saves and dresses the preview.
    private static void PopulateCosmetics(Transform content)
    {
        int i = 0;
        foreach (CosmeticInstance c in cosmeticInstances.Values)
        {
            string id = c.cosmeticId;
            Button cell = AddButton(id, content, -180 + i % 5 * 90, 165 - i / 5 * 90, 80, 80);
            Part("Icon", cell.transform, 0, 0, 70, 70).gameObject.AddComponent<RawImage>().texture = c.icon;
            GameObject selected = Part("Selected", cell.transform, 0, 0, 80, 80, new Color(1f, 0.5f, 0f, 0.4f)).gameObject;
            selected.SetActive(IsEquipped(id));
            cell.onClick.AddListener(() =>
            {
                ToggleCosmetic(id);
                selected.SetActive(IsEquipped(id));
                MainClass.WriteCosmeticsToFile();
                UpdateCosmeticsOnDisplayGuy(true);
            });
            i++;
        }
    }

    private static void SetSyncOther(bool on)
    {
        MainClass.cosmeticsSyncOther.Value = on;
        MainClass.StaticConfig.Save();
    }

    // A UI part centred at (x, y) in its parent, with an image when given a colour.
    private static RectTransform Part(string name, Transform parent, float x, float y, float w, float h, Color? color = null)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(w, h);
        if (color.HasValue) rt.gameObject.AddComponent<Image>().color = color.Value;
        return rt;
    }

    private static Button AddButton(string name, Transform parent, float x, float y, float w, float h)
    {
        RectTransform rt = Part(name, parent, x, y, w, h, Color.white);
        Button button = rt.gameObject.AddComponent<Button>();
        button.targetGraphic = rt.GetComponent<Image>();
        return button;
    }
}
