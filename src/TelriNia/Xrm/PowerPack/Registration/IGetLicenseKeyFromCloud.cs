/*
 * Declares a contract for fetching a license key remotely and storing it.
 */
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using TelriNia.Xrm.PowerPack.PowerCopy.Common;

namespace TelriNia.Xrm.PowerPack.Registration
{
    public interface IGetLicenseKeyFromCloud
    {
        string CloudCallGetLicenseKey();
        /// <summary>
        /// Takes the key text to be persisted.
        /// </summary>
        void SaveLicenseKey(string strKey);
    }
}
