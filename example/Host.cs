using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalLevelLoader;
using MoreCompany;
using MoreCompany.Cosmetics;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace CosmeticsMenuPlus.Example;

// Does the host's part around the plugin: BepInEx's loading, the engine's frames and input, the
// game's menu and rounds, and the other players' side of the network, one command at a time.
public class Host
{
    private const string ItemsFile = "scrap-items.txt";
    // The moon the host's rounds land on; items listed for another moon are only in the item list.
    private const string Moon = "Experimentation";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // Payloads `sent` can decode, one letter a value: i int, u ulong, b bool, s string.
    private static readonly Dictionary<string, string> Layouts = new()
    {
        ["CMP_SV_Tints"] = "isb",
        ["CMP_CL_Tints"] = "is",
        ["MC_SV_SyncCosmetics"] = "isb",
        ["MC_CL_ReceiveCosmetics"] = "is",
    };

    public string GameFolder { get; }
    private readonly TextWriter output;
    private StringWriter printed = new();
    // The open scene's root objects (main menu or game), destroyed when it closes.
    private readonly List<GameObject> scene = new();
    private bool inGame;
    private Transform gameCanvas;
    private PlayerControllerB[] players;
    private int sentSeen;
    // Loaded at the first game, as the game loads its items and moons; kept for later games.
    private List<Item> items;
    private SelectableLevel level;

    private Host(string folder, TextWriter output)
    {
        GameFolder = folder;
        this.output = output;
    }

    public static Host Start(string gameFolder = null, TextWriter output = null)
    {
        string folder = gameFolder ?? Directory.CreateTempSubdirectory("cmp-game-").FullName;
        string plugins = Path.Combine(folder, "BepInEx", "plugins");
        if (!Directory.Exists(plugins))
        {
            // A new game folder gets the example packs and items, which the user can then edit.
            string seed = Path.Combine(AppContext.BaseDirectory, "game");
            Directory.CreateDirectory(plugins);
            foreach (string f in Directory.GetFiles(seed, "*.cosmetics")) File.Copy(f, Path.Combine(plugins, Path.GetFileName(f)));
            File.Copy(Path.Combine(seed, ItemsFile), Path.Combine(folder, ItemsFile));
        }
        Host host = new Host(folder, output ?? TextWriter.Null);
        Chainloader.Initialize(folder);
        // At the main menu's scale of 2 the layout is too big for this screen, so it has to fit itself.
        Engine.SetScreenSize(1280, 720);
        new GameObject("EventSystem").AddComponent<EventSystem>();
        // BepInEx loads the plugins before the main menu scene, so the mod's menu hook is in place.
        Chainloader.Start(new[] { typeof(MainClass).Assembly, Assembly.Load("CosmeticsMenuPlus") });
        host.OpenMainMenu();
        host.Frames(3);
        return host;
    }

    // Runs one command line and returns what it printed; a frame always runs after it.
    public string Run(string line)
    {
        printed = new StringWriter();
        foreach (Action step in new Action[] { () => Execute(line), () => Engine.RunFrame() })
        {
            try { step(); }
            catch (Exception e) { Print("error: " + e.GetBaseException().Message); }
        }
        string text = printed.ToString();
        output.Write(text);
        output.Flush();
        return text;
    }

    // An object path from the canvas, as `show` prints it; it may also start at any object below
    // the canvas ("Item_red_cap"), or with '/' at a root object ("/Player1"); name[i] picks the
    // i-th child of that name.
    public Transform Find(string path)
    {
        if (path.StartsWith("/")) return GameObject.Find(path.Substring(1))?.transform;
        Transform t = Canvas();
        if (t == null || string.IsNullOrEmpty(path)) return t;
        string[] parts = path.Trim('/').Split('/');
        if (Child(t, parts[0]) == null) t = Below(t).FirstOrDefault(d => Child(d, parts[0]) != null);
        foreach (string p in parts) t = t != null ? Child(t, p) : null;
        return t;
    }

