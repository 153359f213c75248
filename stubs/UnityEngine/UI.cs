// Stand-in for Unity's UI: graphics, texts, images, buttons, input fields, sliders and scroll views with working events; nothing is drawn.
using System;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : MonoBehaviour
    {
        private Color m_Color = Color.white;
        private bool m_RaycastTarget = true;

        public virtual Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        public bool raycastTarget
        {
            get => m_RaycastTarget;
            set => m_RaycastTarget = value;
        }

        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        private Sprite m_Sprite;
        private Type m_Type;
        private bool m_PreserveAspect;

        public Sprite sprite
        {
            get => m_Sprite;
            set => m_Sprite = value;
        }

        public Type type
        {
            get => m_Type;
            set => m_Type = value;
        }

        public bool preserveAspect
        {
            get => m_PreserveAspect;
            set => m_PreserveAspect = value;
        }
    }

    public partial class Text : Graphic
    {
        private string m_Text = "";
        private Font m_Font;
        private int m_FontSize = 14;
        private FontStyle m_FontStyle;
        private TextAnchor m_Alignment;
        private HorizontalWrapMode m_HorizontalOverflow;
        private VerticalWrapMode m_VerticalOverflow;
        private bool m_RichText = true;

        public virtual string text
        {
            get => m_Text;
            set => m_Text = value ?? "";
        }

        public Font font
        {
            get => m_Font;
            set => m_Font = value;
        }

        public int fontSize
        {
            get => m_FontSize;
            set => m_FontSize = value;
        }

        public FontStyle fontStyle
        {
            get => m_FontStyle;
            set => m_FontStyle = value;
        }

        public TextAnchor alignment
        {
            get => m_Alignment;
            set => m_Alignment = value;
        }

        public HorizontalWrapMode horizontalOverflow
        {
            get => m_HorizontalOverflow;
            set => m_HorizontalOverflow = value;
        }

        public VerticalWrapMode verticalOverflow
        {
            get => m_VerticalOverflow;
            set => m_VerticalOverflow = value;
        }

        public bool supportRichText
        {
            get => m_RichText;
            set => m_RichText = value;
        }
    }

    public partial class Selectable : MonoBehaviour
    {
        private bool m_Interactable = true;
        private Graphic m_TargetGraphic;

        public bool interactable
        {
            get => m_Interactable;
            set => m_Interactable = value;
        }

        public Graphic targetGraphic
        {
            get => m_TargetGraphic;
            set => m_TargetGraphic = value;
        }

        // Usable by the pointer: interactable, enabled and shown.
        internal bool Usable => m_Interactable && isActiveAndEnabled;

        /// <summary>
        /// The body is empty in this stub, so nothing becomes selected; Unity's Selectable.Select
        /// makes this object the EventSystem's current selected object.
        /// </summary>
        public virtual void Select()
        {
        }
    }

    public partial class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [NonSerialized] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get => m_OnClick;
            set => m_OnClick = value;
        }
    }

    public partial class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        private string m_Text = "";
        private int m_CharacterLimit;
        private ContentType m_ContentType;
        private Text m_TextComponent;
        private Graphic m_Placeholder;
        [NonSerialized] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [NonSerialized] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [NonSerialized] private bool m_Focused;

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        private void SetText(string value, bool notify)
        {
            value = Validate(value ?? "");
            if (value == m_Text) return;
            m_Text = value;
            if (m_TextComponent) m_TextComponent.text = value;
            if (notify) m_OnValueChanged.Invoke(value);
        }

        // Keeps only what the content type allows, within the character limit.
        private string Validate(string value)
        {
            // Only IntegerNumber, DecimalNumber and Alphanumeric filter characters in this stub.
            // DecimalNumber here keeps every '.', so "1.2.3" stays whole, while Unity accepts one
            // decimal point. Name, EmailAddress and Pin keep all characters here, though Unity
            // checks them; for example, Pin allows only digits there.
            switch (m_ContentType)
            {
                case ContentType.IntegerNumber:
                    value = new string(value.Where((c, i) => char.IsDigit(c) || c == '-' && i == 0).ToArray());
                    break;
                case ContentType.DecimalNumber:
                    value = new string(value.Where((c, i) => char.IsDigit(c) || c == '.' || c == '-' && i == 0).ToArray());
                    break;
                case ContentType.Alphanumeric:
                    value = new string(value.Where(char.IsLetterOrDigit).ToArray());
                    break;
            }
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            return value;
        }

        public OnChangeEvent onValueChanged
        {
            get => m_OnValueChanged;
            set => m_OnValueChanged = value;
        }

        public SubmitEvent onEndEdit
        {
            get => m_OnEndEdit;
            set => m_OnEndEdit = value;
        }

        public int characterLimit
        {
            get => m_CharacterLimit;
            set
            {
                m_CharacterLimit = value;
                SetText(m_Text, false);
            }
        }

        public ContentType contentType
        {
            get => m_ContentType;
            set => m_ContentType = value;
        }

        public Text textComponent
        {
            get => m_TextComponent;
            set => m_TextComponent = value;
        }

        public Graphic placeholder
        {
            get => m_Placeholder;
            set => m_Placeholder = value;
        }

        public bool isFocused => m_Focused;

        public override void Select() => ActivateInputField();

        public void ActivateInputField()
        {
            // In this stub, focus is set at once and no text component is needed. Unity's
            // ActivateInputField does nothing when textComponent or its font is missing, and it
            // gives focus only on a later update, so isFocused is still false right after the
            // call.
            if (Usable) m_Focused = true;
        }

        // Ends editing: the field loses focus and onEndEdit gets the text.
        public void DeactivateInputField()
        {
            if (!m_Focused) return;
            m_Focused = false;
            m_OnEndEdit.Invoke(m_Text);
        }
    }

    public partial class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public class SliderEvent : UnityEvent<float>
        {
        }

        private float m_MinValue;
        private float m_MaxValue = 1f;
        private bool m_WholeNumbers;
        private float m_Value;
        private Direction m_Direction;
        private RectTransform m_FillRect;
        private RectTransform m_HandleRect;
        [NonSerialized] private SliderEvent m_OnValueChanged = new SliderEvent();

        public float minValue
        {
            get => m_MinValue;
            set
            {
                m_MinValue = value;
                Set(m_Value, true);
            }
        }

        public float maxValue
        {
            get => m_MaxValue;
            set
            {
                m_MaxValue = value;
                Set(m_Value, true);
            }
        }

        public bool wholeNumbers
        {
            get => m_WholeNumbers;
            set
            {
                m_WholeNumbers = value;
                Set(m_Value, true);
            }
        }

        public float value
        {
            get => m_WholeNumbers ? (float)Math.Round(m_Value) : m_Value;
            set => Set(value, true);
        }

        public float normalizedValue
        {
            get => Math.Abs(m_MaxValue - m_MinValue) < 1e-9f ? 0f : (value - m_MinValue) / (m_MaxValue - m_MinValue);
            set => this.value = m_MinValue + (m_MaxValue - m_MinValue) * Math.Clamp(value, 0f, 1f);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float lo = Math.Min(m_MinValue, m_MaxValue), hi = Math.Max(m_MinValue, m_MaxValue);
            float v = Math.Clamp(input, lo, hi);
            if (m_WholeNumbers) v = (float)Math.Round(v);
            if (v == m_Value) return;
            // In this stub only the stored number changes. Unity's Slider also moves the anchors
            // of fillRect and handleRect to show the new value.
            m_Value = v;
            if (notify) m_OnValueChanged.Invoke(v);
        }

        public SliderEvent onValueChanged
        {
            get => m_OnValueChanged;
            set => m_OnValueChanged = value;
        }

        public Direction direction
        {
            get => m_Direction;
            set => m_Direction = value;
        }

        public RectTransform fillRect
        {
            get => m_FillRect;
            set => m_FillRect = value;
        }

        public RectTransform handleRect
        {
            get => m_HandleRect;
            set => m_HandleRect = value;
        }
    }

    public class RectMask2D : MonoBehaviour
    {
    }

    public class ScrollRect : MonoBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        private RectTransform m_Content;
        private RectTransform m_Viewport;
        private bool m_Horizontal = true;
        private bool m_Vertical = true;
        private MovementType m_MovementType = MovementType.Elastic;
        private bool m_Inertia = true;
        private float m_ScrollSensitivity = 1f;

        public RectTransform content
        {
            get => m_Content;
            set => m_Content = value;
        }

        public RectTransform viewport
        {
            get => m_Viewport;
            set => m_Viewport = value;
        }

        public bool horizontal
        {
            get => m_Horizontal;
            set => m_Horizontal = value;
        }

        public bool vertical
        {
            get => m_Vertical;
            set => m_Vertical = value;
        }

        public MovementType movementType
        {
            get => m_MovementType;
            set => m_MovementType = value;
        }

        public bool inertia
        {
            get => m_Inertia;
            set => m_Inertia = value;
        }

        public float scrollSensitivity
        {
            get => m_ScrollSensitivity;
            set => m_ScrollSensitivity = value;
        }

        // The wheel moves the content up or down (clamped movement keeps it within the viewport).
        public void OnScroll(PointerEventData data)
        {
            // In this stub, horizontal wheel movement is ignored and only y moves. Unity's
            // ScrollRect also moves the content sideways when horizontal is on.
            if (!m_Content || !m_Vertical || !isActiveAndEnabled) return;
            var p = m_Content.anchoredPosition;
            float y = p.y - data.scrollDelta.y * m_ScrollSensitivity;
            // In this stub, Elastic is clamped at once, the same as Clamped. Unity clamps only
            // Clamped movement at once; it lets Elastic content pass the edge and pulls it back
            // over later frames.
            if (m_MovementType != MovementType.Unrestricted)
            {
                var view = m_Viewport ? m_Viewport : transform as RectTransform;
                float room = Math.Max(0f, m_Content.sizeDelta.y - (view ? view.sizeDelta.y : 0f));
                y = Math.Clamp(y, 0f, room);
            }
            m_Content.anchoredPosition = new Vector2(p.x, y);
        }
    }

    public static class DefaultControls
    {
        public struct Resources
        {
            public Sprite standard;
            public Sprite background;
            public Sprite inputField;
            public Sprite knob;
            public Sprite checkmark;
            public Sprite dropdown;
            public Sprite mask;
        }

        private static GameObject Element(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            if (parent) go.transform.SetParent(parent, false);
            return go;
        }

        // A slider: background, fill area with its fill, handle area with its handle.
        public static GameObject CreateSlider(Resources resources)
        {
            // This stub sets only names, sprites and two sizes. Unity's CreateSlider also sets the
            // anchors and offsets of every part and makes the background and fill sliced images.
            var root = Element("Slider", null);
            ((RectTransform)root.transform).sizeDelta = new Vector2(160f, 20f);
            var background = Element("Background", root.transform);
            background.AddComponent<Image>().sprite = resources.background;
            var fillArea = Element("Fill Area", root.transform);
            var fill = Element("Fill", fillArea.transform);
            fill.AddComponent<Image>().sprite = resources.standard;
            var handleArea = Element("Handle Slide Area", root.transform);
            var handle = Element("Handle", handleArea.transform);
            var knob = handle.AddComponent<Image>();
            knob.sprite = resources.knob;
            ((RectTransform)handle.transform).sizeDelta = new Vector2(20f, 0f);
            var slider = root.AddComponent<Slider>();
            slider.fillRect = (RectTransform)fill.transform;
            slider.handleRect = (RectTransform)handle.transform;
            slider.targetGraphic = knob;
            return root;
        }
    }
}
