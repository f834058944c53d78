using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MoreCompany;
using MoreCompany.Cosmetics;
using UnityEngine;
using GameNetcodeStuff;
using Unity.Netcode;

namespace CosmeticsMenuPlus;

// The colours on cosmetics, applied in one place: CosmeticApplication, the thing that spawns every
// cosmetic no matter who decides it.
//
// Two kinds of colour live here, deliberately not the same:
//   local   yours. Persisted, applied to what YOU wear, and sent to the others.
//   remote  theirs, if their mod said so. Applied to what THEY wear, nothing else.
internal static class Tints
{
    private static readonly string SavePath = Path.Combine(BepInEx.Paths.ConfigPath, "landelia.cosmeticsmenuplus.tints.txt");
    private static readonly Dictionary<string, Tint> local = new Dictionary<string, Tint>();

    // Per player id.
    private static readonly Dictionary<int, Dictionary<string, Tint>> remote = new Dictionary<int, Dictionary<string, Tint>>();
    private static bool loaded;

    // The owner of cosmetics on a display rather than on a player; those show the local player's colours.
    public const int DisplayOwner = -2;

    public static Tint GetLocal(string id) { Load(); return local.TryGetValue(id, out Tint t) ? t : Tint.None; }

    public static void SetLocal(string id, Tint tint)
    {
        Load();
        // Neutral tints are removed instead of stored, so Save and SerializeWorn only carry real
        // colours.
        if (tint.IsNone) local.Remove(id); else local[id] = tint;
    }

    public static void Save()
    {
        try { File.WriteAllLines(SavePath, local.Select(p => p.Value.Serialize(p.Key))); }
        catch (Exception e) { Plugin.Log.LogWarning($"Couldn't save tints: {e.Message}"); }
    }

    private static void Load()
    {
        if (loaded) return;
        loaded = true;
        if (!File.Exists(SavePath)) return;
        // Lazy, one-time read; lines that fail to parse are skipped silently.
        foreach (string line in File.ReadAllLines(SavePath))
            if (Tint.TryParse(line.Trim(), out string id, out Tint t)) local[id] = t;
    }

    // One line for every worn cosmetic that has a colour.
    public static string SerializeWorn()
    {
        Load();
        var b = new StringBuilder();
        // Only the worn ids that have a colour are sent, so an empty string means "no colours".
        foreach (string id in CosmeticRegistry.locallySelectedCosmetics)
            if (local.TryGetValue(id, out Tint t)) b.Append(t.Serialize(id)).Append('\n');
        return b.ToString();
    }

    public static void SetRemote(int playerId, string payload)
    {
        var dict = new Dictionary<string, Tint>();
        foreach (string line in (payload ?? "").Split('\n'))
            if (Tint.TryParse(line.Trim(), out string id, out Tint t)) dict[id] = t;
        // Replaces that player's whole set, so an empty payload clears them.
        remote[playerId] = dict;
        ReapplyOwner(playerId);
        // Let go of the colours nobody uses any more.
        Recolor.Prune(KeysInUse());
    }

    public static void ClearRemote() => remote.Clear();

    /// <summary>Every colour we're currently wearing or looking at, so the recolorer can let go of the rest.</summary>
    public static HashSet<string> KeysInUse()
    {
        Load();
        // Local colours count even when not worn, so the recolorer keeps them for the menu.
        var keys = new HashSet<string>(local.Values.Select(t => t.Key));
        foreach (Dictionary<string, Tint> d in remote.Values)
            keys.UnionWith(d.Values.Select(t => t.Key));
        return keys;
    }

    // ------------------------------------------------------------------ applying

    private static int LocalPlayerId()
    {
        PlayerControllerB p = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        // int.MinValue stands for "nobody"; it never matches a real client id or DisplayOwner.
        return p != null ? (int)p.playerClientId : int.MinValue;
    }

