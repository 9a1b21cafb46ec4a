// Stand-in for Unity's Quaternion and Matrix4x4: only what the plugin, the game stand-in and the host call.
using System;
#pragma warning disable CS0660, CS0661

namespace UnityEngine
{
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized;
            if (axis == Vector3.zero) return identity;
            float h = angle * Mathf.Deg2Rad / 2f, s = MathF.Sin(h);
            return new(axis.x * s, axis.y * s, axis.z * s, MathF.Cos(h));
        }

        // Degrees, applied about Z first, then X, then Y: q = qY * qX * qZ.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        // Read back from the rotation matrix R = Ry * Rx * Rz (in double, from the normalised quaternion):
        // R[1,2] = -sin x, R[1,0] and R[1,1] give z, R[0,2] and R[2,2] give y.
        public Vector3 eulerAngles
        {
            get
            {
                double n = Math.Sqrt((double)x * x + (double)y * y + (double)z * z + (double)w * w);
                double a = x / n, b = y / n, c = z / n, d = w / n;
                double m10 = 2 * (a * b + d * c), m11 = 1 - 2 * (a * a + c * c), cosX = Math.Sqrt(m10 * m10 + m11 * m11);
                double ex = Math.Atan2(-2 * (b * c - d * a), cosX), ey, ez = 0;
                if (cosX > 1e-9) { ey = Math.Atan2(2 * (a * c + d * b), 1 - 2 * (a * a + b * b)); ez = Math.Atan2(m10, m11); }
                else ey = Math.Atan2(2 * (d * b - a * c), 1 - 2 * (b * b + c * c)); // straight up or down: roll folds into yaw
                return new(Wrap(ex), Wrap(ey), Wrap(ez));
            }
        }
        static float Wrap(double rad) { float a = (float)(rad * (180 / Math.PI)); a = Mathf.Repeat(a, 360f); return a >= 360f ? 0f : a; }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = Dot(q, q);
            return n > 0f ? new(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity;
        }
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        // As documented: equal when the dot product is close to 1.
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
    }

    // Row-major, points are columns (M * p), translation in the last column. Immutable; default is the zero matrix.
    public struct Matrix4x4
    {
        readonly float[] m;
        Matrix4x4(float[] m) { this.m = m; }
        /// <summary>
        /// On the default (zero) matrix every row and column pair gives 0, even one out of range,
        /// unlike Unity, which throws when the pair's flat index falls outside its 16 elements.
        /// </summary>
        public float this[int row, int column] => m == null ? 0f : m[row * 4 + column];

        public static Matrix4x4 identity => Scale(Vector3.one);
        public static Matrix4x4 Scale(Vector3 s) => TRS(Vector3.zero, Quaternion.identity, s);
        public static Matrix4x4 TRS(Vector3 p, Quaternion q, Vector3 s)
        {
            Vector3 a = q * Vector3.right * s.x, b = q * Vector3.up * s.y, c = q * Vector3.forward * s.z;
            return new(new[] { a.x, b.x, c.x, p.x, a.y, b.y, c.y, p.y, a.z, b.z, c.z, p.z, 0, 0, 0, 1f });
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var c = new float[16];
            for (int i = 0; i < 16; i++)
                for (int k = 0; k < 4; k++) c[i] += a[i / 4, k] * b[k, i % 4];
            return new(c);
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new(
            this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z + this[0, 3],
            this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z + this[1, 3],
            this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z + this[2, 3]);

        // Gauss-Jordan with partial pivoting; a singular matrix gives the zero matrix.
        public Matrix4x4 inverse
        {
            get
            {
                var t = new double[4, 8];
                for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) t[i, j] = this[i, j]; t[i, i + 4] = 1; }
                for (int c = 0; c < 4; c++)
                {
                    int p = c;
                    for (int r = c + 1; r < 4; r++) if (Math.Abs(t[r, c]) > Math.Abs(t[p, c])) p = r;
                    if (Math.Abs(t[p, c]) < 1e-12) return default;
                    for (int j = 0; j < 8; j++) (t[c, j], t[p, j]) = (t[p, j], t[c, j]);
                    double d = t[c, c];
                    for (int j = 0; j < 8; j++) t[c, j] /= d;
                    for (int r = 0; r < 4; r++)
                    {
                        double f = r == c ? 0 : t[r, c];
                        for (int j = 0; j < 8; j++) t[r, j] -= f * t[c, j];
                    }
                }
                var o = new float[16];
                for (int i = 0; i < 16; i++) o[i] = (float)t[i / 4, i % 4 + 4];
                return new(o);
            }
        }

        public static bool operator ==(Matrix4x4 a, Matrix4x4 b)
        {
            for (int i = 0; i < 16; i++) if (MathF.Abs(a[i / 4, i % 4] - b[i / 4, i % 4]) > 1e-6f) return false;
            return true;
        }
        public static bool operator !=(Matrix4x4 a, Matrix4x4 b) => !(a == b);
    }
}
