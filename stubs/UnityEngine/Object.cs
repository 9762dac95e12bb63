// Stand-in for the Unity engine, which these machines lack: the scene objects that the project's
// scripts call, with the life cycle they rely on (Awake on activation, OnDisable, OnDestroy, and a
// destroyed object that compares equal to null). Not Unity's code and not a renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.m_destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            return IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object o)
        {
            return !IsNull(o);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other == null && IsNull(this);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        // Clones the original's GameObject with its children and components. Public and
        // [SerializeField] fields are copied, and those that pointed inside the original point at
        // the clone's parts; other fields keep their initial values.
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject clone = source.CloneTree(null, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component && !(pair.Key is Transform))
                {
                    CopySerializedFields(pair.Key, pair.Value, map);
                }
            }
            clone.name = source.name + "(Clone)";
            GameObject.Activate(clone);
            return (T)map[original];
        }

        static void CopySerializedFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute)) || !(field.IsPublic || field.IsDefined(typeof(SerializeField))))
                    {
                        continue;
                    }
                    // Only Object references and Object arrays are remapped. A List, or an
                    // instance of a plain serializable class, is shared with the original, whereas
                    // Unity's Instantiate makes a separate copy.
                    object value = field.GetValue(source);
                    if (value is Object o && map.ContainsKey(o))
                    {
                        value = map[o];
                    }
                    else if (value is Object[] array)
                    {
                        Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                        for (int i = 0; i < array.Length; i++)
                        {
                            copy.SetValue(array[i] != null && map.ContainsKey(array[i]) ? map[array[i]] : array[i], i);
                        }
                        value = copy;
                    }
                    field.SetValue(target, value);
                }
            }
        }

        // Destroys at once: OnDisable and OnDestroy run, coroutines stop, and from then on the
        // object == null. An asset such as a Material is only marked destroyed.
        public static void Destroy(Object obj)
        {
            // This acts at once, unlike Unity, which destroys at the end of the current frame. A
            // Transform is ignored silently, whereas Unity logs an error.
            if (obj == null || obj is Transform)
            {
                return;
            }
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy)
                {
                    GameObject.Deactivate(go);
                }
                go.m_activeSelf = false;
                foreach (Transform child in go.transform.m_children.ToArray())
                {
                    Destroy(child.gameObject);
                }
                foreach (Component c in go.m_components.ToArray())
                {
                    Destroy(c);
                }
                go.transform.SetParent(null);
                go.transform.m_destroyed = true;
                go.m_destroyed = true;
                EngineLoop.s_objects.Remove(go);
                return;
            }
            if (!(obj is Component component))
            {
                obj.m_destroyed = true;
                return;
            }
            if (component is MonoBehaviour b && b.m_awoken)
            {
                EngineLoop.StopCoroutines(b);
                if (b.enabled && b.gameObject.activeInHierarchy)
                {
                    b.SendMessage("OnDisable");
                }
                b.SendMessage("OnDestroy");
            }
            component.gameObject.m_components.Remove(component);
            component.m_destroyed = true;
        }

        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the object alive across scene
        /// loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;

        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)CreateComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            EngineLoop.s_objects.Add(this);
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t))
                {
                    AddComponent(t);
                }
            }
        }

        public bool activeSelf
        {
            get { return m_activeSelf; }
        }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        Component CreateComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            return c;
        }

        // On an active object Awake runs at once; on an inactive one it waits for SetActive(true).
        public Component AddComponent(Type type)
        {
            Component c = CreateComponent(type);
            if (activeInHierarchy && c is MonoBehaviour b)
            {
                b.m_awoken = true;
                b.SendMessage("Awake");
            }
            return c;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>()
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>()
        {
            // This also searches inactive objects, unlike Unity, which by default only returns
            // components found on active objects.
            T found = GetComponent<T>();
            foreach (Transform child in transform.m_children)
            {
                if (found != null)
                {
                    break;
                }
                found = child.gameObject.GetComponentInChildren<T>();
            }
            return found;
        }

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            if (wasActive && !value)
            {
                Deactivate(this);
            }
            m_activeSelf = value;
            if (!wasActive && activeInHierarchy)
            {
                Activate(this);
            }
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.m_children.ToArray())
            {
                foreach (GameObject go in child.gameObject.Tree())
                {
                    yield return go;
                }
            }
        }

        internal static void Activate(GameObject root)
        {
            // Only Awake is sent on activation. Unity also sends OnEnable to each enabled
            // behaviour, which this stub never does.
            foreach (GameObject go in root.Tree().Where(g => g.activeInHierarchy).ToArray())
            {
                foreach (MonoBehaviour b in go.m_components.OfType<MonoBehaviour>().ToArray())
                {
                    if (!b.m_awoken && !b.m_destroyed)
                    {
                        b.m_awoken = true;
                        b.SendMessage("Awake");
                    }
                }
            }
        }

        internal static void Deactivate(GameObject root)
        {
            foreach (GameObject go in root.Tree().Where(g => g.activeInHierarchy).ToArray())
            {
                foreach (MonoBehaviour b in go.m_components.OfType<MonoBehaviour>().ToArray())
                {
                    EngineLoop.StopCoroutines(b);
                    if (b.m_awoken && b.enabled)
                    {
                        b.SendMessage("OnDisable");
                    }
                }
            }
        }

        internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            GameObject clone = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            clone.m_activeSelf = m_activeSelf;
            clone.hideFlags = hideFlags;
            clone.transform.SetParent(parent);
            clone.transform.CopyFrom(transform);
            map[this] = clone;
            map[transform] = clone.transform;
            foreach (Component c in m_components)
            {
                if (!(c is Transform))
                {
                    map[c] = clone.CreateComponent(c.GetType());
                }
            }
            foreach (Transform child in transform.m_children)
            {
                child.gameObject.CloneTree(clone.transform, map);
            }
            return clone;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>();
        }

        // This object's components of that type, then its parents', up to the root.
        public T[] GetComponentsInParent<T>()
        {
            List<T> found = new List<T>();
            // Inactive objects are included, unlike Unity's default, which skips them.
            for (Transform t = transform; t != null; t = t.parent)
            {
                found.AddRange(t.gameObject.m_components.OfType<T>());
            }
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            // Setting this sends neither OnEnable nor OnDisable, unlike Unity, which sends them
            // when the value changes on an active object.
            set { m_enabled = value; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;

        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        // Calls the engine message of that name, found as the engine does: an instance method
        // without parameters, private or not, on this class or a base class. An exception is
        // logged and the caller goes on.
        internal void SendMessage(string message)
        {
            MethodInfo method;
            if (!s_messages.TryGetValue((GetType(), message), out method))
            {
                for (Type t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[(GetType(), message)] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return EngineLoop.StartCoroutine(this, routine);
        }
    }

    public class Transform : Component
    {
        Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = new Vector3(1, 1, 1);

        public Transform parent
        {
            get { return m_parent; }
        }

        // The local position, rotation and scale are kept as they are.
        public void SetParent(Transform parent)
        {
            // Unity's SetParent(parent) keeps the world position, rotation and scale by adjusting
            // the local ones; this stub does not.
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }

        internal void CopyFrom(Transform other)
        {
            localPosition = other.localPosition;
            localRotation = other.localRotation;
            localScale = other.localScale;
            if (this is RectTransform rect)
            {
                rect.sizeDelta = ((RectTransform)other).sizeDelta;
                rect.pivot = ((RectTransform)other).pivot;
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return m_parent == null ? local : m_parent.localToWorldMatrix * local;
            }
        }

        public Vector3 position
        {
            get { return m_parent == null ? localPosition : m_parent.localToWorldMatrix.MultiplyPoint(localPosition); }
            set { localPosition = m_parent == null ? value : m_parent.WorldToLocal(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent == null ? localRotation : m_parent.rotation * localRotation; }
            set { localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        Vector3 WorldToLocal(Vector3 world)
        {
            Vector3 p = m_parent == null ? world : m_parent.WorldToLocal(world);
            Vector3 v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        // Corners in world space: bottom left, top left, top right, bottom right.
        public void GetWorldCorners(Vector3[] corners)
        {
            // The size comes from sizeDelta alone, as if the anchors coincided, whereas Unity adds
            // the span between the anchors.
            float x0 = -pivot.x * sizeDelta.x;
            float y0 = -pivot.y * sizeDelta.y;
            float x1 = x0 + sizeDelta.x;
            float y1 = y0 + sizeDelta.y;
            Matrix4x4 m = localToWorldMatrix;
            corners[0] = m.MultiplyPoint(new Vector3(x0, y0, 0));
            corners[1] = m.MultiplyPoint(new Vector3(x0, y1, 0));
            corners[2] = m.MultiplyPoint(new Vector3(x1, y1, 0));
            corners[3] = m.MultiplyPoint(new Vector3(x1, y0, 0));
        }
    }
}
