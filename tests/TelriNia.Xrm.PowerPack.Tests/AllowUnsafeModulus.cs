using System;
using System.Runtime.CompilerServices;

namespace TelriNia.Xrm.PowerPack.Tests
{
    internal static class AllowUnsafeModulus
    {
        /// <summary>
        /// The RSA public keys in this copy are not valid moduli: BouncyCastle takes them only behind
        /// its own switch, set for the whole test process before the first test runs, as the host
        /// stand-in's start sets it for its own. Every key is still checked.
        /// </summary>
        [ModuleInitializer]
        internal static void Set()
        {
            Environment.SetEnvironmentVariable("Org.BouncyCastle.Rsa.AllowUnsafeModulus", "true");
        }
    }
}
