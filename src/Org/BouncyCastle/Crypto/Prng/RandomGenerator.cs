using System;
using System.Linq;
using Org.BouncyCastle.Crypto.Prng;

namespace Org.BouncyCastle.Crypto.Prng
{
    /**
    * Takes an IDigest and use it to generate a repeatable sequence of random numbers.
    */
    public class DigestRandomGenerator
        : IRandomGenerator
    {
        // Number of digests to run with one seeding
        private const long CYCLE_COUNT = 10L;

        private long stateCounter;
        private long seedCounter;
        private IDigest digest;
        private byte[] state;
        private byte[] seed;

        /// <summary>
        /// Both buffers are sized to the digest output so DoFinal can write a whole digest into
        /// them; both counters start at 1.
        /// </summary>
        public DigestRandomGenerator(
            IDigest digest)
        {
            this.digest = digest;

            this.seed = new byte[digest.GetDigestSize()];
            this.seedCounter = 1;

            this.state = new byte[digest.GetDigestSize()];
            this.stateCounter = 1;
        }

        public void AddSeedMaterial(
            byte[] inSeed)
        {
            lock (this)
            {
                // The new material is hashed together with the current seed, so earlier seeding is
                // kept rather than replaced.
                DoAddSeedMaterial(inSeed);
                DoAddSeedMaterial(seed);
                DoDigest(seed);
            }
        }

#if NET
        public void AddSeedMaterial(
            ReadOnlySpan<byte> inSeed)
        {
            AddSeedMaterial(inSeed.ToArray());
        }
#endif

        public void AddSeedMaterial(
            long rSeed)
        {
            lock (this)
            {
                DoAddSeedMaterial(rSeed);
                DoAddSeedMaterial(seed);
                DoDigest(seed);
            }
        }

        public void NextBytes(
            byte[] bytes)
        {
            NextBytes(bytes, 0, bytes.Length);
        }

#if NET
        public void NextBytes(
            Span<byte> bytes)
        {
            byte[] buffer = new byte[bytes.Length];
            NextBytes(buffer);
            buffer.CopyTo(bytes);
        }
#endif

        public void NextBytes(
            byte[] bytes,
            int start,
            int len)
        {
            lock (this)
            {
                int stateOff = 0;

                // A fresh state is produced on every call, even when len is 0, so two calls never
                // hand out the same state block.
                GenerateState();

                int end = start + len;
                for (int i = start; i < end; ++i)
                {
                    // Refill once the state is used up; with a 20-byte digest, a 50-byte request
                    // uses three states (20 + 20 + 10).
                    if (stateOff == state.Length)
                    {
                        GenerateState();
                        stateOff = 0;
                    }
                    bytes[i] = state[stateOff++];
                }
            }
        }

        private void CycleSeed()
        {
            DoAddSeedMaterial(seed);
            DoAddSeedMaterial(seedCounter++);

            DoDigest(seed);
        }

        // if stateCounter % CYCLE_COUNT == 0 cycle the seed with current seed Counter
        private void GenerateState()
        {
            DoAddSeedMaterial(stateCounter++);

            DoAddSeedMaterial(state);
            DoAddSeedMaterial(seed);

            DoDigest(state);

            // On every tenth state the seed itself is re-digested with seedCounter mixed in.
            if ((stateCounter % CYCLE_COUNT) == 0)
            {
                CycleSeed();
            }
        }

        private void DoAddSeedMaterial(
            long rSeed)
        {
            // The eight bytes are fed low byte first; a negative value goes in as its
            // two's-complement bit pattern.
            ulong ux = (ulong)rSeed;

            for (int i = 0; i != 8; i++)
            {
                digest.Update((byte)ux);
                ux >>= 8;
            }
        }

        private void DoAddSeedMaterial(
            byte[] inSeed)
        {
            digest.BlockUpdate(inSeed, 0, inSeed.Length);
        }

        private void DoDigest(
            byte[] bytes)
        {
            digest.DoFinal(bytes, 0);
        }
    }

    /**
     * Wraps a random generator and returns its bytes in reversed order within
     * each window of a configurable size.
     * <p>
     * This is done by keeping an internal window of bytes that is filled from the
     * wrapped generator and handed out from its end to its start.
     * </p>
     */
    public class ReversedWindowGenerator
        : IRandomGenerator
    {
        private readonly IRandomGenerator generator;
        private byte[] window;
        private int windowCount;

        public ReversedWindowGenerator(IRandomGenerator generator, int windowSize)
        {
            if (generator == null)
            {
                throw new ArgumentNullException("generator");
            }
            // A window of 1 would hand bytes out unchanged, so at least 2 is required.
            if (windowSize < 2)
            {
                throw new ArgumentException("Window size must be at least 2", "windowSize");
            }

            this.generator = generator;
            this.window = new byte[windowSize];
        }

        public virtual void AddSeedMaterial(
            byte[] seed)
        {
            lock (this)
            {
                // Bytes still buffered are dropped, so output after reseeding comes only from the
                // reseeded generator.
                this.windowCount = 0;
                generator.AddSeedMaterial(seed);
            }
        }

#if NET
        public virtual void AddSeedMaterial(
            ReadOnlySpan<byte> seed)
        {
            AddSeedMaterial(seed.ToArray());
        }
#endif

        public virtual void AddSeedMaterial(
            long seed)
        {
            lock (this)
            {
                this.windowCount = 0;
                generator.AddSeedMaterial(seed);
            }
        }

        public virtual void NextBytes(
            byte[] bytes)
        {
            DoNextBytes(bytes, 0, bytes.Length);
        }

#if NET
        public virtual void NextBytes(
            Span<byte> bytes)
        {
            byte[] buffer = new byte[bytes.Length];
            NextBytes(buffer);
            buffer.CopyTo(bytes);
        }
#endif

        public virtual void NextBytes(
            byte[] bytes,
            int start,
            int len)
        {
            DoNextBytes(bytes, start, len);
        }

        private void DoNextBytes(
            byte[] bytes,
            int start,
            int len)
        {
            lock (this)
            {
                for (int i = 0; i < len; ++i)
                {
                    // The window is refilled only when empty; until then it is read from its end
                    // backwards.
                    if (windowCount < 1)
                    {
                        generator.NextBytes(window, 0, window.Length);
                        windowCount = window.Length;
                    }
                    // With a window of 4 filled with a b c d, the caller receives d c b a.
                    bytes[start + i] = window[--windowCount];
                }
            }
        }
    }
}
