// Stand-in for Unity's small maths types: Mathf, Random, Color, Bounds, Rect, Plane and GeometryUtility.
using System;

namespace UnityEngine
{
    public static partial class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Tan(float f) => (float)Math.Tan(f);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Round(float f) => (float)Math.Round(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;

        public static int Min(params int[] values)
        {
            if (values.Length == 0) return 0;
            int m = values[0];
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] < m) m = values[i];
            }
            return m;
        }

        public static float Max(params float[] values)
        {
            if (values.Length == 0) return 0f;
            float m = values[0];
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] > m) m = values[i];
            }
            return m;
        }

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta) return target;
            return current + Math.Sign(target - current) * maxDelta;
        }

        public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);

        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        /// <summary>
        /// NextDouble lies in [0, 1), so value never returns 1 and Range never returns
        /// maxInclusive. Unity's Random.value and float Range can both return their upper end.
        /// </summary>
        public static float value => (float)Source.NextDouble();

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * (float)Source.NextDouble();
    }

    public partial struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b)
            : this(r, g, b, 1f)
        {
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator *(Color a, float b) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);
    }

    public partial struct Bounds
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

        public Vector3 extents => _extents;

        public Vector3 size => _extents * 2f;

        public Vector3 min => _center - _extents;
        public Vector3 max => _center + _extents;

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = Vector3.Min(min, point);
            Vector3 hi = Vector3.Max(max, point);
            _center = (lo + hi) * 0.5f;
            _extents = (hi - lo) * 0.5f;
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }

        public Vector3 ClosestPoint(Vector3 point) => Vector3.Min(Vector3.Max(point, min), max);
    }

    public partial struct Rect
    {
        private float _x;
        private float _y;
        private float _width;
        private float _height;

        public Rect(float x, float y, float width, float height)
        {
            _x = x;
            _y = y;
            _width = width;
            _height = height;
        }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public Vector2 min => new Vector2(_x, _y);
        public Vector2 size => new Vector2(_width, _height);
    }

    public partial struct Plane
    {
        private Vector3 _normal;
        private float _distance;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            _normal = inNormal.normalized;
            _distance = -Vector3.Dot(_normal, inPoint);
        }

        public Vector3 normal => _normal;
        public float distance => _distance;

        public float GetDistanceToPoint(Vector3 point) => Vector3.Dot(_normal, point) + _distance;
    }

    public static class GeometryUtility
    {
        // Fills planes with the camera's view volume: left, right, bottom, top, near, far; normals point inwards.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            // The planes are built only from the transform, fieldOfView or orthographicSize,
            // aspect and the clip distances, so a custom projection on the camera is not seen.
            // Unity builds the planes from the camera's projection and view matrices. The array
            // length is not checked: a longer array has only its first six slots written, and a
            // shorter one fails with IndexOutOfRangeException. Unity throws ArgumentException
            // unless the length is exactly six.
            Transform t = camera.transform;
            Vector3 p = t.position;
            Quaternion q = t.rotation;
            Vector3 right = q * Vector3.right;
            Vector3 up = q * Vector3.up;
            Vector3 forward = q * Vector3.forward;
            float aspect = camera.aspect;
            if (camera.orthographic)
            {
                float halfH = camera.orthographicSize;
                float halfW = halfH * aspect;
                planes[0] = new Plane(right, p - right * halfW);
                planes[1] = new Plane(-right, p + right * halfW);
                planes[2] = new Plane(up, p - up * halfH);
                planes[3] = new Plane(-up, p + up * halfH);
            }
            else
            {
                float v = camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
                float h = (float)Math.Atan(Math.Tan(v) * aspect);
                float cv = (float)Math.Cos(v), sv = (float)Math.Sin(v);
                float ch = (float)Math.Cos(h), sh = (float)Math.Sin(h);
                planes[0] = new Plane(right * ch + forward * sh, p);
                planes[1] = new Plane(-right * ch + forward * sh, p);
                planes[2] = new Plane(up * cv + forward * sv, p);
                planes[3] = new Plane(-up * cv + forward * sv, p);
            }
            planes[4] = new Plane(forward, p + forward * camera.nearClipPlane);
            planes[5] = new Plane(-forward, p + forward * camera.farClipPlane);
        }
    }
}
