using System.Linq;
using HarmonyLib;
using evderix.Example;
using evderix.Tests.Support;
using evderix.Valuables;
using UnityEngine;
using Xunit;

namespace evderix.Tests.Jobs
{
    public class TrophyJobTests
    {
        const string Name = "Valuable MeldaNix Trophy";
        /// <summary>
        /// This is the overload the resource patches hook. Unpatching its prefix makes
        /// Load&lt;GameObject&gt; on the trophy path give null, so the generic call goes through
        /// it.
        /// </summary>
        static readonly System.Reflection.MethodInfo Load = AccessTools.Method(typeof(Resources), "Load", [typeof(string), typeof(System.Type)]);

        static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).magnitude < 1e-4f, $"expected {expected}, got {actual}");

        static string Start()
        {
            return TestWorld.Output(() =>
            {
                Chainloader.LoadPlugin();
                RunWorld.Build();
            });
        }

        [Fact]
        public void RunManagerWakingRegistersTheGoldTrophyOnce()
        {
            TestWorld.Fresh();
            TrophyWorld.RegisterTemplate();
            string log = Start();

            Assert.Contains($"Registered '{Name}'", log);
            var prefab = Resources.Load<GameObject>(TrophyValuable.Prefab.ResourcePath);
            Assert.Equal(Name, prefab.name);
            Transform root = prefab.transform;

            // TrophyWorld's parts span x -0.4..0.6, y -0.1..1.6, z -0.5..0.3 in the statue's space.
            var offset = new Vector3(0.1f, -0.1f, -0.1f);
            var part = Assert.Single(prefab.GetComponentsInChildren<MeshRenderer>(true));
            Assert.Equal("tbp", part.GetComponent<MeshFilter>().sharedMesh.name);
            Near(offset, root.InverseTransformPoint(part.transform.position));
            Near(Vector3.one, part.transform.lossyScale);
            var gold = Assert.Single(part.sharedMaterials);
            // The colour components are compared exactly as floats.
            Assert.Equal((1f, 0.72f, 0.25f), (gold.color.r, gold.color.g, gold.color.b));
            Assert.Equal(0.85f, gold.GetFloat("_Metallic"));
            Assert.Equal(0.65f, gold.GetFloat("_Glossiness"));
            // The gold material carries no texture while the template's material has one, so the
            // trophy's material is not the template's.
            Assert.Null(gold.mainTexture);
            var template = Resources.Load<GameObject>(TrophyWorld.TemplatePath);
            Assert.NotNull(template.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.mainTexture);

            // The placeholder mesh is a 0.4 x 0.8 x 0.4 box on its base, with that one collider box.
            var colliders = prefab.GetComponentsInChildren<Collider>(true);
            var box = Assert.IsType<BoxCollider>(Assert.Single(colliders, c => !c.isTrigger));
            Assert.Equal("Valuable Collider", box.name);
            Assert.NotNull(box.GetComponent<PhysGrabObjectBoxCollider>());
            // The box is 0.8 tall, so its centre sits 0.4 above the base offset.
            Near(offset + new Vector3(0f, 0.4f, 0f), root.InverseTransformPoint(box.transform.position));
            Near(Vector3.zero, box.center);
            Near(new Vector3(0.4f, 0.8f, 0.4f), box.size);
            Assert.Equal("Grab Trigger", Assert.Single(colliders, c => c.isTrigger).name);
            // The grab object starts with an empty collider list.
            Assert.Empty(prefab.GetComponent<PhysGrabObject>().colliders);

            var data = prefab.GetComponent<ValuableObject>();
            Assert.Equal(ValuableVolume.Type.Big, data.volumeType);
            Assert.Equal(6f, data.physAttributePreset.mass);
            Assert.Equal((30000f, 54000f), (data.valuePreset.valueMin, data.valuePreset.valueMax));
            // The trophy's mass of 6 differs from the template's 20, so the trophy has its own
            // preset and the template keeps its own.
            Assert.Equal(20f, template.GetComponent<ValuableObject>().physAttributePreset.mass);
            var check = prefab.GetComponent<RoomVolumeCheck>();
            Near(offset + new Vector3(0f, 0.4f, 0f), check.CheckPosition);
            Near(new Vector3(0.4f, 0.8f, 0.4f), check.currentSize);

            var first = TrophyValuable.Prefab;
            // A second RunManager waking must neither register again nor replace the prefab.
            string again = TestWorld.Output(() => new GameObject("Run Manager").AddComponent<RunManager>());
            Assert.DoesNotContain("Registered", again);
            Assert.Same(first, TrophyValuable.Prefab);
            Assert.Single(Resources.FindObjectsOfTypeAll<ValuableObject>(), v => v.name == Name);
        }

        [Fact]
        public void WithoutTheTemplateOnlyTheErrorIsLogged()
        {
            TestWorld.Fresh();
            string log = Start();

            Assert.Contains($"[Error  :   evderix] Template '{TrophyWorld.TemplatePath}' not found.", log);
            Assert.DoesNotContain("Registered", log);
            Assert.Null(TrophyValuable.Prefab);
            Assert.Empty(Resources.FindObjectsOfTypeAll<ValuableObject>());
        }

        /// <summary>
        /// Returning true lets the original Load run after this prefix.
        /// </summary>
        static bool OtherModPrefix() => true;

        [Fact]
        public void TheFixAppliesResourcesPatchUnlessRepoLibOwnsAPrefix()
        {
            // Another mod's prefix is not REPOLib's: the fix still applies the patch classes.
            TestWorld.Fresh();
            TrophyWorld.RegisterTemplate();
            new Harmony("other.mod").Patch(Load, prefix: new HarmonyMethod(typeof(TrophyJobTests), nameof(OtherModPrefix)));
            string log = Start();

            Assert.Contains("REPOLib did not finish patching the game. Applying its remaining patches.", log);
            Assert.Contains("  REPOLib.Patches.ResourcesPatch: applied", log);
            foreach (var absent in new[] { "PlayerController", "DebugCommandHandler", "SplashScreen", "MetaManager", "PlayerCosmetics" })
                Assert.Contains($"  REPOLib.Patches.{absent}Patch: not found in this REPOLib version", log);
            string path = TrophyValuable.Prefab.ResourcePath;
            Assert.Equal(Name, Resources.Load<GameObject>(path).name);
            // It is the applied patch that serves the prefab.
            new Harmony("examplemaker.evderix").Unpatch(Load, HarmonyPatchType.Prefix, "examplemaker.evderix");
            Assert.Null(Resources.Load<GameObject>(path));

            // REPOLib's own prefix already there: nothing is logged or patched again.
            TestWorld.Fresh();
            TrophyWorld.RegisterTemplate();
            // This registers REPOLib's ResourcesPatch under the owner "REPOLib", which is the case
            // the fix must leave alone.
            new Harmony("REPOLib").CreateClassProcessor(typeof(REPOLib.Patches.ResourcesPatch)).Patch();
            log = Start();

            Assert.DoesNotContain("did not finish", log);
            Assert.DoesNotContain(": applied", log);
            // A single prefix, owned by REPOLib, shows the fix added none of its own.
            Assert.Equal("REPOLib", Assert.Single(Harmony.GetPatchInfo(Load).Prefixes).owner);
            Assert.Equal(Name, Resources.Load<GameObject>(TrophyValuable.Prefab.ResourcePath).name);
        }
    }
}
