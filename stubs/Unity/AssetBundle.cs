// Stand-in for the engine's asset bundles: a `.cosmetics` text pack (the stand-in's own format, see
// the README) read into the cosmetic prefabs the cosmetics mod's real bundles hold.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MoreCompany.Cosmetics;

namespace UnityEngine;

public class AssetBundle : Object
{
    private readonly Dictionary<string, GameObject> assets = new Dictionary<string, GameObject>();

    public static AssetBundle LoadFromFile(string path)
    {
        var bundle = new AssetBundle { name = Path.GetFileNameWithoutExtension(path) };
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            string[] f = line.Split('|');
            // Of two equal ids in one pack the first wins, as across packs.
            if (!bundle.assets.ContainsKey(f[0] + ".prefab")) bundle.assets[f[0] + ".prefab"] = Prefab(f);
        }
        return bundle;
    }

    public string[] GetAllAssetNames() => assets.Keys.ToArray();

    public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out GameObject go) ? go as T : null;

    // id|TYPE|kind|shader|#RRGGBB: an inactive prefab with its CosmeticInstance and one part, a
    // small mesh or particles, in a material of that shader and colour.
    private static GameObject Prefab(string[] f)
    {
        var prefab = new GameObject(f[0]);
        prefab.SetActive(false);
        CosmeticInstance c = prefab.AddComponent<CosmeticInstance>();
        c.cosmeticId = f[0];
        c.cosmeticType = (CosmeticType)Enum.Parse(typeof(CosmeticType), f[1]);
        c.icon = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = f[0] };

        int rgb = Convert.ToInt32(f[4].TrimStart('#'), 16);
        var color = new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        texture.SetPixels(Enumerable.Repeat(color, 16).ToArray());
        texture.Apply();
        var material = new Material(Shader.Find(f[3])) { name = f[0] };
        material.SetColor("_BaseColor", color);
        material.SetTexture("_BaseColorMap", texture);

        var part = new GameObject("Model");
        part.transform.SetParent(prefab.transform, false);
        if (f[2] == "particles") part.AddComponent<ParticleSystemRenderer>().sharedMaterial = material;
        else
        {
            part.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Cube", bounds = new Bounds(Vector3.zero, Vector3.one * 0.2f) };
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        return prefab;
    }
}
