// Stand-in for the Unity engine: Mathf, Random, Color/Color32, Rect, Bounds, Ray, Plane, curves and gradients.
using System;
using System.Globalization;
namespace UnityEngine
{
    public static class Mathf
    {
        public const float PI = MathF.PI, Infinity = float.PositiveInfinity, NegativeInfinity = float.NegativeInfinity, Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
        public static readonly float Epsilon = float.Epsilon;
        public static float Sin(float f) => MathF.Sin(f); public static float Cos(float f) => MathF.Cos(f); public static float Tan(float f) => MathF.Tan(f);
        public static float Asin(float f) => MathF.Asin(f); public static float Acos(float f) => MathF.Acos(f); public static float Atan(float f) => MathF.Atan(f); public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Sqrt(float f) => MathF.Sqrt(f); public static float Abs(float f) => Math.Abs(f); public static int Abs(int v) => Math.Abs(v);
        public static float Min(float a, float b) => a < b ? a : b; public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b; public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(params float[] v) { if (v.Length == 0) return 0; float m = v[0]; foreach (var f in v) if (f < m) m = f; return m; }
        public static float Max(params float[] v) { if (v.Length == 0) return 0; float m = v[0]; foreach (var f in v) if (f > m) m = f; return m; }
        public static int Min(params int[] v) { if (v.Length == 0) return 0; int m = v[0]; foreach (var f in v) if (f < m) m = f; return m; }
        public static int Max(params int[] v) { if (v.Length == 0) return 0; int m = v[0]; foreach (var f in v) if (f > m) m = f; return m; }
        public static float Pow(float f, float p) => MathF.Pow(f, p); public static float Exp(float p) => MathF.Exp(p);
        public static float Log(float f, float p) => MathF.Log(f, p); public static float Log(float f) => MathF.Log(f); public static float Log10(float f) => MathF.Log10(f);
        public static float Ceil(float f) => MathF.Ceiling(f); public static float Floor(float f) => MathF.Floor(f); public static float Round(float f) => MathF.Round(f, MidpointRounding.ToEven);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f); public static int FloorToInt(float f) => (int)MathF.Floor(f); public static int RoundToInt(float f) => (int)MathF.Round(f, MidpointRounding.ToEven);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float LerpAngle(float a, float b, float t) { float d = Repeat(b - a, 360); if (d > 180) d -= 360; return a + d * Clamp01(t); }
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
        public static float MoveTowards(float c, float t, float d) => Math.Abs(t - c) <= d ? t : c + Sign(t - c) * d;
        public static float MoveTowardsAngle(float c, float t, float d) { float dd = DeltaAngle(c, t); if (-d < dd && dd < d) return t; return MoveTowards(c, c + dd, d); }
        public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2f * t * t * t + 3f * t * t; return to * t + from * (1f - t); }
        public static float Repeat(float t, float len) => Clamp(t - MathF.Floor(t / len) * len, 0f, len);
        public static float PingPong(float t, float len) { t = Repeat(t, len * 2f); return len - Math.Abs(t - len); }
        public static float DeltaAngle(float c, float t) { float d = Repeat(t - c, 360f); if (d > 180f) d -= 360f; return d; }
        public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
        public static bool IsPowerOfTwo(int v) => v > 0 && (v & (v - 1)) == 0;
        public static int NextPowerOfTwo(int v) { int p = 1; while (p < v) p <<= 1; return p; }
        public static float SmoothDamp(float c, float t, ref float v, float st, float ms = float.PositiveInfinity, float dt = -1)
        {
            if (dt < 0) dt = Time.deltaTime;
            st = Math.Max(0.0001f, st); float omega = 2f / st, x = omega * dt, exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = c - t, orig = t, maxC = ms * st; change = Clamp(change, -maxC, maxC); t = c - change;
            float temp = (v + omega * change) * dt; v = (v - omega * temp) * exp; float o = t + (change + temp) * exp;
            if (orig - c > 0f == o > orig) { o = orig; v = dt > 0 ? (o - orig) / dt : 0; }
            return o;
        }
        public static float SmoothDampAngle(float c, float t, ref float v, float st, float ms = float.PositiveInfinity, float dt = -1) { t = c + DeltaAngle(c, t); return SmoothDamp(c, t, ref v, st, ms, dt); }
        static readonly int[] perm = BuildPerm();
        static int[] BuildPerm() { var r = new System.Random(1337); var p = new int[512]; for (int i = 0; i < 256; i++) p[i] = i; for (int i = 255; i > 0; i--) { int j = r.Next(i + 1); (p[i], p[j]) = (p[j], p[i]); } for (int i = 0; i < 256; i++) p[256 + i] = p[i]; return p; }
        static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
        static float Grad(int h, float x, float y) { switch (h & 7) { case 0: return x + y; case 1: return -x + y; case 2: return x - y; case 3: return -x - y; case 4: return x; case 5: return -x; case 6: return y; default: return -y; } }
        /// <summary>
        /// Samples come from a gradient-noise table that a seeded System.Random shuffles, and they
        /// are clamped to 0..1, so values need not match Unity's PerlinNoise at the same
        /// coordinates.
        /// </summary>
        public static float PerlinNoise(float x, float y)
        {
            int xi = (int)MathF.Floor(x) & 255, yi = (int)MathF.Floor(y) & 255; float xf = x - MathF.Floor(x), yf = y - MathF.Floor(y), u = Fade(xf), v = Fade(yf);
            int aa = perm[perm[xi] + yi], ab = perm[perm[xi] + yi + 1], ba = perm[perm[xi + 1] + yi], bb = perm[perm[xi + 1] + yi + 1];
            float n = LerpUnclamped(LerpUnclamped(Grad(aa, xf, yf), Grad(ba, xf - 1, yf), u), LerpUnclamped(Grad(ab, xf, yf - 1), Grad(bb, xf - 1, yf - 1), u), v);
            return Clamp01((n + 1f) * 0.5f);
        }
        /// <summary>
        /// Both conversions use a plain 2.2 power, unlike Unity, which applies the sRGB transfer
        /// curve, so the results differ slightly from Unity's.
        /// </summary>
        public static float GammaToLinearSpace(float v) => MathF.Pow(v, 2.2f); public static float LinearToGammaSpace(float v) => MathF.Pow(v, 1f / 2.2f);
    }

    public static class Random
    {
        static System.Random rng = new System.Random();
        /// <summary>
        /// The seed builds a System.Random, so the same seed gives a different sequence than in
        /// Unity, whose generator is not System.Random.
        /// </summary>
        public static void InitState(int seed) { rng = new System.Random(seed); }
        /// <summary>
        /// This draws from NextDouble, whose range excludes 1, whereas Unity documents value and
        /// the float Range as inclusive at both ends.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static float Range(float min, float max) => min + (float)rng.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
        public static Vector2 insideUnitCircle { get { float a = value * 2 * MathF.PI, r = MathF.Sqrt(value); return new Vector2(MathF.Cos(a) * r, MathF.Sin(a) * r); } }
        public static Vector3 onUnitSphere { get { float z = Range(-1f, 1f), a = value * 2 * MathF.PI, r = MathF.Sqrt(1 - z * z); return new Vector3(r * MathF.Cos(a), r * MathF.Sin(a), z); } }
        public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);
        public static Quaternion rotation { get { float u1 = value, u2 = value * 2 * MathF.PI, u3 = value * 2 * MathF.PI, a = MathF.Sqrt(1 - u1), b = MathF.Sqrt(u1); return new Quaternion(a * MathF.Sin(u2), a * MathF.Cos(u2), b * MathF.Sin(u3), b * MathF.Cos(u3)); } }
        public static Color ColorHSV() => Color.HSVToRGB(value, value, value);
    }

    [Serializable] public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color red => new Color(1, 0, 0); public static Color green => new Color(0, 1, 0); public static Color blue => new Color(0, 0, 1);
        public static Color white => new Color(1, 1, 1); public static Color black => new Color(0, 0, 0); public static Color yellow => new Color(1, 0.92156863f, 0.015686275f);
        public static Color cyan => new Color(0, 1, 1); public static Color magenta => new Color(1, 0, 1); public static Color gray => new Color(0.5f, 0.5f, 0.5f); public static Color grey => gray;
        public static Color clear => new Color(0, 0, 0, 0);
        public float maxColorComponent => Math.Max(Math.Max(r, g), b);
        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;
        public float this[int i] { get => i switch { 0 => r, 1 => g, 2 => b, 3 => a, _ => throw new IndexOutOfRangeException() }; set { switch (i) { case 0: r = value; break; case 1: g = value; break; case 2: b = value; break; case 3: a = value; break; default: throw new IndexOutOfRangeException(); } } }
        public static Color Lerp(Color x, Color y, float t) { t = Mathf.Clamp01(t); return LerpUnclamped(x, y, t); }
        public static Color LerpUnclamped(Color x, Color y, float t) => new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        public static Color operator +(Color x, Color y) => new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static Color operator -(Color x, Color y) => new Color(x.r - y.r, x.g - y.g, x.b - y.b, x.a - y.a);
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color operator *(Color x, float d) => new Color(x.r * d, x.g * d, x.b * d, x.a * d);
        public static Color operator *(float d, Color x) => x * d;
        public static Color operator /(Color x, float d) => new Color(x.r / d, x.g / d, x.b / d, x.a / d);
        public static bool operator ==(Color x, Color y) => (Vector4)x == (Vector4)y;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
        public Color linear => new Color(Mathf.GammaToLinearSpace(r), Mathf.GammaToLinearSpace(g), Mathf.GammaToLinearSpace(b), a);
        public Color gamma => new Color(Mathf.LinearToGammaSpace(r), Mathf.LinearToGammaSpace(g), Mathf.LinearToGammaSpace(b), a);
        public static void RGBToHSV(Color c, out float h, out float s, out float v)
        {
            float max = c.maxColorComponent, min = Math.Min(Math.Min(c.r, c.g), c.b), d = max - min; v = max; s = max > 0 ? d / max : 0; h = 0;
            if (d > 0) { if (max == c.r) h = (c.g - c.b) / d + (c.g < c.b ? 6 : 0); else if (max == c.g) h = (c.b - c.r) / d + 2; else h = (c.r - c.g) / d + 4; h /= 6; }
        }
        public static Color HSVToRGB(float h, float s, float v)
        {
            h = Mathf.Repeat(h, 1f) * 6; int i = (int)MathF.Floor(h) % 6; float f = h - MathF.Floor(h), p = v * (1 - s), q = v * (1 - f * s), t = v * (1 - (1 - f) * s);
            return i switch { 0 => new Color(v, t, p), 1 => new Color(q, v, p), 2 => new Color(p, v, t), 3 => new Color(p, q, v), 4 => new Color(t, p, v), _ => new Color(v, p, q) };
        }
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    [Serializable] public struct Color32 : IEquatable<Color32>
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        static byte B(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
        public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        public static Color32 Lerp(Color32 x, Color32 y, float t) { t = Mathf.Clamp01(t); return new Color32((byte)(x.r + (y.r - x.r) * t), (byte)(x.g + (y.g - x.g) * t), (byte)(x.b + (y.b - x.b) * t), (byte)(x.a + (y.a - x.a) * t)); }
        public bool Equals(Color32 o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color32 c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    [Serializable] public struct Rect : IEquatable<Rect>
    {
        float m_XMin, m_YMin, m_Width, m_Height;
        public Rect(float x, float y, float width, float height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public static Rect zero => default;
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public float x { get => m_XMin; set => m_XMin = value; } public float y { get => m_YMin; set => m_YMin = value; }
        public float width { get => m_Width; set => m_Width = value; } public float height { get => m_Height; set => m_Height = value; }
        public Vector2 position { get => new Vector2(m_XMin, m_YMin); set { m_XMin = value.x; m_YMin = value.y; } }
        public Vector2 size { get => new Vector2(m_Width, m_Height); set { m_Width = value.x; m_Height = value.y; } }
        public Vector2 center { get => new Vector2(m_XMin + m_Width / 2, m_YMin + m_Height / 2); set { m_XMin = value.x - m_Width / 2; m_YMin = value.y - m_Height / 2; } }
        public Vector2 min { get => new Vector2(xMin, yMin); set { xMin = value.x; yMin = value.y; } }
        public Vector2 max { get => new Vector2(xMax, yMax); set { xMax = value.x; yMax = value.y; } }
        public float xMin { get => Math.Min(m_XMin, m_XMin + m_Width); set { float ox = xMax; m_XMin = value; m_Width = ox - m_XMin; } }
        public float yMin { get => Math.Min(m_YMin, m_YMin + m_Height); set { float oy = yMax; m_YMin = value; m_Height = oy - m_YMin; } }
        public float xMax { get => Math.Max(m_XMin, m_XMin + m_Width); set => m_Width = value - m_XMin; }
        public float yMax { get => Math.Max(m_YMin, m_YMin + m_Height); set => m_Height = value - m_YMin; }
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public bool Contains(Vector3 p) => Contains((Vector2)p);
        public bool Overlaps(Rect o) => o.xMax > xMin && o.xMin < xMax && o.yMax > yMin && o.yMin < yMax;
        public void Set(float x, float y, float w, float h) { m_XMin = x; m_YMin = y; m_Width = w; m_Height = h; }
        public static bool operator ==(Rect a, Rect b) => a.Equals(b); public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public bool Equals(Rect o) => m_XMin == o.m_XMin && m_YMin == o.m_YMin && m_Width == o.m_Width && m_Height == o.m_Height;
        public override bool Equals(object o) => o is Rect r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(m_XMin, m_YMin, m_Width, m_Height);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }

    [Serializable] public struct Bounds : IEquatable<Bounds>
    {
        Vector3 m_Center, m_Extents;
        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 extents { get => m_Extents; set => m_Extents = value; }
        public Vector3 size { get => m_Extents * 2f; set => m_Extents = value * 0.5f; }
        public Vector3 min { get => m_Center - m_Extents; set => SetMinMax(value, max); }
        public Vector3 max { get => m_Center + m_Extents; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 mn, Vector3 mx) { m_Extents = (mx - mn) * 0.5f; m_Center = mn + m_Extents; }
        public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
        public void Encapsulate(Bounds b) { Encapsulate(b.center - b.extents); Encapsulate(b.center + b.extents); }
        public void Expand(float amount) { m_Extents += new Vector3(amount, amount, amount) * 0.5f; }
        public void Expand(Vector3 amount) { m_Extents += amount * 0.5f; }
        public bool Contains(Vector3 p) { var a = min; var b = max; return p.x >= a.x && p.y >= a.y && p.z >= a.z && p.x <= b.x && p.y <= b.y && p.z <= b.z; }
        public bool Intersects(Bounds o) { var a = min; var b = max; var c = o.min; var d = o.max; return a.x <= d.x && b.x >= c.x && a.y <= d.y && b.y >= c.y && a.z <= d.z && b.z >= c.z; }
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Min(Vector3.Max(p, min), max);
        public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
        public bool IntersectRay(Ray ray) => IntersectRay(ray, out _);
        public bool IntersectRay(Ray ray, out float distance)
        {
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; var mn = min; var mx = max; distance = 0;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i];
                if (Math.Abs(d) < 1e-12f) { if (o < mn[i] || o > mx[i]) return false; continue; }
                float t1 = (mn[i] - o) / d, t2 = (mx[i] - o) / d; if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2); if (tmin > tmax) return false;
            }
            if (tmax < 0) return false; distance = tmin < 0 ? 0 : tmin; return true;
        }
        public static bool operator ==(Bounds a, Bounds b) => a.center == b.center && a.extents == b.extents;
        public static bool operator !=(Bounds a, Bounds b) => !(a == b);
        public bool Equals(Bounds o) => m_Center.Equals(o.m_Center) && m_Extents.Equals(o.m_Extents);
        public override bool Equals(object o) => o is Bounds b && Equals(b);
        public override int GetHashCode() => HashCode.Combine(m_Center, m_Extents);
        public override string ToString() => $"Center: {m_Center}, Extents: {m_Extents}";
    }

    public struct Ray
    {
        Vector3 m_Origin, m_Direction;
        public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }
        public Vector3 origin { get => m_Origin; set => m_Origin = value; }
        public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }
        public Vector3 GetPoint(float d) => m_Origin + m_Direction * d;
        public override string ToString() => $"Origin: {m_Origin}, Dir: {m_Direction}";
    }

    public struct Plane
    {
        Vector3 m_Normal; float m_Distance;
        public Plane(Vector3 inNormal, Vector3 inPoint) { m_Normal = inNormal.normalized; m_Distance = -Vector3.Dot(m_Normal, inPoint); }
        public Plane(Vector3 inNormal, float d) { m_Normal = inNormal.normalized; m_Distance = d; }
        public Plane(Vector3 a, Vector3 b, Vector3 c) { m_Normal = Vector3.Cross(b - a, c - a).normalized; m_Distance = -Vector3.Dot(m_Normal, a); }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public float GetDistanceToPoint(Vector3 p) => Vector3.Dot(m_Normal, p) + m_Distance;
        public bool GetSide(Vector3 p) => GetDistanceToPoint(p) > 0;
        public Vector3 ClosestPointOnPlane(Vector3 p) => p - m_Normal * GetDistanceToPoint(p);
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, m_Normal), ndot = -Vector3.Dot(ray.origin, m_Normal) - m_Distance;
            if (Math.Abs(vdot) < 1e-12f) { enter = 0; return false; }
            enter = ndot / vdot; return enter > 0;
        }
    }

    [Serializable] public struct Keyframe
    {
        public float time, value, inTangent, outTangent, inWeight, outWeight;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = inWeight = outWeight = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; inWeight = outWeight = 0; }
    }

    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8, Clamp = 1 }

    [Serializable] public class AnimationCurve
    {
        Keyframe[] m_Keys;
        public AnimationCurve(params Keyframe[] keys) { m_Keys = (Keyframe[])(keys ?? new Keyframe[0]).Clone(); Array.Sort(m_Keys, (p, q) => p.time.CompareTo(q.time)); }
        public AnimationCurve() : this(new Keyframe[0]) { }
        public Keyframe[] keys { get => (Keyframe[])m_Keys.Clone(); set { m_Keys = (Keyframe[])value.Clone(); Array.Sort(m_Keys, (p, q) => p.time.CompareTo(q.time)); } }
        public int length => m_Keys.Length;
        public Keyframe this[int i] => m_Keys[i];
        /// <summary>
        /// Both wrap modes are stored, but Evaluate never reads them. Times outside the keys
        /// therefore always clamp to the end values, unlike Unity, which loops or ping-pongs when
        /// those modes are set.
        /// </summary>
        public WrapMode preWrapMode { get; set; } public WrapMode postWrapMode { get; set; }
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        /// <summary>
        /// A key at a time that already has a key is added as another key, unlike Unity, which
        /// refuses it and returns -1.
        /// </summary>
        public int AddKey(Keyframe k) { var l = new System.Collections.Generic.List<Keyframe>(m_Keys) { k }; keys = l.ToArray(); return Array.IndexOf(m_Keys, k); }
        /// <summary>
        /// inWeight and outWeight are never read, so every segment is an unweighted Hermite curve,
        /// unlike Unity's handling of weighted tangents.
        /// </summary>
        public float Evaluate(float t)
        {
            int n = m_Keys.Length; if (n == 0) return 0; if (n == 1 || t <= m_Keys[0].time) return m_Keys[0].value; if (t >= m_Keys[n - 1].time) return m_Keys[n - 1].value;
            int i = 0; while (t > m_Keys[i + 1].time) i++;
            var a = m_Keys[i]; var b = m_Keys[i + 1]; float dt = b.time - a.time; if (dt <= 0) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float s = (t - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
        public static AnimationCurve Linear(float ts, float vs, float te, float ve) { if (ts == te) return new AnimationCurve(new Keyframe(ts, vs)); float t = (ve - vs) / (te - ts); return new AnimationCurve(new Keyframe(ts, vs, 0, t), new Keyframe(te, ve, t, 0)); }
        public static AnimationCurve EaseInOut(float ts, float vs, float te, float ve) => ts == te ? new AnimationCurve(new Keyframe(ts, vs)) : new AnimationCurve(new Keyframe(ts, vs, 0, 0), new Keyframe(te, ve, 0, 0));
        public static AnimationCurve Constant(float ts, float te, float v) => Linear(ts, v, te, v);
    }

    [Serializable] public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    [Serializable] public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public enum GradientMode { Blend = 0, Fixed = 1 }
    [Serializable] public class Gradient
    {
        GradientColorKey[] m_Color = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        GradientAlphaKey[] m_Alpha = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        /// <summary>
        /// These getters hand out the internal arrays, so editing a returned array changes this
        /// gradient, unlike Unity, whose getters return copies.
        /// </summary>
        public GradientColorKey[] colorKeys { get => m_Color; set => m_Color = value; }
        public GradientAlphaKey[] alphaKeys { get => m_Alpha; set => m_Alpha = value; }
        public GradientMode mode { get; set; }
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { m_Color = (GradientColorKey[])c.Clone(); m_Alpha = (GradientAlphaKey[])a.Clone(); Array.Sort(m_Color, (p, q) => p.time.CompareTo(q.time)); Array.Sort(m_Alpha, (p, q) => p.time.CompareTo(q.time)); }
        public Color Evaluate(float t)
        {
            t = Mathf.Clamp01(t); Color c = Color.white; float al = 1;
            if (m_Color.Length > 0) { c = m_Color[0].color; for (int i = 0; i < m_Color.Length; i++) { if (t <= m_Color[i].time) { c = i == 0 || mode == GradientMode.Fixed ? m_Color[i].color : Color.LerpUnclamped(m_Color[i - 1].color, m_Color[i].color, Mathf.InverseLerp(m_Color[i - 1].time, m_Color[i].time, t)); break; } c = m_Color[i].color; } }
            if (m_Alpha.Length > 0) { al = m_Alpha[0].alpha; for (int i = 0; i < m_Alpha.Length; i++) { if (t <= m_Alpha[i].time) { al = i == 0 || mode == GradientMode.Fixed ? m_Alpha[i].alpha : Mathf.Lerp(m_Alpha[i - 1].alpha, m_Alpha[i].alpha, Mathf.InverseLerp(m_Alpha[i - 1].time, m_Alpha[i].time, t)); break; } al = m_Alpha[i].alpha; } }
            c.a = al; return c;
        }
    }
}