    private void Execute(string line)
    {
        // Words, or "quoted text" with backslash escapes; a line starting with # is a comment.
        List<string> a = Regex.Matches(line, "(?:[^\\s\"]|\"(?:[^\"\\\\]|\\\\.)*\")+").Select(m => Unquote(m.Value)).ToList();
        if (a.Count == 0 || a[0].StartsWith("#")) return;
        switch (a[0])
        {
            case "show": Show(a.Count > 1 ? Need<Transform>(a[1]) : Canvas() ?? throw Fail("no canvas yet"), 0); break;
            case "click": Click(Need<Transform>(Arg(a, 1)), PointerEventData.InputButton.Left); break;
            case "rightclick": Click(Need<Transform>(Arg(a, 1)), PointerEventData.InputButton.Right); break;
            case "type": Type(Need<TMP_InputField>(Arg(a, 1)), string.Join(" ", a.Skip(2))); break;
            case "slide": Need<Slider>(Arg(a, 1)).value = Num(Arg(a, 2)); break;
            case "key": PressKeys(Arg(a, 1)); break;
            case "drag": Drag(Need<Transform>(Arg(a, 1)), Num(Arg(a, 2)), Num(Arg(a, 3))); break;
            case "scroll": Scroll(Need<Transform>(Arg(a, 1)), Num(Arg(a, 2))); break;
            case "wait": Frames(Mathf.Max(1, Mathf.CeilToInt(Num(Arg(a, 1)) * 60f))); break;
            case "quickmenu": QuickMenu(Arg(a, 1)); break;
            case "host": case "join": StartGame(a[0] == "host"); break;
            case "leave": Leave(); break;
            case "land": Land(); break;
            case "connect": Connect(ulong.Parse(Arg(a, 1))); break;
            case "disconnect": Network().DisconnectClient(ulong.Parse(Arg(a, 1))); break;
            case "receive": Receive(ulong.Parse(Arg(a, 1)), Arg(a, 2), a.Skip(3)); break;
            case "sent": Sent(); break;
            case "files": Files(); break;
            case "quit": break;
            default: throw Fail("unknown command " + a[0]);
        }
    }


    private Transform Canvas()
    {
        if (inGame) return gameCanvas;
        // On the main menu the mod's own overlay canvas holds its GUI and the plugin's.
        Transform g = CosmeticRegistry.cosmeticGUIGlobalScale;
        return g != null ? g.parent : null;
    }

    private void Show(Transform t, int depth, string name = null)
    {
        StringBuilder line = new StringBuilder(new string(' ', depth * 2) + (name ?? t.name));
        int bare = line.Length;
        Describe(t, line);
        // A part that shows nothing and holds nothing is left out (e.g. a colour dot that is off).
        if (depth > 0 && line.Length == bare && !t.Cast<Transform>().Any(c => c.gameObject.activeSelf)) return;
        // A button's labels go on its own line, to keep the tree short.
        bool button = t.GetComponent<Button>() != null;
        foreach (Transform c in t) if (button && IsLabel(c) && c.GetComponent<TMP_Text>().text.Length > 0) Describe(c, line);
        Print(line.ToString());
        // An input field and a slider show their value; their parts add nothing.
        if (t.GetComponent<TMP_InputField>() != null || t.GetComponent<Slider>() != null) return;
        Dictionary<string, int> seen = new();
        foreach (Transform c in t)
        {
            int i = seen.TryGetValue(c.name, out int n) ? n : 0;
            seen[c.name] = i + 1;
            // Of the 3D objects (the preview model, the scrap model) only the paths to what is drawn.
            if (!c.gameObject.activeSelf || (button && IsLabel(c)) || (!(c is RectTransform) && c.GetComponentInChildren<Renderer>() == null)) continue;
            bool twin = t.Cast<Transform>().Count(x => x.name == c.name) > 1;
            Show(c, depth + 1, twin ? c.name + "[" + i + "]" : c.name);
        }
    }

    private static bool IsLabel(Transform t) => t.name == "Label" && t.childCount == 0 && t.GetComponent<TMP_Text>() != null;

