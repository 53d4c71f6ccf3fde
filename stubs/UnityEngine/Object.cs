// Stand-in for the Unity engine's object model (Object, GameObject, Component, MonoBehaviour,
// Transform): objects live in one list, components get the engine's lifecycle calls, and a
// destroyed object compares equal to null. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every Object in the shared Live list that the find methods scan, and clones a
    /// GameObject by building an inactive copy of its hierarchy, copying serialized fields through
    /// an original-to-copy map, then restoring the source's active state.
    /// </summary>
    public class Object
    {
        private static int s_nextId;
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        private readonly int instanceId = ++s_nextId;

        public string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }

        protected Object()
        {
            lock (Live) { Live.Add(this); }
        }

        public int GetInstanceID() => instanceId;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other) || other == null && destroyed;
        public override int GetHashCode() => instanceId;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        internal virtual void DestroyNow()
        {
            destroyed = true;
            lock (Live) { Live.Remove(this); }
        }

        /// <summary>Acts at the end of the frame, as in the engine.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null) Player.DestroyAtEndOfFrame(obj);
        }

        /// <summary>
        /// The delay is ignored and the object goes at the end of this frame, unlike Unity, which
        /// waits the given number of seconds first.
        /// </summary>
        public static void Destroy(Object obj, float delay) => Destroy(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null) obj.DestroyNow();
        }

        /// <summary>
        /// Empty body in this stub; Unity keeps the object's root alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));

        public static Object FindObjectOfType(Type type)
        {
            lock (Live)
            {
                return Live.FirstOrDefault(o => type.IsInstanceOfType(o) && !o.destroyed &&
                    (!(o is Component c) || c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled)));
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Objects on inactive GameObjects and on prefab assets are returned here, unlike
            // Unity, which leaves out assets and objects that are not active.
            lock (Live) { return Live.OfType<T>().Where(o => !o.destroyed).ToArray(); }
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);

        public static Object Instantiate(Object original, Transform parent)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                Serialization.CopyFields(original, copy, null);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            var clone = source.CloneInactive(map);
            clone.name = source.name + "(Clone)";
            foreach (var pair in map) Serialization.CopyFields(pair.Key, pair.Value, map);
            clone.transform.SetParent(parent, false);
            clone.SetActive(source.activeSelf);
            return original is GameObject ? clone : map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelfValue = true;

        /// <summary>A GameObject loaded from a bundle is an asset: never active in a hierarchy.</summary>
        internal bool isPrefab;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            components.Add(new Transform { gameObjectValue = this });
            foreach (var type in types) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag in this stub, unlike Unity, whose setter throws for a
        /// tag not defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && !isPrefab && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string value) => tag == value;

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            if (activeInHierarchy != was) Lifecycle.HierarchyActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if ((type == typeof(RectTransform) || typeof(IRectComponent).IsAssignableFrom(type)) && !(transform is RectTransform))
            {
                // A UI component (or a RectTransform) puts a RectTransform in place of the Transform.
                var old = transform;
                var rect = new RectTransform { gameObjectValue = this };
                rect.TakeOver(old);
                components[0] = rect;
                old.DestroyNow();
                if (type == typeof(RectTransform)) return rect;
            }
            else if (type == typeof(RectTransform))
            {
                return transform;
            }

            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (require.type != null && GetComponent(require.type) == null) AddComponent(require.type);
            }

            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObjectValue = this;
            component.name = name;
            components.Add(component);
            if (activeInHierarchy) Lifecycle.Activate(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.destroyed);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        internal GameObject CloneInactive(Dictionary<Object, Object> map)
        {
            var clone = new GameObject(name) { layer = layer, tag = tag, hideFlags = hideFlags };
            clone.activeSelfValue = false;
            map[this] = clone;
            if (transform is RectTransform) clone.AddComponent<RectTransform>();
            map[transform] = clone.transform;
            foreach (var component in components.Skip(1))
            {
                if (component.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.gameObjectValue = clone;
                copy.name = clone.name;
                clone.components.Add(copy);
                map[component] = copy;
            }

            foreach (var child in transform.children)
            {
                var childClone = child.gameObject.CloneInactive(map);
                childClone.transform.SetParent(clone.transform, false);
                childClone.activeSelfValue = child.gameObject.activeSelf;
            }

            return clone;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) Lifecycle.HierarchyActiveChanged(this, false);
            destroyed = true;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            transform.SetParent(null, false);
            foreach (var component in components.ToArray()) component.DestroyNow();
            base.DestroyNow();
        }
    }

    /// <summary>Marks the UI components that need a RectTransform.</summary>
    internal interface IRectComponent
    {
    }

    public class Component : Object
    {
        internal GameObject gameObjectValue;

        public GameObject gameObject => gameObjectValue;
        public Transform transform => gameObjectValue?.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform && gameObjectValue != null && !gameObjectValue.destroyed && gameObjectValue.transform == this)
            {
                // Destroying a GameObject's own Transform destroys the whole GameObject in this
                // stub, unlike Unity, which refuses and logs an error.
                gameObjectValue.DestroyNow();
                return;
            }

            Lifecycle.Destroyed(this);
            gameObjectValue?.components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) Lifecycle.EnabledChanged(this, value);
            }
        }

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal bool Done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                throw new InvalidOperationException("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
            }

            var coroutine = new Coroutine { Owner = this };
            coroutine.Frames.Push(routine);
            coroutines.Add(coroutine);
            Lifecycle.Step(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Done = true;
            coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (var c in coroutines) c.Done = true;
            coroutines.Clear();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            Lifecycle.Call(instance, "Awake");
            Lifecycle.Call(instance, "OnEnable");
            return instance;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentValue;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform root => parentValue == null ? this : parentValue.root;

        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }


        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentValue == null ? local : parentValue.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, parentValue)) return;
            var go = gameObject;
            bool was = go != null && go.activeInHierarchy;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
            }

            if (go != null && !go.destroyed && go.activeInHierarchy != was) Lifecycle.HierarchyActiveChanged(go, !was);
        }

        /// <summary>
        /// A root Transform always gives 0 here, and SetSiblingIndex below does nothing for it,
        /// unlike Unity, which orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => parentValue == null ? 0 : parentValue.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentValue == null) return;
            parentValue.children.Remove(this);
            parentValue.children.Insert(Math.Clamp(index, 0, parentValue.children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// <summary>
        /// Only direct children are matched, by exact name, unlike Unity, whose Find also follows a
        /// slash-separated path of names.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName || c.gameObject.name == childName);

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal void TakeOver(Transform old)
        {
            parentValue = old.parentValue;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var child in children) child.parentValue = this;
            old.children.Clear();
            old.parentValue = null;
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
        }
    }

    public sealed class RectTransform : Transform
    {
        [SerializeField] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchoredPosition;
        [SerializeField] private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        public Vector2 offsetMin
        {
            get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                m_SizeDelta -= offset;
                m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                m_SizeDelta += offset;
                m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
            }
        }
    }

    /// <summary>Copies what the engine serializes: public and [SerializeField] fields.</summary>
    internal static class Serialization
    {
        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute), false) || field.IsInitOnly || typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                    if (field.IsPublic || field.IsDefined(typeof(SerializeField), true)) yield return field;
                }
            }
        }

        internal static void CopyFields(Object source, Object target, Dictionary<Object, Object> map)
        {
            foreach (var field in SerializedFields(source.GetType()))
            {
                object value = field.GetValue(source);
                if (map != null && value is Object reference && map.TryGetValue(reference, out var mapped)) value = mapped;
                // The field value is set as is, so a list or a serializable class instance ends up
                // shared by original and copy, unlike Unity, which gives the clone its own copy of
                // such data.
                field.SetValue(target, value);
            }

            if (source is Transform from && target is Transform to)
            {
                to.localPosition = from.localPosition;
                to.localRotation = from.localRotation;
                to.localScale = from.localScale;
            }
        }
    }
}
