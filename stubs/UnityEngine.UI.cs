// Stand-in for Unity's UI package (uGUI): graphics, images, buttons, the canvas scaler and
// raycaster, UnityEvent and the click event. Nothing is drawn; a click runs onClick's listeners.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        // UI components live on a RectTransform, which Unity adds with them.
        public RectTransform rectTransform => gameObject.GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
    }

    public class Image : Graphic
    {
    }

    public class Button : MonoBehaviour
    {
        public Graphic targetGraphic { get; set; }
        public ButtonClickedEvent onClick { get; } = new();

        public void OnPointerClick(PointerEventData eventData)
        {
            onClick.Invoke();
        }

        public class ButtonClickedEvent : UnityEvent
        {
        }
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : MonoBehaviour
    {
    }
}
