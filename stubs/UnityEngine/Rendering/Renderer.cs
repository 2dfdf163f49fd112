// Stand-in for UnityEngine's Renderer, MeshRenderer and MeshFilter: shared materials, shadow mode and world bounds.
using System;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        On,
        ShadowsOnly,
    }
}

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;

        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        // A new array each time, as in Unity: editing it changes nothing until it is assigned back.
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        // The world box around the corners of the mesh's own box, through the transform.
        public Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                var mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var local = mesh.bounds;
                var toWorld = transform.localToWorldMatrix;
                Bounds box = default;
                for (int i = 0; i < 8; i++)
                {
                    var sign = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
                    var corner = toWorld.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, sign));
                    if (i == 0) box = new Bounds(corner, Vector3.zero);
                    else box.Encapsulate(corner);
                }
                return box;
            }
        }
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
