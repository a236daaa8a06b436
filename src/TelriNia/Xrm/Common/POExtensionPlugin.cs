/*
 * Answers RetrieveMultiple requests on a configured entity with computed values. After the
 * retrieve, it reads the query's conditions to pick a named extension and an input value, runs
 * that extension, and writes its string result into the returned collection. Configuration XML
 * given to the constructor sets the entity and field names and maps extension names to types with
 * optional parameters; that state is filled once and afterwards only read. Execute checks the
 * configuration and pipeline step, GetQueryExpressionConditions turns either a QueryExpression or
 * FetchXML into one list of conditions, GetExtension instantiates the matched type, and SetReturn
 * edits or builds the output. Exceptions raised during that work are caught and written as the
 * result through POExtension.ReportError.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Xml;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Crm.Sdk.Messages;

namespace TelriNia.Xrm.Common
{
    public class POExtensionPlugin : IPlugin
    {
        /// <summary>
        /// These four names come from configuration, and Execute throws a POExtensionException
        /// unless all of them are set.
        /// </summary>
        protected string m_strEntityName;
        protected string m_strEntityIdFieldName;
        protected string m_strNameFieldName;
        protected string m_strValueFieldName;

        /// <summary>
        /// Maps each configured extension Name to the Type resolved from its Type text. A null
        /// value means Type.GetType found no such type, which GetExtension reports only when that
        /// extension is requested.
        /// </summary>
        protected Dictionary<string, Type> m_dctExtensions = new Dictionary<string, Type>();
        /// <summary>
        /// Holds per-extension Param name/value pairs, present only for extensions whose config had
        /// a Params element.
        /// </summary>
        protected Dictionary<string, Dictionary<string, string>> m_dctParams = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// The platform passes the step's unsecure and secure configuration strings. The unsecure
        /// one is used whenever it is non-empty, and the secure one is parsed only as a fallback,
        /// never both.
        /// </summary>
        public POExtensionPlugin(string strUnsecureConfig = null, string strSecureConfig = null)
        {
            if (!string.IsNullOrEmpty(strUnsecureConfig))
            {
                ParseConfigString(strUnsecureConfig);
            }
            else if (!string.IsNullOrEmpty(strSecureConfig))
            {
                ParseConfigString(strSecureConfig);
            }
        }

        /// <summary>
        /// This is the constructor signature looked for in extension types: a single
        /// Dictionary&lt;string, string&gt; argument, which receives ConfigParams.
        /// </summary>
        protected static Type[] s_atypDictionary = new Type[] { typeof(Dictionary<string, string>) };

        protected void ParseConfigString(string strXML)
        {
            if (strXML == null || strXML.Length == 0) {
                return; 
            }

            // Any exception, such as malformed XML or a repeated extension Name, is swallowed
            // here. The fields set before it are kept and nothing after it is read.
            try {
                XmlDocument xDoc = new XmlDocument();
                xDoc.LoadXml(strXML);

                // The expected shape is a root whose children are EntityName, EntityIdFieldName,
                // NameFieldName, ValueFieldName and Extensions. Extensions holds Extension
                // elements, each with Name, Type and an optional Params; unknown elements are
                // skipped.
                foreach (XmlNode node in xDoc.DocumentElement.ChildNodes) {
                    switch (node.Name) {
                        case "EntityName":
                            m_strEntityName = node.InnerText.Trim();
                            break;

                        case "EntityIdFieldName":
                            m_strEntityIdFieldName = node.InnerText.Trim();
                            break;

                        case "NameFieldName":
                            m_strNameFieldName = node.InnerText.Trim();
                            break;

                        case "ValueFieldName":
                            m_strValueFieldName = node.InnerText.Trim();
                            break;

                        case "Extensions":
                            foreach (XmlNode nodeExtension in node.ChildNodes) {
                                if (nodeExtension.Name == "Extension") {
                                    string strName = null;
                                    string strType = null;
                                    Dictionary<string, string> dctParams = null;

                                    // Within one Extension the order of Name, Type and Params does
                                    // not matter, and a repeated child overrides the earlier one.
                                    foreach (XmlNode nodeEx in nodeExtension) {
                                        if (nodeEx.Name == "Name") {
                                            strName = nodeEx.InnerText.Trim();
                                        }
                                        else if (nodeEx.Name == "Type") {
                                            strType = nodeEx.InnerText.Trim();
                                        }
                                        else if (nodeEx.Name == "Params") {
                                            dctParams = GetParams(nodeEx);
                                        }
                                    }
                                    
                                    // An Extension missing its Name or Type is dropped. A repeated
                                    // Name makes Add throw, which ends parsing through the catch
                                    // above.
                                    if (strName != null && strType != null) {
                                        m_dctExtensions.Add(strName, Type.GetType(strType));

                                        if (dctParams != null ) {
                                            m_dctParams.Add(strName, dctParams);
                                        }
                                    }
                                }
                            }
                            break;

                        default: break;
                    }
                }
            }
            catch (Exception) { }
        }

        protected static Dictionary<string, string> GetParams(XmlNode nodeParams)
        {
            Dictionary<string, string> dctParams = new Dictionary<string, string>();

            foreach (XmlNode node in nodeParams)
            {
                if (node.Name == "Param")
                {
                    // Each Param needs a Name attribute, and its trimmed inner text is the value.
                    // A repeated name makes Add throw, and that exception reaches
                    // ParseConfigString's catch.
                    string strKey = node.Attributes["Name"].Value;
                    string strValue = node.InnerText.Trim();

                    dctParams.Add(strKey, strValue);
                }
            }

            return dctParams;
        }

        protected Dictionary<string, string> ConfigParams(string strExtensionName)
        {
            Dictionary<string, string> dctParams = null;

            if (m_dctParams.ContainsKey(strExtensionName))
            {
                // The stored pairs are copied so each extension instance gets its own dictionary
                // and the shared configuration stays unchanged.
                dctParams = new Dictionary<string, string>(m_dctParams[strExtensionName]);
            } else
            {
                dctParams = new Dictionary<string, string>();
            }

            // The four entity settings and the extension's own name are appended after the
            // configured pairs, so a Param using one of these five keys makes Add throw
            // ArgumentException. Example: Params {Url=x} for extension A yields Url, EntityName,
            // EntityIdFieldName, NameFieldName, ValueFieldName and Name=A.
            dctParams.Add("EntityName", m_strEntityName);
            dctParams.Add("EntityIdFieldName", m_strEntityIdFieldName);
            dctParams.Add("NameFieldName", m_strNameFieldName);
            dctParams.Add("ValueFieldName", m_strValueFieldName);
            dctParams.Add("Name", strExtensionName);
            
            return dctParams;
        }

        /// <summary>
        /// Returns null for unknown names, so Execute treats the query as not aimed at an
        /// extension. A registered name whose type did not resolve throws instead.
        /// </summary>
        protected POExtension GetExtension(string strName)
        {
            Type type = null;

            // The lock covers only the lookup. Creation happens outside it, and a new instance is
            // built on every call.
            lock (m_dctExtensions) {

                if (!m_dctExtensions.ContainsKey(strName)) {
                    return null;
                }

                type = m_dctExtensions[strName];

                if (type == null) {
                    throw new POExtensionException("Cannot instantiate POExtension '" + strName + "', Type is unknown.");
                }
            }

            // Types with a Dictionary<string, string> constructor get ConfigParams; all others
            // need a parameterless constructor for Activator.CreateInstance.
            if (type.GetConstructor(s_atypDictionary) == null) {
                return (POExtension)Activator.CreateInstance(type);
            } else {
                return (POExtension)Activator.CreateInstance(type, new object[] { ConfigParams(strName) });
            }
        }

        public void Execute(IServiceProvider pvdr)
        {
            IPluginExecutionContext pluginExecutionContext = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory orgServiceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            // Calls made through this service run as the user who issued the retrieve.
            IOrganizationService svc = orgServiceFactory.CreateOrganizationService(pluginExecutionContext.UserId);

            string strExtensionName = null;

            try {
                // Sets TLS 1.2 for connections made through ServicePointManager in this process
                // before any extension runs.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                if ((m_strEntityName == null) ||
                    (m_strEntityIdFieldName == null) ||
                    (m_strNameFieldName == null) ||
                    (m_strValueFieldName == null)) {
                        throw new POExtensionException("No PowerPack entity information configured.");
                }

                // EntityName = m_strEntityName
                if (pluginExecutionContext.Stage != 40 ||
                    !pluginExecutionContext.MessageName.Equals("RetrieveMultiple", StringComparison.InvariantCultureIgnoreCase) ||
                    !pluginExecutionContext.PrimaryEntityName.Equals(m_strEntityName, StringComparison.InvariantCultureIgnoreCase)) {
                        // Only post-operation (stage 40) RetrieveMultiple on the configured entity
                        // is handled. Every other step passes through, and the platform's own
                        // result stands.
                        return;
                }

                if (pluginExecutionContext.InputParameters == null ||
                    !pluginExecutionContext.InputParameters.Contains("Query")) {
                        return;
                }

                // Null means the query lacks the value column or carries no usable conditions, so
                // the retrieve is left alone.
                DataCollection<ConditionExpression> queryExpConditions = GetQueryExpressionConditions(pluginExecutionContext);
                if (queryExpConditions == null) {
                    return;
                }

                POExtension poExtension = null;
                string strValue = null;

                // Example trace: conditions name Equal 'A' and value Equal 'x' give
                // strExtensionName 'A' and strValue 'x'. A later matching name condition replaces
                // the earlier extension, and a value condition's operator is not checked.
                foreach (ConditionExpression condition in queryExpConditions)
                {
                    if (condition.AttributeName.Equals(m_strNameFieldName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (condition.Operator.Equals(ConditionOperator.Equal) &&
                            condition.Values.Count == 1 && condition.Values[0] is string)
                        {
                            strExtensionName = condition.Values[0] as string;
                            poExtension = GetExtension(strExtensionName);
                            // Continuing here stops a name condition from also being taken as the
                            // value when both settings name the same field.
                            continue;
                        }
                    }

                    if (condition.AttributeName.Equals(m_strValueFieldName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (condition.Values.Count == 1 && condition.Values[0] is string) {
                            strValue = condition.Values[0] as string;
                        }
                    }
                }

                // With no matching name condition, or with an unregistered name, the platform's
                // result is left untouched.
                if (poExtension == null) {
                    return;
                }

                // strValue is null when no value condition was found, and the extension receives
                // it as is, along with the provider and the user-context service.
                string strResult = poExtension.Execute(strValue, pvdr, svc);

                SetReturn(pluginExecutionContext, strExtensionName, strResult);
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // Fault detail from the organization service is appended so the result carries the
                // server-side message.
                string strMessage = ex.Message;

                // Display the details of the inner exception.
                if (ex.Detail != null && !string.IsNullOrWhiteSpace(ex.Detail.Message)) {
                    strMessage += ": " + ex.Detail.Message;
                }

                // The error text becomes the value-field result. strExtensionName is null when the
                // failure came before a name condition was read, so a newly built row gets a null
                // name.
                SetReturn(pluginExecutionContext, strExtensionName, POExtension.ReportError(strMessage));
            }
            catch (Exception ex)
            {
                SetReturn(pluginExecutionContext, strExtensionName, POExtension.ReportError(ex.Message));
            }
        }

        /// <summary>
        /// Reduces the Query input to one flat list of conditions, or returns null when neither
        /// query form applies.
        /// </summary>
        private DataCollection<ConditionExpression> GetQueryExpressionConditions(IExecutionContext pipelineContext)
        {
            DataCollection<ConditionExpression> collConditions = null;
            // Query
            if (pipelineContext.InputParameters["Query"] is QueryExpression)
            {
                QueryExpression queryExp = pipelineContext.InputParameters["Query"] as QueryExpression;

                // The QueryExpression path requires the value field among the requested columns.
                // Top-level conditions are used first; otherwise only the conditions of the first
                // nested filter are used.
                if (queryExp != null && queryExp.Criteria != null &&
                    queryExp.ColumnSet != null && queryExp.ColumnSet.Columns != null &&
                    queryExp.ColumnSet.Columns.Contains(m_strValueFieldName))
                {
                    if (queryExp.Criteria.Conditions != null && queryExp.Criteria.Conditions.Count >= 1)
                    {
                        collConditions = queryExp.Criteria.Conditions;
                    }
                    else if (queryExp.Criteria.Filters != null && queryExp.Criteria.Filters.Count >= 1 &&
                         queryExp.Criteria.Filters[0].Conditions.Count >= 1)
                    {
                        collConditions = queryExp.Criteria.Filters[0].Conditions;
                    }
                }
            }// FetchExpression
            else if (pipelineContext.InputParameters["Query"] is FetchExpression)
            {
                FetchExpression fetchExp = pipelineContext.InputParameters["Query"] as FetchExpression;
                // The FetchXML path first checks the raw text for the value field name and the
                // word "attribute", so a query mentioning them anywhere passes this gate.
                if (fetchExp != null &&
                    fetchExp.Query.Contains(m_strValueFieldName) &&
                    fetchExp.Query.Contains("attribute"))
                {
                    XmlDocument xDoc = new XmlDocument();
                    // A null XmlResolver keeps the parser from fetching external resources named
                    // in the query.
                    xDoc.XmlResolver = null;
                    xDoc.LoadXml(fetchExp.Query);

                    // GetElementsByTagName searches the whole document, so the first filter in
                    // document order is used, even a nested one.
                    XmlNodeList nds = xDoc.DocumentElement.GetElementsByTagName("filter");

                    foreach (XmlNode node in nds)
                    {
                        if (node.Name.Contains("filter"))
                        {
                            if (nds.Count >= 1)
                            {
                                FilterExpression filterExp = new FilterExpression();
                                if (node.InnerXml.Contains("attribute"))
                                {
                                    if (node.ChildNodes.Count >= 1)
                                    {
                                        for (int i = 0; i < node.ChildNodes.Count; i++)
                                        {

                                            // Every child of the filter becomes an Equal condition
                                            // built from its attribute and value attributes,
                                            // whatever operator the FetchXML states. Example: a
                                            // condition with attribute n, operator like and value
                                            // A yields n Equal A. A child lacking either attribute
                                            // throws, and Execute's catch reports it as an error
                                            // result.
                                            filterExp.AddCondition(new ConditionExpression(
                                                node.ChildNodes[i].Attributes["attribute"].Value,
                                                ConditionOperator.Equal,
                                                node.ChildNodes[i].Attributes["value"].Value));
                                            filterExp.Conditions[i].ExtensionData = fetchExp.ExtensionData;
                                            filterExp.Conditions[i].EntityName = m_strEntityName;
                                        }

                                        filterExp.ExtensionData = fetchExp.ExtensionData;
                                    }
                                }

                                // A first filter whose inner XML lacks "attribute" yields an empty
                                // collection rather than null. Execute then loops over nothing and
                                // returns without writing a result.
                                collConditions = filterExp.Conditions;
                                // Only the first filter element is used.
                                break;
                            }
                        }
                    }
                }
            }

            return collConditions;
        }

        /// <summary>
        /// Writes the result into the retrieve's BusinessEntityCollection output, creating that
        /// collection when it is absent.
        /// </summary>
        private void SetReturn(IPluginExecutionContext pipelineContext, string strKey, string strValue)
        {
            EntityCollection collEntities = null;
            if (pipelineContext.OutputParameters.Contains("BusinessEntityCollection"))
            {
                collEntities = (EntityCollection)pipelineContext.OutputParameters["BusinessEntityCollection"];
            } else
            {
                collEntities = new EntityCollection(new List<Entity>());
                pipelineContext.OutputParameters["BusinessEntityCollection"] = collEntities;
            }
            
            // When rows are present, only the first row's value field is overwritten. Otherwise
            // one row is added, with an empty Guid as both Id and id field, the extension name in
            // the name field and the result in the value field.
            if (collEntities.Entities.Count > 0)
            {
                collEntities.Entities[0][m_strValueFieldName] = strValue;
            } else
            {
                Entity entity = new Entity(m_strEntityName);
                entity.Id = Guid.Empty;
                entity[m_strEntityIdFieldName] = entity.Id;
                entity[m_strNameFieldName] = strKey;
                entity[m_strValueFieldName] = strValue;

                collEntities.Entities.Add(entity);
            }
        }
    }
}
