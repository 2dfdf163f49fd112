using UnityEngine;

namespace evderix.Example
{
    // What BepInEx's chainloader does for the plug-in: a GameObject that keeps it, with Plugin added.
    public static class Chainloader
    {
        public static Plugin LoadPlugin()
        {
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            return manager.AddComponent<Plugin>();
        }
    }
}
