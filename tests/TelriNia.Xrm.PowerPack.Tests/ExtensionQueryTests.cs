/*
 * Tests the RetrieveMultiple hook on powerpack_powercopy_config. A query whose powerpack_name
 * condition names a known extension gets back a row whose powerpack_isregistered column holds that
 * extension's JSON answer, whether the condition sits in the top-level criteria, in a nested
 * filter or in FetchXml. Names the hook does not know, and message/stage pairs it does not handle,
 * leave the stored data untouched. Configuration faults come back in the value column as
 * POExtension.ReportError text.
 */
using System;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using Xunit;

namespace TelriNia.Xrm.PowerPack.Tests
{
    public class ExtensionQueryTests
    {
        private const string ConfigEntity = "powerpack_powercopy_config";
        /// <summary>
        /// A fragment present in every successful extension answer, so the tests can check for
        /// success without matching the whole JSON.
        /// </summary>
        private const string Ok = "\"Success\":true";

        /// <summary>
        /// Puts the name condition straight into the top-level criteria, the simplest query shape
        /// the hook recognises.
        /// </summary>
        private static QueryExpression Query(string strName)
        {
            var query = new QueryExpression(ConfigEntity) { ColumnSet = new ColumnSet("powerpack_name", "powerpack_isregistered") };
            query.Criteria.AddCondition("powerpack_name", ConditionOperator.Equal, strName);
            return query;
        }

        /// <summary>
        /// Stores a real row with the value "stored", so a test can tell stored data apart from an
        /// extension answer.
        /// </summary>
        private static Entity StoredRow(Organization org, string strName)
        {
            var row = new Entity(ConfigEntity) { ["powerpack_name"] = strName, ["powerpack_isregistered"] = "stored" };
            row.Id = org.Service.Create(row);
            return row;
        }

        [Fact]
        public void ExtensionJsonLandsInThePlaceholderRowOrInTheFirstRow()
        {
            Organization org = Organization.Installed();
            // No row is stored yet, and the answer still arrives.
            Assert.Contains(Ok, org.QueryExtension("SupportForm", null));

            Entity stored = StoredRow(org, "SupportForm");
            // Once a row is stored, the query returns that single row with its own Id, but its
            // value column is replaced by the extension JSON instead of "stored".
            Entity row = Assert.Single(org.Service.RetrieveMultiple(Query("SupportForm")).Entities);
            Assert.Equal(stored.Id, row.Id);
            Assert.Contains(Ok, row.GetAttributeValue<string>("powerpack_isregistered"));
        }

        [Fact]
        public void ConditionsInsideTheFirstFilterNameTheExtension()
        {
            // The condition goes into a child filter, not into the top-level criteria, and the
            // hook still finds the extension name there.
            var query = new QueryExpression(ConfigEntity) { ColumnSet = new ColumnSet("powerpack_name", "powerpack_isregistered") };
            var filter = new FilterExpression();
            filter.AddCondition("powerpack_name", ConditionOperator.Equal, "SupportForm");
            query.Criteria.AddFilter(filter);

            Entity row = Assert.Single(Organization.Installed().Service.RetrieveMultiple(query).Entities);
            Assert.Contains(Ok, row.GetAttributeValue<string>("powerpack_isregistered"));
        }

        [Fact]
        public void FetchXmlRunsTheExtension()
        {
            // The same condition written as FetchXml must take the same path as the
            // QueryExpression.
            var fetch = new FetchExpression(
                "<fetch><entity name='powerpack_powercopy_config'><attribute name='powerpack_name'/><attribute name='powerpack_isregistered'/>" +
                "<filter><condition attribute='powerpack_name' operator='eq' value='SupportForm'/></filter></entity></fetch>");

            Entity row = Assert.Single(Organization.Installed().Service.RetrieveMultiple(fetch).Entities);
            Assert.Contains(Ok, row.GetAttributeValue<string>("powerpack_isregistered"));
        }

        [Fact]
        public void UnknownNamesOtherMessagesAndStagesPassThrough()
        {
            Organization org = Organization.Installed();
            // An unknown name with no stored row gives null; once a row exists, its stored value
            // is returned unchanged.
            Assert.Null(org.QueryExtension("NoSuchExtension", null));
            StoredRow(org, "NoSuchExtension");
            Assert.Equal("stored", org.QueryExtension("NoSuchExtension", null));

            var plugin = new POExtensionPlugin(Organization.ConfigFile("POExtensionPlugin.xml"));
            // RetrieveMultiple at stage 20 and Retrieve at stage 40 are both run directly on the
            // plugin; neither pair may set BusinessEntityCollection, so only the registered
            // message and stage answer.
            foreach (var step in new[] { Tuple.Create("RetrieveMultiple", 20), Tuple.Create("Retrieve", 40) })
            {
                var pctx = org.PluginContext(step.Item1, ConfigEntity, step.Item2);
                pctx.InputParameters["Query"] = Query("SupportForm");
                org.Run(plugin, pctx);
                Assert.False(pctx.OutputParameters.Contains("BusinessEntityCollection"));
            }
        }

        [Fact]
        public void ConfigurationFaultsComeBackAsErrorHtml()
        {
            var org = new Organization();
            org.SeedInstalledPowerPack();
            // This config names the entity, name and value fields but not EntityIdFieldName or any
            // extensions; the fault appears in the stored row's value column.
            org.RegisterRetrieveMultipleStep(ConfigEntity, new POExtensionPlugin(
                "<Config><EntityName>powerpack_powercopy_config</EntityName><NameFieldName>powerpack_name</NameFieldName>" +
                "<ValueFieldName>powerpack_isregistered</ValueFieldName></Config>"));
            StoredRow(org, "SupportForm");
            Assert.Equal(POExtension.ReportError("No PowerPack entity information configured."),
                         org.Service.RetrieveMultiple(Query("SupportForm")).Entities[0]["powerpack_isregistered"]);

            org = new Organization();
            org.SeedInstalledPowerPack();
            // The extension's Type names a class that cannot be found, so instantiating it fails
            // and the error names the extension.
            org.RegisterExtensionPlugin(
                "<Config><EntityName>powerpack_powercopy_config</EntityName><EntityIdFieldName>powerpack_powercopy_configid</EntityIdFieldName>" +
                "<NameFieldName>powerpack_name</NameFieldName><ValueFieldName>powerpack_isregistered</ValueFieldName><Extensions><Extension>" +
                "<Name>Broken</Name><Type>TelriNia.Xrm.NoSuchExtension, TelriNia.Xrm.PowerPack</Type></Extension></Extensions></Config>");
            Assert.Equal(POExtension.ReportError("Cannot instantiate POExtension 'Broken', Type is unknown."), org.QueryExtension("Broken", null));
        }
    }
}
