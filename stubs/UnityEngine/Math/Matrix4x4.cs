// Engine stand-in (stubs/): plain headless replacement for the engine's Matrix4x4; not the engine's code.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 r = q * new Vector3(s.x, 0f, 0f), u = q * new Vector3(0f, s.y, 0f), f = q * new Vector3(0f, 0f, s.z);
            return new Matrix4x4
            {
                m00 = r.x, m01 = u.x, m02 = f.x, m03 = pos.x,
                m10 = r.y, m11 = u.y, m12 = f.y, m13 = pos.y,
                m20 = r.z, m21 = u.z, m22 = f.z, m23 = pos.z,
                m33 = 1f,
            };
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        float[] Rows() => new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };

        static Matrix4x4 FromRows(double[] a) => new Matrix4x4
        {
            m00 = (float)a[0], m01 = (float)a[1], m02 = (float)a[2], m03 = (float)a[3],
            m10 = (float)a[4], m11 = (float)a[5], m12 = (float)a[6], m13 = (float)a[7],
            m20 = (float)a[8], m21 = (float)a[9], m22 = (float)a[10], m23 = (float)a[11],
            m30 = (float)a[12], m31 = (float)a[13], m32 = (float)a[14], m33 = (float)a[15],
        };

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] x = a.Rows(), y = b.Rows();
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[i * 4 + j] += (double)x[i * 4 + k] * y[k * 4 + j];
            return FromRows(r);
        }

        // Gauss-Jordan elimination with partial pivoting; a singular matrix gives the zero matrix.
        public Matrix4x4 inverse
        {
            get
            {
                float[] src = Rows();
                var a = new double[4, 8];
                for (int i = 0; i < 4; i++)
                {
                    for (int j = 0; j < 4; j++) a[i, j] = src[i * 4 + j];
                    a[i, 4 + i] = 1;
                }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int i = c + 1; i < 4; i++) if (Math.Abs(a[i, c]) > Math.Abs(a[p, c])) p = i;
                    if (Math.Abs(a[p, c]) < 1e-12) return default;
                    for (int j = 0; j < 8; j++) { double t = a[c, j]; a[c, j] = a[p, j]; a[p, j] = t; }
                    double inv = 1 / a[c, c];
                    for (int j = 0; j < 8; j++) a[c, j] *= inv;
                    for (int i = 0; i < 4; i++)
                    {
                        if (i == c || a[i, c] == 0) continue;
                        double f = a[i, c];
                        for (int j = 0; j < 8; j++) a[i, j] -= f * a[c, j];
                    }
                }
                var r = new double[16];
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < 4; j++) r[i * 4 + j] = a[i, 4 + j];
                return FromRows(r);
            }
        }
    }
}
