/*
 * Builds and registers a gold trophy valuable from a Harmony postfix on RunManager.Awake. It
 * clones a stock statue under a hidden, inactive holder, keeps one renderer for the embedded mesh
 * with a gold copy of its material, and swaps the solid colliders for boxes read from the same
 * resource. It then attaches fresh physics and value presets, resizes the room volume check and
 * hands the prefab to REPOLib for the generic valuables list. Prefab being non-null stops any
 * later Awake from building it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace evderix.Valuables
{
    /// <summary>
    ///     A gold trophy valuable, built from a stock statue and an embedded mesh.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), "Awake")]
    static class TrophyValuable
    {
        const string TemplatePath = "Valuables/07 Very Tall/Valuable Manor Golden Statue";
        const string PrefabName = "Valuable MeldaNix Trophy";
        const string MeshResource = "tbp.mesh";
        const float Mass = 6f;
        const float ValueMin = 30000f;
        const float ValueMax = 54000f;
        static readonly Color Gold = new(1f, 0.72f, 0.25f);
        const float GoldMetallic = 0.85f;
        const float GoldSmoothness = 0.65f;

        internal static PrefabRef Prefab { get; private set; }

        /// <summary>
        /// Registers the trophy once, when the RunManager wakes.
        /// </summary>
        static void Postfix()
        {
            // Prefab stays null when the template is missing or REPOLib refuses, so each later
            // Awake tries again.
            if (Prefab != null) return;

            GameObject template = Resources.Load<GameObject>(TemplatePath);
            if (template == null)
            {
                Plugin.Logger.LogError($"Template '{TemplatePath}' not found. The game may have renamed it; the trophy will not spawn.");
                return;
            }

            // MeshAsset.Load throws if the resource is absent, which leaves Prefab null.
            Prefab = REPOLib.Modules.Valuables.RegisterValuable(Build(template, MeshAsset.Load(MeshResource)),
                new List<string> { "Valuables - Generic" });
            Plugin.Logger.LogInfo(Prefab != null
                ? $"Registered '{PrefabName}'"
                : $"REPOLib refused '{PrefabName}'");
        }

        /// <summary>
        /// Clones the template under an inactive holder and turns the clone into the trophy.
        /// </summary>
        private static GameObject Build(GameObject template, MeshAsset asset)
        {
            GameObject holder = new("evderix Prefabs");
            holder.hideFlags = HideFlags.HideAndDontSave;
            // The clone sits under an inactive parent, so its components do not wake as a live
            // object.
            holder.SetActive(false);
            // DontDestroyOnLoad keeps the holder, and with it the prefab, across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(holder);

            GameObject valuable = UnityEngine.Object.Instantiate(template, holder.transform);
            valuable.name = PrefabName;
            Transform root = valuable.transform;

            // The trophy stands on the bottom centre of the template's parts.
            MeshRenderer[] renderers = valuable.GetComponentsInChildren<MeshRenderer>(true);
            // The bounds are measured in root's space over every part, before any part is
            // destroyed.
            UnityEngine.Bounds partBounds = RootSpace.Bounds(root, renderers.Select(r => r.GetComponent<MeshFilter>()));
            // For example, parts spanning y 0.1 to 2.3 with a centre of x 0.2, z -0.1 give an
            // offset of (0.2, 0.1, -0.1), so the mesh origin sits at their base.
            Vector3 offset = new(partBounds.center.x, partBounds.min.y, partBounds.center.z);

            // The first part carries the trophy mesh; the other parts go.
            MeshRenderer keep = renderers[0];
            // DestroyImmediate removes the parts at once, so the later GetComponentsInChildren
            // calls no longer see them.
            foreach (MeshRenderer part in renderers.Skip(1)) UnityEngine.Object.DestroyImmediate(part.gameObject);
            // Place gives the part root's rotation and world scale, so the mesh's own space lines
            // up with root's, which is the space the boxes were measured in.
            RootSpace.Place(keep.transform, root, offset);
            keep.GetComponent<MeshFilter>().sharedMesh = asset.Mesh;
            keep.sharedMaterials = new[] { GoldMaterial(keep.sharedMaterial) };

            ReplaceColliders(valuable, root, asset.Boxes, offset);

            ValuableObject data = valuable.GetComponent<ValuableObject>();
            data.volumeType = ValuableVolume.Type.Big;
            // New preset instances keep the template's shared presets unchanged.
            data.physAttributePreset = Preset<PhysAttribute>("MeldaNix Trophy Phys", p => p.mass = Mass);
            data.valuePreset = Preset<Value>("MeldaNix Trophy Value",
                v => { v.valueMin = ValueMin; v.valueMax = ValueMax; });

            // The room volume check follows the new mesh.
            Bounds mesh = asset.Mesh.bounds;
            RoomVolumeCheck check = valuable.GetComponent<RoomVolumeCheck>();
            // This logs the template's values before they are overwritten.
            Plugin.Logger.LogDebug($"Template RoomVolumeCheck: CheckPosition {check.CheckPosition}, currentSize {check.currentSize}");
            // Both values are in root's space: the mesh's centre shifted by the same offset as the
            // mesh.
            check.CheckPosition = offset + mesh.center;
            check.currentSize = mesh.size;

            return valuable;
        }

        /// <summary>
        /// Swaps the template's solid colliders for one box per placement of the mesh.
        /// </summary>
        private static void ReplaceColliders(UnityEngine.GameObject prefab, UnityEngine.Transform root, UnityEngine.Bounds[] boxes, UnityEngine.Vector3 offset)
        {
            // All non-trigger colliders, whatever type.
            System.Collections.Generic.List<UnityEngine.GameObject> oldColliders = prefab.GetComponentsInChildren<UnityEngine.Collider>(true)
                .Where(c => !c.isTrigger).Select(c => c.gameObject).Distinct().ToList();
            // The template's box collider is cloned for every placement.
            UnityEngine.GameObject templateBox = oldColliders.First(go => go.GetComponent<PhysGrabObjectBoxCollider>() != null);
            // Each box is given in mesh space and placed at offset plus its centre.
            foreach (UnityEngine.Bounds placement in boxes)
            {
                // Each clone is made before the originals are destroyed, since templateBox is one
                // of them.
                UnityEngine.GameObject part = UnityEngine.Object.Instantiate(templateBox, templateBox.transform.parent);
                part.name = "Valuable Collider";
                RootSpace.Place(part.transform, root, offset + placement.center);
                UnityEngine.BoxCollider box = part.GetComponent<UnityEngine.BoxCollider>();
                // The centre is zeroed because Place already puts the object at the box's centre,
                // and its size holds because the object has root's world scale.
                box.center = UnityEngine.Vector3.zero;
                box.size = placement.size;
            }
            // The list includes templateBox, so the original box goes as well.
            foreach (UnityEngine.GameObject oldCollider in oldColliders) UnityEngine.Object.DestroyImmediate(oldCollider);
            // This empties the collider list so that it holds none of the destroyed colliders.
            prefab.GetComponent<PhysGrabObject>().colliders.Clear();
        }

        private static Material GoldMaterial(Material source)
        {
            // The copy keeps the source's shader and properties; its textures are cleared below so
            // that the flat gold colour shows.
            Material gold = new Material(source);
            gold.name = "MeldaNix Gold";
            gold.color = Gold;
            gold.mainTexture = null;
            gold.SetFloat("_Metallic", GoldMetallic);
            gold.SetFloat("_Glossiness", GoldSmoothness);
            foreach ((string property, string keyword) in new[]
            {
                ("_MetallicGlossMap", "_METALLICGLOSSMAP"),
                ("_BumpMap", "_NORMALMAP"),
                ("_EmissionMap", "_EMISSION"),
            })
            {
                if (gold.HasProperty(property)) gold.SetTexture(property, null);
                gold.DisableKeyword(keyword);
            }
            if (gold.HasProperty("_OcclusionMap")) gold.SetTexture("_OcclusionMap", null);
            gold.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return gold;
        }

        private static T Preset<T>(string name, Action<T> set) where T : ScriptableObject
        {
            T preset = ScriptableObject.CreateInstance<T>();
            preset.name = name;
            // HideAndDontSave also keeps the preset from being unloaded as an unused asset.
            preset.hideFlags = HideFlags.HideAndDontSave;
            set(preset);
            return preset;
        }
    }

}
