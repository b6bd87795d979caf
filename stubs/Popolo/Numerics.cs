// Stand-in for Popolo.Numerics, part of the Popolo building-simulation library that no registry
// serves. The Mersenne Twister hands on to MathNet.Numerics; only the members src/ calls are here.
using MathNet.Numerics.Random;

namespace Popolo.Numerics
{
    /// <summary>
    /// Mersenne Twister random number generator
    /// </summary>
    public class MersenneTwister
    {
        private MathNet.Numerics.Random.MersenneTwister rnd;

        /// <summary>Creates the generator from a seed</summary>
        public MersenneTwister(uint seed)
        {
            // Each generator is used by one thread only, so MathNet's locking is left off.
            this.rnd = new MathNet.Numerics.Random.MersenneTwister(unchecked((int)seed), false);
        }

        /// <summary>Returns a random number over the full 32-bit range</summary>
        public uint Next()
        {
            return unchecked((uint)this.rnd.NextFullRangeInt32());
        }

        /// <summary>Returns a random number in [0, 1)</summary>
        public double NextDouble()
        {
            return this.rnd.NextDouble();
        }
    }
}
