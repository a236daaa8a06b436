using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.Configuration
{
    /// <summary>
    /// The cleanup extension of the PowerPack: its plug-in assemblies and web resources are named in the
    /// Params "PluginAssemblies" and "WebResources" of its config, each a ';'-separated list.
    /// </summary>
    [DataContract]
    public class PowerPackCleanupExtension : CleanupExtensionBase
    {
        public PowerPackCleanupExtension(Dictionary<string, string> dctParams)
            : base(GetNames(dctParams, "PluginAssemblies"), GetNames(dctParams, "WebResources"))
        {
        }

        protected static string[] GetNames(Dictionary<string, string> dctParams, string strParam)
        {
            return dctParams[strParam].Split(';').Select(strName => strName.Trim()).ToArray();
        }
    }
}