    private static void Describe(Transform t, StringBuilder line)
    {
        TMP_Text text = t.GetComponent<TMP_Text>();
        if (text != null && text.enabled) line.Append(" \"" + text.text + "\"");
        Button button = t.GetComponent<Button>();
        if (button != null) line.Append(" button " + Hex(button.colors.normalColor) + (button.interactable ? "" : " disabled"));
        Outline outline = t.GetComponent<Outline>();
        if (outline != null && outline.enabled) line.Append(" outline");
        Image image = t.GetComponent<Image>();
        // A button's own image is white under its colour tint, so only other images are shown.
        if (image != null && image.enabled && (button == null || button.targetGraphic != image)) line.Append(" image " + Hex(image.color));
        RawImage raw = t.GetComponent<RawImage>();
        if (raw != null && raw.enabled) line.Append(raw.texture != null ? " texture " + raw.texture.width + "x" + raw.texture.height : " image " + Hex(raw.color));
        Slider slider = t.GetComponent<Slider>();
        if (slider != null) line.Append(" slider " + slider.value.ToString("0.##", Inv));
        TMP_InputField field = t.GetComponent<TMP_InputField>();
        if (field != null) line.Append(" input \"" + field.text + "\"");
        if (!Mathf.Approximately(t.localScale.x, 1f)) line.Append(" scale " + t.localScale.x.ToString("0.##", Inv));
        int turned = (Mathf.RoundToInt(t.localRotation.eulerAngles.y) % 360 + 360) % 360;
        if (turned != 0 && !(t is RectTransform)) line.Append(" turned " + turned);
        Renderer renderer = t.GetComponent<Renderer>();
        Material m = renderer != null && renderer.enabled ? renderer.sharedMaterial : null;
        if (m != null) line.Append(" material " + m.name + (m.HasProperty("_BaseColor") ? " " + Hex(m.GetColor("_BaseColor")) : ""));
    }

    private static string Hex(Color c) =>
        "#" + string.Concat(new[] { c.r, c.g, c.b, c.a }.Take(c.a < 1f ? 4 : 3).Select(v => Mathf.RoundToInt(Mathf.Clamp01(v) * 255f).ToString("X2")));


    // What the event system would send to an object under the pointer, the pointer moved there first.
    private static PointerEventData Pointer(Transform t, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
    {
        Vector2 at = RectTransformUtility.WorldToScreenPoint(null, t.position);
        Mouse.current.SetPosition(at);
        return new PointerEventData(EventSystem.current) { button = button, position = at };
    }

    private static void Click(Transform t, PointerEventData.InputButton button)
    {
        PointerEventData e = Pointer(t, button);
        ButtonControl right = Mouse.current.rightButton;
        if (button == PointerEventData.InputButton.Right)
        {
            // Pressed, then released in the frame that clicks, as a real right click.
            right.SetPressed(true);
            Engine.RunFrame();
            right.SetPressed(false);
            Engine.RunFrame();
        }
        // A left press selects what it hits, or nothing (so an input field loses the focus).
        else EventSystem.current.SetSelectedGameObject(t.GetComponent<Selectable>() != null ? t.gameObject : null);
        ExecuteEvents.Execute(t.gameObject, e, ExecuteEvents.pointerDownHandler);
        ExecuteEvents.Execute(t.gameObject, e, ExecuteEvents.pointerUpHandler);
        ExecuteEvents.Execute(t.gameObject, e, ExecuteEvents.pointerClickHandler);
        Engine.RunFrame();
    }

    private static void Type(TMP_InputField field, string text)
    {
        EventSystem.current.SetSelectedGameObject(field.gameObject);
        field.ActivateInputField();
        field.text = text;
        Engine.RunFrame();
        // Enter ends the edit; the field stays selected until something else is clicked.
        field.DeactivateInputField();
    }

    private static void PressKeys(string combo)
    {
        Keyboard k = Keyboard.current;
        List<ButtonControl> keys = combo.ToLowerInvariant().Split('+').Select(p =>
            p == "ctrl" ? k.ctrlKey : p == "shift" ? k.shiftKey
            : p.Length == 1 && p[0] >= 'a' && p[0] <= 'z' ? (ButtonControl)k[Enum.Parse<Key>(p.ToUpperInvariant())]
            : throw Fail("unknown key " + p + " (ctrl, shift and a letter)")).ToList();
        keys.ForEach(c => c.SetPressed(true));
        Engine.RunFrame();
        keys.ForEach(c => c.SetPressed(false));
        Engine.RunFrame();
    }

    // Pressed over the object's centre, moved in five frames, released.
    private static void Drag(Transform t, float dx, float dy)
    {
        PointerEventData e = Pointer(t);
        Vector2 from = e.position;
        Mouse.current.leftButton.SetPressed(true);
        ExecuteEvents.Execute(t.gameObject, e, ExecuteEvents.pointerDownHandler);
        Engine.RunFrame();
        for (int i = 1; i <= 5; i++)
        {
            Mouse.current.SetPosition(e.position = from + new Vector2(dx, dy) * (i / 5f));
            Engine.RunFrame();
        }
        Mouse.current.leftButton.SetPressed(false);
        ExecuteEvents.Execute(t.gameObject, e, ExecuteEvents.pointerUpHandler);
        Engine.RunFrame();
    }

    private static void Scroll(Transform t, float dy)
    {
        PointerEventData e = Pointer(t);
        e.scrollDelta = new Vector2(0f, dy);
        Mouse.current.SetScroll(e.scrollDelta);
        ExecuteEvents.Execute(t.gameObject, e, ExecuteEvents.scrollHandler);
        Engine.RunFrame();
    }

    private void Frames(int n)
    {
        for (int i = 0; i < n; i++) Engine.RunFrame();
    }


    // A root object of the open scene with one component.
    private T Make<T>(string name) where T : Component
    {
        GameObject go = new GameObject(name, typeof(T));
        scene.Add(go);
        return go.GetComponent<T>();
    }

    private void OpenMainMenu()
    {
        inGame = false;
        // The mod hooks MenuManager.Awake to spawn its GUI, which the plugin then rebuilds.
        Make<MenuManager>("MenuManager");
    }

    private void CloseScene()
    {
        Transform menuGui = inGame ? null : CosmeticRegistry.cosmeticGUIGlobalScale;
        if (menuGui != null) UnityEngine.Object.Destroy(menuGui.root.gameObject);
        foreach (GameObject go in scene) UnityEngine.Object.Destroy(go);
        scene.Clear();
        Engine.RunFrame();
    }

    private void StartGame(bool asHost)
    {
        if (inGame) throw Fail("already in a game; leave first");
        LoadItems();
        CloseScene();
        inGame = true;

        // The game's HUD canvas, where the mod puts its in-game GUI.
        Transform ui = new GameObject("UI").transform;
        ui.SetParent(Make<Transform>("Systems"), false);
        gameCanvas = new GameObject("Canvas", typeof(RectTransform)).transform;
        gameCanvas.SetParent(ui, false);
        gameCanvas.gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;

        NetworkManager nm = Make<NetworkManager>("NetworkManager");
        if (asHost) nm.StartHost(); else nm.StartClient();
        sentSeen = 0;

        StartOfRound round = Make<StartOfRound>("StartOfRound");
        round.allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        round.allItemsList.itemsList.AddRange(items);
        round.unlockablesList = ScriptableObject.CreateInstance<UnlockablesList>();
        // The suits on the rack, each with its unlockable of the same index.
        string[] suitNames = { "Orange suit", "Green suit", "Hazard suit", "Pajama suit" };
        float[] suitHues = { 0.07f, 0.35f, 0.14f, 0.62f };
        UnlockableSuit[] suits = new UnlockableSuit[suitNames.Length];
        for (int i = 0; i < suits.Length; i++)
        {
            Material material = MakeMaterial(suitNames[i], Color.HSVToRGB(suitHues[i], 0.8f, 0.9f), striped: true);
            round.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = suitNames[i], suitMaterial = material });
            suits[i] = Make<UnlockableSuit>("Suit" + i);
            suits[i].syncedSuitID.Value = i;
            suits[i].suitMaterial = material;
        }

