/*
 * Asks the configured entity for the row named by the cleanup extension message, reads its value
 * field as JSON, and reports whether components still exist. When the answer is true, callers use
 * RaiseError to stop the operation with a fixed message.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TelriNia.Xrm.Common.SolutionCleanup
{
    public class ComponentValidator
    {
        private readonly string _powerPackName;
        private readonly string _entityName;
        private readonly string _nameField;
        private readonly string _valueField;
        private readonly string _cleanupExtensionMessage;

        public ComponentValidator(string powerPackName, string entityName, string nameField, string valueField, string cleanupExtensionMessage)
        {
            _powerPackName = powerPackName;
            _entityName = entityName;
            _nameField = nameField;
            _valueField = valueField;
            _cleanupExtensionMessage = cleanupExtensionMessage;
        }

        public bool AnyExist(IOrganizationService service)
        {
            QueryExpression qry = new QueryExpression(_entityName);
            qry.ColumnSet.AddColumns(_nameField, _valueField);
            // This query shape, an Equal condition on the name field plus the value column,
            // matches what POExtensionPlugin answers when it is configured with the same entity
            // and fields.
            qry.Criteria.AddCondition(_nameField, ConditionOperator.Equal, _cleanupExtensionMessage);
            qry.NoLock = true;

            string jsonString = service.RetrieveMultiple(qry).Entities.FirstOrDefault().GetAttributeValue<string>(_valueField);
            return Deserialize<ComponentValidationResponse>(jsonString).AnyExist;
        }

        /// <summary>
        /// The text is built from the argument, not from the name given to the constructor.
        /// </summary>
        public string GetErrorMessage(string powerPackName)
        {
            return powerPackName + " cannot be successfully cleaned due to custom components associated with the solution. This error was thrown by the " + powerPackName + " Cleanup Validator Plugin. ";
        }

        public void RaiseError(string powerPackName)
        {
            throw new InvalidPluginExecutionException(GetErrorMessage(powerPackName));
        }

        private T Deserialize<T>(string jsonString)
        {
            // The JSON is encoded as UTF-16 bytes for DataContractJsonSerializer. Public
            // properties map by name, so {"AnyExist":true} gives AnyExist true.
            using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(jsonString)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(ms);
            }
        }
    }
}
