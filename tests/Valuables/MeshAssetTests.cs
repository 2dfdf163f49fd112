/*
 * Checks the plug-in's mesh loading and root-space geometry. LoadBytes writes a mesh file in the
 * layout the loader reads. Harmony then briefly reroutes the embedded-resource lookup so
 * MeshAsset.Load reads those bytes, and the tests compare the resulting mesh and boxes with the
 * values written. Position and Normal give each vertex distinct, predictable values, so a misread
 * order shows up. The RootSpace test builds a small transform tree with Node and Part and checks
 * bounds and placement in the root's local space.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using evderix.Tests.Support;
using evderix.Valuables;
using UnityEngine;
using Xunit;

namespace evderix.Tests.Valuables
{
    public class MeshAssetTests
    {
        /// <summary>
        /// Bytes for the next Serve call, set by LoadBytes before the patch goes on; static because
        /// Serve is a static Harmony prefix.
        /// </summary>
        static byte[] _served;

        // Serves the test's bytes as the plug-in's embedded "test.mesh".
        static bool Serve(string name, ref Stream __result)
        {
            // As a prefix, returning true lets the real lookup run for any other resource name;
            // returning false skips it and hands back the test bytes in __result.
            if (name != "test.mesh") return true;
            __result = new MemoryStream(_served);
            return false;
        }

        static MeshAsset LoadBytes(int vertexCount, int[] indices, params Bounds[] boxes)
        {
            var bytes = new MemoryStream();
            var w = new BinaryWriter(bytes);
            // A header of three Int32 counts (vertices, indices, boxes), then six floats per
            // vertex (position then normal), the indices as Int32, and a centre then a size per
            // box.
            w.Write(vertexCount);
            w.Write(indices.Length);
            w.Write(boxes.Length);
            for (int i = 0; i < vertexCount; i++)
                foreach (var v in new[] { Position(i), Normal(i) }) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
            foreach (int i in indices) w.Write(i);
            foreach (var b in boxes)
                foreach (var v in new[] { b.center, b.size }) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
            _served = bytes.ToArray();

            var harmony = new Harmony("evderix.tests");
            // Patched on the runtime type of the plug-in's assembly object, so lookups on that
            // assembly reach Serve.
            var open = AccessTools.Method(typeof(MeshAsset).Assembly.GetType(), "GetManifestResourceStream", [typeof(string)]);
            harmony.Patch(open, prefix: new HarmonyMethod(typeof(MeshAssetTests), nameof(Serve)));
            try
            {
                return MeshAsset.Load("test.mesh");
            }
            finally
            {
                // Unpatched even if Load throws, so later tests see the real lookup.
                harmony.UnpatchAll("evderix.tests");
            }
        }

        static Vector3 Position(int i) => new(i, 10 + i, 20 + i);

        static Vector3 Normal(int i) => new(-i, -10 - i, -20 - i);

        static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).magnitude < 1e-4f, $"expected {expected}, got {actual}");

        [Fact]
        public void CountsLeadThenPositionAndNormalAlternatePerVertex()
        {
            TestWorld.Fresh();
            var asset = LoadBytes(4, [0, 1, 2, 2, 3, 0],
                new Bounds(new Vector3(1f, 2f, 3f), new Vector3(4f, 5f, 6f)), new Bounds(Vector3.zero, Vector3.one));

            // The mesh takes the resource name without its ".mesh" extension.
            Assert.Equal("test", asset.Mesh.name);
            Assert.Equal(Enumerable.Range(0, 4).Select(Position), asset.Mesh.vertices);
            Assert.Equal(Enumerable.Range(0, 4).Select(Normal), asset.Mesh.normals);
            Assert.Equal(new[] { 0, 1, 2, 2, 3, 0 }, asset.Mesh.triangles);
            Assert.Equal(2, asset.Boxes.Length);
            Near(new Vector3(1f, 2f, 3f), asset.Boxes[0].center);
            Near(new Vector3(4f, 5f, 6f), asset.Boxes[0].size);
            // Vertices 0 to 3 span x 0..3, y 10..13 and z 20..23, so the bounds have centre (1.5,
            // 11.5, 21.5) and size 3 on each axis.
            Near(new Vector3(1.5f, 11.5f, 21.5f), asset.Mesh.bounds.center);
            Near(new Vector3(3f, 3f, 3f), asset.Mesh.bounds.size);
        }

        [Fact]
        public void PastSixteenBitVerticesTheIndicesAreThirtyTwoBit()
        {
            TestWorld.Fresh();
            // 65535 vertices still fit 16-bit indices, with the highest index 65534; 70000 need
            // 32-bit ones, and index 69999 must come back intact.
            var most = LoadBytes(65535, [0, 1, 65534]);
            Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt16, most.Mesh.indexFormat);
            Assert.Equal(new[] { 0, 1, 65534 }, most.Mesh.triangles);

            var past = LoadBytes(70000, [0, 35000, 69999]);
            Assert.Equal(UnityEngine.Rendering.IndexFormat.UInt32, past.Mesh.indexFormat);
            Assert.Equal(70000, past.Mesh.vertices.Length);
            Assert.Equal(new[] { 0, 35000, 69999 }, past.Mesh.triangles);
        }

        static Transform Node(string name, Transform parent, Vector3 position, Quaternion rotation, float scale)
        {
            var t = new GameObject(name).transform;
            // With false the local values are kept rather than the world position, and the lines
            // after set them outright anyway.
            t.SetParent(parent, false);
            t.localPosition = position;
            t.localRotation = rotation;
            t.localScale = Vector3.one * scale;
            return t;
        }

        static MeshFilter Part(Transform parent, Vector3 position, Vector3 size)
        {
            var filter = Node("Part", parent, position, Quaternion.identity, 1f).gameObject.AddComponent<MeshFilter>();
            // Two opposite corners, so the recalculated bounds are a box of the given size centred
            // on the part.
            filter.sharedMesh = new Mesh { vertices = [size * -0.5f, size * 0.5f] };
            filter.sharedMesh.RecalculateBounds();
            return filter;
        }

        [Fact]
        public void RootSpaceTakesEveryCornerOfEachPartThroughItsWorldTransform()
        {
            TestWorld.Fresh();
            var root = Node("Root", null, new Vector3(10f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f), 2f);
            var cube = Part(root, new Vector3(2f, 1f, 0f), Vector3.one);
            // A 2 x 0.2 x 0.2 bar turned 45 degrees about z reaches 0.7778 from its centre in x and y.
            var pivot = Node("Pivot", root, new Vector3(3f, 3f, 0f), Quaternion.Euler(0f, 0f, 45f), 1f);
            var bar = Part(pivot, Vector3.zero, new Vector3(2f, 0.2f, 0.2f));
            // A filter with no mesh must be skipped like the null entry: counted at root's origin,
            // it would pull box.min down to zero.
            var empty = Node("Empty", root, Vector3.zero, Quaternion.identity, 1f).gameObject.AddComponent<MeshFilter>();

            // From its two vertices alone, the turned bar would reach only 0.6364 in x; the
            // expected 3.7778 needs the corner (1, -0.1) of its bounds box as well.
            var box = RootSpace.Bounds(root, [cube, null, empty, bar]);
            Near(new Vector3(1.5f, 0.5f, -0.5f), box.min);
            Near(new Vector3(3.7778f, 3.7778f, 0.5f), box.max);

            // Placed in root's space with root's world scale, whatever its parent's scale.
            var holder = Node("Holder", null, new Vector3(0f, 5f, 0f), Quaternion.Euler(30f, 0f, 0f), 0.5f);
            var placed = Node("Placed", holder, Vector3.zero, Quaternion.identity, 1f);
            RootSpace.Place(placed, root, new Vector3(1f, 2f, 3f));
            Near(new Vector3(1f, 2f, 3f), root.InverseTransformPoint(placed.position));
            // Root's world scale of 2 over the holder's 0.5 gives the local scale of 4.
            Near(new Vector3(4f, 4f, 4f), placed.localScale);
            Near(root.forward, placed.forward);
            Near(root.up, placed.up);
        }
    }
}
