// Stand-in for UnityEngine.Material: a shader with named float, colour and texture values.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material : Object
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        Dictionary<int, float> _floats = new();
        Dictionary<int, Color> _colors = new();
        Dictionary<int, Texture> _textures = new();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        // A copy with the source's shader and values; later changes stay on the copy.
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            _floats = new Dictionary<int, float>(source._floats);
            _colors = new Dictionary<int, Color>(source._colors);
            _textures = new Dictionary<int, Texture>(source._textures);
        }

        public Shader shader { get; private set; }

        public Color color
        {
            get => GetColor(ColorId);
            set => SetColor(ColorId, value);
        }

        public Texture mainTexture
        {
            get => GetTexture(MainTexId);
            set => SetTexture(MainTexId, value);
        }

        // What the shader declares, as in Unity; a value set on a property the shader lacks is
        // kept but does not make it a property.
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public bool HasProperty(int nameID) => shader != null && shader.Properties.Contains(nameID);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public void SetFloat(int nameID, float value) => _floats[nameID] = value;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float value) ? value : 0f;

        public void SetColor(int nameID, Color value) => _colors[nameID] = value;

        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out var value) ? value : default;

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;

        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out var value) ? value : null;

        // Nothing here reads a material's keywords, so they are not kept.
        public void DisableKeyword(string keyword)
        {
        }

        // Instantiate(material) clones memberwise; the clone gets its own tables.
        internal override void AfterClone(Dictionary<Object, Object> map)
        {
            _floats = new Dictionary<int, float>(_floats);
            _colors = new Dictionary<int, Color>(_colors);
            _textures = new Dictionary<int, Texture>(_textures);
        }
    }
}
