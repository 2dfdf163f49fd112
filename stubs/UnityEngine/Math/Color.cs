// Stand-in for UnityEngine's math types (Color, Gradient): only what src/ calls.
namespace UnityEngine
{
    // Linear components, each normally 0..1.
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b)
            : this(r, g, b, 1f)
        {
        }

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    // The host fills a gradient's keys from its assets; nothing in this world does, so a gradient
    // keeps its default keys, opaque white at both ends, and is opaque white all along.
    public class Gradient
    {
        public Color Evaluate(float time) => new Color(1f, 1f, 1f, 1f);
    }
}
