// Stand-in for the engine (Unity): UnityEngine.UI graphics and controls. Nothing is drawn; the parts hold
// what the code sets, and controls raise their events by the engine's rules.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    // The tint a graphic's colour transitions set; what shows is Graphic.color times this.
    public sealed class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;
        public Color GetColor() => m_Color;
        public void SetColor(Color color) => m_Color = color;
    }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        private Color m_Color = Color.white;
        private CanvasRenderer m_CanvasRenderer;

        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get; set; } = true;

        public CanvasRenderer canvasRenderer
        {
            get
            {
                if (m_CanvasRenderer == null)
                    m_CanvasRenderer = GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
                return m_CanvasRenderer;
            }
        }

        // Nothing renders, so every fade ends at once, whatever its duration.
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
        {
            if (!useAlpha) targetColor.a = canvasRenderer.GetColor().a;
            canvasRenderer.SetColor(targetColor);
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white,
            highlightedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f),
            pressedColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 1f),
            selectedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f),
            disabledColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 128f / 255f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler
    {
        private bool m_Interactable = true;
        private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        private Graphic m_TargetGraphic;

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                // A control that turns off loses the selection, as in the engine.
                if (!value && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                    EventSystem.current.SetSelectedGameObject(null);
                ShowState();
            }
        }

        public ColorBlock colors { get => m_Colors; set { m_Colors = value; ShowState(); } }
        public Graphic targetGraphic { get => m_TargetGraphic; set { m_TargetGraphic = value; ShowState(); } }

        /// <summary>
        /// Only the control's own flag counts here. The engine's also turns false under a parent
        /// CanvasGroup whose interactable is off.
        /// </summary>
        public virtual bool IsInteractable() => m_Interactable;

        protected override void Awake()
        {
            if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>();
        }

        protected override void OnEnable() => ShowState();

        // A left press selects the control, as the engine's Selectable does.
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        // The colour tint of the idle or disabled state; nothing hovers or stays pressed here.
        private void ShowState()
        {
            if (m_TargetGraphic == null || !gameObject.activeInHierarchy) return;
            Color tint = IsInteractable() ? m_Colors.normalColor : m_Colors.disabledColor;
            m_TargetGraphic.CrossFadeColor(tint * m_Colors.colorMultiplier, m_Colors.fadeDuration, true, true);
        }
    }

    /// <summary>
    /// Only a left pointer click raises onClick here. The engine's Button also clicks on a submit
    /// event from the keyboard or a gamepad.
    /// </summary>
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight }
        public class SliderEvent : UnityEvent<float> { }

        private float m_MinValue;
        private float m_MaxValue = 1f;
        private float m_Value;

        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        // Moving a limit re-clamps the value, which notifies if it changes, as in the engine.
        public float minValue { get => m_MinValue; set { if (m_MinValue == value) return; m_MinValue = value; Set(m_Value); } }
        public float maxValue { get => m_MaxValue; set { if (m_MaxValue == value) return; m_MaxValue = value; Set(m_Value); } }

        /// <summary>
        /// Setting the value never moves handleRect, whereas the engine's slider places the handle
        /// to match the value.
        /// </summary>
        public virtual float value { get => m_Value; set => Set(value); }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_Value == v) return;
            m_Value = v;
            if (sendCallback) onValueChanged.Invoke(v);
        }
    }

    // Without a layout pass the content has no computed size, so the movement type is only held and
    // scrolling moves the content freely.
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Elastic, Clamped }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public bool inertia { get; set; } = true;

        // 1 puts the content's top at the viewport's top, 0 its bottom at the viewport's bottom.
        public float verticalNormalizedPosition
        {
            // This reads anchoredPosition.y as the distance scrolled down from the top, which
            // holds only when the content is anchored and pivoted at the viewport's top. The
            // engine works the position out from the content and viewport bounds, whatever their
            // anchors.
            get { float hidden = Hidden(); return hidden > 0f ? 1f - content.anchoredPosition.y / hidden : 1f; }
            set { if (content != null) content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - value) * Mathf.Max(0f, Hidden())); }
        }

        private float Hidden()
        {
            if (content == null) return 0f;
            RectTransform view = viewport != null ? viewport : (RectTransform)transform;
            return content.rect.height - view.rect.height;
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            // Scroll events count up as positive; the UI's up moves the content down.
            delta.y *= -1f;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            content.anchoredPosition += delta * scrollSensitivity;
        }
    }

    public abstract class BaseMeshEffect : UIBehaviour { }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class Outline : Shadow { }

    public class RectMask2D : UIBehaviour { }
}
