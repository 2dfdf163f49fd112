// Stand-in for UnityEngine's math types (Mathf): only what src/ calls.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Abs(float f)
        {
            return MathF.Abs(f);
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static int Min(int a, int b)
        {
            return a < b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }

        // 1 for zero and positive values, -1 for negative ones.
        public static float Sign(float f)
        {
            return f >= 0f ? 1f : -1f;
        }

        public static float Clamp(float value, float min, float max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            float difference = target - current;
            if (MathF.Abs(difference) <= maxDelta)
            {
                return target;
            }
            return current + Sign(difference) * maxDelta;
        }

        // The shortest signed turn in degrees from current to target, in -180..180.
        public static float DeltaAngle(float current, float target)
        {
            float delta = Wrap360(target - current);
            if (delta > 180f)
            {
                delta -= 360f;
            }
            return delta;
        }

        // As MoveTowards, for angles in degrees, turning the short way round.
        public static float MoveTowardsAngle(float current, float target, float maxDelta)
        {
            float delta = DeltaAngle(current, target);
            if (-maxDelta < delta && delta < maxDelta)
            {
                return target;
            }
            return MoveTowards(current, current + delta, maxDelta);
        }

        public static float Atan2(float y, float x)
        {
            return MathF.Atan2(y, x);
        }

        public static int RoundToInt(float f)
        {
            return (int)MathF.Round(f, MidpointRounding.ToEven);
        }

        public static int CeilToInt(float f)
        {
            return (int)MathF.Ceiling(f);
        }

        // The value brought into 0 (inclusive) .. 360 (exclusive).
        internal static float Wrap360(float degrees)
        {
            float wrapped = degrees - MathF.Floor(degrees / 360f) * 360f;
            return wrapped >= 360f ? 0f : wrapped;
        }
    }
}
