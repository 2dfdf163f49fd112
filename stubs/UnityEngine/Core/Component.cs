// Stand-in for UnityEngine's Component, Behaviour and MonoBehaviour: the life cycle the frame step drives.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        GameObject _gameObject;

        internal void Attach(GameObject owner)
        {
            _gameObject = owner;
            owner.Components.Add(this);
        }

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject.transform;

        public new string name
        {
            get => _gameObject.name;
            set => _gameObject.name = value;
        }

        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);

        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();

        // The host's per-frame work for components that move or play on their own (agents, audio).
        internal virtual void HostTick(float deltaTime) { }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (this is Transform && !_gameObject.Destroyed)
                throw new InvalidOperationException("Can't destroy Transform component of a GameObject.");
            Destroyed = true;
            _gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (value == _enabled) return;
                _enabled = value;
                if (this is MonoBehaviour b && gameObject.activeInHierarchy && b.Awoken)
                {
                    if (value) b.Call("OnEnable");
                    else b.Call("OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && !Destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool Awoken;
        [NonSerialized] internal bool Started;

        static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        // Unity's messages are found by name on the behaviour's own class or a base class, private or not.
        static MethodInfo MessageOf(Type type, string message)
        {
            if (Methods.TryGetValue((type, message), out var known)) return known;
            MethodInfo found = null;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return Methods[(type, message)] = found;
        }

        internal void Call(string message)
        {
            var method = MessageOf(GetType(), message);
            if (method == null) return;
            try
            {
                // A message that returns IEnumerator, such as a Start written as a coroutine, is
                // only invoked here, so its body never runs; Unity starts such a message as a
                // coroutine.
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // As in Unity, an exception in one message is reported and the frame goes on.
                Console.Error.WriteLine($"[Exception] {GetType().Name}.{message}: {e.InnerException}");
            }
        }

        internal void Activate()
        {
            if (Destroyed) return;
            if (!Awoken)
            {
                Awoken = true;
                Call("Awake");
            }
            if (enabled && !Destroyed) Call("OnEnable");
        }

        internal void Deactivate()
        {
            if (Awoken && enabled) Call("OnDisable");
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (gameObject.activeInHierarchy) Deactivate();
            if (Awoken) Call("OnDestroy");
            base.DestroyNow();
        }
    }
}
