// Stand-ins for the engine's UI, event, text and input packages: only the members that the plug-in and
// the game stand-in call. Nothing is drawn; clicks come from the host through Stubs.Engine.Click.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { }

    public class Mask : Behaviour { }

    public class Outline : Behaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    /// <summary>Raises onClick on a left click while interactable.</summary>
    public class Button : Behaviour, IPointerClickHandler
    {
        public class ButtonClickedEvent
        {
            private readonly List<Action> listeners = new List<Action>();
            public void AddListener(Action call) => listeners.Add(call);

            public void Invoke()
            {
                foreach (var call in listeners.ToArray()) call();
            }
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public bool interactable = true;
        public Graphic targetGraphic;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && interactable) onClick.Invoke();
        }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }

    public enum TextAlignmentOptions { Center, TopRight }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
        public bool richText;
    }
}

namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        /// <summary>Set by the host.</summary>
        public bool isPressed { get; set; }
    }

    public class Keyboard
    {
        /// <summary>
        /// This stub always gives the same keyboard, where the Input System gives null when no
        /// keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl shiftKey { get; } = new KeyControl();
    }
}
