// Stand-in for Unity's UI, event and TextMeshPro types (UnityEngine.UI, UnityEngine.EventSystems,
// TMPro): the fields the plug-ins set, a button's click, and the engine's delivery of a click.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1;
    }

    public struct Navigation
    {
        public enum Mode { None, Automatic }
        public Mode mode;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }
        public Graphic targetGraphic;
        public Transition transition = Transition.ColorTint;
        /// <summary>
        /// In this stub navigation starts at Mode.None, unlike Unity, whose Selectable starts with
        /// automatic navigation.
        /// </summary>
        public Navigation navigation;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public sealed class ButtonClickedEvent
        {
            readonly List<Action> listeners = new();
            public void AddListener(Action listener) => listeners.Add(listener);
            public void Invoke() { foreach (Action listener in listeners.ToArray()) listener(); }
        }
        public ButtonClickedEvent onClick = new();
        public void OnPointerClick(PointerEventData eventData)
        {
            // Only the mouse button is checked here, while Unity's Button also ignores a click
            // when it is not active or not interactable.
            if (eventData.button == PointerEventData.InputButton.Left) onClick.Invoke();
        }
    }

    public abstract class BaseMeshEffect : MonoBehaviour { }
}

namespace UnityEngine.EventSystems
{
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
    }

    /// <summary>The engine's input: a click reaches each enabled click handler of an active object.</summary>
    public static class EventSystem
    {
        public static void Click(GameObject target, PointerEventData.InputButton button)
        {
            if (!target.activeInHierarchy) return;
            foreach (IPointerClickHandler handler in target.components.OfType<IPointerClickHandler>().ToArray())
                if (handler is not Behaviour b || b.enabled) handler.OnPointerClick(new PointerEventData { button = button });
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic { public string text = ""; }
}
