// Stand-in for the game's round, items, suits and menus (a host program plays the game with these).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public GameObject spawnPrefab;
    public int minValue;
    public int maxValue;
    public float weight = 1f;
    public bool twoHanded;
    public bool isConductiveMetal;
    public Sprite itemIcon;
}

[Serializable]
public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
    public int minScrap = 8;
    public int maxScrap = 12;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public Material suitMaterial;
}

public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts;
    public AllItemsList allItemsList;
    public UnlockablesList unlockablesList;

    private void Awake() { Instance = this; }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public float scrapValueMultiplier = 0.4f;
    public SelectableLevel currentLevel;
    // Stand-in only: the seed of the scrap roll, and what the last roll spawned.
    public int seed;
    public List<Item> lastSpawned = new List<Item>();

    private void Awake() { Instance = this; }

    // Rolls minScrap..maxScrap items by rarity weight, as the game does, and lays them out in a row.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var random = new System.Random(seed);
        List<SpawnableItemWithRarity> pool = currentLevel.spawnableScrap.Where(s => s.rarity > 0 && s.spawnableItem != null).ToList();
        int total = pool.Sum(s => s.rarity);
        int count = total > 0 ? random.Next(currentLevel.minScrap, currentLevel.maxScrap + 1) : 0;
        lastSpawned.Clear();
        for (int i = 0; i < count; i++)
        {
            // The roll counts down through the weights to the item it lands on.
            int roll = random.Next(total);
            SpawnableItemWithRarity pick = pool.First(s => (roll -= s.rarity) < 0);
            // Unlike the game, the copy is only instantiated under this manager: it gets no scrap
            // value (minValue, maxValue and scrapValueMultiplier go unused) and is not spawned
            // over the network.
            GameObject spawned = Instantiate(pick.spawnableItem.spawnPrefab, transform);
            spawned.transform.localPosition = new Vector3(i * 2f, 0f, 0f);
            lastSpawned.Add(pick.spawnableItem);
        }
        Debug.Log($"Spawned {count} scrap on {currentLevel.PlanetName}: {string.Join(", ", lastSpawned.Select(s => s.itemName))}");
    }
}

public class UnlockableSuit : NetworkBehaviour
{
    public NetworkVariable<int> syncedSuitID = new NetworkVariable<int>();
    public Material suitMaterial;

    public void SwitchSuitToThis(PlayerControllerB playerWhoTriggered)
    {
        // Only this client changes here; nothing is sent to the other players, who in the game see
        // the new suit too.
        playerWhoTriggered.currentSuitID = syncedSuitID.Value;
        foreach (SkinnedMeshRenderer body in playerWhoTriggered.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            body.sharedMaterial = suitMaterial;
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
}

public class MaskedPlayerEnemy : NetworkBehaviour
{
    public PlayerControllerB mimickingPlayer;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public PlayerControllerB localPlayerController;

    private void Awake() { Instance = this; }

    // The game calls this when it leaves a game.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInstanceValuesBackToDefault()
    {
        localPlayerController = null;
    }
}

public class MenuManager : MonoBehaviour
{
    public bool isInitScene;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    /// <summary>
    /// Only sets the flag here; the game also shows the menu and frees the cursor.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenQuickMenu() { isMenuOpen = true; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseQuickMenu() { isMenuOpen = false; }
}
