/*
 * Static helpers that build uGUI and TextMeshPro elements in code, using a shared brown and orange
 * palette. Rect is the base builder: it parents a centred RectTransform, and Stretch, Label,
 * MakeButton, ScrollView, InputField and MakeSlider all layer components onto rectangles made by
 * it. The static Font is applied to labels and input fields only when set, so assign it before
 * building anything. The hue ruler texture is built lazily on first request and then shared by
 * every caller.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CosmeticsMenuPlus;

// Small UI construction helpers.
internal static class Ui
{
    /// <summary>
    /// Palette in RGBA from 0 to 1; SetIdleColor blends Button-style idle colours toward
    /// ButtonHover and uses Accent for the pressed state.
    /// </summary>
    public static readonly Color Panel = new Color(0.05f, 0.03f, 0.02f, 0.88f);
    public static readonly Color Button = new Color(0.16f, 0.09f, 0.05f, 0.95f);
    public static readonly Color ButtonHover = new Color(0.28f, 0.14f, 0.06f, 1f);
    public static readonly Color Accent = new Color(1f, 0.42f, 0.12f, 1f);
    public static readonly Color AccentDim = new Color(0.55f, 0.2f, 0.05f, 1f);
    public static readonly Color Text = new Color(1f, 0.78f, 0.6f, 1f);
    public static readonly Color TextMuted = new Color(0.72f, 0.52f, 0.4f, 1f);

    // One wheel notch scrolls a fixed step, regardless of the raw scroll delta.
    private sealed class SteppedScrollRect : ScrollRect
    {
        /// <summary>
        /// The raw delta is replaced by plus or minus one, so each notch moves by scrollSensitivity
        /// (60 in ScrollView). A zero delta returns early because Mathf.Sign(0) gives 1 and would
        /// scroll.
        /// </summary>
        public override void OnScroll(PointerEventData data)
        {
            if (Mathf.Approximately(data.scrollDelta.y, 0f)) return;
            data.scrollDelta = new Vector2(0, Mathf.Sign(data.scrollDelta.y));
            base.OnScroll(data);
        }
    }

    /// <summary>
    /// Null keeps TextMeshPro's default font, and it only affects elements created after it is
    /// assigned.
    /// </summary>
    public static TMP_FontAsset Font;

    /// <summary>
    /// The new object inherits the parent's layer. With centred anchors and pivot, pos is an offset
    /// from the parent's centre, so pos (0,100) and size (200,40) give a 200x40 box 100 units above
    /// centre.
    /// </summary>
    public static RectTransform Rect(string name, Transform parent, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.layer = parent.gameObject.layer;
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent, false);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return rt;
    }

    /// <summary>
    /// Fills the parent minus inset on every side, so an inset of 10 inside a 300x200 parent leaves
    /// 280x180.
    /// </summary>
    public static RectTransform Stretch(string name, Transform parent, float inset = 0f)
    {
        var rt = Rect(name, parent, Vector2.zero, Vector2.zero);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(inset, inset);
        rt.offsetMax = new Vector2(-inset, -inset);
        return rt;
    }

    public static Image Image(RectTransform rt, Color color, bool raycast = true)
    {
        var img = rt.gameObject.AddComponent<Image>();
        img.color = color;
        img.raycastTarget = raycast;
        return img;
    }

    /// <summary>
    /// With box, a fixed rectangle at pos (default centre) is used; otherwise the label fills its
    /// parent. Text never wraps, is cut with an ellipsis, and ignores raycasts so it does not block
    /// the button beneath it.
    /// </summary>
    public static TextMeshProUGUI Label(Transform parent, string text, float size, Color color,
        TextAlignmentOptions align = TextAlignmentOptions.Center, Vector2? pos = null, Vector2? box = null)
    {
        RectTransform rt = box.HasValue
            ? Rect("Label", parent, pos ?? Vector2.zero, box.Value)
            : Stretch("Label", parent);
        var tmp = rt.gameObject.AddComponent<TextMeshProUGUI>();
        if (Font != null) tmp.font = Font;
        tmp.text = text;
        tmp.fontSize = size;
        tmp.color = color;
        tmp.alignment = align;
        tmp.enableWordWrapping = false;
        tmp.overflowMode = TextOverflowModes.Ellipsis;
        tmp.raycastTarget = false;
        return tmp;
    }

    public static Button MakeButton(Transform parent, string name, Vector2 pos, Vector2 size,
        string text, Action onClick, float fontSize = 18f)
    {
        var rt = Rect(name, parent, pos, size);
        // The graphic is white so the button's colour tint alone decides the shown colour. A null
        // text gives a button without a label.
        var img = Image(rt, Color.white);
        var btn = rt.gameObject.AddComponent<Button>();
        btn.targetGraphic = img;
        SetIdleColor(btn, Button);
        btn.onClick.AddListener(new UnityAction(() => onClick()));

        if (text != null)
        {
            Label(rt, text, fontSize, Text, align: TextAlignmentOptions.Center);
        }
        return btn;
    }

    /// <summary>
    /// Normal and selected share the idle colour so a clicked button does not stay tinted.
    /// Highlighted sits 60% of the way to ButtonHover. The instant CrossFadeColor makes a recolour
    /// show immediately instead of waiting for the next state change.
    /// </summary>
    public static void SetIdleColor(Button button, Color idle)
    {
        var colors = button.colors;
        colors.normalColor = idle;
        colors.selectedColor = idle;
        colors.highlightedColor = Color.Lerp(idle, ButtonHover, 0.6f);
        colors.pressedColor = Accent;
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0f;
        button.colors = colors;
        if (button.targetGraphic != null) button.targetGraphic.CrossFadeColor(idle, 0f, true, true);
    }

    // Scroll-wheel ScrollRect anchored Top/Stretch inside parent. Returns the
    // content transform to populate.
    public static RectTransform ScrollView(Transform parent, Vector2 pos, Vector2 size, out ScrollRect scroll)
    {
        var viewport = Rect("Scroll", parent, pos, size);
        Image(viewport, new Color(0f, 0f, 0f, 0.35f));
        // RectMask2D clips rows scrolled outside the viewport.
        viewport.gameObject.AddComponent<RectMask2D>();

        // Content is pinned to the top edge with a top pivot and zero side offsets, so its width
        // follows the viewport. Its height comes from the ContentSizeFitter, which uses the
        // preferred height of the layout components the caller adds.
        var content = Rect("Content", viewport, Vector2.zero, new Vector2(size.x, 0f));
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.offsetMin = new Vector2(0f, content.offsetMin.y);
        content.offsetMax = new Vector2(0f, content.offsetMax.y);

        var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scroll = viewport.gameObject.AddComponent<SteppedScrollRect>();
        scroll.content = content;
        scroll.viewport = viewport;
        scroll.horizontal = false;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 60f;
        scroll.inertia = true;
        return content;
    }

    /// <summary>
    /// Children are removed last to first and deactivated first, because Destroy only takes effect
    /// at the end of the frame. Layout groups go immediately, so the caller can add a different one
    /// at once; Unity allows only one per object.
    /// </summary>
    public static void Clear(Transform t)
    {
        for (var i = t.childCount - 1; i >= 0; i--)
        {
            var child = t.GetChild(i).gameObject;
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }
        var layouts = t.GetComponents<LayoutGroup>();
        for (var i = 0; i < layouts.Length; i++) UnityEngine.Object.DestroyImmediate(layouts[i]);
    }

    public static TMP_InputField InputField(Transform parent, Vector2 pos, Vector2 size,
        string placeholder, float fontSize, bool fillParent = false)
    {
        var rt = fillParent ? Stretch("Input", parent) : Rect("Input", parent, pos, size);
        // The object stays inactive while its parts are wired, so the input field enables only
        // after its viewport, text and placeholder are assigned.
        rt.gameObject.SetActive(false);
        var img = Image(rt, new Color(0f, 0f, 0f, 0.55f));

        var textArea = Stretch("Text Area", rt);
        textArea.offsetMin = new Vector2(8f, 2f);
        textArea.offsetMax = new Vector2(-8f, -2f);
        textArea.gameObject.AddComponent<RectMask2D>();

        var ph = Label(textArea, placeholder, fontSize, TextMuted, align: TextAlignmentOptions.Left);
        ph.fontStyle = FontStyles.Italic;
        // Overflow rather than ellipsis lets long input scroll inside the masked text area.
        ph.overflowMode = TextOverflowModes.Overflow;
        var text = Label(textArea, "", fontSize, Text, align: TextAlignmentOptions.Left);
        text.overflowMode = TextOverflowModes.Overflow;

        var field = rt.gameObject.AddComponent<TMP_InputField>();
        field.textViewport = textArea;
        field.textComponent = text;
        field.placeholder = ph;
        if (Font != null) field.fontAsset = Font;
        field.targetGraphic = img;
        field.lineType = TMP_InputField.LineType.SingleLine;
        field.customCaretColor = true;
        field.caretColor = Text;
        field.selectionColor = new Color(1f, 0.42f, 0.12f, 0.35f);
        rt.gameObject.SetActive(true);
        return field;
    }

    // Horizontal slider with a dark track and a visible light handle.
    public static Slider MakeSlider(Transform parent, Vector2 pos, float width, float min, float max,
        Texture background, Action<float> onChange)
    {
        var rt = Rect("Slider", parent, pos, new Vector2(width, 18f));

        var bg = Stretch("Background", rt);
        // A texture such as the hue ruler is used when given; otherwise the track is a plain
        // Button-coloured image.
        if (background != null)
        {
            var raw = bg.gameObject.AddComponent<RawImage>();
            raw.texture = background;
        }
        else Image(bg, Button);

        // The 6-unit insets equal half the 12-wide handle, so the handle's centre reaches each end
        // without leaving the track.
        var area = Stretch("Handle Slide Area", rt);
        area.offsetMin = new Vector2(6f, 0f);
        area.offsetMax = new Vector2(-6f, 0f);
        var handle = Rect("Handle", area, Vector2.zero, new Vector2(12f, 10f));
        var handleImg = Image(handle, Text);

        var slider = rt.gameObject.AddComponent<Slider>();
        slider.handleRect = handle;
        slider.targetGraphic = handleImg;
        slider.direction = Slider.Direction.LeftToRight;
        slider.minValue = min;
        slider.maxValue = max;
        // This fires on every change of value, including changes made through the value property
        // in code.
        slider.onValueChanged.AddListener(new UnityAction<float>(v => onChange(v)));
        return slider;
    }

    // The shared 0..360 hue ruler, built once.
    private static Texture2D hueTexture;
    public static Texture2D HueTexture()
    {
        // Pixel i gets hue i/127, so pixel 0 and pixel 127 are both red and pixel 64 is about
        // 0.504. Clamp wrapping keeps the ends from blending into each other.
        if (hueTexture != null) return hueTexture;
        var tex = new Texture2D(128, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "CMP hue" };
        hueTexture = tex;
        for (var i = 0; i < 128; i++) tex.SetPixel(i, 0, Color.HSVToRGB(i / 127f, 0.85f, 1f));
        tex.Apply();
        return hueTexture;
    }
}
