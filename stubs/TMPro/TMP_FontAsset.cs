// Stand-in for TextMeshPro's TMP_FontAsset: a font that has exactly the characters the host gives it.
namespace TMPro
{
    public partial class TMP_FontAsset : UnityEngine.ScriptableObject
    {
        // Host: every character the font has a glyph for.
        public string characters = "";

        // Fallback fonts and adding glyphs from a source font are not modelled, so both flags change nothing.
        public bool HasCharacter(char character, bool searchFallbacks, bool tryAddCharacter)
            => characters != null && characters.IndexOf(character) >= 0;
    }
}
