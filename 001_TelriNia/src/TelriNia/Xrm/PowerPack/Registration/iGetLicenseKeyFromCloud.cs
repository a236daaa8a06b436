namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Fetching the key and saving it are separate calls, so nothing is stored unless
    /// SaveLicenseKey is called.
    /// </summary>
    public interface IGetLicenseKeyFromCloud
    {
        string CloudCallGetLicenseKey();
        void SaveLicenseKey(string strKey);
    }
}