    private static Tint TintFor(int owner, string id)
    {
        // Displays always show your own colours, even out of a game.
        if (owner == DisplayOwner || owner == LocalPlayerId()) return GetLocal(id);
        return remote.TryGetValue(owner, out var d) && d.TryGetValue(id, out Tint t) ? t : Tint.None;
    }

    // The cosmetics can be standing on anyone, so "who is this for" has to be read off the instance.
    public static int OwnerOf(CosmeticApplication app)
    {
        switch (app.parentType)
        {
            case ParentType.DisplayGuy: return DisplayOwner;
            // Any parent that can't be resolved to a player gives int.MinValue, which ApplyTo
            // leaves untinted.
            case ParentType.Player: { PlayerControllerB p = app.GetComponentInParent<PlayerControllerB>(); return p != null ? (int)p.playerClientId : int.MinValue; }
            case ParentType.DeadBody: { DeadBodyInfo b = app.GetComponentInParent<DeadBodyInfo>(); return b != null && b.playerScript != null ? (int)b.playerScript.playerClientId : int.MinValue; }
            case ParentType.MaskedEnemy: { MaskedPlayerEnemy m = app.GetComponentInParent<MaskedPlayerEnemy>(); return m != null && m.mimickingPlayer != null ? (int)m.mimickingPlayer.playerClientId : int.MinValue; }
            default: return int.MinValue;
        }
    }

    // Applies the colour to one spawned cosmetic, by its index.
    public static void ApplyTo(CosmeticApplication app, int index)
    {
        // Both lists are checked because they are indexed in parallel below.
        if (index < 0 || index >= app.spawnedCosmetics.Count || index >= app.spawnedCosmeticsIds.Count) return;
        CosmeticInstance c = app.spawnedCosmetics[index];
        if (c == null) return;
        int owner = OwnerOf(app);
        if (owner == int.MinValue) return; // somebody who isn't here, so it stays natural
        Recolor.Apply(c.gameObject, TintFor(owner, app.spawnedCosmeticsIds[index]));
    }

    // Re-colours EVERY currently spawned cosmetic for one owner.
    public static void ReapplyOwner(int owner)
    {
        int localId = LocalPlayerId();

        foreach (CosmeticApplication app in UnityEngine.Object.FindObjectsOfType<CosmeticApplication>(true))
        {
            int o = OwnerOf(app);
            // Displays show the local player, so the two count as the same owner.
            if (o != owner && !(owner == DisplayOwner && o == localId) && !(owner == localId && o == DisplayOwner)) continue;

            // FindObjectsOfType(true) includes inactive objects, so hidden displays are recoloured
            // too.
            for (int i = 0; i < app.spawnedCosmetics.Count; i++) ApplyTo(app, i);
        }
    }

    public static void ReapplyLocal() => ReapplyOwner(DisplayOwner);

    // Just ONE id, on everything in the game showing you.
    public static void ReapplyLocal(string id)
    {
        int localId = LocalPlayerId();
        foreach (CosmeticApplication app in UnityEngine.Object.FindObjectsOfType<CosmeticApplication>(true))
        {
            int o = OwnerOf(app);
            if (o != DisplayOwner && o != localId) continue;
            for (int i = 0; i < app.spawnedCosmeticsIds.Count; i++)
                if (app.spawnedCosmeticsIds[i] == id) ApplyTo(app, i);
        }
    }
}

// Carries the worn colours to everybody in the game, and brings their colours back in.
//
// Sent whenever MoreCompany syncs its cosmetics, as named messages that the host relays to every
// client that has this mod. A client without it never gets them.
[HarmonyLib.HarmonyPatch]
internal static class TintSync
{
    private const string ToServer = "CMP_SV_Tints"; // the host relays
    private const string ToClient = "CMP_CL_Tints"; // each player hears about one player
    private static bool registered;

    // The last payload per player, so the host can pass it on to anyone who asks later.
    private static readonly Dictionary<int, string> byPlayer = new Dictionary<int, string>();

