// Stand-in for the Dynamics host: an in-memory organization on FakeXrmEasy that runs the PowerPack's
// plug-ins as Dynamics does, with the RetrieveMultiple post-operation steps that FakeXrmEasy's own
// pipeline does not run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using FakeXrmEasy.Abstractions;
using FakeXrmEasy.Abstractions.Enums;
using FakeXrmEasy.Abstractions.Middleware;
using FakeXrmEasy.Extensions;
using FakeXrmEasy.FakeMessageExecutors;
using FakeXrmEasy.Middleware;
using FakeXrmEasy.Middleware.Crud;
using FakeXrmEasy.Middleware.Messages;
using FakeXrmEasy.Plugins;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;

namespace CrmHost
{
    public class Organization
    {
        private readonly List<KeyValuePair<string, IPlugin>> m_lstRetrieveMultipleSteps = new List<KeyValuePair<string, IPlugin>>();
        private XmlElement m_xmlExtensionConfig;

        public IXrmFakedContext Context { get; }
        public Guid OrganizationId { get; private set; }
        public string UniqueName { get; private set; }
        public Guid UserId { get; private set; }

        public Organization()
        {
            Context = MiddlewareBuilder.New()
                .AddCrud()
                .AddFakeMessageExecutors(typeof(RetrieveEntityRequestExecutor).Assembly)
                .AddFakeMessageExecutor<RetrieveVersionRequest>(new RetrieveVersionMessage())
                .AddFakeMessageExecutor<RetrieveCurrentOrganizationRequest>(new RetrieveCurrentOrganizationMessage())
                .AddFakeMessageExecutor<RetrieveOrganizationResourcesRequest>(new RetrieveOrganizationResourcesMessage())
                .Use(RunRetrieveMultipleSteps)
                .UseCrud()
                .UseMessages()
                .SetLicense(FakeXrmEasyLicense.RPL_1_5)
                .Build();
        }

        public IOrganizationService Service
        {
            get { return Context.GetOrganizationService(); }
        }

