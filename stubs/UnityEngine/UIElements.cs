// Stand-in for UnityEngine.UIElements (UI Toolkit): a VisualElement tree with name queries, inline
// styles, per-element event callbacks, the controls the graph panel uses (Label, Button, Slider,
// DropdownField, ListView, Image), UIDocument/PanelSettings, and VisualTreeAsset built from plain
// UXML-like XML (element names are control types; attributes name, text, low-value, high-value,
// value). No layout: worldBound is the element's offset plus its fixed style size; a document's root
// takes the screen's size.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase
    {
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
    }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; set; }

        public T newValue { get; set; }
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; set; }

        public Vector3 position { get; set; }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent>
    {
    }

    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent>
    {
    }

    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent>
    {
    }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public int pointerId { get; set; }
    }

    /// <summary>
    /// Holds callbacks per event type; SendEvent runs those registered for the event's type on this
    /// element (no propagation through the tree).
    /// </summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        readonly Dictionary<Type, Delegate> callbacks = new();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
        {
            callbacks.TryGetValue(typeof(TEventType), out Delegate existing);
            // Registering the same callback twice makes it run twice per event. Unity registers a
            // given callback only once per event type.
            callbacks[typeof(TEventType)] = Delegate.Combine(existing, callback);
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
        {
            if (callbacks.TryGetValue(typeof(TEventType), out Delegate existing))
            {
                callbacks[typeof(TEventType)] = Delegate.Remove(existing, callback);
            }
        }

        public void SendEvent(EventBase e)
        {
            if (callbacks.TryGetValue(e.GetType(), out Delegate callback) && callback != null)
            {
                callback.DynamicInvoke(e);
            }
        }
    }

    public interface ITransform
    {
        Vector3 position { get; set; }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
    }

    sealed class Panel : IPanel
    {
        public VisualElement visualTree { get; set; }
    }

    public enum DisplayStyle
    {
        Flex = 0,
        None = 1,
    }

    public enum LengthUnit
    {
        Pixel = 0,
        Percent = 1,
    }

    public struct Length
    {
        public Length(float value, LengthUnit unit)
        {
            this.value = value;
            this.unit = unit;
        }

        public float value { get; set; }

        public LengthUnit unit { get; set; }

        public static implicit operator Length(float value) => new(value, LengthUnit.Pixel);

        public override string ToString() => unit == LengthUnit.Percent ? $"{value.ToString(CultureInfo.InvariantCulture)}%" : $"{value.ToString(CultureInfo.InvariantCulture)}px";
    }

    public struct StyleLength
    {
        public StyleLength(float v)
        {
            value = new Length(v, LengthUnit.Pixel);
        }

        public StyleLength(Length v)
        {
            value = v;
        }

        public Length value { get; set; }

        public static implicit operator StyleLength(float v) => new(v);

        public static implicit operator StyleLength(Length v) => new(v);

        public override string ToString() => value.ToString();
    }

    public struct StyleColor
    {
        public StyleColor(Color v)
        {
            value = v;
        }

        public Color value { get; set; }

        public static implicit operator StyleColor(Color v) => new(v);
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public StyleEnum(T v)
        {
            value = v;
        }

        public T value { get; set; }

        public static implicit operator StyleEnum<T>(T v) => new(v);
    }

    public struct Translate
    {
        public Translate(Length x, Length y)
        {
            this.x = x;
            this.y = y;
        }

        public Length x { get; set; }

        public Length y { get; set; }
    }

    public struct StyleTranslate
    {
        public StyleTranslate(Translate v)
        {
            value = v;
        }

        public Translate value { get; set; }
    }

    public interface IStyle
    {
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength fontSize { get; set; }
        StyleColor color { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleTranslate translate { get; set; }
    }

    sealed class InlineStyle : IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength paddingTop { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength fontSize { get; set; }
        public StyleColor color { get; set; }
        public StyleColor backgroundColor { get; set; }
        public StyleTranslate translate { get; set; }
    }

    public class VisualElement : CallbackEventHandler, ITransform
    {
        readonly List<VisualElement> children = new();
        internal Panel ownPanel;

        public string name { get; set; }

        public object userData { get; set; }

        public VisualElement parent { get; private set; }

        public IStyle style { get; } = new InlineStyle();

        public ITransform transform => this;

        public Vector3 position { get; set; }

        public IPanel panel => ownPanel ?? parent?.panel;

        /// <summary>
        /// Nothing here disables elements (SetEnabled is not used), so every element is enabled.
        /// </summary>
        public bool enabledInHierarchy => true;

        /// <summary>
        /// The element's offset summed up its parents, sized by its pixel style width and height.
        /// </summary>
        public Rect worldBound
        {
            get
            {
                Vector3 offset = position;
                for (VisualElement p = parent; p != null; p = p.parent)
                {
                    offset += p.position;
                }
                return new Rect(offset.x, offset.y, Pixels(style.width), Pixels(style.height));
            }
        }

        static float Pixels(StyleLength length) => length.value.unit == LengthUnit.Pixel ? length.value.value : 0f;

        public IEnumerable<VisualElement> Children() => children;

        public void Add(VisualElement child)
        {
            child.parent?.Remove(child);
            child.parent = this;
            children.Add(child);
        }

        public void Remove(VisualElement child)
        {
            if (children.Remove(child))
            {
                child.parent = null;
            }
        }

        /// <summary>
        /// The first element of type T (and name, when given) in this element's subtree, itself included.
        /// </summary>
        public T Q<T>(string name = null) where T : VisualElement
        {
            if (this is T match && (name == null || this.name == name))
            {
                return match;
            }
            foreach (VisualElement child in children)
            {
                T found = child.Q<T>(name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Sets a property from a UXML attribute; controls add their own.
        /// </summary>
        internal virtual void SetAttribute(string attribute, string value)
        {
            // Attributes that no control handles, class and style among them, are dropped without
            // notice. Unity's UXML loader applies class and inline style attributes.
            if (attribute == "name")
            {
                name = value;
            }
        }
    }

    public class TemplateContainer : VisualElement
    {
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler)
            {
                handler.RegisterCallback(callback);
                return true;
            }
            return false;
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = string.Empty;

        internal override void SetAttribute(string attribute, string value)
        {
            if (attribute == "text")
            {
                text = value;
            }
            else
            {
                base.SetAttribute(attribute, value);
            }
        }
    }

    public class Label : TextElement
    {
    }

    public class Button : TextElement
    {
        public event Action clicked;

        /// <summary>
        /// What a pointer click on the button does: runs the clicked handlers.
        /// </summary>
        public void Click() => clicked?.Invoke();
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
    }

    /// <summary>
    /// A value control: setting a different value raises ChangeEvent on the control.
    /// </summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType current;

        public virtual TValueType value
        {
            get => current;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(current, value))
                {
                    return;
                }
                TValueType previous = current;
                current = value;
                // The event is sent whether or not the field is in a panel. Unity's BaseField
                // sends ChangeEvent only when the field is attached to a panel and otherwise just
                // stores the value.
                SendEvent(new ChangeEvent<TValueType> { previousValue = previous, newValue = value });
            }
        }

        public void SetValueWithoutNotify(TValueType newValue) => current = newValue;
    }

    public class Slider : BaseField<float>
    {
        public float lowValue { get; set; }

        public float highValue { get; set; } = 10f;

        public override float value
        {
            get => base.value;
            set => base.value = Mathf.Clamp(value, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue));
        }

        internal override void SetAttribute(string attribute, string value)
        {
            switch (attribute)
            {
                case "low-value":
                    lowValue = float.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case "high-value":
                    highValue = float.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case "value":
                    SetValueWithoutNotify(float.Parse(value, CultureInfo.InvariantCulture));
                    break;
                default:
                    base.SetAttribute(attribute, value);
                    break;
            }
        }
    }

    /// <summary>
    /// A choice among strings; index and value follow each other, and changing either raises
    /// ChangeEvent&lt;string&gt;. Its first child is its label element.
    /// </summary>
    public class DropdownField : BaseField<string>
    {
        int selected = -1;

        public DropdownField()
        {
            Add(new Label());
        }

        public List<string> choices { get; set; } = new();

        public int index
        {
            get => selected;
            set
            {
                selected = value;
                base.value = value >= 0 && value < choices.Count ? choices[value] : null;
            }
        }

        public override string value
        {
            get => base.value;
            set
            {
                selected = choices.IndexOf(value);
                base.value = value;
            }
        }
    }

    /// <summary>
    /// A list of rows: RefreshItems makes one row per item of itemsSource with makeItem (reusing
    /// rows made before), binds each with bindItem and drops the surplus. Rows are its children.
    /// </summary>
    public class ListView : VisualElement
    {
        public IList itemsSource { get; set; }

        public Func<VisualElement> makeItem { get; set; }

        public Action<VisualElement, int> bindItem { get; set; }

        public void RefreshItems()
        {
            // A row is made for every item, all at once. Unity's ListView makes rows only for the
            // visible range and keeps them in its own scroll view instead of as direct children.
            int count = itemsSource?.Count ?? 0;
            var rows = new List<VisualElement>(Children());
            for (int i = rows.Count; i < count; i++)
            {
                VisualElement row = makeItem();
                Add(row);
                rows.Add(row);
            }
            for (int i = rows.Count - 1; i >= count; i--)
            {
                Remove(rows[i]);
            }
            for (int i = 0; i < count; i++)
            {
                bindItem?.Invoke(rows[i], i);
            }
        }
    }

    public abstract class Manipulator
    {
        VisualElement current;

        public VisualElement target
        {
            get => current;
            set
            {
                if (current != null)
                {
                    UnregisterCallbacksFromTarget();
                }
                current = value;
                if (current != null)
                {
                    RegisterCallbacksOnTarget();
                }
            }
        }

        protected abstract void RegisterCallbacksOnTarget();

        protected abstract void UnregisterCallbacksFromTarget();
    }

    public abstract class PointerManipulator : Manipulator
    {
    }

    /// <summary>
    /// Which element holds each pointer; releasing the capture sends PointerCaptureOutEvent to it.
    /// </summary>
    public static class PointerCaptureHelper
    {
        static readonly Dictionary<int, IEventHandler> captures = new();

        /// <summary>
        /// Capturing a pointer that another element holds replaces the holder silently, and no
        /// capture event is sent. Unity sends PointerCaptureOutEvent to the previous holder and
        /// PointerCaptureEvent to the new one.
        /// </summary>
        public static void CapturePointer(this IEventHandler handler, int pointerId) => captures[pointerId] = handler;

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) => captures.TryGetValue(pointerId, out IEventHandler holder) && holder == handler;

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (HasPointerCapture(handler, pointerId))
            {
                captures.Remove(pointerId);
                handler.SendEvent(new PointerCaptureOutEvent { pointerId = pointerId });
            }
        }
    }

    public class PanelSettings : ScriptableObject
    {
        /// <summary>
        /// The scale the panel resolved for the screen; 1 here.
        /// </summary>
        public float m_ResolvedScale = 1f;
    }

    /// <summary>
    /// A UXML template: Instantiate builds a new copy of its element tree each time.
    /// </summary>
    public class VisualTreeAsset : Object
    {
        internal XElement source;

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer { name = name };
            if (source != null)
            {
                foreach (XElement element in source.Elements())
                {
                    container.Add(Build(element));
                }
            }
            return container;
        }

        static VisualElement Build(XElement element)
        {
            string typeName = "UnityEngine.UIElements." + element.Name.LocalName;
            Type type = typeof(VisualElement).Assembly.GetType(typeName);
            if (type == null || !typeof(VisualElement).IsAssignableFrom(type))
            {
                throw new FormatException($"Unknown UXML element '{element.Name.LocalName}'");
            }
            var visualElement = (VisualElement)Activator.CreateInstance(type);
            foreach (XAttribute attribute in element.Attributes())
            {
                visualElement.SetAttribute(attribute.Name.LocalName, attribute.Value);
            }
            foreach (XElement child in element.Elements())
            {
                visualElement.Add(Build(child));
            }
            return visualElement;
        }
    }

    /// <summary>
    /// Shows a VisualTreeAsset: rootVisualElement is built from it on first use and is the root of
    /// its own panel, as large as the screen.
    /// </summary>
    public class UIDocument : MonoBehaviour
    {
        VisualElement root;

        public PanelSettings panelSettings;

        public VisualTreeAsset visualTreeAsset;

        public VisualElement rootVisualElement
        {
            get
            {
                if (root == null)
                {
                    root = visualTreeAsset != null ? visualTreeAsset.Instantiate() : new TemplateContainer();
                    root.ownPanel = new Panel { visualTree = root };
                    // The screen size is read once, when the root is built. Unity's panel root
                    // follows later changes of the screen size.
                    root.style.width = Screen.width;
                    root.style.height = Screen.height;
                }
                return root;
            }
        }
    }
}
