// Stand-in for UnityEngine.Mesh: vertex, normal, uv and index arrays, the index format and the bounds.
using System;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32,
    }
}

namespace UnityEngine
{
    public sealed partial class Mesh : Object
    {
        const int MaxUInt16Vertices = 65535;

        Vector3[] _vertices = Array.Empty<Vector3>();
        Vector3[] _normals = Array.Empty<Vector3>();
        Vector2[] _uv = Array.Empty<Vector2>();
        int[] _triangles = Array.Empty<int>();

        public Rendering.IndexFormat indexFormat { get; set; } = Rendering.IndexFormat.UInt16;

        public Bounds bounds { get; private set; }

        // As in Unity, the arrays are handed out and taken in as copies.
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set
            {
                // A 16-bit mesh cannot address more vertices; Unity refuses the array and says so.
                if (indexFormat == Rendering.IndexFormat.UInt16 && value.Length > MaxUInt16Vertices)
                {
                    Console.Error.WriteLine($"[Mesh] {name}: {value.Length} vertices are too many for 16-bit indices; vertices not set");
                    return;
                }
                _vertices = (Vector3[])value.Clone();
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])_normals.Clone();
            set => _normals = (Vector3[])value.Clone();
        }

        public Vector2[] uv
        {
            get => (Vector2[])_uv.Clone();
            set => _uv = (Vector2[])value.Clone();
        }

        public int[] triangles
        {
            get => (int[])_triangles.Clone();
            set
            {
                // Whole triangles over existing vertices only, as Unity checks.
                string fault = value.Length % 3 != 0 ? "not a multiple of 3" : null;
                foreach (int i in value)
                    if (i < 0 || i >= _vertices.Length) fault ??= $"index {i} out of {_vertices.Length} vertices";
                if (fault != null)
                {
                    Console.Error.WriteLine($"[Mesh] {name}: triangles {fault}; triangles not set");
                    return;
                }
                _triangles = (int[])value.Clone();
            }
        }

        // The smallest box around the vertices; an empty mesh gets an empty box at the origin.
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var box = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) box.Encapsulate(v);
            bounds = box;
        }
    }
}