        // Four player slots; slot 0 is the host, the joining client gets slot 1, others come on `connect`.
        players = new PlayerControllerB[4];
        for (int i = 0; i < players.Length; i++)
        {
            PlayerControllerB p = Make<PlayerControllerB>("Player" + i);
            p.playerClientId = (ulong)i;
            p.actualClientId = i == 0 || (i == 1 && !asHost) ? (ulong)i : 0;
            PlayerControllerB.BuildModel(p.transform).Find("metarig").gameObject.AddComponent<CosmeticApplication>().parentType = ParentType.Player;
            suits[0].SwitchSuitToThis(p);
            players[i] = p;
        }
        PlayerControllerB local = players[asHost ? 0 : 1];
        round.allPlayerScripts = players;
        round.localPlayerController = local;

        Make<RoundManager>("RoundManager").currentLevel = level;
        Make<GameNetworkManager>("GameNetworkManager").localPlayerController = local;

        local.ConnectClientToPlayerObject();
        // The mod hooks the quick menu's Start (next frame) to spawn its in-game GUI.
        Make<QuickMenuManager>("QuickMenuManager");
        Frames(2);
        Print((asHost ? "hosting" : "joined") + " a game on " + Moon + " as player " + local.playerClientId + " (client " + nm.LocalClientId + ")");
    }

    private void Leave()
    {
        if (!inGame) throw Fail("not in a game");
        GameNetworkManager.Instance.SetInstanceValuesBackToDefault();
        NetworkManager.Singleton.Shutdown();
        CloseScene();
        OpenMainMenu();
        Frames(2);
        Print("back on the main menu");
    }

    private void QuickMenu(string what)
    {
        QuickMenuManager menu = inGame ? UnityEngine.Object.FindObjectOfType<QuickMenuManager>() : null;
        if (menu == null) throw Fail("no quick menu: host or join a game first");
        if (what == "open") menu.OpenQuickMenu();
        else if (what == "close") menu.CloseQuickMenu();
        else throw Fail("quickmenu open|close");
    }

    private void Land()
    {
        RoundManager rm = inGame ? RoundManager.Instance : null;
        if (rm == null) throw Fail("no round: host a game first");
        rm.SpawnScrapInLevel();
        Print("spawned: " + string.Join(", ", rm.lastSpawned.Select(i => i.itemName)));
    }

    // The items file: name|min-max|weight|two-handed|metal|moon:rarity|source.
    private void LoadItems()
    {
        if (items != null) return;
        items = new List<Item>();
        level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.PlanetName = Moon;
        foreach (string line in File.ReadAllLines(Path.Combine(GameFolder, ItemsFile)))
        {
            string[] f = line.Split('|').Select(s => s.Trim()).ToArray();
            if (line.TrimStart().StartsWith("#") || f.Length < 7) continue;
            string[] value = f[1].Split('-'), moon = f[5].Split(':');
            Color colour = Color.HSVToRGB(f[0].Sum(ch => ch) * 37 % 360 / 360f, 0.6f, 0.85f);
            Item item = ScriptableObject.CreateInstance<Item>();
            item.name = item.itemName = f[0];
            item.isScrap = true;
            item.minValue = int.Parse(value[0]);
            item.maxValue = int.Parse(value[1]);
            item.weight = Num(f[2]);
            item.twoHanded = f[3] == "yes";
            item.isConductiveMetal = f[4] == "yes";
            item.itemIcon = Sprite.Create(MakeTexture(16, colour, colour), new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 100f);
            // A prefab (inactive, as an asset) with one visible part.
            item.spawnPrefab = new GameObject(f[0]);
            item.spawnPrefab.SetActive(false);
            GameObject part = new GameObject("Model", typeof(MeshFilter), typeof(MeshRenderer));
            part.transform.SetParent(item.spawnPrefab.transform, false);
            part.transform.localScale = Vector3.one * (item.twoHanded ? 0.6f : 0.3f);
            part.GetComponent<MeshFilter>().sharedMesh = new Mesh { name = "Cube", bounds = new Bounds(Vector3.zero, Vector3.one) };
            part.GetComponent<MeshRenderer>().sharedMaterial = MakeMaterial(f[0], colour, false);
            items.Add(item);
            if (moon[0] == Moon) level.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = item, rarity = int.Parse(moon[1]) });
            bool vanilla = f[6] == "vanilla";
            PatchedContent.ExtendedItems.Add(new ExtendedItem { Item = item, ContentType = vanilla ? ContentType.Vanilla : ContentType.Custom, ModName = vanilla ? "Lethal Company" : f[6] });
        }
    }

    private static Material MakeMaterial(string name, Color colour, bool striped)
    {
        Material m = new Material(Shader.Find("HDRP/Lit")) { name = name };
        m.SetColor("_BaseColor", colour);
        m.SetTexture("_BaseColorMap", MakeTexture(4, colour, striped ? colour * 0.7f : colour));
        return m;
    }

    private static Texture2D MakeTexture(int size, Color a, Color b)
    {
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++) tex.SetPixel(x, y, y % 2 == 0 ? a : b);
        tex.Apply();
        return tex;
    }


    private NetworkManager Network() => (inGame ? NetworkManager.Singleton : null) ?? throw Fail("not in a game");

    private void Connect(ulong id)
    {
        NetworkManager nm = Network();
        if (id == 0 || id >= (ulong)players.Length) throw Fail("client ids 1 to " + (players.Length - 1) + " have a player slot");
        // The joining client gets the player slot of its own number.
        players[id].actualClientId = id;
        nm.ConnectRemoteClient(id);
    }

    // Values are type:value; the writer is made with their exact size, as the plugin does.
    private void Receive(ulong sender, string name, IEnumerable<string> values)
    {
        NetworkManager nm = Network();
        List<string[]> typed = values.Select(v => v.Split(':', 2)).ToList();
        int size = typed.Sum(v => v.Length < 2 ? 0 : v[0] == "int" ? 4 : v[0] == "ulong" ? 8 : v[0] == "bool" ? 1 : FastBufferWriter.GetWriteSize(v[1]));
        using FastBufferWriter w = new FastBufferWriter(size, Allocator.Temp);
        foreach (string[] v in typed)
        {
            if (v.Length < 2) throw Fail("values are int:1 ulong:2 bool:true string:\"...\"");
            else if (v[0] == "int") w.WriteValueSafe(int.Parse(v[1], Inv));
            else if (v[0] == "ulong") w.WriteValueSafe(ulong.Parse(v[1], Inv));
            else if (v[0] == "bool") w.WriteValueSafe(bool.Parse(v[1]));
            else if (v[0] == "string") w.WriteValueSafe(v[1]);
            else throw Fail("unknown value type " + v[0]);
        }
        if (!nm.CustomMessagingManager.Deliver(name, sender, w.ToArray())) Print("no handler for " + name);
    }

    private void Sent()
    {
        var box = Network().CustomMessagingManager.Outbox;
        if (sentSeen >= box.Count) Print("nothing sent");
        for (; sentSeen < box.Count; sentSeen++)
        {
            var m = box[sentSeen];
            string values = m.Data.Length + " bytes";
            if (Layouts.TryGetValue(m.Name, out string layout))
            {
                using FastBufferReader r = new FastBufferReader(m.Data, Allocator.Temp);
                values = string.Join(" ", layout.Select(c =>
                {
                    switch (c)
                    {
                        case 'i': r.ReadValueSafe(out int i); return "int:" + i;
                        case 'u': r.ReadValueSafe(out ulong u); return "ulong:" + u;
                        case 'b': r.ReadValueSafe(out bool b); return "bool:" + b.ToString().ToLowerInvariant();
                        default: r.ReadValueSafe(out string s); return "string:\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
                    }
                }));
            }
            Print(m.Name + " -> " + m.ClientId + ": " + values);
        }
    }


    private void Files()
    {
        foreach (string f in Directory.GetFiles(GameFolder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            string rel = Path.GetRelativePath(GameFolder, f);
            // The seeded packs and items are the user's, not written by the plugin or the mod.
            if (rel == ItemsFile || rel.EndsWith(".cosmetics")) continue;
            Print(rel + "  (" + new FileInfo(f).Length + " bytes)");
            if (!rel.EndsWith(".txt") && !rel.EndsWith(".cfg")) continue;
            foreach (string l in File.ReadLines(f))
                if (l.Trim().Length > 0 && !l.StartsWith("#")) Print("    " + l);
        }
    }


    private void Print(string s) => printed.WriteLine(s);

    private static Exception Fail(string message) => new ArgumentException(message);

    private static string Arg(List<string> a, int i) => i < a.Count ? a[i] : throw Fail(a[0] + ": missing argument " + i);

    private static float Num(string s) => float.Parse(s, NumberStyles.Float, Inv);

    private static string Unquote(string s) =>
        Regex.Replace(s, "\"((?:[^\"\\\\]|\\\\.)*)\"", m => Regex.Unescape(m.Groups[1].Value));

    private T Need<T>(string path) where T : Component
    {
        Transform t = Find(path) ?? throw Fail("no object at " + path);
        // The event system reaches only what is on screen.
        if (!t.gameObject.activeInHierarchy) throw Fail(path + " is hidden");
        return t.GetComponent<T>() ?? throw Fail(path + " has no " + typeof(T).Name);
    }

    private static Transform Child(Transform t, string name)
    {
        int index = 0;
        Match m = Regex.Match(name, @"^(.*)\[(\d+)\]$");
        if (m.Success) { name = m.Groups[1].Value; index = int.Parse(m.Groups[2].Value); }
        foreach (Transform c in t) if (c.name == name && index-- == 0) return c;
        return null;
    }

    // Breadth-first through what is shown, so the nearest visible object of a name wins.
    private static IEnumerable<Transform> Below(Transform root)
    {
        Queue<Transform> queue = new Queue<Transform>();
        queue.Enqueue(root);
        while (queue.Count > 0)
        {
            Transform t = queue.Dequeue();
            yield return t;
            foreach (Transform c in t) if (c.gameObject.activeSelf) queue.Enqueue(c);
        }
    }
}
