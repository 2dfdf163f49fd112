// Stand-in for UnityEngine.GameObject: components, activation and the hierarchy's queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        bool _activeSelf = true;
        string _tag = "Untagged";
        int _layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        // A RectTransform among the types takes the place of the Transform, as on a UI object.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            (rect ? new RectTransform() : new Transform()).Attach(this);
            foreach (var type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        // Used by Instantiate: the copy gets its components, Transform included, from the original.
        internal GameObject(bool activeSelf)
        {
            _activeSelf = activeSelf;
        }

        public Transform transform => (Transform)Components[0];

        public int layer
        {
            get => _layer;
            // Any int is kept as the layer here, unlike Unity, which only accepts layers 0 to 31
            // and reports an error for any other value.
            set => _layer = value;
        }

        public string tag
        {
            get => _tag;
            // Any string is kept as the tag here, unlike Unity, which throws when the tag is not
            // defined in the project's tag list.
            set => _tag = value ?? "Untagged";
        }

        public bool CompareTag(string tag) => _tag == tag;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (!t.gameObject._activeSelf) return false;
                return !Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            var before = Behaviours(true);
            var wasActive = new List<bool>(before.Count);
            foreach (var b in before) wasActive.Add(b.gameObject.activeInHierarchy);
            _activeSelf = value;
            for (int i = 0; i < before.Count; i++)
            {
                bool now = before[i].gameObject.activeInHierarchy;
                if (now && !wasActive[i]) before[i].Activate();
                else if (!now && wasActive[i]) before[i].Deactivate();
            }
        }

        // Wakes the behaviours of a tree that has just been made, once it is whole.
        internal void Activated()
        {
            foreach (var b in Behaviours(true))
                if (b.gameObject.activeInHierarchy) b.Activate();
        }

        List<MonoBehaviour> Behaviours(bool includeInactive)
        {
            var list = new List<MonoBehaviour>();
            CollectInChildren(list, includeInactive);
            return list;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true)!;
            component.Attach(this);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Activate();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var c in Components)
                if (c is T t && !c.Destroyed) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in Components)
                if (c is T t && !c.Destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }

        void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            if (Destroyed || (!includeInactive && !activeInHierarchy)) return;
            foreach (var c in Components)
                if (c is T t && !c.Destroyed) list.Add(t);
            foreach (Transform child in transform) child.gameObject.CollectInChildren(list, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            foreach (Transform child in transform.ChildrenCopy()) child.gameObject.DestroyNow();
            for (int i = Components.Count - 1; i >= 1; i--) Components[i].DestroyNow();
            transform.DetachFromParent();
            Components[0].Destroyed = true;
            Destroyed = true;
        }

        internal static IEnumerable<GameObject> All() => LiveOf<GameObject>();
    }
}
