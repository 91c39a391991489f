// Stand-in for Unity's math types: vectors, quaternions, matrices, rectangles and colours.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180;
        public const float Rad2Deg = 180 / PI;

        public static float Round(float f)
        {
            return (float)Math.Round(f);
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Math.Clamp(t, 0, 1);
        }
    }

    public static class Random
    {
        private static readonly System.Random _random = new System.Random();

        /// <summary>
        /// The maximum is exclusive, as Unity's integer Range has it.
        /// </summary>
        public static int Range(int min, int max)
        {
            // System.Random.Next throws when min exceeds max, whereas Unity's integer Range does
            // not throw for reversed bounds.
            return _random.Next(min, max);
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator Vector3(Vector2 v)
        {
            return new Vector3(v.x, v.y, 0);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 Scale(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        /// <summary>
        /// Rotates about z, then x, then y, as Unity does.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return Axis(0, 1, 0, y) * Axis(1, 0, 0, x) * Axis(0, 0, 1, z);
        }

        public static Quaternion Euler(Vector3 euler)
        {
            return Euler(euler.x, euler.y, euler.z);
        }

        private static Quaternion Axis(float ax, float ay, float az, float degrees)
        {
            var half = degrees * Mathf.Deg2Rad / 2;
            var s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        public Vector3 eulerAngles
        {
            get
            {
                var sinX = Math.Clamp(2 * (w * x - y * z), -1, 1);
                var ex = Math.Asin(sinX);
                var ey = Math.Atan2(2 * (w * y + x * z), 1 - 2 * (x * x + y * y));
                var ez = Math.Atan2(2 * (w * z + x * y), 1 - 2 * (x * x + z * z));
                return new Vector3(Degrees(ex), Degrees(ey), Degrees(ez));
            }
        }

        private static float Degrees(double radians)
        {
            return (float)((radians * Mathf.Rad2Deg + 360) % 360);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            return new Quaternion(-q.x, -q.y, -q.z, q.w);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var p = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(p.x, p.y, p.z);
        }
    }

    /// <summary>
    /// Row-major 4x4 matrix; a copy never shares its values with the original.
    /// </summary>
    public struct Matrix4x4
    {
        /// <summary>
        /// A default or new Matrix4x4() leaves this array null, so indexing it throws
        /// NullReferenceException, whereas in Unity the default matrix is all zeros.
        /// </summary>
        private float[] _m;

        /// <summary>
        /// The indexer is read-only here, whereas Unity's indexer can also set an element.
        /// </summary>
        public float this[int row, int column] => _m[row * 4 + column];

        public static Matrix4x4 zero => new Matrix4x4 { _m = new float[16] };

        public static Matrix4x4 identity
        {
            get
            {
                var m = zero;
                m._m[0] = m._m[5] = m._m[10] = m._m[15] = 1;
                return m;
            }
        }

        public void SetRow(int row, Vector4 v)
        {
            _m[row * 4] = v.x;
            _m[row * 4 + 1] = v.y;
            _m[row * 4 + 2] = v.z;
            _m[row * 4 + 3] = v.w;
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = zero;
            for (var r = 0; r < 4; r++)
            {
                for (var c = 0; c < 4; c++)
                {
                    for (var k = 0; k < 4; k++)
                    {
                        m._m[r * 4 + c] += a[r, k] * b[k, c];
                    }
                }
            }

            return m;
        }

        public static Vector4 operator *(Matrix4x4 m, Vector4 v)
        {
            float Row(int r) => m[r, 0] * v.x + m[r, 1] * v.y + m[r, 2] * v.z + m[r, 3] * v.w;
            return new Vector4(Row(0), Row(1), Row(2), Row(3));
        }

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            var v = this * new Vector4(p.x, p.y, p.z, 1);
            return new Vector3(v.x, v.y, v.z);
        }

        public static Matrix4x4 Scale(Vector3 s)
        {
            var m = identity;
            m._m[0] = s.x;
            m._m[5] = s.y;
            m._m[10] = s.z;
            return m;
        }

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var m = zero;
            Vector3 right = rotation * new Vector3(scale.x, 0, 0), up = rotation * new Vector3(0, scale.y, 0), forward = rotation * new Vector3(0, 0, scale.z);
            m.SetRow(0, new Vector4(right.x, up.x, forward.x, position.x));
            m.SetRow(1, new Vector4(right.y, up.y, forward.y, position.y));
            m.SetRow(2, new Vector4(right.z, up.z, forward.z, position.z));
            m.SetRow(3, new Vector4(0, 0, 0, 1));
            return m;
        }

        /// <summary>
        /// An OpenGL-style perspective projection, as Unity's projectionMatrix is.
        /// </summary>
        public static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar)
        {
            var f = 1 / (float)Math.Tan(fov * Mathf.Deg2Rad / 2);
            var m = zero;
            m._m[0] = f / aspect;
            m._m[5] = f;
            m._m[10] = (zFar + zNear) / (zNear - zFar);
            m._m[11] = 2 * zFar * zNear / (zNear - zFar);
            m._m[14] = -1;
            return m;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color red => new Color(1, 0, 0);
    }
}
