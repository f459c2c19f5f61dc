/*
 * Builds one seeded permutation table at type load and evaluates 2D gradient noise from it, so the
 * same coordinates give the same value in every session.
 */
using System;

namespace ValheimSeasons
{
    // Seeded 2D Perlin noise (classic permutation form), mapped to 0..1.
    internal static class Noise
    {
        private static readonly int[] P = Build();

        private static int[] Build()
        {
            var p = new int[256];
            for (int i = 0; i < 256; i++) p[i] = i;
            var rnd = new Random(1337);
            // Fisher–Yates shuffle with seed 1337; doubling to 512 keeps P[P[xi] + yi + 1], at
            // most 511, inside the table.
            for (int i = 255; i > 0; i--) { int j = rnd.Next(i + 1); int t = p[i]; p[i] = p[j]; p[j] = t; }
            var perm = new int[512];
            for (int i = 0; i < 512; i++) perm[i] = p[i & 255];
            return perm;
        }

        private static float Fade(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);
        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        private static float Grad(int hash, float x, float y)
        {
            switch (hash & 7)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                case 3: return -x - y;
                case 4: return x;
                case 5: return -x;
                case 6: return y;
                default: return -y;
            }
        }

        // 0..1, clamped. Evaluate at coords scaled by the frequency.
        internal static float Perlin(float x, float y)
        {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            float xf = x - xi, yf = y - yi;
            // Floor handles negatives: x = -0.25 gives xi -1 and xf 0.75, then xi 255 after the
            // mask, so the lattice repeats every 256 units.
            xi &= 255; yi &= 255;
            float u = Fade(xf), v = Fade(yf);
            int aa = P[P[xi] + yi], ab = P[P[xi] + yi + 1], ba = P[P[xi + 1] + yi], bb = P[P[xi + 1] + yi + 1];
            float x1 = Lerp(Grad(aa, xf, yf), Grad(ba, xf - 1, yf), u);
            float x2 = Lerp(Grad(ab, xf, yf - 1), Grad(bb, xf - 1, yf - 1), u);
            // At integer coordinates u and v are 0, so the blend reduces to the corner term at (0,
            // 0), which is 0, and the result is 0.5.
            return UnityEngine.Mathf.Clamp01(Lerp(x1, x2, v) * 0.5f + 0.5f);
        }
    }
}
