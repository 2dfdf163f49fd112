// Stand-in for REPOLib.Patches.ResourcesPatch: the Harmony patch that lets Resources.Load serve registered prefabs.
using System;
using HarmonyLib;
using UnityEngine;

namespace REPOLib.Patches
{
    [HarmonyPatch(typeof(Resources), "Load", typeof(string), typeof(Type))]
    public static class ResourcesPatch
    {
        [HarmonyPrefix]
        static bool LoadPrefix(string path, Type systemTypeInstance, ref UnityEngine.Object __result)
        {
            if (!Modules.Valuables.TryGet(path, out var prefab) || !systemTypeInstance.IsInstanceOfType(prefab)) return true;
            __result = prefab;
            return false;
        }
    }
}
