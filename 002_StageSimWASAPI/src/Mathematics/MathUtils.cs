/*
 * Thin float and int wrappers over System.Math that cast double results back to float; rounding is
 * Math.Round's default round-half-to-even, so 2.5 gives 2 and 3.5 gives 4.
 */
using System;

namespace Mathematics
{
    /// <summary>Float and int helpers in the shape the trackers call them.</summary>
    public static class MathUtils
    {
        public static float Round(float value) => (float)Math.Round(value);
        public static float Abs(float value) => Math.Abs(value);
        public static int RoundToInt(float value) => (int)Math.Round(value);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Log(float value) => (float)Math.Log(value);
        public static float Exp(float value) => (float)Math.Exp(value);
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        /// <summary>
        /// NaN fails both tests and comes back as NaN.
        /// </summary>
        public static float Saturate(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }
}
