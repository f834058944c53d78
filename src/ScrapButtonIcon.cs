using UnityEngine;

namespace CosmeticsMenuPlus;

/// <summary>
/// The scrap library icon: a cube on a rounded box, shaded green and ringed in green.
/// Vector, anti-aliased; cached, so paid once.
/// </summary>
internal static class ScrapButtonIcon
{
    /// <summary>
    /// Side length in pixels; every loop, the index mapping and the stroke clamps assume a square S
    /// by S grid.
    /// </summary>
    private const int S = 128;

    private static readonly Color Frame = new Color(0.16f, 0.78f, 0.32f, 1f);
    private static readonly Color Back = new Color(0.02f, 0.11f, 0.04f, 0.92f);
    private static readonly Color Top = new Color(0.20f, 0.86f, 0.38f, 1f);
    private static readonly Color Left = new Color(0.12f, 0.60f, 0.25f, 1f);
    private static readonly Color Right = new Color(0.08f, 0.44f, 0.18f, 1f);
    private static readonly Color Line = new Color(0.02f, 0.11f, 0.04f, 1f);

    private static Sprite? cached;

    /// <summary>The sprite, 128x128, transparent outside the shape.</summary>
    public static Sprite Get()
    {
        // Built once per process; later calls return the same sprite and texture.
        if (cached != null)
        {
            return cached;
        }
        var px = new Color[S * S];

        // Rounded box: dark inside, fading to the frame colour at the edge.
        for (int y = 0; y < S; y++)
        {
            for (int x = 0; x < S; x++)
            {
                // The box is inset 4 px on each side with a 14 px corner radius, so the frame ring
                // stays inside the texture.
                float d = RoundedBoxDistance(x + 0.5f, y + 0.5f, 4f, 4f, S - 4f, S - 4f, 14f);
                Color c = Color.clear;
                if (d < 0.5f)
                {
                    // d + 9.5 reaches 1 at d = -8.5, so the colour fades from Back to Frame over
                    // the outer ~9 px band.
                    c = Blend(Back, Frame, Mathf.Clamp01(d + 9.5f));
                }
                // Alpha drops from 1 to 0 as d goes from -0.5 to 0.5, giving a one-pixel
                // anti-aliased edge.
                c.a *= Mathf.Clamp01(0.5f - d);
                px[Index(x, y)] = c;
            }
        }

        // The cube, isometric: a diamond on top, two faces below.
        var top = new[] { new Vector2(64, 26), new Vector2(100, 44), new Vector2(64, 62), new Vector2(28, 44) };
        var left = new[] { new Vector2(28, 44), new Vector2(64, 62), new Vector2(64, 102), new Vector2(28, 84) };
        var right = new[] { new Vector2(64, 62), new Vector2(100, 44), new Vector2(100, 84), new Vector2(64, 102) };
        // Order matters: faces overwrite the box, and the strokes below are drawn after all fills
        // so outlines sit on top.
        Fill(px, top, Top);
        Fill(px, left, Left);
        Fill(px, right, Right);

        // Outline every face in the dark line colour, plus a band line across the two side faces.
        var edges = new System.Collections.Generic.List<(Vector2, Vector2)>();
        AddLoop(edges, top);
        AddLoop(edges, left);
        AddLoop(edges, right);
        // The band lines run parallel to the lower face edges, 20 units up (84 to 64 at the sides,
        // 102 to 82 at the centre).
        edges.Add((new Vector2(28, 64), new Vector2(64, 82))); // left face band
        edges.Add((new Vector2(64, 82), new Vector2(100, 64))); // right face band
        foreach (var (from, to) in edges)
        {
            Stroke(px, from, to, 5f, Line);
        }

        // Mipmaps off and Clamp wrap so the edge pixels don't bleed when the sprite is scaled.
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false) { name = "Scrap button", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        tex.SetPixels(px);
        tex.Apply();
        // 100 pixels per unit with a centred pivot; the rect covers the whole texture.
        cached = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
        cached.name = "Scrap button";
        return cached;
    }

    // Design grid (x right, y down) -> pixel index.
    private static int Index(int x, int topDownY) => (S - 1 - topDownY) * S + x;

    private static Color Blend(Color a, Color b, float t) => Color.Lerp(a, b, t);

    /// <summary>Signed distance from a point to a rounded box; negative inside.</summary>
    private static float RoundedBoxDistance(float x, float y, float x0, float y0, float x1, float y1, float r)
    {
        float cx = (x0 + x1) / 2f, cy = (y0 + y1) / 2f;
        float hx = (x1 - x0) / 2f - r, hy = (y1 - y0) / 2f - r;
        float dx = Mathf.Abs(x - cx) - hx, dy = Mathf.Abs(y - cy) - hy;
        // Standard rounded-box signed distance: the outer term is the distance past the shrunk
        // box, the inner term is negative inside it.
        return new Vector2(Mathf.Max(dx, 0f), Mathf.Max(dy, 0f)).magnitude + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
    }

    private static void AddLoop(System.Collections.Generic.List<(Vector2, Vector2)> edges, Vector2[] poly)
    {
        for (int i = 0; i < poly.Length; i++)
        {
            // The modulo closes the loop, joining the last vertex back to the first.
            edges.Add((poly[i], poly[(i + 1) % poly.Length]));
        }
    }

    /// <summary>Even-odd fill of a polygon in design coordinates.</summary>
    private static void Fill(Color[] px, Vector2[] poly, Color color)
    {
        for (int y = 0; y < S; y++)
        {
            for (int x = 0; x < S; x++)
            {
                // Samples pixel centres, so shared face edges land on one side or the other and
                // never both.
                if (Inside(new Vector2(x + 0.5f, y + 0.5f), poly))
                {
                    px[Index(x, y)] = color;
                }
            }
        }
    }

    private static bool Inside(Vector2 p, Vector2[] poly)
    {
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            // Ray-crossing test; the half-open comparison on y stops a vertex on the ray from
            // being counted twice.
            if ((poly[i].y > p.y) != (poly[j].y > p.y) && p.x < (poly[j].x - poly[i].x) * (p.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
            {
                inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>Distance-field stroke of a segment at the given width (anti-aliased edges).</summary>
    private static void Stroke(Color[] px, Vector2 a, Vector2 b, float width, Color color)
    {
        // The bounding box is padded by the full width and clamped to the texture, so only nearby
        // pixels are tested.
        int minX = Mathf.Max(0, (int)(Mathf.Min(a.x, b.x) - width));
        int maxX = Mathf.Min(S - 1, (int)(Mathf.Max(a.x, b.x) + width));
        int minY = Mathf.Max(0, (int)(Mathf.Min(a.y, b.y) - width));
        int maxY = Mathf.Min(S - 1, (int)(Mathf.Max(a.y, b.y) + width));
        var ab = b - a;
        // The floor avoids a division by zero for a zero-length segment, which then draws a dot at
        // a.
        float len2 = Mathf.Max(ab.sqrMagnitude, 1e-4f);
        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                var p = new Vector2(x + 0.5f, y + 0.5f);
                float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2);
                float d = (p - (a + ab * t)).magnitude;
                // Full coverage out to width/2 - 0.5 from the segment, fading to zero at width/2 +
                // 0.5.
                float alpha = Mathf.Clamp01(width / 2f + 0.5f - d);
                if (alpha <= 0f)
                {
                    continue;
                }
                int i = Index(x, y);
                // Blends over what is already drawn, so overlapping strokes darken the joints
                // smoothly.
                px[i] = Color.Lerp(px[i], color, alpha);
            }
        }
    }
}
