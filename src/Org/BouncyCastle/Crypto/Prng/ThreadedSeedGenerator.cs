using System;
using System.Threading;

namespace Org.BouncyCastle.Crypto.Prng
{
	/**
	 * Generate seed material using a threaded timing loop.
	 * <p>
	 * A thread increments a counter as fast as it can within a loop.
	 * </p>
	 */
	public class ThreadedSeedGenerator
	{
		/**
		 * Generate seed bytes.  Set fast to false for best quality.
		 * <p>
		 * If fast is set to true, one counter sample is taken per byte; otherwise
		 * eight samples are taken per byte, one bit each.
		 * </p>
		 * @param numBytes the number of bytes to generate
		 * @param fast true if fast mode should be used
		 */
		public byte[] GenerateSeed(int numBytes, bool fast)
		{
            SeedGenerator gen = new SeedGenerator();
            return gen.generateSeed(numBytes, fast);
		}
        private class SeedGenerator
        {
            private volatile int counter;
            private volatile bool stop;
            public SeedGenerator()
            {
            }
            private static ManualResetEvent resetEvent = new ManualResetEvent( false);
            private void Run(object notused)
            {
                while (stop == false)
                    counter++;
            }
            public byte[] generateSeed(int numBytes, bool fast)
            {
                counter = 0;
                stop = false;
                byte[] result = new byte[numBytes];

                int last = 0;
                // Slow mode takes one sample per bit, so 4 bytes need 32 samples.
                int end = fast ? numBytes : numBytes * 8;
                try
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(Run));
                    resetEvent.Set();
                    for (int i = 0; i < end; i++)
                    {
                        // Spin until the worker has moved the counter, so no two samples share the
                        // same counter value.
                        while (counter == last)
                        {
                            // Give the thread a chance to run
                            try
                            {
                                resetEvent.WaitOne(1);
                            }
                            catch( Exception)
                            {
                                // empty try catch in case waiting isn't supported
                            }
                        }
                        last = counter;

                        if (fast)
                        {
                            // Only the low 8 bits of the counter are kept.
                            result[i] = (byte)last;
                        }
                        else
                        {
                            int bytepos = i / 8;
                            // The lowest counter bit is shifted in; samples 0 to 7 fill result[0],
                            // samples 8 to 15 fill result[1].
                            result[bytepos] = (byte)((result[bytepos] << 1) | (last & 1));
                        }
                    }
                }
                finally
                {
                    // The finally block stops the worker even when sampling throws; stop is
                    // volatile so the worker's loop sees the change.
                    resetEvent.Reset();
                    stop = true;
                }

                return result;
            }
        }
    }
}
