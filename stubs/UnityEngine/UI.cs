// Stand-in for Unity's UI (plain layout, nothing drawn): canvas, rect transform, graphics, buttons, event system.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0 }

    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        // UI components live on a RectTransform: the plain Transform is swapped for one.
        internal static RectTransform On(GameObject go)
        {
            return go.transform as RectTransform ?? go.AddComponent<RectTransform>();
        }
    }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        // The outermost canvas above (or this one).
        public Canvas rootCanvas
        {
            get
            {
                var all = GetComponentsInParent<Canvas>(true);
                return all.Length > 0 ? all[all.Length - 1] : this;
            }
        }
    }

    public static partial class RectTransformUtility
    {
        // With no camera (overlay canvas) world x, y are already screen pixels.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return new Vector2(worldPoint.x, worldPoint.y);
            Vector3 s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public partial class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { listeners.Add(call); }

        public void Invoke()
        {
            foreach (var l in listeners.ToArray()) l();
        }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => RectTransform.On(gameObject);

        protected virtual void Awake() { RectTransform.On(gameObject); }
    }

    public partial class Image : Graphic
    {
    }

    public partial class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public partial class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;

        // The enabled selectables on active objects.
        public static Selectable[] allSelectablesArray
        {
            get
            {
                var list = new List<Selectable>();
                foreach (var s in Object.FindObjectsOfType<Selectable>())
                    if (s.isActiveAndEnabled) list.Add(s);
                return list.ToArray();
            }
        }

        protected virtual void Awake() { RectTransform.On(gameObject); }
    }

    public partial class Button : Selectable
    {
        /// <summary>
        /// Nothing in this stub clicks the button, so listeners run only on an explicit
        /// onClick.Invoke(), while Unity's Button invokes it on pointer click and on submit.
        /// </summary>
        public UnityEvent onClick { get; set; } = new UnityEvent();
    }
}

namespace UnityEngine.EventSystems
{
    public partial class EventSystem : MonoBehaviour
    {
        private static EventSystem current_;

        // The one set, else the first enabled one on an active object.
        public static EventSystem current
        {
            get
            {
                if (current_ == null || !current_.isActiveAndEnabled)
                {
                    current_ = null;
                    foreach (var e in Object.FindObjectsOfType<EventSystem>())
                        if (e.isActiveAndEnabled) { current_ = e; break; }
                }
                return current_;
            }
            set { current_ = value; }
        }

        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Only records the object here, while Unity also sends deselect and select events to the
        /// old and new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
    }
}
