using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Voice;
using Photon.Voice.Unity;
using evderix.Example;
using evderix.Graffiti;
using evderix.Mimic;
using evderix.Taxman;
using evderix.Tests.Support;
using UnityEngine;
using Xunit;

namespace evderix.Tests.Jobs
{
    public class LoadJobTests
    {
        static bool Patched(System.Type type, string method, params System.Type[] args)
        {
            var info = Harmony.GetPatchInfo(AccessTools.Method(type, method, args));
            // Only prefixes and postfixes count here; a method with only a transpiler reads as
            // unpatched.
            return info != null && (info.Prefixes.Count + info.Postfixes.Count) > 0;
        }

        [Fact]
        public void BindsTheSettingThenAddsOnlyWhatItAllows()
        {
            TestWorld.Fresh();
            GameObject host = null;
            string log = TestWorld.Output(() => host = Chainloader.LoadPlugin().gameObject);

            // This string must match the plugin's version, so a version bump breaks it.
            Assert.Contains("[Info   :   evderix] evderix 0.2.2 loaded", log);
            string config = File.ReadAllText(TestWorld.ConfigPath);
            Assert.Contains("[Extras]", config);
            Assert.Contains("## Turns the extras on or off.", config);
            Assert.Contains("Enabled = true", config);
            Assert.NotNull(host.GetComponent<GraffitiDirector>());
            Assert.NotNull(host.GetComponent<TaxmanGreeting>());
            Assert.NotNull(host.GetComponent<MimicDirector>());
            Assert.True(Patched(typeof(Speaker), "Link", typeof(RemoteVoiceLink)));
            Assert.True(Patched(typeof(SemiFunc), nameof(SemiFunc.OnSessionLeave)));
            Assert.True(Patched(typeof(ItemGunBullet), "ActivateAll"));
            Assert.True(Patched(typeof(RunManager), "Awake"));

            // The next start reads the setting back from the file it wrote.
            TestWorld.Fresh();
            // CreateDirectory does nothing when the folder exists, so the write works whether or
            // not Fresh removed it.
            Directory.CreateDirectory(Path.GetDirectoryName(TestWorld.ConfigPath)!);
            File.WriteAllText(TestWorld.ConfigPath, config.Replace("Enabled = true", "Enabled = false"));
            log = TestWorld.Output(() => host = Chainloader.LoadPlugin().gameObject);

            Assert.Contains("evderix 0.2.2 loaded", log);
            Assert.Contains("Enabled = false", File.ReadAllText(TestWorld.ConfigPath));
            Assert.Null(host.GetComponent<TaxmanGreeting>());
            // The graffiti director is added even when the setting is off.
            Assert.NotNull(host.GetComponent<GraffitiDirector>());
            Assert.False(Patched(typeof(Speaker), "Link", typeof(RemoteVoiceLink)));
            Assert.False(Patched(typeof(ItemGunBullet), "ActivateAll"));
            // The trophy patch and the REPOLib fix run whatever the setting.
            Assert.True(Patched(typeof(RunManager), "Awake"));
            Assert.Contains("REPOLib.Patches.ResourcesPatch: applied", log);
        }
    }
}
