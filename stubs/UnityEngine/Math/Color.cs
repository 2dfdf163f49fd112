// Stand-in for UnityEngine's math types (Color, Gradient): only what src/ calls.
using System;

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

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    // Colour keys give r, g, b and alpha keys give a, each blended linearly between its keys
    // over 0..1 and held flat beyond the first and last key. A new gradient is opaque white.
    public class Gradient
    {
        private readonly GradientColorKey[] _colorKeys =
        {
            new GradientColorKey(new Color(1f, 1f, 1f), 0f),
            new GradientColorKey(new Color(1f, 1f, 1f), 1f),
        };

        private readonly GradientAlphaKey[] _alphaKeys =
        {
            new GradientAlphaKey(1f, 0f),
            new GradientAlphaKey(1f, 1f),
        };

        public Color Evaluate(float time)
        {
            time = Mathf.Clamp01(time);
            Color colour = new Color(1f, 1f, 1f, 1f);
            if (_colorKeys.Length > 0)
            {
                Between(_colorKeys, time, k => k.time, out int low, out int high, out float t);
                colour = Color.Lerp(_colorKeys[low].color, _colorKeys[high].color, t);
            }
            colour.a = 1f;
            if (_alphaKeys.Length > 0)
            {
                Between(_alphaKeys, time, k => k.time, out int low, out int high, out float t);
                colour.a = Mathf.Lerp(_alphaKeys[low].alpha, _alphaKeys[high].alpha, t);
            }
            return colour;
        }

        // The keys on either side of time (the same key twice beyond the ends) and how far between.
        private static void Between<T>(T[] keys, float time, Func<T, float> timeOf, out int low, out int high, out float t)
        {
            int last = keys.Length - 1;
            if (time <= timeOf(keys[0]))
            {
                low = high = 0;
                t = 0f;
                return;
            }
            if (time >= timeOf(keys[last]))
            {
                low = high = last;
                t = 0f;
                return;
            }
            high = 1;
            while (timeOf(keys[high]) < time)
            {
                high++;
            }
            low = high - 1;
            float span = timeOf(keys[high]) - timeOf(keys[low]);
            t = span > 0f ? (time - timeOf(keys[low])) / span : 1f;
        }
    }
}
