/*
 * Builds the plug-in's uGUI windows in code. CreatePanel makes a hidden root with its own Canvas,
 * a header holding the title and an optional X button wired to Hide, and a content area sized to
 * the panel less margins. Callers fill ContentArea and then call Show. Every builder goes through
 * CreateRect, which adds a RectTransform, parents without keeping world position, sets the size
 * and, when a LayoutElement is present, fixes its minimum and preferred size. Sprites are found by
 * name among loaded sprites, and colours come from the shared palette.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimShared.UI
{
    /// <summary>
    /// A window on its own canvas: a title, an optional close button and a content area. Hide runs
    /// the close callback.
    /// </summary>
    public class ValheimUiPanel
    {
        public GameObject Root;
        public GameObject ContentArea;
        public TMP_Text Title;
        public Action OnClose;

        /// <summary>
        /// Reads the root's own active flag, so a panel whose root is active under an inactive
        /// parent still counts as open. Before Root is set, the panel is closed.
        /// </summary>
        public bool IsOpen => Root != null && Root.activeSelf;

        public void Show()
        {
            Root.SetActive(true);
        }

        public void Hide()
        {
            // OnClose runs on every call, even when the panel was already hidden. The header's X
            // button also goes through here.
            Root.SetActive(false);
            OnClose?.Invoke();
        }

        public void SetTitle(string title)
        {
            Title.text = title;
        }
    }

    /// <summary>
    /// Builds the uGUI objects of the plug-in's windows: panels, tab bars, labels, buttons, input
    /// fields, dividers and scroll views.
    /// </summary>
    public static class ValheimUiBuilder
    {
        public static readonly Color ColorNorseGold = new Color(1.00f, 0.73f, 0.25f, 1f);
        public static readonly Color ColorParchment = new Color(0.91f, 0.85f, 0.72f, 1f);
        public static readonly Color ColorMutedText = new Color(0.60f, 0.56f, 0.50f, 1f);
        public static readonly Color ColorSunkenDark = new Color(0.10f, 0.08f, 0.06f, 0.90f);

        private static GameObject CreateRect(string name, Transform parent, Vector2 size, params Type[] components)
        {
            GameObject go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            go.transform.SetParent(parent, false);
            go.GetComponent<RectTransform>().sizeDelta = size;
            LayoutElement le = go.GetComponent<LayoutElement>();
            if (le != null)
            {
                // A size of zero or less becomes -1, which LayoutElement treats as unset. A label
                // built with width 0 therefore takes its width from the layout group.
                le.minWidth = le.preferredWidth = size.x > 0f ? size.x : -1f;
                le.minHeight = le.preferredHeight = size.y > 0f ? size.y : -1f;
            }
            return go;
        }

        public static ValheimUiPanel CreatePanel(string name, string title, Vector2 size, Transform parent, Action onClose, bool showCloseButton)
        {
            ValheimUiPanel panel = new ValheimUiPanel { OnClose = onClose };
            // Root carries its own Canvas, a background Image and a vertical layout that stacks
            // the header above the content.
            panel.Root = CreateRect(name, parent, size, typeof(Canvas), typeof(Image), typeof(VerticalLayoutGroup));
            Image background = panel.Root.GetComponent<Image>();
            background.sprite = GetValheimSprite("woodpanel_settings");
            background.color = ColorSunkenDark;

            GameObject header = CreateRect("Header", panel.Root.transform, new Vector2(size.x, 40f), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            // The title leaves 60 units for the close button, so a 400-wide panel gets a 340-wide
            // title.
            panel.Title = CreateLabel(header.transform, title, 24f, ColorNorseGold, TextAlignmentOptions.Center, size.x - 60f, 36f, FontStyles.Bold);
            if (showCloseButton)
            {
                CreateSmallButton(header.transform, "X", panel.Hide, 36f, 36f);
            }

            // Content is 20 narrower and 60 shorter than the panel, so a 400×300 panel gets a
            // 380×240 area.
            panel.ContentArea = CreateRect("Content", panel.Root.transform, new Vector2(size.x - 20f, size.y - 60f), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            // Panels start hidden; nothing shows until Show is called.
            panel.Root.SetActive(false);
            return panel;
        }

        public static GameObject CreateTabBar(Transform parent, string[] labels, Action<int> onTabSelected, out List<Button> buttons, float width, float height, float fontSize)
        {
            GameObject bar = CreateRect("TabBar", parent, new Vector2(width, height), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            buttons = new List<Button>();
            for (int i = 0; i < labels.Length; i++)
            {
                // The index is copied for each pass. Without the copy, every tab's lambda would
                // capture the shared loop variable and report labels.Length.
                int index = i;
                // Tabs split the width evenly less a 4-unit gap, so 600 wide with three tabs gives
                // 196 each, and they are 2 units shorter than the bar.
                buttons.Add(CreateButton(bar.transform, labels[i], () => onTabSelected(index), new Vector2(width / labels.Length - 4f, height - 2f), fontSize));
            }
            return bar;
        }

        public static TMP_Text CreateLabel(Transform parent, string text, float fontSize, Color color, TextAlignmentOptions alignment, float width = 0f, float height = 0f, FontStyles fontStyle = FontStyles.Normal)
        {
            TMP_Text label = CreateRect("Label", parent, new Vector2(width, height), typeof(TextMeshProUGUI), typeof(LayoutElement)).GetComponent<TMP_Text>();
            label.text = text;
            label.fontSize = fontSize;
            label.color = color;
            label.alignment = alignment;
            label.fontStyle = fontStyle;
            return label;
        }

        public static Button CreateButton(Transform parent, string text, Action onClick, Vector2 size, float fontSize)
        {
            GameObject go = CreateRect("Button_" + text, parent, size, typeof(Image), typeof(Button), typeof(LayoutElement));
            go.GetComponent<Image>().sprite = GetValheimSprite("button");
            // The label fills the button, and Commands.Label in the example program finds this
            // text when it matches buttons.
            CreateLabel(go.transform, text, fontSize, ColorParchment, TextAlignmentOptions.Center, size.x, size.y);
            Button button = go.GetComponent<Button>();
            button.onClick.AddListener(() => onClick());
            return button;
        }

        public static Button CreateSmallButton(Transform parent, string text, Action onClick, float width, float height)
        {
            return CreateButton(parent, text, onClick, new Vector2(width, height), 16f);
        }

        public static TMP_InputField CreateInputField(Transform parent, string placeholder, string text, Action<string> onValueChanged, Vector2 size, float fontSize)
        {
            GameObject go = CreateRect("InputField", parent, size, typeof(Image), typeof(TMP_InputField), typeof(LayoutElement));
            go.GetComponent<Image>().color = ColorSunkenDark;
            TMP_InputField field = go.GetComponent<TMP_InputField>();
            // The placeholder and the typed text are two separate labels in the same rect; the
            // placeholder is italic and muted.
            field.placeholder = CreateLabel(go.transform, placeholder, fontSize, ColorMutedText, TextAlignmentOptions.Left, size.x, size.y, FontStyles.Italic);
            field.textComponent = CreateLabel(go.transform, "", fontSize, ColorParchment, TextAlignmentOptions.Left, size.x, size.y);
            // The text is set before the listener is added, so the initial value never reaches
            // onValueChanged. A null value becomes an empty string.
            field.text = text ?? "";
            field.onValueChanged.AddListener(value => onValueChanged(value));
            return field;
        }

        public static GameObject CreateDivider(Transform parent, float width = 680f)
        {
            GameObject divider = CreateRect("Divider", parent, new Vector2(width, 2f), typeof(Image), typeof(LayoutElement));
            divider.GetComponent<Image>().color = ColorMutedText;
            return divider;
        }

        public static GameObject CreateScrollView(Transform parent, Vector2 size, out RectTransform content)
        {
            GameObject view = CreateRect("ScrollView", parent, size, typeof(ScrollRect), typeof(LayoutElement));
            ScrollRect scroll = view.GetComponent<ScrollRect>();
            scroll.horizontal = false;
            // The viewport matches the view's size, and the content starts 0 high. Scrolling is
            // vertical only.
            scroll.viewport = CreateRect("Viewport", view.transform, size).GetComponent<RectTransform>();
            content = CreateRect("Content", scroll.viewport, new Vector2(size.x, 0f), typeof(VerticalLayoutGroup)).GetComponent<RectTransform>();
            scroll.content = content;
            return view;
        }

        public static void SetButtonTextColor(Button button, Color color)
        {
            // Only the first TMP_Text in the button, its label, is recoloured. A button without
            // one is left unchanged.
            TMP_Text label = button.GetComponentInChildren<TMP_Text>();
            if (label != null)
            {
                label.color = color;
            }
        }

        public static Sprite GetValheimSprite(string name)
        {
            // Scans every loaded sprite on each call and returns the first with that name, or
            // null, which leaves an Image's sprite unset.
            return Resources.FindObjectsOfTypeAll<Sprite>().FirstOrDefault(s => s.name == name);
        }
    }
}
