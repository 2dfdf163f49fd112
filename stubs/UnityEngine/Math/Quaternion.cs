// Stand-in for UnityEngine's math types (Quaternion): only what src/ calls.
using System;

namespace UnityEngine
{
    // A rotation as a unit quaternion (x, y, z vector part, w scalar part).
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // Degrees: roll about z first, then pitch about x, then yaw about y (Ry * Rx * Rz).
        public static Quaternion Euler(float x, float y, float z)
        {
            Quaternion yaw = AngleAxisRadians(y * Mathf.Deg2Rad, 0f, 1f, 0f);
            Quaternion pitch = AngleAxisRadians(x * Mathf.Deg2Rad, 1f, 0f, 0f);
            Quaternion roll = AngleAxisRadians(z * Mathf.Deg2Rad, 0f, 0f, 1f);
            return yaw * pitch * roll;
        }

        public static Quaternion Euler(Vector3 euler)
        {
            return Euler(euler.x, euler.y, euler.z);
        }

        // The angles Euler would take to give this rotation, each in degrees in 0..360.
        public Vector3 eulerAngles
        {
            get
            {
                // In double: near straight up or down the angles hang on small differences.
                double qx = x, qy = y, qz = z, qw = w;
                double norm = Math.Sqrt(qx * qx + qy * qy + qz * qz + qw * qw);
                if (norm < 1e-10)
                {
                    return Vector3.zero;
                }
                qx /= norm;
                qy /= norm;
                qz /= norm;
                qw /= norm;
                // Rotation matrix entries (row, column) of the quaternion.
                double m00 = 1.0 - 2.0 * (qy * qy + qz * qz);
                double m02 = 2.0 * (qx * qz + qy * qw);
                double m10 = 2.0 * (qx * qy + qz * qw);
                double m11 = 1.0 - 2.0 * (qx * qx + qz * qz);
                double m12 = 2.0 * (qy * qz - qx * qw);
                double m20 = 2.0 * (qx * qz - qy * qw);
                double m22 = 1.0 - 2.0 * (qx * qx + qy * qy);

                // For Ry(b) * Rx(a) * Rz(c): m12 = -sin a, (m10, m11) = cos a (sin c, cos c),
                // (m02, m22) = cos a (sin b, cos b).
                double cosPitch = Math.Sqrt(m10 * m10 + m11 * m11);
                double pitch = Math.Atan2(-m12, cosPitch);
                double yaw;
                double roll;
                if (cosPitch > 1e-6)
                {
                    yaw = Math.Atan2(m02, m22);
                    roll = Math.Atan2(m10, m11);
                }
                else
                {
                    // Straight up or down: yaw and roll turn about the same axis, so roll is 0 and
                    // (m00, -m20) = (cos b, sin b).
                    yaw = Math.Atan2(-m20, m00);
                    roll = 0.0;
                }
                return new Vector3(
                    Mathf.Wrap360((float)(pitch * (180.0 / Math.PI))),
                    Mathf.Wrap360((float)(yaw * (180.0 / Math.PI))),
                    Mathf.Wrap360((float)(roll * (180.0 / Math.PI))));
            }
        }