    // Who has our mod and answered, so messages are only sent to someone who will understand them.
    private static readonly HashSet<ulong> capableClients = new HashSet<ulong>();

    // Which player each sender claims to be, so a sender leaving clears that player's colours.
    private static readonly Dictionary<int, ulong> senderByPlayer = new Dictionary<int, ulong>();

    private static void EnsureRegistered()
    {
        // Does nothing until Netcode's messaging exists; SendLocal retries on every sync.
        NetworkManager nm = NetworkManager.Singleton;
        if (registered || nm == null || nm.CustomMessagingManager == null) return;
        // State from an earlier session is dropped before new handlers go in.
        byPlayer.Clear();
        capableClients.Clear();
        senderByPlayer.Clear();
        Tints.ClearRemote();
        // The host listens only for uploads, clients only for relays.
        if (nm.IsServer)
        {
            nm.CustomMessagingManager.RegisterNamedMessageHandler(ToServer, ServerReceive);
            nm.OnClientDisconnectCallback += OnClientDisconnect;
        }
        else
        {
            nm.CustomMessagingManager.RegisterNamedMessageHandler(ToClient, ClientReceive);
        }

        registered = true;
    }
    
    // When someone leaves, their colours are cleared here and sent as cleared to everyone else.
    private static void OnClientDisconnect(ulong client)
    {
        capableClients.Remove(client);
        // Iterates a copy because entries are removed inside the loop.
        foreach (KeyValuePair<int, ulong> e in new List<KeyValuePair<int, ulong>>(senderByPlayer))
        {
            if (e.Value != client) continue;

            senderByPlayer.Remove(e.Key);
            byPlayer.Remove(e.Key);
            // Clears the leaver's colours on the host too, then tells every client.
            Tints.SetRemote(e.Key, "");

            foreach (ulong other in new List<ulong>(capableClients))
                if (other != 0) SendTo(other, e.Key, "");
        }
    }

    // Called whenever MoreCompany syncs its cosmetics.
    public static void SendLocal(bool requestAll = false)
    {
        NetworkManager nm = NetworkManager.Singleton;
        PlayerControllerB p = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        // Not connected yet, or no player to speak for.
        if (nm == null || p == null || (!nm.IsConnectedClient && !nm.IsServer)) return;
        EnsureRegistered();

        int id = (int)p.playerClientId;
        string payload = Tints.SerializeWorn();
        // The exact size is needed because the writer can't grow; WriteValueSafe would fail if
        // this were too small.
        int size = FastBufferWriter.GetWriteSize(id) + FastBufferWriter.GetWriteSize(payload) + FastBufferWriter.GetWriteSize(requestAll);
        using (var w = new FastBufferWriter(size, Unity.Collections.Allocator.Temp))
        {
            w.WriteValueSafe(id);
            w.WriteValueSafe(payload);
            w.WriteValueSafe(requestAll);
            // Always to the server; the host sends to itself and handles it in ServerReceive.
            nm.CustomMessagingManager.SendNamedMessage(ToServer, 0ul, w, Delivery(w));
        }
    }

