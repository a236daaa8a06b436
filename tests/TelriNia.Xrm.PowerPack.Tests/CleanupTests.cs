using System;
using System.Linq;
using CrmHost;
using Microsoft.Xrm.Sdk;
using TelriNia.Xrm.Common.SolutionCleanup;
using TelriNia.Xrm.PowerPack.Configuration;
using Xunit;

namespace TelriNia.Xrm.PowerPack.Tests
{
    public class CleanupTests
    {
        private const string Exist = "{\"AnyExist\":true,\"ErrorMessage\":null,\"Success\":true}";
        private const string NoneExist = "{\"AnyExist\":false,\"ErrorMessage\":null,\"Success\":true}";

        private static int Count(Organization org, string strEntityName)
        {
            return org.Context.CreateQuery(strEntityName).Count();
        }

        [Fact]
        public void ClearOptionDeletesTheStepImagesTheAssemblyAndTheWebResource()
        {
            Organization org = Organization.Installed();
            Assert.Equal(Exist, org.QueryExtension("Cleanup", null));
            Assert.Equal(1, Count(org, "sdkmessageprocessingstepimage"));

            // The answer to the clear option still reports what was found before deleting.
            Assert.Equal(Exist, org.QueryExtension("Cleanup", ConfigurationOptionsManager.ClearOption));

            Assert.Equal(NoneExist, org.QueryExtension("Cleanup", null));
            Assert.Equal(0, Count(org, "sdkmessageprocessingstepimage"));
            Assert.Equal(0, Count(org, "pluginassembly"));
            Assert.Equal(0, Count(org, "webresource"));
        }

        private static void RunValidator(Organization org, string strConfig)
        {
            org.Run(new SolutionComponentValidator(strConfig, null), org.PluginContext("Delete", "solution", 10));
        }

        [Fact]
        public void ValidatorBlocksWhileComponentsExist()
        {
            Organization org = Organization.Installed();
            string strConfig = Organization.ConfigFile("SolutionComponentValidator.xml");

            var ex = Assert.Throws<InvalidPluginExecutionException>(() => RunValidator(org, strConfig));
            Assert.Equal(new ComponentValidator(null, null, null, null, null).GetErrorMessage("TelriNia PowerPack"), ex.Message);

            org.QueryExtension("Cleanup", ConfigurationOptionsManager.ClearOption);
            RunValidator(org, strConfig);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<SolutionComponentValidator><PowerPackName>")]
        public void ValidatorWithoutAWellFormedConfigIsNotRegistered(string strConfig)
        {
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => RunValidator(Organization.Installed(), strConfig));
            Assert.Contains("registration is not complete", ex.Message);
        }
    }
}
