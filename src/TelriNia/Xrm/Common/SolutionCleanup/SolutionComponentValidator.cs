/*
 * Plugin step that blocks an operation when the configured extension reports leftover components.
 * Execute parses the step's unsecure configuration XML into entity, field and extension names and
 * hands them to ComponentValidator. When AnyExist returns true, it throws
 * InvalidPluginExecutionException through RaiseError; otherwise it returns without changes.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using System;
using System.Xml;

namespace TelriNia.Xrm.Common.SolutionCleanup
{
    public class SolutionComponentValidator : IPlugin
    {
        /// <summary>
        /// Each registered step keeps the config it was constructed with.
        /// </summary>
        private string _unsecureConfig;

        /// <summary>
        /// The secure configuration is accepted but not stored, so only the unsecure XML is ever
        /// read.
        /// </summary>
        public SolutionComponentValidator(string unsecureConfig, string secureConfig)
        {
            _unsecureConfig = unsecureConfig;
        }

        public void Execute(IServiceProvider serviceProvider)
        {
            //Extract the tracing service for use in debugging sandboxed plug-ins.
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The validation query runs as the user whose operation triggered the step.
            IOrganizationService service = factory.CreateOrganizationService(context.UserId);
            ITracingService tracingService = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            
            // default values
            string powerPackName = string.Empty;
            // Empty strings are the values kept for any element missing from the configuration.
            string entityName = string.Empty;
            string entityIdField = string.Empty;
            string nameField = string.Empty;
            string valueField = string.Empty;
            string cleanupExtensionMessage = string.Empty;

            //use defaults unless the "PowerPackName" unsecure config is specified
            CleanUpExtensionConfig config = ParseConfig(_unsecureConfig, powerPackName, entityName, entityIdField, nameField, valueField, cleanupExtensionMessage);

            // The PowerPackName value goes both to the validator and to the error text built on
            // failure.
            var componentValidator = new ComponentValidator(config.powerPackName, config.entityName, config.nameField, config.valueField, config.cleanupExtensionMessage);

            // A true AnyExist throws and cancels the operation. False, or a response without
            // AnyExist, lets it proceed, because the property then keeps its default.
            if (componentValidator.AnyExist(service))
            {
                componentValidator.RaiseError(config.powerPackName);
            }
        }

        /// <summary>
        /// Parameters arrive as the defaults and are overwritten by matching child elements of the
        /// root. Unknown elements are ignored, and when an element repeats, the last one wins.
        /// Example: a root holding PowerPackName P and CleanUpExtensionName C yields P and C, with
        /// the other fields left at their defaults.
        /// </summary>
        protected CleanUpExtensionConfig ParseConfig(string xml, string powerPackName, string entityName, string entityIdField, string nameField, string valueField, string cleanupExtensionMessage)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                // Malformed XML, a missing root or any other failure in this block is rethrown
                // below as a registration error that keeps the original as its inner exception.
                xDoc.LoadXml(xml);

                foreach (XmlNode node in xDoc.DocumentElement.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "PowerPackName":
                            powerPackName = node.InnerText.Trim();
                            break;
                        case "EntityName":
                            entityName = node.InnerText.Trim();
                            break;
                        case "EntityIdFieldName":
                            entityIdField = node.InnerText.Trim();
                            break;
                        case "NameFieldName":
                            nameField = node.InnerText.Trim();
                            break;
                        case "ValueFieldName":
                            valueField = node.InnerText.Trim();
                            break;
                        // CleanUpExtensionName fills cleanupExtensionMessage, which is the name
                        // value that ComponentValidator filters on.
                        case "CleanUpExtensionName":
                            cleanupExtensionMessage = node.InnerText.Trim();
                            break;
                        default:
                            break;
                    }
                }

                return new CleanUpExtensionConfig
                {
                    powerPackName = powerPackName,
                    cleanupExtensionMessage = cleanupExtensionMessage,
                    entityName = entityName,
                    nameField = nameField,
                    valueField = valueField,
                    entityIdField = entityIdField,
                };
            }
            catch (Exception e)
            {
                throw new InvalidPluginExecutionException("The POCleanUpSolutionValidator plugin registration is not complete.", e);
            }
        }
    }
}
