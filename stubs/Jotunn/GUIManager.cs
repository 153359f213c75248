// Stand-in for Jotunn's GUIManager: a front GUI root and factories that build plain UI objects (panels, texts, buttons, fields) in it.
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GameObject front;
        private static int inputBlocks;
        private Font averiaSerifBold;

        public static GUIManager Instance { get; } = new GUIManager();

        /// The root that mods put their windows under; made when first asked for.
        public static GameObject CustomGUIFront
        {
            get
            {
                // Made on first use as a bare object with no Canvas, unlike Jotunn, which builds a
                // real canvas for the scene.
                if (!front)
                {
                    front = new GameObject("CustomGUIFront", typeof(RectTransform));
                }
                return front;
            }
        }

        public Color ValheimOrange => new Color(1f, 0.63f, 0.24f, 1f);

        public Color ValheimBeige => new Color(0.99f, 0.89f, 0.71f, 1f);

        public Font AveriaSerifBold
        {
            get
            {
                if (!averiaSerifBold)
                {
                    averiaSerifBold = new Font { name = "AveriaSerifLibre-Bold" };
                }
                return averiaSerifBold;
            }
        }

        /// This stand-in always runs with a GUI (the host reads it), so it is never headless.
        public static bool IsHeadless()
        {
            // Always false here, unlike Jotunn, which reports true on a dedicated server with no
            // graphics device.
            return false;
        }

        /// Windows block the player's input while any of them asks to.
        public static void BlockInput(bool block)
        {
            // Only counts requests; nothing here stops any input, unlike Jotunn, which blocks game
            // input while a block is held.
            inputBlocks = Mathf.Max(0, inputBlocks + (block ? 1 : -1));
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            // The draggable argument is ignored, and the panel is a flat colour.
            GameObject go = Create("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            go.AddComponent<Image>().color = new Color(0.36f, 0.25f, 0.15f, 0.95f);
            return go;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            // The outline and content size fitter arguments are ignored here; Jotunn adds an
            // Outline and a ContentSizeFitter when asked.
            GameObject go = Create("Text", parent, anchorMin, anchorMax, position, width, height);
            Text label = go.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject go = Create("Button", parent, anchorMin, anchorMax, position, width, height);
            Image image = go.AddComponent<Image>();
            image.color = new Color(0.55f, 0.4f, 0.25f, 1f);
            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            GameObject label = CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, Color.white, true, Color.black, 0f, 0f, false);
            label.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            GameObject go = Create("InputField", parent, anchorMin, anchorMax, position, width, height);
            Image image = go.AddComponent<Image>();
            image.color = new Color(0.1f, 0.1f, 0.1f, 0.9f);
            InputField field = go.AddComponent<InputField>();
            field.targetGraphic = image;
            GameObject placeholder = CreateText(placeholderText, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, fontSize, new Color(1f, 1f, 1f, 0.5f), false, Color.black, 0f, 0f, false);
            placeholder.name = "Placeholder";
            GameObject text = CreateText("", go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, fontSize, Color.white, false, Color.black, 0f, 0f, false);
            field.placeholder = placeholder.GetComponent<Text>();
            field.textComponent = text.GetComponent<Text>();
            field.contentType = contentType;
            return go;
        }

        public void ApplySliderStyle(Slider slider)
        {
            if (slider.fillRect)
            {
                Image fill = slider.fillRect.GetComponent<Image>();
                if (fill)
                {
                    fill.color = ValheimOrange;
                }
            }
            if (slider.handleRect)
            {
                Image handle = slider.handleRect.GetComponent<Image>();
                if (handle)
                {
                    handle.color = ValheimBeige;
                }
            }
        }

        private static GameObject Create(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