        public static string ConfigFile(string strName)
        {
            return File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "config", strName));
        }

        /// <summary>
        /// A seeded organization with POExtensionPlugin registered from the shipped config.
        /// </summary>
        public static Organization Installed()
        {
            var org = new Organization();
            org.SeedInstalledPowerPack();
            org.RegisterExtensionPlugin(ConfigFile("POExtensionPlugin.xml"));
            return org;
        }

        /// <summary>
        /// The organization as an installed PowerPack finds it: the organization record, the calling
        /// user and two others (one disabled), the feature record, the PowerPack's plug-in assembly
        /// with a step, a step image and a web resource, and the metadata of account.
        /// </summary>
        public void SeedInstalledPowerPack()
        {
            OrganizationId = Guid.NewGuid();
            UniqueName = "telrinia";
            UserId = Guid.NewGuid();
            Guid idAssembly = Guid.NewGuid();
            Guid idStep = Guid.NewGuid();

            Context.Initialize(new List<Entity>
            {
                new Entity("organization", OrganizationId) { ["name"] = "TelriNia", ["uniquename"] = UniqueName, ["friendlyname"] = "TelriNia Demo", ["version"] = "9.2.24011.216" },
                new Entity("systemuser", UserId) { ["firstname"] = "Dana", ["lastname"] = "Reyes", ["internalemailaddress"] = "dana.reyes@telrinia.example", ["isdisabled"] = false },
                new Entity("systemuser", Guid.NewGuid()) { ["firstname"] = "Sam", ["lastname"] = "Okafor", ["isdisabled"] = false },
                new Entity("systemuser", Guid.NewGuid()) { ["firstname"] = "Former", ["lastname"] = "User", ["isdisabled"] = true },
                new Entity("ppfia_feature", Guid.NewGuid()) { ["ppfia_featurecode"] = "PowerCopy", ["ppfia_name"] = "PowerCopyLicenseKey" },
                new Entity("pluginassembly", idAssembly) { ["name"] = "TelriNia.Xrm.PowerPack" },
                new Entity("sdkmessageprocessingstep", idStep) { ["name"] = "POExtensionPlugin: RetrieveMultiple of powerpack_powercopy_config", ["pluginassemblyid"] = new EntityReference("pluginassembly", idAssembly) },
                new Entity("sdkmessageprocessingstepimage", Guid.NewGuid()) { ["name"] = "preDelete", ["sdkmessageprocessingstepid"] = new EntityReference("sdkmessageprocessingstep", idStep) },
                new Entity("webresource", Guid.NewGuid()) { ["name"] = "powerpack_/settings.html" }
            });
            Context.InitializeMetadata(AccountMetadata());
            Context.CallerProperties.CallerId = new EntityReference("systemuser", UserId);
        }

        /// <summary>
        /// The metadata of account, the entity that the copy examples use, as Dynamics answers it for
        /// these attributes.
        /// </summary>
        private static EntityMetadata AccountMetadata()
        {
            var metadata = new EntityMetadata { LogicalName = "account" };
            metadata.SetSealedPropertyValue("PrimaryIdAttribute", "accountid");
            // Only these six attributes of account are described, far fewer than Dynamics has, so
            // metadata for any other account attribute is missing here.
            metadata.SetAttributeCollection(new[]
            {
                Attribute(new UniqueIdentifierAttributeMetadata(), "accountid", true, false),
                Attribute(new StringAttributeMetadata(), "name", true, true),
                Attribute(new MoneyAttributeMetadata(), "revenue", true, true),
                Attribute(new PicklistAttributeMetadata(), "industrycode", true, true),
                Attribute(new LookupAttributeMetadata(), "primarycontactid", true, true),
                Attribute(new IntegerAttributeMetadata(), "numberofemployees", false, true)
            });
            return metadata;
        }

        private static AttributeMetadata Attribute(AttributeMetadata attribute, string strName, bool bValidForCreate, bool bValidForUpdate)
        {
            attribute.LogicalName = strName;
            attribute.SetSealedPropertyValue("IsValidForCreate", bValidForCreate);
            attribute.SetSealedPropertyValue("IsValidForUpdate", bValidForUpdate);
            return attribute;
        }

        /// <summary>
        /// A plug-in execution context as the host builds it for the calling user in this organization.
        /// </summary>
        public XrmFakedPluginExecutionContext PluginContext(string strMessage, string strEntityName, int iStage)
        {
            XrmFakedPluginExecutionContext pctx = Context.GetDefaultPluginContext();
            pctx.MessageName = strMessage;
            pctx.PrimaryEntityName = strEntityName;
            pctx.Stage = iStage;
            pctx.OrganizationId = OrganizationId;
            pctx.OrganizationName = UniqueName;
            pctx.UserId = UserId;
            pctx.InitiatingUserId = UserId;
            return pctx;
        }

        public void Run(IPlugin plugin, XrmFakedPluginExecutionContext pctx)
        {
            Context.ExecutePluginWith(pctx, plugin);
        }

        public void RegisterRetrieveMultipleStep(string strEntityName, IPlugin plugin)
        {
            m_lstRetrieveMultipleSteps.Add(new KeyValuePair<string, IPlugin>(strEntityName, plugin));
        }

        /// <summary>
        /// Registers POExtensionPlugin with its unsecure config on the entity that the config names.
        /// </summary>
        public POExtensionPlugin RegisterExtensionPlugin(string strUnsecureConfig)
        {
            var xDoc = new XmlDocument();
            xDoc.LoadXml(strUnsecureConfig);
            m_xmlExtensionConfig = xDoc.DocumentElement;

            var plugin = new POExtensionPlugin(strUnsecureConfig);
            RegisterRetrieveMultipleStep(ExtensionConfig("EntityName"), plugin);
            return plugin;
        }

        private string ExtensionConfig(string strName)
        {
            return m_xmlExtensionConfig[strName]?.InnerText.Trim();
        }

        /// <summary>
        /// The query that the PowerPack's pages send: the name field names the extension, the value
        /// field carries its input. Returns the value field of the first row that comes back.
        /// </summary>
        public string QueryExtension(string strExtensionName, string strInput)
        {
            string strNameField = ExtensionConfig("NameFieldName");
            string strValueField = ExtensionConfig("ValueFieldName");

            var query = new QueryExpression(ExtensionConfig("EntityName"));
            query.ColumnSet = new ColumnSet(strNameField, strValueField);
            query.Criteria.AddCondition(strNameField, ConditionOperator.Equal, strExtensionName);
            if (strInput != null)
            {
                query.Criteria.AddCondition(strValueField, ConditionOperator.Equal, strInput);
            }

            return Service.RetrieveMultiple(query).Entities.FirstOrDefault()?.GetAttributeValue<string>(strValueField);
        }

        private OrganizationRequestDelegate RunRetrieveMultipleSteps(OrganizationRequestDelegate next)
        {
            return (ctx, request) =>
            {
                // Steps run only after the rest of the pipeline has answered, and only for
                // RetrieveMultiple; no other message reaches a registered step here, as it could
                // in Dynamics.
                OrganizationResponse response = next(ctx, request);
                var retrieve = request as RetrieveMultipleRequest;
                if (retrieve == null)
                {
                    return response;
                }

                string strEntityName = EntityNameOf(retrieve.Query);
                // Every step registered for the queried entity, matched without regard to case,
                // runs at stage 40 in the order it was registered, each seeing the collection the
                // step before it left. Unlike Dynamics, no execution rank, mode or filter of a
                // step is read.
                foreach (var step in m_lstRetrieveMultipleSteps.Where(s => s.Key.Equals(strEntityName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    XrmFakedPluginExecutionContext pctx = PluginContext("RetrieveMultiple", strEntityName, 40);
                    pctx.InputParameters["Query"] = retrieve.Query;
                    pctx.OutputParameters["BusinessEntityCollection"] = response.Results["EntityCollection"];
                    Run(step.Value, pctx);
                    response.Results["EntityCollection"] = pctx.OutputParameters["BusinessEntityCollection"];
                }
                return response;
            };
        }

        private static string EntityNameOf(QueryBase query)
        {
            if (query is FetchExpression fetch)
            {
                var xDoc = new XmlDocument();
                xDoc.LoadXml(fetch.Query);
                return ((XmlElement)xDoc.GetElementsByTagName("entity")[0]).GetAttribute("name");
            }
            return query is QueryByAttribute byAttribute ? byAttribute.EntityName : ((QueryExpression)query).EntityName;
        }
    }
}
