// Stand-in for Unity's object model (UnityEngine): objects that compare to null once destroyed,
// game objects with a transform hierarchy and components, Instantiate and Destroy.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        private int _id = ++s_nextId;
        internal bool _destroyed;
        public virtual string name { get; set; }
        public int GetInstanceID() => _id;

        public static implicit operator bool(Object o) => o is not null && !o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => _id;

        public static void Destroy(Object target)
        {
            if (!target) return;
            if (target is GameObject go) go.DestroyTree();
            else if (target is Component component) component.gameObject.RemoveComponent(component);
            else target._destroyed = true;
        }

        // The copy gets all of its components before any Awake runs, as in Unity.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var woken = new List<Component>();
            GameObject copy = original.CopyTree(null, woken);
            copy.name = original.name + "(Clone)";
            copy.activeSelf = true;
            copy.transform.SetPositionAndRotation(position, rotation);
            foreach (Component component in woken) SceneManager.Send(component, "Awake");
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Component =>
            SceneManager.Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.Components.OfType<T>()).ToArray();

        internal Object Clone()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = ++s_nextId;
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        public bool activeSelf { get; internal set; } = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            SceneManager.Objects.Add(this);
        }

        public bool activeInHierarchy => activeSelf && !_destroyed && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf && !value)
                foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>())
                    if (behaviour.enabled) SceneManager.Send(behaviour, "OnDisable");
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            if (activeInHierarchy) SceneManager.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent)
                foreach (T found in t.gameObject.Components.OfType<T>()) return found;
            return default;
        }
        public T[] GetComponentsInChildren<T>() => Tree().Where(o => o.activeInHierarchy).SelectMany(o => o.Components.OfType<T>()).ToArray();

        internal IEnumerable<GameObject> Tree() => new[] { this }.Concat(transform.Children.SelectMany(c => c.gameObject.Tree()));

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour behaviour && behaviour.isActiveAndEnabled) SceneManager.Send(behaviour, "OnDisable");
            if (component is MonoBehaviour) SceneManager.Send(component, "OnDestroy");
            component._destroyed = true;
            Components.Remove(component);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component component in Components.ToArray()) RemoveComponent(component);
            transform.SetParent(null);
            _destroyed = true;
            SceneManager.Objects.Remove(this);
        }

        internal GameObject CopyTree(Transform parent, List<Component> woken)
        {
            var copy = new GameObject(name) { layer = layer, activeSelf = activeSelf };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            foreach (Component component in Components.Where(c => !(c is Transform)))
            {
                var clone = (Component)component.Clone();
                clone.Attach(copy);
                woken.Add(clone);
            }
            foreach (Transform child in transform.Children) child.gameObject.CopyTree(copy.transform, woken);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal void Attach(GameObject owner) { gameObject = owner; owner.Components.Add(this); }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent { get; private set; }

        public Vector3 position
        {
            get => parent ? parent.position + parent.rotation * localPosition : localPosition;
            set => localPosition = parent ? Quaternion.Inverse(parent.rotation) * (value - parent.position) : value;
        }
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parent?.Children.Remove(this);
            parent = newParent;
            parent?.Children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(worldPosition, worldRotation);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled && !value && this is MonoBehaviour && gameObject.activeInHierarchy) SceneManager.Send(this, "OnDisable");
                _enabled = value;
            }
        }
        public bool isActiveAndEnabled => _enabled && !_destroyed && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal System.Collections.IEnumerator Routine;
        internal MonoBehaviour Owner;
        internal int StartFrame;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            // Runs to its first yield now, then resumes once a frame after Update.
            var coroutine = new Coroutine { Routine = routine, Owner = this, StartFrame = Time.frameCount };
            if (routine.MoveNext()) SceneManager.Coroutines.Add(coroutine);
            return coroutine;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute
    {
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
        public int order { get; }
    }
}
