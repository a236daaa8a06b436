/*
 * Tests the solution cleanup path. The "Cleanup" extension query reports whether the PowerPack's
 * components are still installed, and given ConfigurationOptionsManager.ClearOption it also
 * deletes them. SolutionComponentValidator, run as a solution Delete step, throws while those
 * components remain and lets the delete through once they are cleared. Each test builds its own
 * Organization through Organization.Installed() and checks the outcome by querying entity tables.
 */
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
        /// <summary>
        /// Both answers are compared as whole strings with Assert.Equal, so key order, casing and
        /// the null ErrorMessage must match the extension's JSON exactly.
        /// </summary>
        private const string Exist = "{\"AnyExist\":true,\"ErrorMessage\":null,\"Success\":true}";
        private const string NoneExist = "{\"AnyExist\":false,\"ErrorMessage\":null,\"Success\":true}";

        /// <summary>
        /// Counts every row of one logical entity through the LINQ query context; the test uses it
        /// to prove that each component table is empty.
        /// </summary>
        private static int Count(Organization org, string strEntityName)
        {
            return org.Context.CreateQuery(strEntityName).Count();
        }

        [Fact]
        public void ClearOptionDeletesTheStepImagesStepsTypesTheAssemblyAndTheWebResource()
        {
            Organization org = Organization.Installed();
            // Single throws unless the installed organization holds exactly one plugin assembly,
            // so the test relies on that seed.
            var assembly = new EntityReference("pluginassembly", org.Context.CreateQuery("pluginassembly").Single().Id);
            // Ties an extra step and plugin type to the assembly, so the clear must also remove
            // rows that were added after install.
            org.Service.Create(new Entity("sdkmessageprocessingstep") { ["name"] = "without images", ["pluginassemblyid"] = assembly });
            org.Service.Create(new Entity("plugintype") { ["name"] = "POExtensionPlugin", ["pluginassemblyid"] = assembly });
            Assert.Equal(Exist, org.QueryExtension("Cleanup", null));
            // A query without the clear option only reports, so the seeded step image is still
            // there.
            Assert.Equal(1, Count(org, "sdkmessageprocessingstepimage"));

            // The answer to the clear option still reports what was found before deleting.
            Assert.Equal(Exist, org.QueryExtension("Cleanup", ConfigurationOptionsManager.ClearOption));

            // After the clear, a plain query reports that nothing exists, and the counts that
            // follow show that every component table is empty, web resources included.
            Assert.Equal(NoneExist, org.QueryExtension("Cleanup", null));
            Assert.Equal(0, Count(org, "sdkmessageprocessingstepimage"));
            Assert.Equal(0, Count(org, "sdkmessageprocessingstep"));
            Assert.Equal(0, Count(org, "plugintype"));
            Assert.Equal(0, Count(org, "pluginassembly"));
            Assert.Equal(0, Count(org, "webresource"));
        }

        /// <summary>
        /// Runs the validator as a Delete of solution at stage 10, the pre-validation stage of the
        /// platform pipeline.
        /// </summary>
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
            // The expected text comes from a ComponentValidator built with nulls only, so it
            // depends only on the PowerPack name passed to GetErrorMessage.
            Assert.Equal(new ComponentValidator(null, null, null, null, null).GetErrorMessage("TelriNia PowerPack"), ex.Message);

            org.QueryExtension("Cleanup", ConfigurationOptionsManager.ClearOption);
            // The same config runs without throwing once the components are cleared, so the block
            // depends on the components and not on the config alone.
            RunValidator(org, strConfig);
        }

        [Fact]
        public void EachValidatorStepKeepsItsOwnConfig()
        {
            Organization org = Organization.Installed();
            string strConfig = Organization.ConfigFile("SolutionComponentValidator.xml");
            var validator = new SolutionComponentValidator(strConfig, null);
            // A second validator built from a renamed config must not change the first one, so the
            // refusal below must still carry the first name.
            new SolutionComponentValidator(strConfig.Replace("TelriNia PowerPack", "Other PowerPack"), null);

            var ex = Assert.Throws<InvalidPluginExecutionException>(() => org.Run(validator, org.PluginContext("Delete", "solution", 10)));
            Assert.StartsWith("TelriNia PowerPack cannot", ex.Message);
        }

        [Fact]
        public void ComponentsAreMatchedOnTheManagersNameField()
        {
            Organization org = Organization.Installed();
            // AllExist holds only when every listed value matches the firstname field of some
            // systemuser row; one unmatched name makes the second call false.
            Assert.True(new SolutionComponentManager("systemuser", "firstname", new[] { "Dana", "Sam" }, org.Service).AllExist());
            Assert.False(new SolutionComponentManager("systemuser", "firstname", new[] { "Dana", "Nobody" }, org.Service).AllExist());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<SolutionComponentValidator><PowerPackName>")]
        public void ValidatorWithoutAWellFormedConfigIsNotRegistered(string strConfig)
        {
            // A null config and XML that breaks off mid-element both end in the same error about
            // incomplete registration when the step runs.
            var ex = Assert.Throws<InvalidPluginExecutionException>(() => RunValidator(Organization.Installed(), strConfig));
            Assert.Contains("registration is not complete", ex.Message);
        }
    }
}
