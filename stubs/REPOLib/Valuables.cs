// Stand-in for REPOLib.Modules.Valuables: registers a valuable prefab and hands back its PrefabRef.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static partial class Valuables
    {
        static readonly Dictionary<string, GameObject> Registered = new();

        static Valuables()
        {
            Host.WorldReset += Registered.Clear;
        }

        // The prefab is served under "Valuables/<name>" once ResourcesPatch is on Resources.Load.
        // A prefab without a ValuableObject, or a second one of the same name, is refused (null).
        public static PrefabRef RegisterValuable(GameObject prefab, List<string> presets)
        {
            if (prefab == null || prefab.GetComponent<ValuableObject>() == null) return null;
            string path = "Valuables/" + prefab.name;
            if (Registered.ContainsKey(path)) return null;
            Registered[path] = prefab;
            return new PrefabRef { ResourcePath = path };
        }

        internal static bool TryGet(string path, out GameObject prefab) =>
            Registered.TryGetValue(path, out prefab) && prefab != null;
    }
}
