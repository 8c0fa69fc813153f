// Stand-in for Unity's uGUI (UnityEngine.UI), its event system (UnityEngine.EventSystems) and
// TextMesh Pro (TMPro): components that hold their values, and the event-chain helper.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }

    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public class EventSystem : UIBehaviour
    {
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class PointerEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2,
        }

        public InputButton button { get; set; }

        public RaycastResult pointerCurrentRaycast { get; set; }
    }

    public static class ExecuteEvents
    {
        public static readonly List<Transform> s_InternalTransformList = new(30);

        /// <summary>
        /// Fills the list with the root's transform and each of its parents, innermost first.
        /// </summary>
        public static void GetEventChain(GameObject root, IList<Transform> eventChain)
        {
            eventChain.Clear();
            if (root == null)
            {
                return;
            }
            for (Transform t = root.transform; t != null; t = t.parent)
            {
                eventChain.Add(t);
            }
        }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
    }

    public abstract class PointerInputModule : BaseInputModule
    {
        public class MouseButtonEventData
        {
            public PointerEventData buttonData;
        }

        public class ButtonState
        {
            public PointerEventData.InputButton button { get; set; }

            public MouseButtonEventData eventData { get; set; }
        }

        /// <summary>
        /// The pointer data of each mouse button, made on first use.
        /// </summary>
        public class MouseState
        {
            readonly List<ButtonState> buttons = new();

            public ButtonState GetButtonState(PointerEventData.InputButton button)
            {
                foreach (ButtonState state in buttons)
                {
                    if (state.button == button)
                    {
                        return state;
                    }
                }
                var created = new ButtonState { button = button, eventData = new MouseButtonEventData { buttonData = new PointerEventData { button = button } } };
                buttons.Add(created);
                return created;
            }
        }
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Adding a Graphic here adds nothing else to its object and leaves a plain Transform in place.
    /// uGUI's Graphic requires a RectTransform, which Unity adds along with it.
    /// </summary>
    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text { get; set; }
    }

    public class TMP_InputField : UnityEngine.EventSystems.UIBehaviour
    {
        public enum LineType
        {
            SingleLine = 0,
            MultiLineSubmit = 1,
            MultiLineNewline = 2,
        }
    }
}
