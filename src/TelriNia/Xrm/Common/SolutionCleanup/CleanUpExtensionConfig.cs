/*
 * Plain settings holder of six string properties with no logic or validation; each property stays
 * null until something assigns it.
 */
namespace TelriNia.Xrm.Common.SolutionCleanup
{
    public class CleanUpExtensionConfig
    {
        public string powerPackName { get; set; }
        public string entityName { get; set; }
        public string entityIdField { get; set; }
        public string nameField { get; set; }
        public string valueField { get; set; }
        public string cleanupExtensionMessage { get; set; }
    }
}
