/*
 * Handles one extension request by parsing a parameter string, choosing an operation from its
 * "Action" value, calling a remote registration web service, and returning the result wrapped as
 * JSON. Execute must run first on an instance, because it stores the organization service, the
 * plugin context and a system-user service in fields that every cloud call and helper below reads.
 * Each cloud call builds a fresh client, sends organization, feature and version details, closes
 * or aborts the channel in a finally block, and then turns a returned error code into a
 * POExtensionException. License keys that come back from Submit or GetLicenseKey are written by
 * SaveLicenseKey into a configurable entity row, under a static lock, through the system-user
 * service.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.RegistrationService;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Implements IGetLicenseKeyFromCloud so that the GetLicenseKeyStatus action can pass this
    /// instance to LicenseKeyStatus as the source for fetching a key.
    /// </summary>
    public class RegistrationExtension : POExtension, IGetLicenseKeyFromCloud
    {
        /// <summary>
        /// Configuration supplied at construction. The helpers look up FeatureCode, EntityName,
        /// NameField, ValueField, NameFieldValue, VersionEntityName and the optional
        /// BasicRegisterEp, and each helper throws when a key it requires is absent.
        /// </summary>
        protected Dictionary<string, string> ConfigParams { get; set; }
        /// <summary>
        /// Request parameters parsed from the input string on every Execute call; CloudCallSubmit
        /// reads Plan, CaptchaUuid and CaptchaFriendlyCode from here.
        /// </summary>
        protected Dictionary<string, string> m_dctParams { get; set; }
        /// <summary>
        /// The context and both services are assigned only in Execute, so any helper called before
        /// Execute sees null here.
        /// </summary>
        protected IPluginExecutionContext m_ctxt;
        protected IOrganizationService m_svc;
        /// <summary>
        /// Service created with a null user id, used for the user count and for reading and writing
        /// the license row.
        /// </summary>
        protected IOrganizationService m_svcSys;
        /// <summary>
        /// Static, so every instance in the process serializes the query-then-write sequence in
        /// SaveLicenseKey on this one object.
        /// </summary>
        protected static object s_objSaveLicenseKeyLock = new Object();

        /// <summary>
        /// Stores the reference as given; a null dictionary is accepted here and rejected later by
        /// Execute.
        /// </summary>
        public RegistrationExtension(Dictionary<string, string> dct)
        {
            ConfigParams = dct;
        }

        public override String Execute(String strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            #region Validate Params
            // Validation runs before any field is assigned, so a rejected call leaves the previous
            // call's fields in place.
            if (ConfigParams == null)
            {
                throw new POExtensionException("The configuration pameters were not set. Please contact support for a new EXE when this error occurs");
            }

            if (strParams == null)
            {
                throw new POExtensionException("The input parameters were not set. Please contact support for a new EXE when this error occurs");
            }
            #endregion

            #region Inits
            // Stored in fields instead of passed as arguments, which is why the private helpers
            // depend on this assignment block having run.
            m_svc = svc;

            // Determine execution context.
            m_ctxt = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));

            // Create service that uses the system (impersonating) user.
            IOrganizationServiceFactory fctry = (IOrganizationServiceFactory)
                                                     pvdr.GetService(typeof(IOrganizationServiceFactory));
            // NOTE: Passing null creates a service that impersonates the system user.
            m_svcSys = fctry.CreateOrganizationService(null);

            // Grab the parameter values now
            m_dctParams = ParseInput(strParams);
            #endregion

            // See what action they want to perform!
            switch (m_dctParams.ContainsKey("Action") ? m_dctParams["Action"] : null)
            {
                case "Retrieve": return new RetrieveResponseWrapper(CloudCallRetrieve()).ToJSONString();
                // The key is saved before the status is returned, so if SaveLicenseKey throws, the
                // caller gets the exception even though the service already accepted the
                // submission.
                case "Submit":
                    SubmitResults results = CloudCallSubmit();
                    SaveLicenseKey(results.LicenseKey);
                    return new StatusWrapper(results.Status).ToJSONString();
                case "Unsubscribe": return new StatusWrapper(CloudCallUnsubscribe()).ToJSONString();
                case "GetLicenseKeyStatus":
                    // Receives the license entity info, whose NameFieldValue is forced to
                    // "LicenseKey", along with this instance as the cloud fetcher.
                    LicenseKeyStatus status = new LicenseKeyStatus(GetLicenseEntityInfo(), ConfigParams["FeatureCode"], pvdr, (IGetLicenseKeyFromCloud)this);
                    return status.ToJSONString();
                case "GetLicenseKey":
                    // The key is fetched from the cloud here so that licensing doesn't remove a key when there is no internet connection.
                    // getting the key from the cloud will update the key and make sure an entitelment is removed if they unsub'd through the web
                    string strKey = CloudCallGetLicenseKey();
                    SaveLicenseKey(strKey);
                    return new LicenseKeyWrapper(strKey).ToJSONString();
                // A missing Action key maps to null in the switch expression above and ends up
                // here as well.
                default:
                    throw new POExtensionException(
                        "The Action parameter was not found. Please contact support for a new EXE when this error occurs.");
            }
        }

        /// <summary>
        /// Retrieves pricing plans; both a service error code and a null result become exceptions.
        /// </summary>
        protected RetrieveResults CloudCallRetrieve()
        {
            RetrieveResults results = null;

            ErrorCode verr = null;
            RegisterClient clt = null;
            try
            {
                clt = CreateRegisterClient(null);
                results = clt.Retrieve(GetOrgFeatureInfo(), GetVersionInfo(), out verr);
            }
            finally
            {
                // A faulted WCF channel is aborted rather than closed, because Close on a faulted
                // channel throws. If client creation failed, clt is null and neither call runs.
                if (clt != null && clt.State != CommunicationState.Faulted)
                    clt.Close();
                else
                    clt?.Abort();
            }

            // Checked only after the finally block, so the channel is released before any error is
            // raised; verr stays null if the call itself threw.
            if (verr != null)
                throw new POExtensionException("When retrieving pricing plans, an error occurred: " + verr.Code);

            if (results == null)
                throw new POExtensionException("When retrieving pricing plans, an error occurred: The result was empty " +
                                               "which should never happen. Please contact support for a new version of the plugin");

            return results;
        }

        protected SubmitResults CloudCallSubmit()
        {
            SubmitResults results = null;
            ErrorCode verr = null;

            // Fetched once and reused both for the request and for the encrypted user count, so
            // the two describe the same organization and feature.
            OrgFeatureInfo info = GetOrgFeatureInfo();

            RegisterClient clt = null;
            try
            {
                clt = CreateRegisterClient(null);

                // Plan and CaptchaFriendlyCode are read with the indexer and throw
                // KeyNotFoundException when absent, while CaptchaUuid is optional and is sent as
                // null.
                results = clt.Submit(info, GetVersionInfo(), RegFormValuesWrapper.GetRegFormValues(m_dctParams["Plan"]),
                                                     m_dctParams.ContainsKey("CaptchaUuid") ? m_dctParams["CaptchaUuid"] : null,
                                                     m_dctParams["CaptchaFriendlyCode"], UserCount.GetEncryptedCount(info, m_svcSys),
                                                     GetOrgFriendlyName(), out verr);
            }
            finally
            {
                if (clt != null && clt.State != CommunicationState.Faulted)
                    clt.Close();
                else
                    clt?.Abort();
            }

            if (verr != null)
                throw new POExtensionException("When submitting the form, an error occurred: " + verr.Code);

            if (results == null)
                throw new POExtensionException("When submitting the form, an error occurred: The result was empty " +
                                               "which should never happen. Please contact support for a new version of the plugin");

            return results;
        }

        /// <summary>
        /// Unlike Retrieve and Submit, a null status without an error code is not rejected here and
        /// is returned as is.
        /// </summary>
        protected Status CloudCallUnsubscribe()
        {
            Status status = null;
            ErrorCode verr = null;

            RegisterClient clt = null;
            try
            {
                clt = CreateRegisterClient(null);

                status = clt.Unsubscribe(GetOrgFeatureInfo(), GetVersionInfo(), out verr);
            }
            finally
            {
                if (clt != null && clt.State != CommunicationState.Faulted)
                    clt.Close();
                else
                    clt?.Abort();
            }

            if (verr != null)
                throw new POExtensionException("When Unsubscribing, an error occurred: " + verr.Code);

            return status;
        }

        /// <summary>
        /// Public so that LicenseKeyStatus can call it through the interface; a null key without an
        /// error code is returned unchanged.
        /// </summary>
        public string CloudCallGetLicenseKey()
        {
            string strKey = null;
            ErrorCode verr = null;

            OrgFeatureInfo info = GetOrgFeatureInfo();

            RegisterClient clt = null;
            try
            {
                clt = CreateRegisterClient(null);
                strKey = clt.GetLicenseKey(info, GetVersionInfo(), UserCount.GetEncryptedCount(info, m_svcSys), out verr);
            }
            finally
            {
                if (clt != null && clt.State != CommunicationState.Faulted)
                    clt.Close();
                else
                    clt?.Abort();
            }

            if (verr != null)
                throw new POExtensionException("When getting the LicenseKey from the cloud, an error occurred: " + verr.Code);

            return strKey;
        }

        #region Config Functions

        /// <summary>
        /// All four entity keys must be present, otherwise it throws. Each call returns a new
        /// object, so callers may change fields without affecting other callers.
        /// </summary>
        protected ConfigEntityInfo GetConfigEntityInfo()
        {
            ConfigEntityInfo info = new ConfigEntityInfo();

            if (ConfigParams.ContainsKey("EntityName") && ConfigParams.ContainsKey("NameField")
                && ConfigParams.ContainsKey("ValueField") && ConfigParams.ContainsKey("NameFieldValue"))
            {
                info.EntityName = ConfigParams["EntityName"];
                info.NameField = ConfigParams["NameField"];
                info.ValueField = ConfigParams["ValueField"];
                info.NameFieldValue = ConfigParams["NameFieldValue"];
            }
            else
            {
                throw new POExtensionException("The entity parameters were not set. Please contact support for a new EXE when this error occurs");
            }

            return info;
        }

        /// <summary>
        /// Overrides the configured NameFieldValue, so the license row is always found and created
        /// under the name "LicenseKey".
        /// </summary>
        protected ConfigEntityInfo GetLicenseEntityInfo()
        {
            ConfigEntityInfo info = GetConfigEntityInfo();
            info.NameFieldValue = "LicenseKey";
            return info;
        }

        #endregion

        /// <summary>
        /// The endpoint is chosen in this order: the argument, then BasicRegisterEp, then the
        /// built-in address. Every caller in this class passes null, and a whitespace-only
        /// BasicRegisterEp also falls through to the default.
        /// </summary>
        protected RegisterClient CreateRegisterClient(String strUriEndpoint)
        {
            // The endpoint is read from the configuration parameters when one is given there

            // optional attempt
            if (String.IsNullOrWhiteSpace(strUriEndpoint))
            {
                if (ConfigParams.ContainsKey("BasicRegisterEp"))
                    strUriEndpoint = ConfigParams["BasicRegisterEp"];
            }

            // if still empty, go with the default
	        if (String.IsNullOrWhiteSpace(strUriEndpoint))
            {
                strUriEndpoint = "https://www.vendor.example/crm2011/root/login/membersvc/registerservice.svc";
            }

            // Arbitrary max 2GB so that the register service can accept captchas
            // Note: Increasing this value is what allows the register service to accept captcha images, which were
            //  rejected as too big (64KB) in the default seting
            HttpTransportBindingElement httpBinding = new HttpsTransportBindingElement()
            {
                MaxBufferPoolSize = int.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
                KeepAliveEnabled = false
            };

            // Arbitrary timespan of 2 mins, as response time can be slow
            // Works around the "Socket operation on non-socket" error
            // See: http://stackoverflow.com/questions/2131067/socket-operation-on-non-socket
            //      http://social.msdn.microsoft.com/Forums/en/wcf/thread/0a6a711b-e286-4e5e-8d9d-02653c100578
            CustomBinding customBinding = new CustomBinding(httpBinding);
            // Only the send timeout is raised; the other binding timeouts keep their defaults.
            customBinding.SendTimeout = TimeSpan.FromMinutes(2);

            // A new client is built on every call, and the caller must close or abort it.
            return new RegisterClient(customBinding, new System.ServiceModel.EndpointAddress(strUriEndpoint));
        }

        /// <summary>
        /// FeatureCode is required; the organization id and unique name come from the plugin
        /// context set in Execute.
        /// </summary>
        protected OrgFeatureInfo GetOrgFeatureInfo()
        {
            if (!ConfigParams.ContainsKey("FeatureCode"))
                throw new POExtensionException("When reading the feature code value, an error occurred: No Value Found");
            return new OrgFeatureInfo()
            {
                FeatureCode = ConfigParams["FeatureCode"],
                OrgId = m_ctxt.OrganizationId,
                UniqueOrgName = m_ctxt.OrganizationName
            };
        }

        /// <summary>
        /// Each call issues two organization service requests, so every cloud call above pays for a
        /// version query plus a version request.
        /// </summary>
        protected VersionInfo GetVersionInfo()
        {
            return new VersionInfo()
            {
                ComponentVersion = GetPowerPackVersion(),
                CRMVersion = GetCrmVersion()
            };
        }

        /// <summary>
        /// Filters organization records by uniquename equal to the configured VersionEntityName and
        /// returns the version of the first match, or null when none match.
        /// </summary>
        protected string GetPowerPackVersion()
        {
            if (!ConfigParams.ContainsKey("VersionEntityName"))
                throw new POExtensionException("When reading the current version of the power pack, an error occurred: No Entity Name Found");

            QueryExpression qryExpr = new QueryExpression("organization");
            qryExpr.ColumnSet = new ColumnSet("version");
            qryExpr.Criteria.AddCondition(new ConditionExpression("uniquename", ConditionOperator.Equal, ConfigParams["VersionEntityName"]));
            EntityCollection collCurrentVersion = m_svc.RetrieveMultiple(qryExpr);

            if (collCurrentVersion.Entities.Count > 0)
                return collCurrentVersion.Entities[0].GetAttributeValue<string>("version");
            else
                return null;
        }

        protected string GetCrmVersion()
        {
            Microsoft.Crm.Sdk.Messages.RetrieveVersionRequest verRequest = new Microsoft.Crm.Sdk.Messages.RetrieveVersionRequest();
            Microsoft.Crm.Sdk.Messages.RetrieveVersionResponse verResponse = (Microsoft.Crm.Sdk.Messages.RetrieveVersionResponse)m_svc.Execute(verRequest);
            // A null response is mapped to a fixed version string instead of being dereferenced.
            if (verResponse == null)
                return "CRM 2011 RC0"; // bug in SDK means it doesn't return for RC0
            else
                return verResponse.Version;
        }
        
        /// <summary>
        /// Falls back to the unique organization name from the context when friendlyname is missing
        /// from the retrieved record.
        /// </summary>
        protected string GetOrgFriendlyName()
        {
            Entity entOrg = m_svc.Retrieve("organization", m_ctxt.OrganizationId, new ColumnSet("friendlyname"));
            if (entOrg != null && entOrg.Contains("friendlyname"))
                return entOrg.GetAttributeValue<string>("friendlyname");
            else
                return m_ctxt.OrganizationName;
        }

        /// <summary>
        /// Upserts the key into a single row of the configured entity, identified by NameField
        /// equal to "LicenseKey".
        /// </summary>
        public void SaveLicenseKey(string strKey)
        {
            lock (s_objSaveLicenseKeyLock)
            {
                #region Update Key if Exists, otherwise add new key

                ConfigEntityInfo entityInfo = GetLicenseEntityInfo();

                QueryExpression qryExpr = new QueryExpression(entityInfo.EntityName);
                qryExpr.ColumnSet = new ColumnSet(entityInfo.ValueField);
                qryExpr.Criteria.AddCondition(new ConditionExpression(entityInfo.NameField, ConditionOperator.Equal, entityInfo.NameFieldValue));
                // Newest first, so index 0 is the most recently created row, which is kept, while
                // any older ones are removed below.
                qryExpr.AddOrder("createdon", OrderType.Descending);

                EntityCollection collEntities = m_svcSys.RetrieveMultiple(qryExpr);
                if (collEntities.Entities.Count > 0)
                {
                    Entity entExisting = collEntities.Entities[0];
                    string strLicenseKey = entExisting.GetAttributeValue<string>(entityInfo.ValueField);

                    // Writing only on change avoids an Update call when the stored key already
                    // matches; a null key compared with a null value also skips it.
                    if (strKey != strLicenseKey) // only update if we need to
                    {
                        entExisting[entityInfo.ValueField] = strKey;
                        m_svcSys.Update(entExisting);
                    }

                    //just in case we got multiple rows, clean em up
                    for (int i = 1; i < collEntities.Entities.Count; i++)
                    {
                        // Starts from index 1 so the kept row is never deleted. Each delete has
                        // its own try block, so one failure does not stop the remaining deletes or
                        // fail the save.
                        try
                        {
                            m_svcSys.Delete(entityInfo.EntityName, collEntities.Entities[i].Id);
                        }
                        catch (Exception) { }
                    }
                }
                else
                {
                    // No row exists yet, so one is created carrying both the name and the key.
                    Entity entNew = new Entity(entityInfo.EntityName);
                    entNew[entityInfo.NameField] = entityInfo.NameFieldValue;
                    entNew[entityInfo.ValueField] = strKey;

                    m_svcSys.Create(entNew);
                }
                #endregion
            }
        }

    }
}
