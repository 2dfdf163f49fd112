// Stand-in for UnityEngine's math types (Bounds): only what src/ calls.
using System;

namespace UnityEngine
{
    // An axis-aligned box kept as its centre and half-size.
    public struct Bounds
    {
        private Vector3 _center;
        private Vector3 _extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            _center = center;
            _extents = size * 0.5f;
        }

        public Vector3 center => _center;

        public Vector3 size => _extents * 2f;

        public Vector3 extents => _extents;

        public Vector3 min => _center - _extents;

        public Vector3 max => _center + _extents;

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            _extents = (max - min) * 0.5f;
            _center = min + _extents;
        }

        public void Encapsulate(Vector3 point)
        {
            Vector3 low = min;
            Vector3 high = max;
            SetMinMax(
                new Vector3(MathF.Min(low.x, point.x), MathF.Min(low.y, point.y), MathF.Min(low.z, point.z)),
                new Vector3(MathF.Max(high.x, point.x), MathF.Max(high.y, point.y), MathF.Max(high.z, point.z)));
        }
    }
}
