// Stand-in geometry for UnityEngine.Physics: an oriented box in world space and the tests the queries make on it.
using System;

namespace UnityEngine
{
    internal readonly struct PhysicsBox
    {
        public readonly Vector3 Center;
        // Unit axes of the box and its half-size along each.
        public readonly Vector3 X, Y, Z;
        public readonly Vector3 Half;

        public PhysicsBox(Vector3 center, Vector3 x, Vector3 y, Vector3 z, Vector3 half)
        {
            Center = center;
            X = x;
            Y = y;
            Z = z;
            Half = half;
        }

        // The box (centre, size) of a local space placed by the matrix; the matrix's columns carry the scale.
        public static PhysicsBox Of(Matrix4x4 m, Vector3 center, Vector3 size)
        {
            var x = new Vector3(m.m00, m.m10, m.m20);
            var y = new Vector3(m.m01, m.m11, m.m21);
            var z = new Vector3(m.m02, m.m12, m.m22);
            var half = new Vector3(Math.Abs(size.x) * x.magnitude, Math.Abs(size.y) * y.magnitude,
                Math.Abs(size.z) * z.magnitude) * 0.5f;
            return new PhysicsBox(m.MultiplyPoint3x4(center), Unit(x, Vector3.right), Unit(y, Vector3.up),
                Unit(z, Vector3.forward), half);
        }

        public static PhysicsBox Oriented(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            return new PhysicsBox(center, orientation * Vector3.right, orientation * Vector3.up,
                orientation * Vector3.forward,
                new Vector3(Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z)));
        }

        static Vector3 Unit(Vector3 v, Vector3 fallback) => v.sqrMagnitude > 1e-20f ? v.normalized : fallback;

        Vector3 Axis(int i) => i == 0 ? X : i == 1 ? Y : Z;

        static float Get(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;

        public Bounds Bounds
        {
            get
            {
                var extents = new Vector3(
                    Math.Abs(X.x) * Half.x + Math.Abs(Y.x) * Half.y + Math.Abs(Z.x) * Half.z,
                    Math.Abs(X.y) * Half.x + Math.Abs(Y.y) * Half.y + Math.Abs(Z.y) * Half.z,
                    Math.Abs(X.z) * Half.x + Math.Abs(Y.z) * Half.y + Math.Abs(Z.z) * Half.z);
                return new Bounds(Center, extents * 2f);
            }
        }

        Vector3 ToLocal(Vector3 p)
        {
            var d = p - Center;
            return new Vector3(Vector3.Dot(d, X), Vector3.Dot(d, Y), Vector3.Dot(d, Z));
        }

        public Vector3 ClosestPoint(Vector3 p)
        {
            var l = ToLocal(p);
            return Center
                + X * Math.Clamp(l.x, -Half.x, Half.x)
                + Y * Math.Clamp(l.y, -Half.y, Half.y)
                + Z * Math.Clamp(l.z, -Half.z, Half.z);
        }

        // 0 inside or on the faces.
        public float Distance(Vector3 p) => (p - ClosestPoint(p)).magnitude;

        // Slab test. A ray that starts inside the box does not hit it, as in Unity.
        public bool Ray(Vector3 origin, Vector3 direction, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            var o = ToLocal(origin);
            float enter = float.NegativeInfinity, leave = float.PositiveInfinity;
            int enterAxis = -1;
            float enterSign = 0f;

            for (int i = 0; i < 3; i++)
            {
                float start = Get(o, i);
                float step = Vector3.Dot(direction, Axis(i));
                float half = Get(Half, i);
                if (Math.Abs(step) < 1e-12f)
                {
                    if (start < -half || start > half) return false;
                    continue;
                }
                float t1 = (-half - start) / step;
                float t2 = (half - start) / step;
                // Entering through the -half face when moving along +axis.
                float sign = -1f;
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                    sign = 1f;
                }
                if (t1 > enter)
                {
                    enter = t1;
                    enterAxis = i;
                    enterSign = sign;
                }
                leave = Math.Min(leave, t2);
                if (enter > leave) return false;
            }

            if (enterAxis < 0 || enter < 0f || enter > maxDistance) return false;
            distance = enter;
            normal = Axis(enterAxis) * enterSign;
            return true;
        }

        // The first distance along the ray at which a sphere of the radius touches the box; the
        // distance to a convex box along a line is convex, so its minimum is searched, then the crossing.
        public bool Sweep(Vector3 origin, Vector3 direction, float radius, float maxDistance, out float distance)
        {
            distance = 0f;
            float along = Vector3.Dot(Center - origin, direction);
            float far = Math.Max(0f, along) + Half.magnitude + radius;
            float end = Math.Min(maxDistance, far);
            float lowest = Lowest(origin, direction, 0f, end);
            if (Distance(origin + direction * lowest) > radius) return false;

            float low = 0f, high = lowest;
            for (int i = 0; i < 60; i++)
            {
                float mid = 0.5f * (low + high);
                if (Distance(origin + direction * mid) > radius) low = mid;
                else high = mid;
            }
            distance = high;
            return true;
        }

        // The segment's point nearest the box, as a parameter between from and to (golden-section search).
        public float Lowest(Vector3 origin, Vector3 direction, float from, float to)
        {
            const float ratio = 0.618034f;
            float a = from, b = to;
            float c = b - ratio * (b - a), d = a + ratio * (b - a);
            float fc = Distance(origin + direction * c), fd = Distance(origin + direction * d);
            for (int i = 0; i < 80 && b - a > 1e-6f; i++)
            {
                if (fc <= fd)
                {
                    b = d;
                    d = c;
                    fd = fc;
                    c = b - ratio * (b - a);
                    fc = Distance(origin + direction * c);
                }
                else
                {
                    a = c;
                    c = d;
                    fc = fd;
                    d = a + ratio * (b - a);
                    fd = Distance(origin + direction * d);
                }
            }
            float best = 0.5f * (a + b);
            // The ends themselves may be nearest when the distance only grows or only falls.
            if (Distance(origin + direction * from) <= Distance(origin + direction * best)) best = from;
            if (Distance(origin + direction * to) < Distance(origin + direction * best)) best = to;
            return best;
        }

        // Separating-axis test of two oriented boxes; touching counts as overlapping.
        public bool Overlaps(in PhysicsBox other)
        {
            var axes = new Vector3[15];
            axes[0] = X; axes[1] = Y; axes[2] = Z;
            axes[3] = other.X; axes[4] = other.Y; axes[5] = other.Z;
            int n = 6;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    var cross = Vector3.Cross(Axis(i), other.Axis(j));
                    if (cross.sqrMagnitude > 1e-10f) axes[n++] = cross.normalized;
                }

            var between = other.Center - Center;
            for (int k = 0; k < n; k++)
            {
                var axis = axes[k];
                if (Math.Abs(Vector3.Dot(between, axis)) > Reach(axis) + other.Reach(axis)) return false;
            }
            return true;
        }

        // Half the box's length projected on the axis.
        float Reach(Vector3 axis) =>
            Math.Abs(Vector3.Dot(X, axis)) * Half.x + Math.Abs(Vector3.Dot(Y, axis)) * Half.y
            + Math.Abs(Vector3.Dot(Z, axis)) * Half.z;
    }
}
