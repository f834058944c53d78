using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CosmeticsMenuPlus;

// Puts recoloured copies of a cosmetic's materials on it. Copies are cached per original
// material and tint key, so everything wearing the same colour shares them.
internal static class Recolor
{
    private const string BaseColor = "_BaseColor";
    private const string BaseMap = "_BaseColorMap";

    // Set while a slider is dragged: copies then change only the colour, so no texture is
    // rebuilt every frame. The settled Apply afterwards does the full work.
    public static bool Preview;

    private static readonly Dictionary<(Material source, string key), (Material mat, Texture2D tex)> copies = new();

    // Each renderer's own materials, so a neutral tint or a prune can put them back.
    private static readonly Dictionary<Renderer, Material[]> originals = new();

    public static string PreviewKey(Tint tint) => "preview:" + tint.Key;

    public static void Apply(GameObject cosmetic, Tint tint)
    {
        if (cosmetic == null) return;
        string key = Preview ? PreviewKey(tint) : tint.Key;
        foreach (Renderer r in cosmetic.GetComponentsInChildren<Renderer>(true))
        {
            // Particles are left as they are.
            if (r is ParticleSystemRenderer) continue;
            if (!originals.TryGetValue(r, out Material[] own))
            {
                // Never recoloured, so already natural.
                if (tint.IsNone) continue;
                originals[r] = own = r.sharedMaterials;
            }
            if (tint.IsNone)
            {
                r.sharedMaterials = own;
                originals.Remove(r);
                continue;
            }
            var mats = new Material[own.Length];
            for (int i = 0; i < own.Length; i++) mats[i] = CopyOf(own[i], tint, key);
            r.sharedMaterials = mats;
        }
    }

    // Destroys the copies whose key is not in keys, after putting the originals back on anything
    // still wearing one.
    public static void Prune(HashSet<string> keys)
    {
        var dead = copies.Where(p => !keys.Contains(p.Key.key)).ToList();
        var doomed = new HashSet<Material>(dead.Select(p => p.Value.mat));
        foreach (KeyValuePair<Renderer, Material[]> pair in originals.ToList())
        {
            // Destroyed renderers are let go here too.
            if (pair.Key == null) originals.Remove(pair.Key);
            else if (doomed.Count > 0 && pair.Key.sharedMaterials.Any(doomed.Contains))
            {
                pair.Key.sharedMaterials = pair.Value;
                originals.Remove(pair.Key);
            }
        }
        foreach (var p in dead)
        {
            copies.Remove(p.Key);
            if (p.Value.mat != null) Object.Destroy(p.Value.mat);
            if (p.Value.tex != null) Object.Destroy(p.Value.tex);
        }
    }

    private static Material CopyOf(Material source, Tint tint, string key)
    {
        // Nothing to recolour, so it stays shared with the original.
        if (source == null || (!source.HasProperty(BaseColor) && !source.HasProperty("_Color"))) return source;
        if (copies.TryGetValue((source, key), out var cached) && cached.mat != null) return cached.mat;

        var copy = new Material(source) { name = source.name + " " + key };
        if (source.HasProperty(BaseColor)) copy.SetColor(BaseColor, Shift(source.GetColor(BaseColor), tint));
        if (source.HasProperty("_Color")) copy.color = Shift(source.color, tint);
        Texture2D tex = null;
        // Only a readable texture can be copied pixel by pixel; others keep their pixels.
        if (!Preview && source.HasProperty(BaseMap) && source.GetTexture(BaseMap) is Texture2D map && map.isReadable)
        {
            tex = ShiftTexture(map, tint);
            copy.SetTexture(BaseMap, tex);
        }
        copies[(source, key)] = (copy, tex);
        return copy;
    }

    private static Texture2D ShiftTexture(Texture2D map, Tint tint)
    {
        Color[] pixels = map.GetPixels();
        for (int i = 0; i < pixels.Length; i++) pixels[i] = Shift(pixels[i], tint);
        var tex = new Texture2D(map.width, map.height, TextureFormat.RGBA32, true) { name = map.name + " " + tint.Key, wrapMode = map.wrapMode };
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    // HueShift turns the hue and scales saturation and value; Tint takes the tint's hue and
    // saturation and keeps the value (see Tint.TintColor). Both scale by Brightness and keep alpha.
    private static Color Shift(Color c, Tint tint)
    {
        Color.RGBToHSV(c, out float h, out float s, out float v);
        if (tint.Mode == TintMode.Tint)
        {
            h = Mathf.Repeat(tint.Hue / 360f, 1f);
            s = Mathf.Clamp01(tint.Saturation);
        }
        else
        {
            h = Mathf.Repeat(h + tint.Hue / 360f, 1f);
            s = Mathf.Clamp01(s * tint.Saturation);
        }
        Color o = Color.HSVToRGB(h, s, v * tint.Brightness);
        o.a = c.a;
        return o;
    }
}
