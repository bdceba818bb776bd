/*
 * A seeded random source in which one 64-bit state advances by a fixed step on each NextU and is
 * mixed by shift, xor and multiply rounds. Every other draw is built on NextU, so the same seed
 * and the same call order repeat the same results.
 */
using System.Collections.Generic;

namespace Rogue.Sim
{
    // A seeded random source, so a seed reproduces the same draws.
    public class Rng
    {
        ulong s;
        public Rng(ulong seed) { s = seed * 0x9E3779B97F4A7C15UL + 7146057691288625177UL; }

        public ulong NextU()
        {
            ulong x = s += 0x9E3779B97F4A7C15UL;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            return x ^ (x >> 31);
        }
        /// <summary>
        /// Keeps the top 24 bits and divides by 2^24, giving a value in [0, 1).
        /// </summary>
        public float Float() => (NextU() >> 40) / 16777216f;
        public int Range(int min, int max) => max > min ? min + (int)(NextU() % (ulong)(max - min)) : min;
        public float Range(float min, float max) => min + (max - min) * Float();
        public bool Chance(float p) => Float() < p;
        public T Pick<T>(IList<T> list) => list[Range(0, list.Count)];
        public float Sign() => Chance(0.5f) ? 1f : -1f;

        public int Weighted(IList<float> w)
        {
            float total = 0;
            foreach (var v in w) total += v;
            float r = Float() * total;
            // With weights 1 and 3 the total is 4: a roll below 1 gives 0, and any other roll
            // gives 1.
            for (int i = 0; i < w.Count; i++) { r -= w[i]; if (r < 0) return i; }
            return w.Count - 1;
        }
        public int Weighted(params float[] w) => Weighted((IList<float>)w);

        public void Shuffle<T>(IList<T> l)
        {
            for (int i = l.Count - 1; i > 0; i--)
            {
                int j = Range(0, i + 1);
                (l[i], l[j]) = (l[j], l[i]);
            }
        }
    }
}
