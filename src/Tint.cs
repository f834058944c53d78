using System.Globalization;
using UnityEngine;

namespace CosmeticsMenuPlus;

// A colour for one cosmetic: hue in degrees, saturation and brightness, in one of two modes.
internal struct Tint
{
    public TintMode Mode;
    public float Hue;
    public float Saturation;
    public float Brightness;

    /// <summary>
    /// Hue 0, saturation 1, brightness 1 in HueShift mode is the identity, so it means "no colour".
    /// </summary>
    public static readonly Tint None = new Tint { Mode = TintMode.HueShift, Hue = 0f, Saturation = 1f, Brightness = 1f };

    /// <summary>
    /// Compared with tolerances so values that went through the text format still count as neutral.
    /// Hue wraps, so a hue just under 360 is next to 0.
    /// </summary>
    public bool IsNone =>
        Mode == TintMode.HueShift
        && (Mathf.Abs(Hue) < 0.5f || Hue > 359.5f)
        && Mathf.Abs(Saturation - 1f) < 0.01f
        && Mathf.Abs(Brightness - 1f) < 0.01f;

    // Two tints that look the same have the same key.
    public string Key => string.Format("{0}:{1}:{2:0.00}:{3:0.00}", (int)Mode, Mathf.RoundToInt(Hue) % 360, Saturation, Brightness);

    /// <summary>
    /// Hue wraps at 360 (360 → 0, 450 → 0.25); brightness scales the RGB and can push it above 1.
    /// </summary>
    public Color TintColor => Color.HSVToRGB(Hue / 360f % 1f, Mathf.Clamp01(Saturation), 1f) * Brightness;

    // "id|mode|hue|saturation|brightness", always with invariant numbers.
    public string Serialize(string id)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        return string.Join("|", new object[]
        {
            id,
            (int)Mode,
            Hue.ToString("0.#", inv),
            Saturation.ToString("0.###", inv),
            Brightness.ToString("0.###", inv)
        });
    }

    public static bool TryParse(string line, out string id, out Tint tint)
    {
        id = null;
        tint = None;
        string[] p = line.Split('|');
        // Exactly five fields and a non-empty id; anything else is a bare id or garbage.
        if (p.Length != 5 || p[0].Length == 0) return false;

        CultureInfo inv = CultureInfo.InvariantCulture;
        if (!int.TryParse(p[1], out int mode)
            || !float.TryParse(p[2], NumberStyles.Float, inv, out float hue)
            || !float.TryParse(p[3], NumberStyles.Float, inv, out float saturation)
            || !float.TryParse(p[4], NumberStyles.Float, inv, out float brightness))
            return false;

        id = p[0];
        tint = new Tint
        {
            Mode = mode == (int)TintMode.Tint ? TintMode.Tint : TintMode.HueShift,
            Hue = Mathf.Repeat(hue, 360f),
            Saturation = Mathf.Clamp(saturation, 0f, 2f),
            Brightness = Mathf.Clamp(brightness, 0.3f, 1.7f)
        };
        return true;
    }
}
