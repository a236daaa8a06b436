/*
 * Tests the "SupportForm" extension's JSON answer. Organization, user, user-count, feature,
 * PowerPack and URL fields are filled from the installed organization and from the Params of the
 * shipped config. When a required Param is missing, the answer reports Success false with the
 * exception text, yet still carries the organization and user fields that were filled before the
 * failing step.
 */
using System.Text.Json;
using CrmHost;
using Xunit;

namespace TelriNia.Xrm.PowerPack.Tests
{
    public class SupportFormTests
    {
        [Fact]
        public void SupportFormCarriesEveryFieldFromItsSource()
        {
            Organization org = Organization.Installed();
            // The extension answer is parsed as JSON, so each field is checked by name and type.
            JsonElement json = JsonDocument.Parse(org.QueryExtension("SupportForm", null)).RootElement;

            Assert.True(json.GetProperty("Success").GetBoolean());
            Assert.Equal(org.OrganizationId, json.GetProperty("OrgId").GetGuid());
            Assert.Equal("telrinia", json.GetProperty("OrgName").GetString());
            // These values come from the installed organization's seed: its version, two active
            // users and the calling user's names and email address.
            Assert.Equal("9.2.24011.216", json.GetProperty("OrgVersion").GetString());
            Assert.Equal(2, json.GetProperty("UserCount").GetInt32());
            Assert.Equal(org.UserId, json.GetProperty("UserId").GetGuid());
            Assert.Equal("Dana", json.GetProperty("UserFirstName").GetString());
            Assert.Equal("Reyes", json.GetProperty("UserLastName").GetString());
            Assert.Equal("dana.reyes@telrinia.example", json.GetProperty("UserEmailAddress").GetString());
            // The feature code, PowerPack name and version and both URLs come from the shipped
            // config's Params.
            Assert.Equal("PowerCopyLicenseKey", json.GetProperty("FeatureCode").GetString());
            Assert.Equal("PowerCopy", json.GetProperty("PowerPackName").GetString());
            Assert.Equal("1.0.0.0", json.GetProperty("PowerPackVersion").GetString());
            Assert.Equal("https://www.vendor.example/support", json.GetProperty("SupportPageUrl").GetString());
            Assert.Equal("https://www.vendor.example/powercopy", json.GetProperty("FeaturePortalUrl").GetString());
        }

        [Fact]
        public void MissingParamFailsAfterTheOrganizationAndUserFields()
        {
            var org = new Organization();
            org.SeedInstalledPowerPack();
            // Removes the whole spURL Param element, so one of the four required Params is gone.
            org.RegisterExtensionPlugin(Organization.ConfigFile("POExtensionPlugin.xml")
                .Replace("<Param Name=\"spURL\">https://www.vendor.example/support</Param>", ""));
            JsonElement json = JsonDocument.Parse(org.QueryExtension("SupportForm", null)).RootElement;

            Assert.False(json.GetProperty("Success").GetBoolean());
            // The message starts with the exception's type name, so ErrorMessage holds the
            // exception's full string form and not only its Message.
            Assert.StartsWith("System.ArgumentException: The parameters need to have all 4 params", json.GetProperty("ErrorMessage").GetString());
            // The organization and user fields are still filled, so they are read before the
            // Params are checked.
            Assert.Equal("telrinia", json.GetProperty("OrgName").GetString());
            Assert.Equal("Dana", json.GetProperty("UserFirstName").GetString());
        }
    }
}
