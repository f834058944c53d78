using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using MoreCompany.Cosmetics;
using UnityEngine;

namespace CosmeticsMenuPlus;

// One cosmetic as the browser shows it.
internal class CosmeticEntry
{
    public string Id = "";
    public string Name = "";
    public string Pack = "";
    public Slot Slot;
    // False for particles or custom shaders, which Recolor can't colour properly.
    public bool Tintable;
    public CosmeticInstance Instance = null!;
}

// Every cosmetic MoreCompany has loaded, with a readable name, its slot and the pack it came in.
internal static class CosmeticCatalog
{
    // The game's standard lit shader; the only one whose colour properties Recolor knows.
    public const string LitShader = "HDRP/Lit";
    // Ids loaded without a bundle name are the mod's own built-in set.
    private const string BuiltInPack = "MoreCompany";

    public static readonly List<CosmeticEntry> Entries = new();
    public static readonly Dictionary<string, CosmeticEntry> ById = new();
    public static readonly List<string> Packs = new();

    // Filled by PackRecorder as the mod loads each bundle, since the mod keeps no record of it.
    internal static readonly Dictionary<string, string> PackById = new();

    public static void Refresh()
    {
        // Entries whose instance is unchanged are reused, so the renderer scan runs once per
        // cosmetic rather than on every grid rebuild.
        var old = new Dictionary<string, CosmeticEntry>(ById);
        Entries.Clear();
        ById.Clear();
        foreach (KeyValuePair<string, CosmeticInstance> pair in CosmeticRegistry.cosmeticInstances)
        {
            CosmeticInstance c = pair.Value;
            if (c == null) continue;
            if (!old.TryGetValue(pair.Key, out CosmeticEntry e) || e.Instance != c)
            {
                e = new CosmeticEntry
                {
                    Id = pair.Key,
                    Name = Readable(pair.Key),
                    Pack = PackById.TryGetValue(pair.Key, out string p) ? p : BuiltInPack,
                    Slot = SlotOf(c.cosmeticType),
                    Tintable = IsTintable(c),
                    Instance = c
                };
            }
            Entries.Add(e);
            ById[e.Id] = e;
        }
        // Ties on the name fall back to the id, so the order is the same every time.
        Entries.Sort((a, b) =>
        {
            int byName = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            return byName != 0 ? byName : string.CompareOrdinal(a.Id, b.Id);
        });
        Packs.Clear();
        Packs.AddRange(Entries.Select(e => e.Pack).Distinct().OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
    }

    public static string SlotLabel(Slot s)
    {
        switch (s)
        {
            case Slot.RightArm: return "Right arm";
            case Slot.LeftLeg: return "Left leg";
            case Slot.RightLeg: return "Right leg";
            // The rest read as their own names: All, Favorites, Head, Chest, Hip, Hidden, ...
            default: return s.ToString();
        }
    }

    // The wrist has no bone of its own; the mod wears it on the right lower arm.
    private static Slot SlotOf(CosmeticType t) => t switch
    {
        CosmeticType.HAT => Slot.Head,
        CosmeticType.CHEST => Slot.Chest,
        CosmeticType.HIP => Slot.Hip,
        CosmeticType.R_LOWER_ARM or CosmeticType.WRIST => Slot.RightArm,
        CosmeticType.L_SHIN => Slot.LeftLeg,
        CosmeticType.R_SHIN => Slot.RightLeg,
        // An unknown type shows in All only.
        _ => Slot.All
    };

    private static bool IsTintable(CosmeticInstance c)
    {
        Renderer[] renderers = c.GetComponentsInChildren<Renderer>(true);
        return renderers.All(r => !(r is ParticleSystemRenderer)
            && r.sharedMaterials.All(m => m == null || (m.shader != null && m.shader.name == LitShader)));
    }

    // "top_hat" and "topHat" both read "Top Hat".
    private static string Readable(string id)
    {
        var b = new StringBuilder();
        bool newWord = true;
        for (int i = 0; i < id.Length; i++)
        {
            char ch = id[i];
            if (ch == '_' || ch == '-' || ch == ' ') { newWord = true; continue; }
            if (i > 0 && char.IsUpper(ch) && char.IsLower(id[i - 1])) newWord = true;
            if (newWord && b.Length > 0) b.Append(' ');
            b.Append(newWord ? char.ToUpperInvariant(ch) : ch);
            newWord = false;
        }
        return b.Length > 0 ? b.ToString() : id;
    }
}

// Notes which ids each bundle added. The prefix takes the ids already there; the postfix files
// every new one under the bundle's file name.
[HarmonyPatch(typeof(CosmeticRegistry), nameof(CosmeticRegistry.LoadCosmeticsFromBundle))]
internal static class PackRecorder
{
    [HarmonyPrefix]
    private static void Before(out HashSet<string> __state) => __state = new HashSet<string>(CosmeticRegistry.cosmeticInstances.Keys);

    [HarmonyPostfix]
    private static void After(string bundleName, HashSet<string> __state)
    {
        // No name means the built-in set, which Refresh already gives the fallback pack.
        if (string.IsNullOrEmpty(bundleName)) return;
        string pack = Path.GetFileNameWithoutExtension(bundleName);
        foreach (string id in CosmeticRegistry.cosmeticInstances.Keys)
            if (!__state.Contains(id)) CosmeticCatalog.PackById[id] = pack;
    }
}
