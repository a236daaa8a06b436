/*
 * Gives, as constants, the logical names of the plug-in assembly, step, step image, plug-in type
 * and web resource tables, along with a few of their column names and two alias strings.
 */
namespace TelriNia.Xrm.PowerPack.Configuration
{
    /// <summary>
    /// Dynamics logical names of the solution components that the cleanup finds and deletes.
    /// </summary>
    public static class CrmSchema
    {
        public const string PluginAssemblyEntityName = "pluginassembly";
        public const string SdkMessageProcessingStepEntityName = "sdkmessageprocessingstep";
        public const string SdkMessageProcessingStepImageEntityName = "sdkmessageprocessingstepimage";
        public const string PluginTypeEntityName = "plugintype";

        public static class PluginAssembly
        {
            public const string Id = "pluginassemblyid";
            /// <summary>
            /// The assembly's name column, which the seeded organization fills with the PowerPack
            /// assembly's name.
            /// </summary>
            public const string Name = "name";
        }

        public static class Webresource
        {
            public const string EntityLogicalName = "webresource";
        }

        public static class SdkMessageProcessingStep
        {
            public const string Id = "sdkmessageprocessingstepid";
            public const string _Alias = "step";
        }

        public static class SdkMessageProcessingStepImage
        {
            public const string PrimaryKeyAttribute = "sdkmessageprocessingstepimageid";
            public const string _Alias = "stepimage";
        }
    }
}
