using System.IO;
using System.Reflection;
using UnityEngine;

namespace evderix.Valuables
{
    /// <summary>
    /// The trophy's mesh, unpacked into a Unity Mesh.
    /// </summary>
    internal sealed class MeshAsset
    {
        public Mesh Mesh { get; }
        /// <summary>
        /// The collider boxes, centre and size, in the mesh's own space.
        /// </summary>
        public UnityEngine.Bounds[] Boxes { get; }

        private MeshAsset(Mesh mesh, UnityEngine.Bounds[] boxes)
        {
            Mesh = mesh;
            Boxes = boxes;
        }

        /// <summary>
        /// Loads an embedded resource produced by the conversion:
        /// int32 vertexCount, int32 indexCount, int32 boxCount, then per vertex its
        /// position and normal (float32 x3 each), int32 indices, boxes (centre + size, float32 each).
        /// </summary>
        public static MeshAsset Load(string resourceName)
        {
            using Stream stream = typeof(MeshAsset).Assembly.GetManifestResourceStream(resourceName)
                ?? throw new FileNotFoundException($"Embedded resource '{resourceName}' not found");
            using BinaryReader reader = new BinaryReader(stream);

            // The three counts head the stream in this order; reading them in any other order
            // misreads everything after.
            int vertexCount = reader.ReadInt32();
            int indexCount = reader.ReadInt32();
            int boxCount = reader.ReadInt32();

            Vector3[] vertices = new Vector3[vertexCount];
            Vector3[] normals = new Vector3[vertexCount];
            // Position and normal alternate per vertex, so both are read in one loop rather than
            // as two blocks.
            for (int i = 0; i < vertexCount; i++)
            {
                vertices[i] = ReadVector3(reader);
                normals[i] = ReadVector3(reader);
            }

            int[] indices = new int[indexCount];
            for (int i = 0; i < indexCount; i++) indices[i] = reader.ReadInt32();

            Bounds[] boxes = new Bounds[boxCount];
            for (int i = 0; i < boxCount; i++)
                boxes[i] = new Bounds(ReadVector3(reader), ReadVector3(reader));

            // Above 65535 vertices a 16-bit index cannot reach every vertex, so 32-bit indices are
            // used; for example 70000 vertices need UInt32.
            Mesh mesh = new Mesh
            {
                name = Path.GetFileNameWithoutExtension(resourceName),
                indexFormat = vertexCount > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
                vertices = vertices,
                normals = normals,
                triangles = indices,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            // The bounds come from the loaded vertices; the stream carries no bounds of its own.
            mesh.RecalculateBounds();
            return new MeshAsset(mesh, boxes);
        }

        private static Vector3 ReadVector3(BinaryReader reader) =>
            new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
}
