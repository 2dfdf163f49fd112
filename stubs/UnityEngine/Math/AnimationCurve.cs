// Stand-in for UnityEngine's math types (AnimationCurve, Keyframe): only what src/ calls.
using System;

namespace UnityEngine
{
    // A key on a curve; the tangents are slopes (value per unit of time).
    public struct Keyframe
    {
        public Keyframe(float time, float value)
            : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }

        public float value { get; set; }

        public float inTangent { get; set; }

        public float outTangent { get; set; }
    }

    // Cubic Hermite segments between keys, held at the first and last key's value beyond them;
    // an infinite tangent holds the earlier key's value across the segment (a step).
    public class AnimationCurve
    {
        private Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])_keys.Clone();
            set
            {
                Keyframe[] copy = value == null ? Array.Empty<Keyframe>() : (Keyframe[])value.Clone();
                Array.Sort(copy, (p, q) => p.time.CompareTo(q.time));
                _keys = copy;
            }
        }

        public int length => _keys.Length;

        // 0 for a curve without keys.
        public float Evaluate(float time)
        {
            if (_keys.Length == 0)
            {
                return 0f;
            }
            Keyframe first = _keys[0];
            Keyframe last = _keys[_keys.Length - 1];
            if (time <= first.time)
            {
                return first.value;
            }
            if (time >= last.time)
            {
                return last.value;
            }
            int next = 1;
            while (_keys[next].time < time)
            {
                next++;
            }
            Keyframe k0 = _keys[next - 1];
            Keyframe k1 = _keys[next];
            float span = k1.time - k0.time;
            if (span <= 0f)
            {
                return k1.value;
            }
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent))
            {
                return k0.value;
            }
            float t = (time - k0.time) / span;
            float t2 = t * t;
            float t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * k0.value + h10 * span * k0.outTangent + h01 * k1.value + h11 * span * k1.inTangent;
        }
    }
}
