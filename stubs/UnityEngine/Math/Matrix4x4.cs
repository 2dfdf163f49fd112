// Stand-in for UnityEngine's math types (Matrix4x4): only what src/ calls.
using System;

namespace UnityEngine
{
    // mRC is row R, column C; points are columns, so M * p transforms p. Stored column by column.
    public struct Matrix4x4
    {
        public float m00;
        public float m10;
        public float m20;
        public float m30;
        public float m01;
        public float m11;
        public float m21;
        public float m31;
        public float m02;
        public float m12;
        public float m22;
        public float m32;
        public float m03;
        public float m13;
        public float m23;
        public float m33;

        // Scale, then rotate, then translate.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 xAxis = q * new Vector3(s.x, 0f, 0f);
            Vector3 yAxis = q * new Vector3(0f, s.y, 0f);
            Vector3 zAxis = q * new Vector3(0f, 0f, s.z);
            Matrix4x4 m = default;
            m.m00 = xAxis.x;
            m.m10 = xAxis.y;
            m.m20 = xAxis.z;
            m.m01 = yAxis.x;
            m.m11 = yAxis.y;
            m.m21 = yAxis.z;
            m.m02 = zAxis.x;
            m.m12 = zAxis.y;
            m.m22 = zAxis.z;
            m.m03 = pos.x;
            m.m13 = pos.y;
            m.m23 = pos.z;
            m.m33 = 1f;
            return m;
        }

        // The inverse matrix; all zeros when the matrix has none.
        public Matrix4x4 inverse
        {
            get
            {
                float[,] a = ToArray(this);
                // Gauss-Jordan elimination with partial pivoting on [A | I], in double for accuracy.
                double[,] w = new double[4, 8];
                for (int r = 0; r < 4; r++)
                {
                    for (int c = 0; c < 4; c++)
                    {
                        w[r, c] = a[r, c];
                    }
                    w[r, r + 4] = 1.0;
                }
                for (int col = 0; col < 4; col++)
                {
                    int pivot = col;
                    for (int r = col + 1; r < 4; r++)
                    {
                        if (Math.Abs(w[r, col]) > Math.Abs(w[pivot, col]))
                        {
                            pivot = r;
                        }
                    }
                    if (Math.Abs(w[pivot, col]) < 1e-12)
                    {
                        return default;
                    }
                    if (pivot != col)
                    {
                        for (int c = 0; c < 8; c++)
                        {
                            (w[pivot, c], w[col, c]) = (w[col, c], w[pivot, c]);
                        }
                    }
                    double scale = 1.0 / w[col, col];
                    for (int c = 0; c < 8; c++)
                    {
                        w[col, c] *= scale;
                    }
                    for (int r = 0; r < 4; r++)
                    {
                        if (r == col)
                        {
                            continue;
                        }
                        double factor = w[r, col];
                        if (factor == 0.0)
                        {
                            continue;
                        }
                        for (int c = 0; c < 8; c++)
                        {
                            w[r, c] -= factor * w[col, c];
                        }
                    }
                }
                float[,] result = new float[4, 4];
                for (int r = 0; r < 4; r++)
                {
                    for (int c = 0; c < 4; c++)
                    {
                        result[r, c] = (float)w[r, c + 4];
                    }
                }
                return FromArray(result);
            }
        }

        // lhs applied after rhs.
        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            float[,] a = ToArray(lhs);
            float[,] b = ToArray(rhs);
            float[,] product = new float[4, 4];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += a[r, k] * b[k, c];
                    }
                    product[r, c] = sum;
                }
            }
            return FromArray(product);
        }

        // The point transformed by an affine matrix (the bottom row is taken as 0 0 0 1).
        public Vector3 MultiplyPoint3x4(Vector3 point)
        {
            return new Vector3(
                m00 * point.x + m01 * point.y + m02 * point.z + m03,
                m10 * point.x + m11 * point.y + m12 * point.z + m13,
                m20 * point.x + m21 * point.y + m22 * point.z + m23);
        }

        private static float[,] ToArray(Matrix4x4 m)
        {
            return new float[4, 4]
            {
                { m.m00, m.m01, m.m02, m.m03 },
                { m.m10, m.m11, m.m12, m.m13 },
                { m.m20, m.m21, m.m22, m.m23 },
                { m.m30, m.m31, m.m32, m.m33 },
            };
        }

        private static Matrix4x4 FromArray(float[,] a)
        {
            Matrix4x4 m;
            m.m00 = a[0, 0];
            m.m01 = a[0, 1];
            m.m02 = a[0, 2];
            m.m03 = a[0, 3];
            m.m10 = a[1, 0];
            m.m11 = a[1, 1];
            m.m12 = a[1, 2];
            m.m13 = a[1, 3];
            m.m20 = a[2, 0];
            m.m21 = a[2, 1];
            m.m22 = a[2, 2];
            m.m23 = a[2, 3];
            m.m30 = a[3, 0];
            m.m31 = a[3, 1];
            m.m32 = a[3, 2];
            m.m33 = a[3, 3];
            return m;
        }
    }
}
