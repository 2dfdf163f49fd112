// Stand-in for UnityEngine's Renderer, MeshRenderer and MeshFilter: materials, shadow mode and world bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly,
    }
}

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        // The slots that already hold this renderer's own copy; a copied renderer makes its own.
        [NonSerialized] HashSet<Material> _instances = new();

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

        // The renderer's own copy of its first material, made on first use.
        public Material material
        {
            get => _materials.Length > 0 ? Own(0) : null;
            set => sharedMaterial = value;
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _materials.Length; i++) Own(i);
                return (Material[])_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        Material Own(int slot)
        {
            var shared = _materials[slot];
            if (shared == null || (_instances ??= new()).Contains(shared)) return shared;
            var copy = new Material(shared) { name = shared.name + " (Instance)" };
            _instances.Add(copy);
            return _materials[slot] = copy;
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
        Mesh _sharedMesh;
        [NonSerialized] Mesh _ownMesh;

        public Mesh sharedMesh
        {
            get => _sharedMesh;
            set => _sharedMesh = value;
        }

        // The filter's own copy of its mesh, made on first use, as in Unity.
        public Mesh mesh
        {
            get
            {
                if (_sharedMesh == null) return null;
                if (_sharedMesh != _ownMesh)
                {
                    _ownMesh = Instantiate(_sharedMesh);
                    _ownMesh.name = _sharedMesh.name + " Instance";
                    _sharedMesh = _ownMesh;
                }
                return _ownMesh;
            }
            set => _sharedMesh = value;
        }
    }
}
