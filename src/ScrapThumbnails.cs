using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CosmeticsMenuPlus;

/// <summary>
/// In-game screenshots of scrap, saved to the cache and loaded on demand. Textures are loaded once
/// and then cost nothing per frame - the part that costs is the capture, done once per item.
/// </summary>
internal static class ScrapThumbnails
{
    /// <summary>How big a thumbnail is once it's cut out of the screen.</summary>
    public const int Size = 128;

    /// <summary>
    /// Bumping the folder name discards thumbnails from an older format without deleting them.
    /// </summary>
    private static readonly string Folder = Path.Combine(Paths.CachePath, "CosmeticsMenuPlus", "scrap-v2");
    private static readonly Dictionary<string, Texture2D> loaded = new();
    private static readonly HashSet<string> missing = new();

    /// <summary>The saved thumbnail for a scrap item; false if none has been captured yet.</summary>
    public static bool TryGet(string key, out Texture2D? texture)
    {
        // The null check catches a texture that was destroyed, since Unity objects compare equal
        // to null after Destroy.
        if (loaded.TryGetValue(key, out texture) && texture != null)
        {
            return true;
        }
        texture = null;
        if (missing.Contains(key))
        {
            return false;
        }
        var path = PathFor(key);
        if (!File.Exists(path))
        {
            // A missing file is remembered so the disk isn't checked again every frame; Capture
            // and ClearAll reset this.
            missing.Add(key);
            return false;
        }
        try
        {
            // The size is a placeholder; LoadImage resizes the texture to the image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Scrap thumb " + key };
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
            {
                // A failed decode is not added to missing, so it will be retried on the next call.
                Object.Destroy(tex);
                return false;
            }
            loaded[key] = texture = tex;
            return true;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Couldn't load thumbnail for " + key + ": " + e.Message);
            return false;
        }
    }

    public static bool Has(string key) => TryGet(key, out _);

    /// <summary>Forget the loaded thumbnails and delete the saved PNGs.</summary>
    public static void ClearAll()
    {
        foreach (var tex in loaded.Values)
        {
            if (tex != null)
            {
                Object.Destroy(tex);
            }
        }
        loaded.Clear();
        missing.Clear();
        try
        {
            if (Directory.Exists(Folder))
            {
                foreach (var file in Directory.GetFiles(Folder, "*.png"))
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Couldn't clear thumbnails: " + e.Message);
        }
    }

    /// <summary>
    /// Take a screenshot, cut out a square of the given side around the screen point, scale it down
    /// to Size with Graphics.Blit on the GPU, and save the PNG.
    /// </summary>
    public static void Capture(string key, Vector2 screenCenter, int side)
    {
        var full = ScreenCapture.CaptureScreenshotAsTexture();
        if (full == null)
        {
            return;
        }
        Texture2D thumb = null;
        try
        {
            // The side is capped to the screen, so the clamps below always have a non-negative
            // range.
            side = Mathf.Min(side, full.width, full.height);
            // The crop is shifted back inside the screen rather than shrunk, so an item near an
            // edge is off-centre in its thumbnail.
            int x = Mathf.Clamp(Mathf.RoundToInt(screenCenter.x - side / 2f), 0, full.width - side);
            int y = Mathf.Clamp(Mathf.RoundToInt(screenCenter.y - side / 2f), 0, full.height - side);
            var crop = new Texture2D(side, side, TextureFormat.RGBA32, false);
            crop.SetPixels(full.GetPixels(x, y, side, side));
            crop.Apply();
            var rt = RenderTexture.GetTemporary(Size, Size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // RenderTexture.active is global state, so it is restored in the finally block.
            var previous = RenderTexture.active;
            thumb = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "Scrap thumb " + key };
            try
            {
                // The GPU blit does the downscale with filtering, which a CPU resize of the crop
                // would not.
                Graphics.Blit(crop, rt);
                RenderTexture.active = rt;
                thumb.ReadPixels(new Rect(0, 0, Size, Size), 0, 0, false);
                thumb.Apply();
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                Object.Destroy(crop);
            }
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(PathFor(key), ImageConversion.EncodeToPNG(thumb));
            // An older texture for the same key is destroyed so a re-capture doesn't leak it.
            if (loaded.TryGetValue(key, out var old) && old != null)
            {
                Object.Destroy(old);
            }
            loaded[key] = thumb;
            missing.Remove(key);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Couldn't capture thumbnail for " + key + ": " + e.Message);
            // Nothing throws once the thumb is stored, so a thumb made here is not stored and would
            // leak.
            if (thumb != null) Object.Destroy(thumb);
        }
        finally
        {
            // The full screenshot is freed on every path, including early failures inside the try.
            Object.Destroy(full);
        }
    }

    private static string PathFor(string key)
    {
        // Names come from the game; keep them filesystem-safe and let a hash break any collisions.
        var bad = Path.GetInvalidFileNameChars();
        var safe = new string(key.Select(c => bad.Contains(c) ? '_' : c).ToArray());
        // 32-bit FNV-1a over the raw UTF-16 chars, so names that sanitise to the same string still
        // get different files.
        uint hash = 2166136261u;
        foreach (var c in key)
        {
            hash = unchecked((hash ^ c) * 16777619u);
        }
        return Path.Combine(Folder, safe + "_" + hash.ToString("x8") + ".png");
    }
}
