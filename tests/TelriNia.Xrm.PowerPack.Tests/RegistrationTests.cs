/*
 * Tests the "Registration" extension against a local registration service that the fixture starts
 * on the port named by the shipped config's BasicRegisterEp parameter. Each action reaches the
 * service, which refuses with RegisterService.Program.RefusedCode, and the extension wraps the
 * refusal in a step-specific message through POExtension.ReportError. Further tests cover the size
 * of the encrypted user count, the rejection of a key that does not verify, and input or
 * configuration errors that fail before any call.
 */
using System;
using System.Linq;
using System.Xml;
using CrmHost;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.Registration;
using TelriNia.Xrm.PowerPack.RegistrationService;
using Xunit;

namespace TelriNia.Xrm.PowerPack.Tests
{
    /// <summary>
    /// Starts the registration service stand-in on the port that the shipped config's BasicRegisterEp names.
    /// </summary>
    public class RegisterServiceFixture : IDisposable
    {
        /// <summary>
        /// The handle returned by Program.Start; disposing it stops the service. Through
        /// IClassFixture it lives as long as all tests of RegistrationTests.
        /// </summary>
        private readonly IDisposable m_app;

        public RegisterServiceFixture()
        {
            var xDoc = new XmlDocument();
            xDoc.LoadXml(Organization.ConfigFile("POExtensionPlugin.xml"));
            // The XPath finds the Param whose Name is BasicRegisterEp; its text is parsed as a Uri
            // and only the port is used.
            m_app = RegisterService.Program.Start(new Uri(xDoc.SelectSingleNode("//Param[@Name='BasicRegisterEp']").InnerText).Port);
        }

        public void Dispose()
        {
            m_app.Dispose();
        }
    }

    public class RegistrationTests : IClassFixture<RegisterServiceFixture>
    {
        private static string Refusal(string strWhen)
        {
            // Builds the expected answer: the step description, ", an error occurred: " and the
            // service's refusal code, wrapped by ReportError.
            return POExtension.ReportError(strWhen + ", an error occurred: " + RegisterService.Program.RefusedCode);
        }

        [Fact]
        public void EveryActionReachesTheServiceAndReportsItsRefusal()
        {
            Organization org = Organization.Installed();
            // Each action is described by its own step text, so a mismatch shows which action took
            // the wrong path.
            Assert.Equal(Refusal("When retrieving pricing plans"), org.QueryExtension("Registration", "Action=Retrieve"));
            Assert.Equal(Refusal("When Unsubscribing"), org.QueryExtension("Registration", "Action=Unsubscribe"));
            Assert.Equal(Refusal("When submitting the form"), org.QueryExtension("Registration", "Action=Submit&Plan=Basic&CaptchaFriendlyCode=x7"));
            Assert.Equal(Refusal("When getting the LicenseKey from the cloud"), org.QueryExtension("Registration", "Action=GetLicenseKey"));
            // No key is stored, so the status check asks the service, which refuses.
            Assert.Equal(Refusal("When getting the LicenseKey from the cloud"), org.QueryExtension("Registration", "Action=GetLicenseKeyStatus"));
        }

        [Fact]
        public void UserCountEncryptsIntoWholeBlocks()
        {
            Organization org = Organization.Installed();
            // The org name carries a ';' and 60 padding characters, long enough that the plain
            // text needs more than one block.
            var info = new OrgFeatureInfo { FeatureCode = "PowerCopyLicenseKey", OrgId = org.OrganizationId, UniqueOrgName = "telrinia;" + new string('x', 60) };

            // The answer is base64 of the ciphertext; decoding gives the length in bytes.
            byte[] abytEncrypted = Convert.FromBase64String(UserCount.GetEncryptedCount(info, org.Service));

            // timestamp;feature code;org id;org name without its ';';2 active users, in UTF-16 at 117 bytes a block.
            string strPlain = DateTime.UtcNow.ToBinary() + ";" + info.FeatureCode + ";" + info.OrgId + ";" + info.UniqueOrgName.Replace(";", "") + ";2";
            // Rounds 2 × length up to whole 117-byte blocks of 128 bytes each: a 150-character
            // text gives 300 bytes, (300 + 116) / 117 = 3 blocks, so 384 bytes.
            Assert.Equal(128 * ((2 * strPlain.Length + 116) / 117), abytEncrypted.Length);
            // Requiring more than one block shows that the text was split into blocks.
            Assert.True(abytEncrypted.Length > 128);
        }

        [Fact]
        public void KeyThatDoesNotVerifyIsRefused()
        {
            // 8 bytes of expiry, then signature bytes that the public key does not verify.
            byte[] abytKey = BitConverter.GetBytes(DateTime.UtcNow.AddYears(1).ToBinary()).Concat(Enumerable.Range(1, 16).Select(i => (byte)i)).ToArray();
            // The key must be refused, but not by a TypeInitializationException, so the key
            // checker's static setup loads and the refusal comes from verification.
            Exception ex = Assert.ThrowsAny<Exception>(() => LicenseKeyStatus.ValidateKeyGetExpirationDate(Convert.ToBase64String(abytKey), Guid.NewGuid(), "telrinia", "PowerCopyLicenseKey"));
            Assert.IsNotType<TypeInitializationException>(ex);
        }

        [Fact]
        public void BadInputFailsBeforeAnyCall()
        {
            Organization org = Organization.Installed();
            // A Submit without Plan or without CaptchaFriendlyCode fails on the dictionary lookup,
            // and an unknown Action value fails with its own message; none of these reach the
            // service.
            Assert.Equal(POExtension.ReportError("The given key 'Plan' was not present in the dictionary."),
                         org.QueryExtension("Registration", "Action=Submit&CaptchaFriendlyCode=x7"));
            Assert.Equal(POExtension.ReportError("The given key 'CaptchaFriendlyCode' was not present in the dictionary."),
                         org.QueryExtension("Registration", "Action=Submit&Plan=Basic"));
            Assert.Equal(POExtension.ReportError("The Action parameter was not found. Please contact support for a new EXE when this error occurs."),
                         org.QueryExtension("Registration", "Action=Register"));
        }

        [Fact]
        public void MissingParamsFailBeforeAnyCall()
        {
            string strConfig = Organization.ConfigFile("POExtensionPlugin.xml");
            var org = new Organization();
            org.SeedInstalledPowerPack();
            // Renaming the FeatureCode Param hides it, so reading the feature code fails before
            // the service is called.
            org.RegisterExtensionPlugin(strConfig.Replace("<Param Name=\"FeatureCode\">", "<Param Name=\"Unused\">"));
            Assert.Equal(POExtension.ReportError("When reading the feature code value, an error occurred: No Value Found"),
                         org.QueryExtension("Registration", "Action=Retrieve"));

            org = new Organization();
            org.SeedInstalledPowerPack();
            // Hiding NameField instead leaves the entity parameters unset, which the key-status
            // action reports.
            org.RegisterExtensionPlugin(strConfig.Replace("<Param Name=\"NameField\">", "<Param Name=\"Unused\">"));
            Assert.Equal(POExtension.ReportError("The entity parameters were not set. Please contact support for a new EXE when this error occurs"),
                         org.QueryExtension("Registration", "Action=GetLicenseKeyStatus"));
        }
    }
}
