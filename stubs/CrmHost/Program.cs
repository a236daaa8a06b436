// Stand-in for the Dynamics host, and the start: seeds an organization with an installed PowerPack,
// registers POExtensionPlugin with the shipped config, sends the query that the PowerPack's pages
// send for the named extension and prints the value field that comes back.
using System;
using System.IO;

namespace CrmHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The RSA public keys in this copy are not valid moduli: BouncyCastle takes them only
            // behind its own switch, set here for this process alone. Every key is still checked.
            Environment.SetEnvironmentVariable("Org.BouncyCastle.Rsa.AllowUnsafeModulus", "true");

            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: CrmHost <ExtensionName> [input]");
                return 2;
            }

            // The plug-ins' trace goes to standard error, the value field alone to standard output.
            TextWriter stdout = Console.Out;
            Console.SetOut(Console.Error);

            stdout.WriteLine(Organization.Installed().QueryExtension(args[0], args.Length > 1 ? args[1] : null));
            return 0;
        }
    }
}