        // A turn of angle degrees about axis; identity for a zero axis.
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            float length = axis.magnitude;
            if (length < 1e-6f)
            {
                return identity;
            }
            return AngleAxisRadians(angle * Mathf.Deg2Rad, axis.x / length, axis.y / length, axis.z / length);
        }

        public static Quaternion LookRotation(Vector3 forward)
        {
            return LookRotation(forward, Vector3.up);
        }

        // The rotation whose +z is forward and whose +y is as close to up as it can be; identity
        // for a zero forward.
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            if (forward.sqrMagnitude < 1e-12f)
            {
                return identity;
            }
            Vector3 zAxis = forward.normalized;
            Vector3 xAxis = Vector3.Cross(up, zAxis);
            if (xAxis.sqrMagnitude < 1e-12f)
            {
                // Up along forward: the shortest turn that takes +z to forward.
                return FromTo(Vector3.forward, zAxis);
            }
            xAxis.Normalize();
            Vector3 yAxis = Vector3.Cross(zAxis, xAxis);
            return FromAxes(xAxis, yAxis, zAxis);
        }

        public static Quaternion Inverse(Quaternion rotation)
        {
            float norm = rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w;
            if (norm < 1e-20f)
            {
                return identity;
            }
            return new Quaternion(-rotation.x / norm, -rotation.y / norm, -rotation.z / norm, rotation.w / norm);
        }

        // Spherical interpolation the short way round; t is clamped to 0..1.
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            a = Normalized(a);
            b = Normalized(b);
            float cosine = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (cosine < 0f)
            {
                // q and -q are the same rotation; the one nearer a gives the short way.
                cosine = -cosine;
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
            }
            float weightA;
            float weightB;
            if (cosine > 0.9999f)
            {
                // Nearly the same: a straight blend is exact enough and avoids dividing by ~0.
                weightA = 1f - t;
                weightB = t;
            }
            else
            {
                float angle = MathF.Acos(cosine);
                float sine = MathF.Sin(angle);
                weightA = MathF.Sin((1f - t) * angle) / sine;
                weightB = MathF.Sin(t * angle) / sine;
            }
            return Normalized(new Quaternion(
                a.x * weightA + b.x * weightB,
                a.y * weightA + b.y * weightB,
                a.z * weightA + b.z * weightB,
                a.w * weightA + b.w * weightB));
        }

        // lhs applied after rhs.
        public static Quaternion operator *(Quaternion lhs, Quaternion rhs)
        {
            return new Quaternion(
                lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
                lhs.w * rhs.y - lhs.x * rhs.z + lhs.y * rhs.w + lhs.z * rhs.x,
                lhs.w * rhs.z + lhs.x * rhs.y - lhs.y * rhs.x + lhs.z * rhs.w,
                lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            // v + 2w (u x v) + 2 u x (u x v), with u the vector part.
            Vector3 u = new Vector3(rotation.x, rotation.y, rotation.z);
            Vector3 t = Vector3.Cross(u, point) * 2f;
            return point + t * rotation.w + Vector3.Cross(u, t);
        }

        private static Quaternion AngleAxisRadians(float radians, float ax, float ay, float az)
        {
            float half = radians * 0.5f;
            float sine = MathF.Sin(half);
            return new Quaternion(ax * sine, ay * sine, az * sine, MathF.Cos(half));
        }

        private static Quaternion Normalized(Quaternion q)
        {
            float length = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            if (length < 1e-10f)
            {
                return identity;
            }
            return new Quaternion(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        // The shortest turn from one unit direction to another.
        private static Quaternion FromTo(Vector3 from, Vector3 to)
        {
            float cosine = Vector3.Dot(from, to);
            if (cosine < -0.999999f)
            {
                // Opposite: half a turn about any axis at right angles to from.
                Vector3 axis = Vector3.Cross(MathF.Abs(from.x) < 0.9f ? Vector3.right : Vector3.up, from).normalized;
                return new Quaternion(axis.x, axis.y, axis.z, 0f);
            }
            Vector3 c = Vector3.Cross(from, to);
            return Normalized(new Quaternion(c.x, c.y, c.z, 1f + cosine));
        }

        // The rotation taking the unit axes to the given orthonormal columns.
        private static Quaternion FromAxes(Vector3 xAxis, Vector3 yAxis, Vector3 zAxis)
        {
            float m00 = xAxis.x, m01 = yAxis.x, m02 = zAxis.x;
            float m10 = xAxis.y, m11 = yAxis.y, m12 = zAxis.y;
            float m20 = xAxis.z, m21 = yAxis.z, m22 = zAxis.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f)
            {
                float s = MathF.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return Normalized(q);
        }
    }
}
