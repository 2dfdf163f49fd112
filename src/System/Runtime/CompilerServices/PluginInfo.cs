/*
 * Declares IgnoresAccessChecksToAttribute locally and applies it to the game's and Photon's
 * assemblies, so runtimes that honour it allow this plugin to use their non-public members.
 * MyPluginInfo holds the plugin's identity constants.
 */
using System.Runtime.CompilerServices;

[assembly: IgnoresAccessChecksTo("Assembly-CSharp")]
[assembly: IgnoresAccessChecksTo("PhotonUnityNetworking")]
[assembly: IgnoresAccessChecksTo("PhotonRealtime")]

namespace System.Runtime.CompilerServices {
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute {
        public IgnoresAccessChecksToAttribute(string assemblyName) {}
    }
}

namespace evderix
{
    public static class MyPluginInfo
    {
        public const string PLUGIN_GUID = "EldeLia.evderix";
        public const string PLUGIN_NAME = "evderix";
        public const string PLUGIN_VERSION = "0.2.2";
    }
}
