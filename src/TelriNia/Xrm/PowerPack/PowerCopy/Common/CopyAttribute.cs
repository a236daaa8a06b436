/*
 * Holds one attribute logical name from a copy definition's JSON field list.
 */
namespace TelriNia.Xrm.PowerPack.PowerCopy.Common
{
    public class CopyAttribute
    {
        #region Public Properties

        public string attributeLogicalName { get; set; }

        #endregion
    }
}
