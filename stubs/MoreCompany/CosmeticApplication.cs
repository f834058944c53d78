// Stand-in for the cosmetics mod's cosmetic types: what a cosmetic is, and the component that puts
// cosmetics on a model (a player, a body, a mask or the menu's preview).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace MoreCompany.Cosmetics;

public enum CosmeticType { HAT, WRIST, CHEST, R_LOWER_ARM, HIP, L_SHIN, R_SHIN }

public enum ParentType { Player, DeadBody, MaskedEnemy, DisplayGuy }

public class CosmeticInstance : MonoBehaviour
{
    public CosmeticType cosmeticType;
    public string cosmeticId;
    public Texture2D icon;
}

public class CosmeticApplication : MonoBehaviour
{
    public ParentType parentType;
    public Transform head, hip, chest, lowerArmRight, shinLeft, shinRight;
    public List<CosmeticInstance> spawnedCosmetics = new List<CosmeticInstance>();
    public List<string> spawnedCosmeticsIds = new List<string>();

    public void Awake()
    {
        Transform[] all = GetComponentsInChildren<Transform>(true);
        Transform Bone(string name) => all.FirstOrDefault(t => t.name == name);
        head = Bone("head");
        chest = Bone("chest");
        hip = Bone("hip");
        lowerArmRight = Bone("arm.R_lower");
        shinLeft = Bone("shin.L");
        shinRight = Bone("shin.R");
        // The preview dresses itself when its screen first opens; shown at once, since nothing
        // else here turns them on.
        if (parentType == ParentType.DisplayGuy) CosmeticRegistry.UpdateCosmeticsOnDisplayGuy(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyCosmetic(string cosmeticId, bool startEnabled)
    {
        if (!CosmeticRegistry.cosmeticInstances.TryGetValue(cosmeticId, out CosmeticInstance prefab) || spawnedCosmeticsIds.Contains(cosmeticId)) return false;

        GameObject spawned = Instantiate(prefab.gameObject);
        spawned.SetActive(startEnabled);
        Transform bone = prefab.cosmeticType switch
        {
            CosmeticType.HAT => head, CosmeticType.CHEST => chest, CosmeticType.HIP => hip,
            CosmeticType.R_LOWER_ARM => lowerArmRight, CosmeticType.L_SHIN => shinLeft, CosmeticType.R_SHIN => shinRight,
            _ => null,
        };
        // A wrist has no bone of its own (nor has anything before Awake found the bones).
        if (bone == null) bone = transform;
        spawned.transform.position = bone.position;
        spawned.transform.rotation = bone.rotation;
        // Keeps the prefab's world scale, as the mod does.
        spawned.transform.SetParent(bone, true);
        spawnedCosmetics.Add(spawned.GetComponent<CosmeticInstance>());
        spawnedCosmeticsIds.Add(cosmeticId);
        return true;
    }

    public void ClearCosmetics()
    {
        foreach (CosmeticInstance c in spawnedCosmetics)
            if (c != null) Destroy(c.gameObject);
        spawnedCosmetics.Clear();
        spawnedCosmeticsIds.Clear();
    }
}
