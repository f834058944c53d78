// Stand-in for the engine (Unity): TextMeshPro's text and input field. Text is held, not laid out.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    // Values as in TextMeshPro.
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, Right = 516 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }

    /// <summary>
    /// Only two of TextMeshPro's font styles are defined here; the real flags also have Bold,
    /// Underline and others, so no other style can be set here.
    /// </summary>
    [Flags]
    public enum FontStyles { Normal = 0, Italic = 2 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public FontStyles fontStyle { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        /// <summary>
        /// Only SingleLine is defined here; TextMeshPro's enum also has its two multi-line modes.
        /// </summary>
        public enum LineType { SingleLine }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string m_Text = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public bool isFocused { get; private set; }

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public LineType lineType { get; set; }
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);

        public string text { get => m_Text; set => SetText(value); }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        protected virtual void SetText(string value, bool sendCallback = true)
        {
            if (m_Text == value) return;
            m_Text = value ?? "";
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }

        // The engine focuses on its next update; here at once. The field becomes the selected object.
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable()) return;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject)
                EventSystem.current.SetSelectedGameObject(gameObject);
            isFocused = true;
        }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        // The text component shows the text; the placeholder shows only while it is empty.
        private void UpdateLabel()
        {
            if (textComponent == null) return;
            textComponent.text = m_Text;
            if (placeholder != null) placeholder.enabled = m_Text.Length == 0;
        }
    }
}
