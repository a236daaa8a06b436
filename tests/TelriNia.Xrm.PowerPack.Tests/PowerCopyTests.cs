using System;
using System.Linq;
using CrmHost;
using FakeXrmEasy.Plugins;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.PowerCopy.Plugins;
using TelriNia.Xrm.PowerPack.PowerCopy.Plugins.PowerCopy;
using Xunit;

namespace TelriNia.Xrm.PowerPack.Tests
{
    public class PowerCopyTests
    {
        private static Entity Created(Organization org, Entity entity)
        {
            entity.Id = org.Service.Create(entity);
            return entity;
        }

        [Fact]
        public void CopyRecordWithoutAKeyRefusesAndCopiesNothing()
        {
            Organization org = Organization.Installed();
            Entity source = Created(org, new Entity("account") { ["name"] = "Contoso" });
            Created(org, new Entity("copydefinition") { ["powercopy_entityname"] = "account", ["powercopy_fieldstocopy"] = "[{\"attributeLogicalName\":\"name\"}]" });
            Entity request = Created(org, new Entity("powerpack_copyrecord") { ["powercopy_entityname"] = "account", ["powercopy_newrecordid"] = source.Id.ToString() });

            XrmFakedPluginExecutionContext pctx = org.PluginContext("Create", "powerpack_copyrecord", 40);
            pctx.InputParameters["Target"] = request;
            Assert.ThrowsAny<Exception>(() => org.Run(new CopyRecord(), pctx));

            Assert.Single(org.Context.CreateQuery("account"));
            Assert.False(org.Service.Retrieve("powerpack_copyrecord", request.Id, new ColumnSet(true)).Contains("powerpack_copystatusoption"));
        }

        private static void Validate(Organization org, Entity definition)
        {
            XrmFakedPluginExecutionContext pctx = org.PluginContext("Create", "copydefinition", 20);
            pctx.InputParameters["Target"] = definition;
            org.Run(new ValidateCopyDefinition(), pctx);
        }

        [Fact]
        public void OnlyOneCopyDefinitionPerEntity()
        {
            Organization org = Organization.Installed();
            var first = new Entity("copydefinition") { ["powercopy_entityname"] = "account" };
            Validate(org, first);
            Created(org, first);

            var ex = Assert.Throws<InvalidPluginExecutionException>(() => Validate(org, new Entity("copydefinition") { ["powercopy_entityname"] = "account" }));
            Assert.StartsWith("PowerCopy Can Only Have One Definition Per Entity. account Already Has A Definition.", ex.Message);
            Validate(org, new Entity("copydefinition") { ["powercopy_entityname"] = "contact" });

            Assert.Equal("Entity Type Is Missing",
                         Assert.Throws<InvalidOperationException>(() => Validate(org, new Entity("copydefinition"))).Message);
        }

        private static void RemoveSolution(Organization org, Entity preImage)
        {
            XrmFakedPluginExecutionContext pctx = org.PluginContext("Delete", "solution", 20);
            if (preImage != null)
            {
                pctx.PreEntityImages["preDelete"] = preImage;
            }
            org.Run(new CheckDefinitionsOnRemoveSolution(), pctx);
        }

        [Fact]
        public void ManagedSolutionStaysWhileAPublisherExists()
        {
            Organization org = Organization.Installed();
            Created(org, new Entity("publisher") { ["customizationprefix"] = "powerpack" });

            var ex = Assert.Throws<InvalidPluginExecutionException>(() => RemoveSolution(org, new Entity("solution") { ["ismanaged"] = true }));
            Assert.Equal("This solution cannot be removed while its definitions are still in use.", ex.Message);
            RemoveSolution(org, new Entity("solution") { ["ismanaged"] = false });
        }

        [Fact]
        public void RemoveSolutionWithoutPreImageOrIsManagedIsAConfigurationError()
        {
            Organization org = Organization.Installed();
            Assert.Contains("configuration problem", Assert.Throws<Exception>(() => RemoveSolution(org, null)).Message);
            Assert.Contains("'ismanaged'", Assert.Throws<Exception>(() => RemoveSolution(org, new Entity("solution"))).Message);
        }
    }
}
