namespace TelriNia.Xrm.PowerPack.Configuration
{
    /// <summary>
    /// Input values that the configuration extensions understand.
    /// </summary>
    public static class ConfigurationOptionsManager
    {
        /// <summary>
        /// Asks the cleanup extension to delete the components it finds.
        /// </summary>
        public const string ClearOption = "Clear";
    }
}
