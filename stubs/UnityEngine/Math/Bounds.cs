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

        public Vector3 center
        {
            get => _center;
            set => _center = value;
        }

        public Vector3 size
        {
            get => _extents * 2f;
            set => _extents = value * 0.5f;
        }

        public Vector3 extents
        {
            get => _extents;
            set => _extents = value;
        }

        public Vector3 min => _center - _extents;

        public Vector3 max => _center + _extents;

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            _extents = (max - min) * 0.5f;
            _center = min + _extents;
        }

        // Grows the box just enough to hold the point.
        public void Encapsulate(Vector3 point)
        {
            Vector3 low = min;
            Vector3 high = max;
            SetMinMax(
                new Vector3(MathF.Min(low.x, point.x), MathF.Min(low.y, point.y), MathF.Min(low.z, point.z)),
                new Vector3(MathF.Max(high.x, point.x), MathF.Max(high.y, point.y), MathF.Max(high.z, point.z)));
        }

        // Inside or on the faces.
        public bool Contains(Vector3 point)
        {
            Vector3 low = min;
            Vector3 high = max;
            return point.x >= low.x && point.x <= high.x
                && point.y >= low.y && point.y <= high.y
                && point.z >= low.z && point.z <= high.z;
        }
    }
}
