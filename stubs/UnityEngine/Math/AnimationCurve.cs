// Stand-in for UnityEngine's math types (AnimationCurve, Keyframe): only what src/ calls.
using System;

namespace UnityEngine
{
    // A key on a curve; the tangents are slopes (value per unit of time).
    public struct Keyframe
    {
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; }

        public float value { get; }

        public float inTangent { get; }

        public float outTangent { get; }
    }

    // Cubic Hermite segments between keys, held at the first and last key's value beyond them;
    // an infinite tangent holds the earlier key's value across the segment (a step).
    public class AnimationCurve
    {
        private readonly Keyframe[] _keys;

        // The host's way to give a curve keys; nothing in this world does yet.
        public AnimationCurve(params Keyframe[] keys)
        {
            _keys = keys == null ? Array.Empty<Keyframe>() : (Keyframe[])keys.Clone();
            Array.Sort(_keys, (p, q) => p.time.CompareTo(q.time));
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
