using HarmonyLib;
using MoreCompany.Cosmetics;
using UnityEngine;

namespace CosmeticsMenuPlus;

// MoreCompany's ApplyCosmetic keeps a cosmetic's world scale when it parents it to a model, so on a
// screen FitToScreen shrank (or a preview zoomed) the display's cosmetics would come out too big.
// Each one is scaled by how much the model's world scale changed since Capture.
[HarmonyPatch(typeof(CosmeticApplication), nameof(CosmeticApplication.ApplyCosmetic))]
internal static class DisplayScale
{
    private static Transform model;
    private static float capturedScale;

    // Called before FitToScreen touches the screen, while the mod's own sizing still holds.
    public static void Capture(Transform previewModel)
    {
        model = previewModel;
        capturedScale = previewModel != null ? previewModel.lossyScale.x : 0f;
    }

    [HarmonyPostfix]
    private static void Postfix(CosmeticApplication __instance, bool __result)
    {
        if (!__result || __instance.parentType != ParentType.DisplayGuy || model == null || capturedScale <= 0f) return;
        float ratio = model.lossyScale.x / capturedScale;
        if (Mathf.Abs(ratio - 1f) < 0.001f) return;
        // The cosmetic just spawned is the last in the list.
        int last = __instance.spawnedCosmetics.Count - 1;
        CosmeticInstance c = last >= 0 ? __instance.spawnedCosmetics[last] : null;
        if (c != null) c.transform.localScale *= ratio;
    }
}
