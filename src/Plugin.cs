/*
 * BepInEx entry point. Awake stores the logger and binds the mimic config, applies the REPOLib
 * patch fix before PatchAll, then adds the graffiti director and, when enabled, the greeting to
 * the plugin's GameObject, and installs voice capture and the mimic director.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using evderix.Fixes;
using evderix.Graffiti;
using evderix.Mimic;
using evderix.Mimic.Logic;
using evderix.Taxman;

namespace evderix
{
    [BepInPlugin("examplemaker.evderix", "evderix", "0.2.2")]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        private readonly Harmony _harmony = new("examplemaker.evderix");
        /// <summary>
        /// It hides the inherited Logger so that other classes can log through Plugin.Logger; it is
        /// null until Awake runs.
        /// </summary>
        internal static new ManualLogSource Logger;

        private void Awake()
        {
            Logger = base.Logger;
            MimicConfig.Bind(Config);
            RepoLibPatchFix.Apply(_harmony);
            _harmony.PatchAll();
            gameObject.AddComponent<GraffitiDirector>();
            if (MimicSettings.Current.Enabled)
                gameObject.AddComponent<TaxmanGreeting>();
            VoiceCapture.Install(_harmony);
            MimicDirector.Create(gameObject, _harmony);
            Logger.LogInfo("evderix 0.2.2 loaded");
        }
    }
}
