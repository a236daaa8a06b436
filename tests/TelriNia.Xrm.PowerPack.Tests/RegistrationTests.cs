using System;
using System.Xml;
using CrmHost;
using TelriNia.Xrm.Common;
using Xunit;

namespace TelriNia.Xrm.PowerPack.Tests
{
    /// <summary>
    /// Starts the registration service stand-in on the port that the shipped config's BasicRegisterEp names.
    /// </summary>
    public class RegisterServiceFixture : IDisposable
    {
        private readonly IDisposable m_app;

        public RegisterServiceFixture()
        {
            var xDoc = new XmlDocument();
            xDoc.LoadXml(Organization.ConfigFile("POExtensionPlugin.xml"));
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
            return POExtension.ReportError(strWhen + ", an error occurred: " + RegisterService.Program.RefusedCode);
        }

        [Fact]
        public void RetrieveAndUnsubscribeReachTheServiceAndReportItsRefusal()
        {
            Organization org = Organization.Installed();
            Assert.Equal(Refusal("When retrieving pricing plans"), org.QueryExtension("Registration", "Action=Retrieve"));
            Assert.Equal(Refusal("When Unsubscribing"), org.QueryExtension("Registration", "Action=Unsubscribe"));
        }

        [Fact]
        public void BadInputFailsBeforeAnyCall()
        {
            Organization org = Organization.Installed();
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
            org.RegisterExtensionPlugin(strConfig.Replace("<Param Name=\"FeatureCode\">", "<Param Name=\"Unused\">"));
            Assert.Equal(POExtension.ReportError("When reading the feature code value, an error occurred: No Value Found"),
                         org.QueryExtension("Registration", "Action=Retrieve"));

            org = new Organization();
            org.SeedInstalledPowerPack();
            org.RegisterExtensionPlugin(strConfig.Replace("<Param Name=\"NameField\">", "<Param Name=\"Unused\">"));
            Assert.Equal(POExtension.ReportError("The entity parameters were not set. Please contact support for a new EXE when this error occurs"),
                         org.QueryExtension("Registration", "Action=GetLicenseKeyStatus"));
        }
    }
}