    private static void ServerReceive(ulong sender, FastBufferReader reader)
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsServer) return;
        reader.ReadValueSafe(out int playerId);
        reader.ReadValueSafe(out string payload);
        reader.ReadValueSafe(out bool requestAll);

        // Recorded before the ownership check, so a client with the mod still gets relays even if
        // its own claim is refused.
        capableClients.Add(sender);
        // Each sender speaks only for the player it controls.
        if (!IsSendersPlayer(sender, playerId)) return;
        byPlayer[playerId] = payload;
        senderByPlayer[playerId] = sender;
        // Host uploads skip this because the host already applies its own local colours.
        if (sender != 0) Tints.SetRemote(playerId, payload); // the host sees it too, for free

        // Pass it on, to everyone who has our mod and isn't the one who sent it.
        foreach (ulong other in new List<ulong>(capableClients))
            if (other != 0 && other != sender) SendTo(other, playerId, payload);

        // A new joiner (or anyone whose mod has just shown up) gets whoever's already there.
        if (requestAll && sender != 0)
            foreach (KeyValuePair<int, string> e in byPlayer)
                if (e.Key != playerId) SendTo(sender, e.Key, e.Value);
    }

    private static bool IsSendersPlayer(ulong sender, int playerId)
    {
        StartOfRound round = StartOfRound.Instance;
        // Out-of-range ids are rejected here before indexing into allPlayerScripts.
        if (round == null || round.allPlayerScripts == null || playerId < 0 || playerId >= round.allPlayerScripts.Length) return false;
        PlayerControllerB p = round.allPlayerScripts[playerId];
        return p != null && p.actualClientId == sender;
    }

    private static void SendTo(ulong client, int playerId, string payload)
    {
        // A client that has left but whose sender id we still had. Targeting them throws.
        if (!NetworkManager.Singleton.ConnectedClients.ContainsKey(client)) { capableClients.Remove(client); return; }
        int size = FastBufferWriter.GetWriteSize(playerId) + FastBufferWriter.GetWriteSize(payload);
        using (var w = new FastBufferWriter(size, Unity.Collections.Allocator.Temp))
        {
            w.WriteValueSafe(playerId);
            w.WriteValueSafe(payload);
            NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(ToClient, client, w, Delivery(w));
        }
    }

    private static void ClientReceive(ulong sender, FastBufferReader reader)
    {
        // The host gets its colours through ServerReceive, not through this.
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.IsServer) return;
        reader.ReadValueSafe(out int playerId);
        reader.ReadValueSafe(out string payload);
        Tints.SetRemote(playerId, payload);
    }

    /// <summary>
    /// Small messages fit one reliable packet; anything larger needs the fragmented channel.
    /// </summary>
    private static NetworkDelivery Delivery(FastBufferWriter w)
        => w.Capacity <= 1300
            ? NetworkDelivery.Reliable
            : NetworkDelivery.ReliableFragmentedSequenced;

    // ------------------------------------------------------------------ hooks

    [HarmonyLib.HarmonyPatch(typeof(CosmeticApplication), nameof(CosmeticApplication.ApplyCosmetic))]
    [HarmonyLib.HarmonyPostfix]
    private static void AfterApply(CosmeticApplication __instance, bool __result)
    {
        if (!__result) return;
        // The cosmetic just spawned is the last in the list, so only it is tinted.
        try { Tints.ApplyTo(__instance, __instance.spawnedCosmetics.Count - 1); }
        catch (Exception e) { Plugin.Log.LogWarning($"Couldn't tint cosmetic: {e.Message}"); }
    }

    [HarmonyLib.HarmonyPatch(typeof(CosmeticSyncPatch), "SyncCosmeticsToOtherClients")]
    [HarmonyLib.HarmonyPostfix]
    private static void AfterMoreCompanySync(PlayerControllerB playerControllerTmp, bool requestAll)
    {
        try { SendLocal(requestAll); } catch (Exception e) { Plugin.Log.LogWarning($"Couldn't send tints: {e.Message}"); }
    }

    // Leaving a game drops the handlers and everything heard, so the next session starts clean.
    [HarmonyLib.HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.SetInstanceValuesBackToDefault))]
    [HarmonyLib.HarmonyPostfix]
    private static void OnLeave()
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (registered && nm != null && nm.CustomMessagingManager != null)
        {
            nm.CustomMessagingManager.UnregisterNamedMessageHandler(ToServer);
            nm.CustomMessagingManager.UnregisterNamedMessageHandler(ToClient);
        }
        // Unsubscribed even when not registered; removing a handler that was never added does
        // nothing.
        if (nm != null) nm.OnClientDisconnectCallback -= OnClientDisconnect;
        registered = false;
        byPlayer.Clear();
        capableClients.Clear();
        senderByPlayer.Clear();
        Tints.ClearRemote();
    }
}
