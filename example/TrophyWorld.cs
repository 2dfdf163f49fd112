/*
 * Builds the statue prefab once and registers it under TemplatePath, so it must run before
 * anything loads that path. Program.Main calls it first. The root carries the valuable, room-check
 * and grab components. Under it are two gilt mesh parts sharing one cube mesh and material, two
 * solid colliders that match the parts, and a larger trigger. The method finishes by setting the
 * mass, value range and room-check box.
 */
using System.Collections.Generic;
using UnityEngine;

namespace evderix.Example
{
    // The game's golden statue, the template the trophy is cloned from: two mesh parts at different
    // depths, solid box colliders (one the grab box) and a trigger.
    public static class TrophyWorld
    {
        /// <summary>
        /// This is the lookup key the statue is registered under in Resources.
        /// </summary>
        public const string TemplatePath = "Valuables/07 Very Tall/Valuable Manor Golden Statue";

        public static void RegisterTemplate()
        {
            // A prefab is not in the scene: it waits under an inactive holder.
            var assets = new GameObject("Game Prefabs");
            assets.SetActive(false);

            var statue = new GameObject("Valuable Manor Golden Statue",
                typeof(ValuableObject), typeof(RoomVolumeCheck), typeof(PhysGrabObject));
            statue.transform.SetParent(assets.transform, false);

            // A newly made Standard shader lists _BumpMap among its properties; the SetTexture
            // call below uses it.
            var shader = Shader.Find("Standard") ?? new Shader("Standard", "_Color", "_MainTex", "_Metallic", "_Glossiness",
                "_MetallicGlossMap", "_BumpMap", "_EmissionMap", "_OcclusionMap");
            // The albedo and normal textures are both 256 × 256.
            var gilt = new Material(shader) { name = "Statue Gilt", color = new Color(0.9f, 0.8f, 0.4f) };
            gilt.mainTexture = new Texture2D(256, 256) { name = "Statue Gilt Albedo" };
            gilt.SetTexture("_BumpMap", new Texture2D(256, 256) { name = "Statue Gilt Normal" });
            // A single cube mesh is shared by both parts.
            var cube = Cube();

            // The base sits off-centre; the figure is one level deeper, under a turned body.
            Part("Statue Base", statue.transform, new Vector3(0.2f, 0.1f, -0.1f), new Vector3(0.8f, 0.4f, 0.8f), cube, gilt);
            // The 90° yaw turns the figure's local scale (0.3, 1.2, 1) into a world box 1 wide in
            // x and 0.3 deep in z. Its centre is (0.1, 0.4, 0) plus 0.6 up, which is (0.1, 1.0,
            // 0).
            var body = new GameObject("Statue Body").transform;
            body.SetParent(statue.transform, false);
            body.localPosition = new Vector3(0.1f, 0.4f, 0f);
            body.localRotation = Quaternion.Euler(0f, 90f, 0f);
            Part("Statue Figure", body, new Vector3(0f, 0.6f, 0f), new Vector3(0.3f, 1.2f, 1f), cube, gilt);

            var colliders = new GameObject("Colliders").transform;
            colliders.SetParent(statue.transform, false);
            colliders.localPosition = new Vector3(0f, 0.05f, 0f);
            // The Colliders node is lifted 0.05 m, so this box's centre is (0.2, 0.1, −0.1), the
            // same as the base part.
            var grabBox = Box("Collider Base", colliders, new Vector3(0.2f, 0.05f, -0.1f), new Vector3(0.8f, 0.4f, 0.8f), false);
            grabBox.gameObject.AddComponent<PhysGrabObjectBoxCollider>();
            // This box centres at 0.05 + 0.95 = 1.0 with size (1, 1.2, 0.3), the same as the
            // turned figure.
            var figureBox = Box("Collider Figure", colliders, new Vector3(0.1f, 0.95f, 0f), new Vector3(1f, 1.2f, 0.3f), false);
            // The trigger, centred 0.8 m up and 1.8 m tall, spans y from −0.1 to 1.7. It sits
            // outside the Colliders node.
            Box("Grab Trigger", statue.transform, new Vector3(0f, 0.8f, 0f), new Vector3(1.2f, 1.8f, 1.2f), true);

            // Only the two solid boxes go in the list; the trigger is left out.
            statue.GetComponent<PhysGrabObject>().colliders = new List<Collider> { grabBox, figureBox };
            var data = statue.GetComponent<ValuableObject>();
            // The statue weighs 20 and is worth between 4000 and 8000.
            data.volumeType = ValuableVolume.Type.VeryTall;
            data.physAttributePreset = ScriptableObject.CreateInstance<PhysAttribute>();
            data.physAttributePreset.mass = 20f;
            data.valuePreset = ScriptableObject.CreateInstance<Value>();
            data.valuePreset.valueMin = 4000f;
            data.valuePreset.valueMax = 8000f;
            var check = statue.GetComponent<RoomVolumeCheck>();
            // The room-check box is centred 0.8 m up and is 1.7 m tall, close to the trigger's
            // span.
            check.CheckPosition = new Vector3(0f, 0.8f, 0f);
            check.currentSize = new Vector3(1f, 1.7f, 1f);

            Resources.Register(TemplatePath, statue);
        }

        static void Part(string name, Transform parent, Vector3 position, Vector3 scale, Mesh mesh, Material material)
        {
            var part = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            part.GetComponent<MeshFilter>().sharedMesh = mesh;
            part.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        static BoxCollider Box(string name, Transform parent, Vector3 position, Vector3 size, bool trigger)
        {
            var box = new GameObject(name).AddComponent<BoxCollider>();
            box.transform.SetParent(parent, false);
            box.transform.localPosition = position;
            box.size = size;
            box.isTrigger = trigger;
            return box;
        }

        // A unit cube about its centre.
        static Mesh Cube()
        {
            // The bits of each vertex index give its corners; i = 5 (binary 101) becomes (0.5,
            // −0.5, 0.5). The 36 indices make 12 triangles, two per face.
            var mesh = new Mesh { name = "Statue Cube" };
            var v = new Vector3[8];
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f);
            mesh.vertices = v;
            mesh.triangles = new[]
            {
                0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2,
                1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3,
            };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
