// Stand-in for the cosmetics mod's patches on the game: the cosmetics screen on the main menu and in
// the quick menu, and the sync of what each player wears through named network messages.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using MoreCompany.Cosmetics;
using Unity.Collections;
using Unity.Netcode;

namespace MoreCompany;

[HarmonyPatch]
public static class CosmeticPatches
{
    [HarmonyPatch(typeof(MenuManager), "Awake")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void MenuAwake(MenuManager __instance)
    {
        if (!__instance.isInitScene) CosmeticRegistry.SpawnCosmeticGUI(true);
    }

    [HarmonyPatch(typeof(QuickMenuManager), "Start")]
    [HarmonyPostfix]
    private static void QuickMenuStart() => CosmeticRegistry.SpawnCosmeticGUI(false);

    [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.OpenQuickMenu))]
    [HarmonyPostfix]
    private static void QuickMenuOpened(QuickMenuManager __instance) => ToggleQuickMenu(__instance);

    [HarmonyPatch(typeof(QuickMenuManager), nameof(QuickMenuManager.CloseQuickMenu))]
    [HarmonyPostfix]
    private static void QuickMenuClosed(QuickMenuManager __instance) => ToggleQuickMenu(__instance);

    // In game the button shows only while the quick menu is open, and the screen closes with it.
    public static void ToggleQuickMenu(QuickMenuManager __instance)
    {
        if (!CosmeticRegistry.menuIsInGame || CosmeticRegistry.cosmeticGUIGlobalScale == null) return;
        CosmeticRegistry.cosmeticGUIGlobalScale.Find("ActivateButton").gameObject.SetActive(__instance.isMenuOpen);
        if (!__instance.isMenuOpen) CosmeticRegistry.cosmeticGUIGlobalScale.Find("CosmeticsScreen").gameObject.SetActive(false);
    }
}

// Each player sends what it wears to the host, which puts it on that player and passes it on.
[HarmonyPatch]
public static class CosmeticSyncPatch
{
    private const string ToServer = "MC_SV_SyncCosmetics";
    private const string ToClient = "MC_CL_ReceiveCosmetics";

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.ConnectClientToPlayerObject))]
    [HarmonyPostfix]
    private static void Connected()
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm.IsServer) nm.CustomMessagingManager.RegisterNamedMessageHandler(ToServer, ServerReceive);
        else nm.CustomMessagingManager.RegisterNamedMessageHandler(ToClient, ClientReceive);
        SyncCosmeticsToOtherClients(requestAll: true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SyncCosmeticsToOtherClients(PlayerControllerB playerControllerTmp = null, bool disabled = false, bool requestAll = false)
    {
        PlayerControllerB player = playerControllerTmp != null ? playerControllerTmp : StartOfRound.Instance.localPlayerController;
        int playerId = (int)player.playerClientId;
        string ids = disabled ? "" : string.Join(",", CosmeticRegistry.GetCosmeticsToSync());
        // A client dresses its own player at once; the host does it in its handler.
        if (!NetworkManager.Singleton.IsServer) Apply(playerId, ids);
        Send(ToServer, 0ul, playerId, ids, requestAll);
    }

    private static void ServerReceive(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out int playerId);
        reader.ReadValueSafe(out string ids);
        Apply(playerId, ids);
        foreach (ulong client in NetworkManager.Singleton.ConnectedClientsIds)
            if (client != 0ul && client != sender) Send(ToClient, client, playerId, ids);
    }

    private static void ClientReceive(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out int playerId);
        reader.ReadValueSafe(out string ids);
        Apply(playerId, ids);
    }

    private static void Send(string name, ulong client, int playerId, string ids, bool? requestAll = null)
    {
        int size = FastBufferWriter.GetWriteSize(playerId) + FastBufferWriter.GetWriteSize(ids)
            + (requestAll.HasValue ? FastBufferWriter.GetWriteSize(requestAll.Value) : 0);
        using (var writer = new FastBufferWriter(size, Allocator.Temp))
        {
            writer.WriteValueSafe(playerId);
            writer.WriteValueSafe(ids);
            if (requestAll.HasValue) writer.WriteValueSafe(requestAll.Value);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(name, client, writer);
        }
    }

    // Dresses that player's model with the given ids, replacing what it wore.
    private static void Apply(int playerId, string ids)
    {
        PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
        if (playerId < 0 || playerId >= players.Length || players[playerId] == null) return;
        CosmeticApplication app = players[playerId].GetComponentInChildren<CosmeticApplication>(true);
        if (app == null) return;
        app.ClearCosmetics();
        foreach (string id in ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) app.ApplyCosmetic(id, MainClass.cosmeticsSyncOther.Value);
    }
}
