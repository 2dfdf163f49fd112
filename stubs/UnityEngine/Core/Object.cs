// Stand-in for UnityEngine.Object: Unity's null rule, Instantiate's deep copy, Destroy and the live-object list.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontUnloadUnusedAsset = 32,
        HideAndDontSave = 61,
    }

    public class Object
    {
        static readonly List<Object> Live = new();
        static int _nextId;

        [NonSerialized] internal bool Destroyed;
        [NonSerialized] readonly int _id;
        string _name = "";
        HideFlags _hideFlags;

        public Object()
        {
            _id = ++_nextId;
            Live.Add(this);
        }

        public string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public HideFlags hideFlags
        {
            get => _hideFlags;
            set => _hideFlags = value;
        }

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => _id;

        // Unity's null rule: a destroyed object equals null.
        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        internal static IEnumerable<T> LiveOf<T>() where T : Object
        {
            Live.RemoveAll(o => o.Destroyed);
            foreach (var o in Live.ToArray())
                if (o is T t && !o.Destroyed) yield return t;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, parent);

        public static Object Instantiate(Object original, Transform parent)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return CloneTree(go, parent);
                case Component component:
                    var root = CloneTree(component.gameObject, parent);
                    // The component at the same place in the copied tree.
                    return FindCounterpart(component.gameObject, root, component);
                default:
                    // Every field, private ones included, is copied shallowly, so arrays, lists
                    // and other containers stay shared with the original unless AfterClone
                    // replaces them; Unity copies only the serialized data, with its containers
                    // copied.
                    var copy = (Object)original.MemberwiseCloneAsNew();
                    copy._name = original._name + "(Clone)";
                    copy.AfterClone(null);
                    return copy;
            }
        }

        Object MemberwiseCloneAsNew()
        {
            var copy = (Object)MemberwiseClone();
            typeof(Object).GetField(nameof(_id), BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(copy, ++_nextId);
            copy.Destroyed = false;
            Live.Add(copy);
            return copy;
        }

        // Lets a copied asset (material, mesh) stop sharing its containers with the original.
        internal virtual void AfterClone(Dictionary<Object, Object> map) { }

        static Component FindCounterpart(GameObject originalRoot, GameObject copyRoot, Component component)
        {
            var path = new List<int>();
            for (var t = component.transform; t != originalRoot.transform; t = t.parent)
                path.Insert(0, t.GetSiblingIndex());
            var at = copyRoot.transform;
            foreach (int i in path) at = at.GetChild(i);
            int index = component.gameObject.Components.IndexOf(component);
            return at.gameObject.Components[index];
        }

        static GameObject CloneTree(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            MakeCopies(original, map, pairs);

            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            foreach (var pair in map)
                if (pair.Key is GameObject from)
                {
                    var to = (GameObject)pair.Value;
                    to.name = from.name;
                    to.tag = from.tag;
                    to.layer = from.layer;
                    to.hideFlags = from.hideFlags;
                }

            var root = (GameObject)map[original];
            root.name = original.name + "(Clone)";
            // The copy's root keeps its local values under the new parent.
            root.transform.DetachForCopy();
            if (parent != null) root.transform.SetParent(parent, false);
            foreach (var (_, to) in pairs) to.AfterClone(map);
            root.Activated();
            return root;
        }

        static void MakeCopies(GameObject original, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(original.activeSelf);
            map[original] = copy;
            foreach (var component in original.Components)
            {
                var made = (Component)Activator.CreateInstance(component.GetType(), true)!;
                made.Attach(copy);
                map[component] = made;
                pairs.Add((component, made));
            }
            foreach (Transform child in original.transform) MakeCopies(child.gameObject, map, pairs);
        }

        static readonly Dictionary<Type, FieldInfo[]> CopiedFields = new();

        // The stand-ins' own fields are all copied; a plug-in's behaviour keeps only its public
        // fields, as Unity serializes them.
        static FieldInfo[] FieldsToCopy(Type type)
        {
            if (CopiedFields.TryGetValue(type, out var known)) return known;
            var list = new List<FieldInfo>();
            var stubs = typeof(Object).Assembly;
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    // Private fields marked [SerializeField] on such a behaviour are not copied
                    // here and keep the copy's own initial values, unlike Unity, which serializes
                    // and so copies them.
                    if (t.Assembly != stubs && !f.IsPublic) continue;
                    list.Add(f);
                }
            return CopiedFields[type] = list.ToArray();
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            foreach (var f in FieldsToCopy(from.GetType()))
            {
                if (f.DeclaringType == typeof(Object) || f.DeclaringType == typeof(Component)) continue;
                f.SetValue(to, MapValue(f.GetValue(from), map));
            }
        }

        // Points a reference into the original tree at the copy; arrays, lists and dictionaries
        // are copied with their elements pointed the same way.
        internal static object MapValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map != null && map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array array:
                    var copy = (Array)array.Clone();
                    if (!array.GetType().GetElementType()!.IsValueType)
                        for (int i = 0; i < copy.Length; i++) copy.SetValue(MapValue(array.GetValue(i), map), i);
                    return copy;
                case IList list when list.GetType().IsGenericType && list.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var newList = (IList)Activator.CreateInstance(list.GetType())!;
                    foreach (var item in list) newList.Add(MapValue(item, map));
                    return newList;
                // Dictionary fields are copied here even though Unity does not serialize
                // dictionaries, so in Unity a copy keeps the value its own initializer gave
                // instead.
                case IDictionary dictionary when dictionary.GetType().IsGenericType && dictionary.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>):
                    var newDictionary = (IDictionary)Activator.CreateInstance(dictionary.GetType())!;
                    foreach (DictionaryEntry e in dictionary) newDictionary[MapValue(e.Key, map)] = MapValue(e.Value, map);
                    return newDictionary;
                default:
                    return value;
            }
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            Host.DestroyLater(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() => Destroyed = true;

        /// <summary>
        /// Does nothing here; in Unity it keeps a root object alive across scene loads, while
        /// Host.Reset destroys such an object like any other.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }
}
