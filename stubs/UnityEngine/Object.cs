// Stand-in for UnityEngine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject. GameObjects hold their components in a list; AddComponent attaches and runs
// Awake/OnEnable (declared by the component, found by reflection) unless the object is an asset
// (a registered prefab) or inactive; Instantiate copies an object with its components (shallow
// field copies, a mod component's unserialized fields new, references into the copied hierarchy
// remapped) and children; FindObjectOfType searches the live objects.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objectName;

        /// <summary>
        /// A component's name is its GameObject's.
        /// </summary>
        public string name
        {
            get => this is Component component && component.gameObject != null ? component.gameObject.name : objectName;
            set
            {
                if (this is Component component && component.gameObject != null)
                {
                    component.gameObject.name = value;
                }
                else
                {
                    objectName = value;
                }
            }
        }

        public static implicit operator bool(Object obj) => !IsNull(obj);

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj ? this == obj : other == null && IsNull(this);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Gives the bare name, while Unity's ToString puts the type in parentheses after the name.
        /// </summary>
        public override string ToString() => name;

        static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;

        /// <summary>
        /// Marks the object destroyed (it then compares equal to null); a GameObject takes its
        /// components and children with it, running OnDisable and OnDestroy where declared.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // The object compares equal to null as soon as this call returns. Unity delays the
            // actual destruction until after the current Update loop, so there the object still
            // tests as alive for the rest of the frame.
            if (IsNull(obj))
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.DestroyHierarchy();
            }
            else if (obj is Component component)
            {
                // A Transform passed here is taken out of the component list like any other
                // component. Unity refuses to destroy a Transform and logs an error instead.
                component.gameObject.RemoveComponent(component);
            }
            else
            {
                obj.destroyed = true;
            }
        }

        /// <summary>
        /// Destroys the object once Time.time has advanced by t seconds (the driver of the frames
        /// advances it).
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f)
            {
                Destroy(obj);
            }
            else
            {
                Time.DestroyAt(Time.time + t, obj);
            }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)InstantiateCore(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)InstantiateCore(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = (T)InstantiateCore(original, null);
            Transform transform = clone is GameObject go ? go.transform : (clone as Component)?.transform;
            if (transform != null)
            {
                transform.position = position;
                transform.rotation = rotation;
            }
            return clone;
        }

        static Object InstantiateCore(Object original, Transform parent)
        {
            if (original is GameObject go)
            {
                return go.Clone(parent);
            }
            if (original is Component component)
            {
                GameObject copy = component.gameObject.Clone(parent);
                int index = component.gameObject.components.IndexOf(component);
                return copy.components[index];
            }
            // Other objects, such as a ScriptableObject, become a memberwise copy whose reference
            // fields share the original's instances. Unity copies them through serialization, so
            // their serialized arrays and lists are duplicated.
            Object clone = (Object)original.MemberwiseClone();
            clone.name = original.name + "(Clone)";
            return clone;
        }

        internal Object ShallowCopy() => (Object)MemberwiseClone();

        /// <summary>
        /// The first component of type T on a live object of the scene.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject go in GameObject.scene)
            {
                if (go.isLive && go.GetComponent(typeof(T)) is T found)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new();
        internal readonly List<Component> components = new();
        bool active = true;

        /// <summary>
        /// Set for prefabs handed out as assets (Addressables, AssetBundle): components added to an
        /// asset get no Awake/OnEnable, as a prefab is never live in a scene; its copies are.
        /// </summary>
        internal bool isAsset;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            scene.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; private set; }

        /// <summary>
        /// Any int is accepted here, while Unity keeps layers in the range 0 to 31 and rejects any
        /// other value with an error.
        /// </summary>
        public int layer { get; set; }

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Running messages: live (not an asset) and active in its hierarchy.
        /// </summary>
        internal bool isLive => !isAsset && activeInHierarchy && !destroyed;

        public void SetActive(bool value)
        {
            if (active == value)
            {
                return;
            }
            bool wasLive = isLive;
            active = value;
            if (!wasLive && isLive)
            {
                foreach (GameObject go in SelfAndDescendants())
                {
                    if (go.isLive)
                    {
                        go.Wake();
                    }
                }
            }
            else if (wasLive && !isLive)
            {
                foreach (GameObject go in SelfAndDescendants())
                {
                    // Every descendant's enabled behaviours get OnDisable here, even those under a
                    // child that was already inactive. Unity sends OnDisable only to objects that
                    // were active until this call.
                    foreach (Component component in go.components.ToArray())
                    {
                        if (component is Behaviour behaviour && behaviour.enabled)
                        {
                            Messages.Send(component, "OnDisable");
                        }
                    }
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform))
            {
                return transform;
            }
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform existing)
                {
                    return existing;
                }
                // A RectTransform takes the place of the plain Transform, keeping parent and children.
                var rect = new RectTransform();
                rect.TakeOver(transform);
                components[components.IndexOf(transform)] = rect;
                rect.gameObject = this;
                transform = rect;
                return rect;
            }
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (isLive)
            {
                Messages.Awaken(component);
            }
            return component;
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal void RemoveComponent(Component component)
        {
            if (isLive)
            {
                if (component is Behaviour behaviour && behaviour.enabled)
                {
                    Messages.Send(component, "OnDisable");
                }
                Messages.Send(component, "OnDestroy");
            }
            components.Remove(component);
            component.destroyed = true;
        }

        internal void DestroyHierarchy()
        {
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyHierarchy();
            }
            foreach (Component component in components.ToArray())
            {
                if (component != transform)
                {
                    RemoveComponent(component);
                }
            }
            if (transform.parent != null)
            {
                transform.parent.children.Remove(transform);
            }
            transform.destroyed = true;
            destroyed = true;
            scene.Remove(this);
        }

        /// <summary>
        /// Runs Awake then OnEnable on each component, as Unity does when an object becomes live.
        /// </summary>
        void Wake()
        {
            // Awake is sent again each time the object becomes live, for example after
            // SetActive(false) and then SetActive(true). Unity calls Awake once in a component's
            // lifetime and on later activations sends only OnEnable.
            foreach (Component component in components.ToArray())
            {
                Messages.Awaken(component);
            }
        }

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in transform.children.ToArray())
            {
                foreach (GameObject go in child.gameObject.SelfAndDescendants())
                {
                    yield return go;
                }
            }
        }

        /// <summary>
        /// Marks this object and its children as assets (prefabs); used by the asset sources.
        /// </summary>
        internal void MarkAsset()
        {
            foreach (GameObject go in SelfAndDescendants())
            {
                go.isAsset = true;
            }
        }

        internal GameObject Clone(Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(map);
            copy.name = name + "(Clone)";
            foreach (Object clone in map.Values)
            {
                Remap(clone, map);
            }
            if (parent != null)
            {
                copy.transform.SetParent(parent);
            }
            foreach (GameObject go in copy.SelfAndDescendants())
            {
                if (go.isLive)
                {
                    go.Wake();
                }
            }
            return copy;
        }

        GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { active = active, layer = layer };
            map[this] = copy;
            copy.components.Clear();
            foreach (Component component in components)
            {
                var clone = (Component)component.ShallowCopy();
                Renew(clone);
                clone.gameObject = copy;
                (clone as Networking.NetworkIdentity)?.Unspawn();
                map[component] = clone;
                copy.components.Add(clone);
                if (component == transform)
                {
                    copy.transform = (Transform)clone;
                    copy.transform.parentTransform = null;
                    copy.transform.children = new List<Transform>();
                }
            }
            foreach (Transform child in transform.children)
            {
                GameObject childCopy = child.gameObject.CopyTree(map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        static bool IsStandIn(Type type) => type.Assembly == typeof(Object).Assembly || type.Assembly.GetName().Name == "RoR2";

        /// <summary>
        /// A copied mod component keeps what Unity serializes (public or [SerializeField] fields, not
        /// readonly or [NonSerialized]); its other fields take a new instance's values. The stand-ins'
        /// own components hold their prefab data in plain fields and properties, so they are copied whole.
        /// </summary>
        static void Renew(Component clone)
        {
            Type type = clone.GetType();
            if (IsStandIn(type))
            {
                return;
            }
            object fresh = Activator.CreateInstance(type, true);
            for (; !IsStandIn(type); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsNotSerialized || !(field.IsPublic || field.IsDefined(typeof(SerializeField))))
                    {
                        field.SetValue(clone, field.GetValue(fresh));
                    }
                }
            }
        }

        /// <summary>
        /// Fields of a copied component that point into the original hierarchy are pointed at the
        /// matching copies, as Unity does for references inside an instantiated prefab.
        /// </summary>
        static void Remap(Object clone, Dictionary<Object, Object> map)
        {
            if (clone is not Component)
            {
                return;
            }
            for (Type type = clone.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only a field that holds a single Object is redirected, so Objects inside
                    // arrays or lists keep pointing at the original hierarchy. Unity also remaps
                    // references held in serialized arrays and lists.
                    if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(clone) is Object value && map.TryGetValue(value, out Object mapped))
                    {
                        field.SetValue(clone, mapped);
                    }
                }
            }
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
            {
                if (type.IsInstanceOfType(component))
                {
                    return component;
                }
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject go in SelfAndDescendants())
            {
                if ((includeInactive || go.activeInHierarchy) && go.TryGetComponent(out T component))
                {
                    return component;
                }
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            foreach (GameObject go in SelfAndDescendants())
            {
                if (includeInactive || go.activeInHierarchy)
                {
                    found.AddRange(go.GetComponents<T>());
                }
            }
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched as well. Unity's GetComponentInParent without
            // includeInactive returns only components on active GameObjects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (t.gameObject.TryGetComponent(out T component))
                {
                    return component;
                }
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                {
                    return;
                }
                isEnabled = value;
                if (gameObject != null && gameObject.isLive)
                {
                    Messages.Send(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here. Unity's CreateInstance also calls the new object's Awake
        /// and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    /// <summary>
    /// Calls a Unity message (Awake, OnEnable, ...) that a component declares, public or private,
    /// on its own class or a base class, as the engine does.
    /// </summary>
    static class Messages
    {
        internal static void Awaken(Component component)
        {
            Send(component, "Awake");
            if (!component.destroyed && (component is not Behaviour behaviour || behaviour.enabled))
            {
                Send(component, "OnEnable");
            }
        }

        internal static void Send(Component component, string message)
        {
            for (Type type = component.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        method.Invoke(component, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException);
                    }
                    return;
                }
            }
        }
    }
}
