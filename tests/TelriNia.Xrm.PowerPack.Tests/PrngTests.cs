/*
 * Tests the random generators: DigestRandomGenerator gives the same bytes for the same seed and
 * different bytes once seed material is added, ReversedWindowGenerator hands out each fixed-size
 * window of its source's bytes in reverse order, and ThreadedSeedGenerator returns exactly the
 * number of bytes asked. The extern alias takes Sha256Digest from the package referenced as
 * BouncyCastlePackage, apart from the unaliased Org.BouncyCastle namespace that the generators
 * come from.
 */
extern alias BouncyCastlePackage;

using System;
using System.Linq;
using Org.BouncyCastle.Crypto.Prng;
using Xunit;
using Sha256Digest = BouncyCastlePackage::Org.BouncyCastle.Crypto.Digests.Sha256Digest;

namespace TelriNia.Xrm.PowerPack.Tests
{
    public class PrngTests
    {
        /// <summary>
        /// Fills a new array of len bytes from the generator; each call moves the generator's state
        /// on.
        /// </summary>
        private static byte[] Draw(DigestRandomGenerator gen, int len)
        {
            var bytes = new byte[len];
            gen.NextBytes(bytes);
            return bytes;
        }

        [Fact]
        public void DigestRandomGeneratorRepeatsForTheSameSeedAndMovesOnWithMoreSeed()
        {
            var first = new DigestRandomGenerator(new Sha256Digest());
            var second = new DigestRandomGenerator(new Sha256Digest());
            first.AddSeedMaterial(42L);
            second.AddSeedMaterial(42L);

            // 50 bytes take more than one 32-byte state.
            Assert.Equal(Draw(first, 50), Draw(second, 50));

            // Seeds only the second generator with three more bytes, so their states part and the
            // next 50-byte draws differ.
            second.AddSeedMaterial(new byte[] { 1, 2, 3 });
            Assert.NotEqual(Draw(first, 50), Draw(second, 50));
        }

        [Fact]
        public void ReversedWindowGeneratorHandsEachWindowOutReversed()
        {
            var source = new DigestRandomGenerator(new Sha256Digest());
            var reference = new DigestRandomGenerator(new Sha256Digest());
            // Uses 4-byte windows. The reference draws the same two windows from an identically
            // seeded generator, so bytes a b c d e f g h must come out as d c b a h g f e.
            var reversed = new ReversedWindowGenerator(source, 4);

            byte[] expected = Draw(reference, 4).Concat(Draw(reference, 4)).ToArray();
            var actual = new byte[8];
            reversed.NextBytes(actual);

            Assert.Equal(expected.Take(4).Reverse().Concat(expected.Skip(4).Reverse()), actual);
            // A window of one byte is rejected with an ArgumentException.
            Assert.Throws<ArgumentException>(() => new ReversedWindowGenerator(source, 1));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ThreadedSeedGeneratorReturnsTheBytesAsked(bool fast)
        {
            // Both the fast and the slow mode must return exactly the five bytes asked.
            Assert.Equal(5, new ThreadedSeedGenerator().GenerateSeed(5, fast).Length);
        }
    }
}
