// Stand-in for the engine's UI library (UnityEngine.UI: Selectable, Button, Graphic, MaskableGraphic, Image).
// Nothing is drawn; a click is the stand-in Button.Click(), which invokes onClick as a pointer click would.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
        public bool IsInteractable() => interactable;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { public ButtonClickedEvent() { } }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        // Stand-in: a pointer click; only an active, enabled, interactable button responds.
        public bool Click()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return false;
            onClick.Invoke();
            return true;
        }
    }

    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public abstract class MaskableGraphic : Graphic { public bool maskable = true; }
    public class Image : MaskableGraphic { }
}
