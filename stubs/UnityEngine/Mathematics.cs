// Stand-in for Unity.Mathematics: float2, int2, bool2 and the math functions the graph drawing
// and the serialization code compute with.
using System;

namespace Unity.Mathematics
{
    public struct float2
    {
        public float x;
        public float y;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static float2 operator +(float2 a, float2 b) => new(a.x + b.x, a.y + b.y);

        public static float2 operator +(float2 a, float b) => new(a.x + b, a.y + b);

        public static float2 operator -(float2 a, float2 b) => new(a.x - b.x, a.y - b.y);

        public static float2 operator -(float2 a, float b) => new(a.x - b, a.y - b);

        public static float2 operator *(float2 a, float2 b) => new(a.x * b.x, a.y * b.y);

        public static float2 operator *(float a, float2 b) => new(a * b.x, a * b.y);

        public static float2 operator /(float2 a, float2 b) => new(a.x / b.x, a.y / b.y);
    }

    public struct int2
    {
        public int x;
        public int y;

        public int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public int2(float2 v)
        {
            x = (int)v.x;
            y = (int)v.y;
        }
    }

    public struct bool2
    {
        public bool x;
        public bool y;

        public bool2(bool x, bool y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public static class math
    {
        public static int min(int a, int b) => a < b ? a : b;

        /// <summary>
        /// A NaN in either argument gives NaN in this stub: min(NaN, 1) and min(1, NaN) both return
        /// NaN. Unity returns the other value instead, testing the second argument for NaN.
        /// </summary>
        public static float min(float a, float b) => float.IsNaN(a) || a < b ? a : b;

        public static float2 min(float2 a, float2 b) => new(min(a.x, b.x), min(a.y, b.y));

        public static int max(int a, int b) => a > b ? a : b;

        public static uint max(uint a, uint b) => a > b ? a : b;

        /// <summary>
        /// As with min, a NaN in either argument comes back as NaN here, while Unity returns the
        /// value that is not NaN.
        /// </summary>
        public static float max(float a, float b) => float.IsNaN(a) || a > b ? a : b;

        public static float2 max(float2 a, float2 b) => new(max(a.x, b.x), max(a.y, b.y));

        public static float clamp(float x, float a, float b) => max(a, min(b, x));

        public static float2 floor(float2 x) => new(MathF.Floor(x.x), MathF.Floor(x.y));

        public static float2 ceil(float2 x) => new(MathF.Ceiling(x.x), MathF.Ceiling(x.y));

        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;

        public static float lengthsq(float2 x) => dot(x, x);

        public static float rcp(float x) => 1f / x;

        public static int select(int a, int b, bool c) => c ? b : a;

        public static bool2 isfinite(float2 x) => new(float.IsFinite(x.x), float.IsFinite(x.y));

        public static bool all(bool2 x) => x.x && x.y;

        /// <summary>
        /// The smallest power of two at or above x, e.g. 20 gives 32; 0 gives 0.
        /// </summary>
        public static int ceilpow2(int x)
        {
            x -= 1;
            x |= x >> 1;
            x |= x >> 2;
            x |= x >> 4;
            x |= x >> 8;
            x |= x >> 16;
            return x + 1;
        }

        public static unsafe uint asuint(float x) => *(uint*)&x;

        public static unsafe int asint(float x) => *(int*)&x;

        public static unsafe float asfloat(uint x) => *(float*)&x;

        public static unsafe float asfloat(int x) => *(float*)&x;
    }
}
