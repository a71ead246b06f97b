// Stand-in for Unity's events, uGUI and TextMeshPro (UnityEngine.Events, UnityEngine.UI, TMPro) and
// the UnityEngine.SceneManagement namespace. Layout is not computed: the values are kept, and the
// start program prints the tree.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void Invoke()
        {
            foreach (UnityAction a in m_listeners.ToArray()) a();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_listeners.Add(call);
        public void Invoke(T0 arg)
        {
            foreach (UnityAction<T0> a in m_listeners.ToArray()) a(arg);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal = true;
        public bool vertical = true;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth = -1, minHeight = -1, preferredWidth = -1, preferredHeight = -1, flexibleWidth = -1, flexibleHeight = -1;
    }

    public class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment;
    }

    public class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlWidth, childControlHeight, childForceExpandWidth = true, childForceExpandHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class GridLayoutGroup : LayoutGroup { }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

    public enum TextAlignmentOptions { TopLeft, Top, Left, Center, Right, MidlineLeft }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public float fontSize = 18f;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }

        /// <summary>The field that has the keyboard focus, if any.</summary>
        public static TMP_InputField focused;
        private string m_text = "";
        public TMP_Text textComponent;
        public Graphic placeholder;
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        public string text
        {
            get => m_text;
            set
            {
                m_text = value ?? "";
                if (textComponent != null) textComponent.text = m_text;
                if (placeholder != null) placeholder.gameObject.SetActive(m_text.Length == 0);
                onValueChanged.Invoke(m_text);
            }
        }

        public bool isFocused => focused == this && gameObject.activeInHierarchy;
        /// <summary>
        /// Focus moves here at once, whereas Unity's input field activates only on its next update.
        /// </summary>
        public void ActivateInputField() => focused = this;
    }
}
