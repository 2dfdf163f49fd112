// Stand-in for Unity's player loop, Time, Resources and ScriptableObject: the host steps frames here.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    // Stand-in only: what Unity's engine loop does, called by the host program and the tests.
    public static class Host
    {
        static readonly List<(Object target, float due)> Pending = new();

        // Things the other stand-ins forget when the host starts a new world.
        public static event Action WorldReset;

        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // This advances only by the stepped frame time, unlike Unity, where
            // realtimeSinceStartup follows the real clock whatever the frame times are.
            Time.realtimeSinceStartup += deltaTime;

            // Only Start, Update and LateUpdate are sent each step; unlike Unity's loop, nothing
            // here calls FixedUpdate or advances coroutines.
            var behaviours = Running();
            foreach (var b in behaviours)
                if (!b.Started && b.isActiveAndEnabled)
                {
                    b.Started = true;
                    b.Call("Start");
                }
            foreach (var b in behaviours)
                if (b.isActiveAndEnabled) b.Call("Update");
            foreach (var go in GameObject.All())
                if (go.activeInHierarchy)
                    foreach (var c in go.Components.ToArray())
                        if (!c.Destroyed) c.HostTick(deltaTime);
            foreach (var b in behaviours)
                if (b.isActiveAndEnabled) b.Call("LateUpdate");

            foreach (var due in Pending.FindAll(p => p.due <= Time.time))
            {
                Pending.Remove(due);
                Object.DestroyImmediate(due.target);
            }
        }

        public static void Run(float seconds, float deltaTime = 0.05f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += deltaTime) Step(deltaTime);
        }

        static List<MonoBehaviour> Running()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.All())
                if (go.activeInHierarchy)
                    foreach (var c in go.Components)
                        if (c is MonoBehaviour b && b.Awoken) list.Add(b);
            return list;
        }

        internal static void DestroyLater(Object target, float seconds) => Pending.Add((target, Time.time + seconds));

        // Destroys every object and forgets the stand-ins' state, so a test starts from an empty world.
        public static void Reset()
        {
            foreach (var go in GameObject.All())
                if (go.transform.parent == null) Object.DestroyImmediate(go);
            foreach (var o in Object.LiveOf<Object>()) Object.DestroyImmediate(o);
            Pending.Clear();
            Resources.Registry.Clear();
            Time.deltaTime = 0f;
            Time.time = 0f;
            Time.realtimeSinceStartup = 0f;
            WorldReset?.Invoke();
        }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> Registry = new();

        // Stand-in only: the host puts the game's resources here by their path.
        public static void Register(string path, Object asset) => Registry[path] = asset;

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Object Load(string path, Type systemTypeInstance)
        {
            return Registry.TryGetValue(path, out var asset) && asset != null && systemTypeInstance.IsInstanceOfType(asset) ? asset : null;
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => new List<T>(Object.LiveOf<T>()).ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here; Unity also sends Awake and OnEnable to a
        /// ScriptableObject it creates.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true)!;
    }
}
