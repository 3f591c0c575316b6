// Stand-in for the outside library OcCommon (randoms and enumerable helpers): a Mersenne Twister
// (MT19937), an xorshift128 generator and a Fisher-Yates shuffle.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OcCommon
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T> source) => source ?? Enumerable.Empty<T>();
    }
}

namespace OcCommon.Randoms
{
    public abstract class RandomBase
    {
        protected abstract uint NextUInt32();

        /// <summary>A value in [0, max); 0 when max is 0 or less.</summary>
        public int Next(int max) => max <= 0 ? 0 : (int)(((ulong)NextUInt32() * (uint)max) >> 32);
    }

    public class MersenneTwisterRandom : RandomBase
    {
        const int N = 624, M = 397;
        readonly uint[] _mt = new uint[N];
        int _index = N;

        public MersenneTwisterRandom(uint seed)
        {
            _mt[0] = seed;
            for (int i = 1; i < N; i++)
            {
                _mt[i] = 1812433253u * (_mt[i - 1] ^ (_mt[i - 1] >> 30)) + (uint)i;
            }
        }

        protected override uint NextUInt32()
        {
            if (_index >= N)
            {
                for (int i = 0; i < N; i++)
                {
                    var y = (_mt[i] & 0x80000000u) | (_mt[(i + 1) % N] & 0x7fffffffu);
                    _mt[i] = _mt[(i + M) % N] ^ (y >> 1) ^ ((y & 1u) == 0 ? 0u : 0x9908b0dfu);
                }
                _index = 0;
            }

            var x = _mt[_index++];
            x ^= x >> 11;
            x ^= (x << 7) & 0x9d2c5680u;
            x ^= (x << 15) & 0xefc60000u;
            x ^= x >> 18;
            return x;
        }
    }

    public class XorshiftRandom : RandomBase
    {
        uint _x, _y = 362436069, _z = 521288629, _w = 88675123;

        /// <summary>Seeded from a new GUID, so each instance draws its own sequence.</summary>
        public XorshiftRandom()
        {
            _x = (uint)Guid.NewGuid().GetHashCode() | 1u;
        }

        protected override uint NextUInt32()
        {
            var t = _x ^ (_x << 11);
            _x = _y;
            _y = _z;
            _z = _w;
            _w = _w ^ (_w >> 19) ^ t ^ (t >> 8);
            return _w;
        }
    }

    public static class ShuffleExtensions
    {
        public static T[] InplaceShuffle<T>(this T[] array, RandomBase random)
        {
            array.Shuffle(random);
            return array;
        }

        /// <summary>Fisher-Yates, in place.</summary>
        public static void Shuffle<T>(this T[] array, RandomBase random)
        {
            for (int i = array.Length - 1; i > 0; i--)
            {
                var j = random.Next(i + 1);
                (array[i], array[j]) = (array[j], array[i]);
            }
        }
    }
}
