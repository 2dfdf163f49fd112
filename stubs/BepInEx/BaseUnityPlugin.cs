// Stand-in for BepInEx's BaseUnityPlugin: a MonoBehaviour given a logger and a config file from its BepInPlugin attribute.
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // Read from the concrete plug-in type, as the loader does when it adds the component.
            var info = GetType().GetCustomAttribute<BepInPluginAttribute>(false);
            var guid = info != null ? info.GUID : GetType().FullName;
            var name = info != null ? info.Name : GetType().Name;
            Logger = new ManualLogSource(name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", guid + ".cfg"));
        }

        protected ManualLogSource Logger { get; }

        protected ConfigFile Config { get; }
    }
}
