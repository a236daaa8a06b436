/*
 * Execute fills the private fields from the plugin execution context, from organization service
 * queries and from the parameters passed to the constructor, then serializes the whole object to
 * JSON through the inherited ToJSONString. Lookups run in a fixed order: organization, then user,
 * then feature. Each helper writes its results straight into the fields through out parameters,
 * traces any exception and rethrows it. Execute catches that exception and records it in Success
 * and ErrorMessage, so the caller always receives a JSON result and never an exception. Fields
 * filled before a failure keep their values and are serialized along with Success = false.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.RegistrationService;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.Registration
{
   /// <summary>
   /// Collects organization, user and feature details for the support form
   /// </summary>
   [DataContract]
   public class SupportFormExtension : POExtension
   {
      #region Private members

      /// <summary>
      /// Stays false until all three lookups in Execute have returned; a caught exception sets it
      /// back to false.
      /// </summary>
      private bool _success;

      /// <summary>
      /// Null on success; on failure it holds the full exception text, including the stack trace.
      /// </summary>
      private string _errorMessage;

      private Guid _orgId;

      private string _orgName;

      private string _orgVersion;

      private Guid _userId;

      private string _userFirstName;

      private string _userLastName;

      private string _userEmailAddress;

      private string _featureCode;

      private string _powerPackName;

      private string _powerPackVersion;

      /// <summary>
      /// Number of active users reported by RetrieveOrganizationResources, not a count of
      /// systemuser records.
      /// </summary>
      private int _userCount;

      private string _supportPageUrl;

      private string _featurePortalUrl;

      /// <summary>
      /// Source of the keys that GetFeatureMetadata requires: ppVersion, funtionName, spURL and
      /// featurePortalURL.
      /// </summary>
      private readonly Dictionary<string, string> _extensionParams;

      #endregion

      #region Constructor

      /// <summary>
      /// A null dictionary is rejected here, so GetFeatureMetadata never has to check for one.
      /// </summary>
      public SupportFormExtension(Dictionary<string, string> extensionParams)
      {
         _extensionParams = extensionParams ?? throw new InvalidPluginExecutionException("Null extension parameters");
      }

      #endregion

      #region DataMembers

      /// <summary>
      /// Each data member exposes its backing field to the serializer. The setter stores nothing,
      /// so values can only change through the fields inside this class, and deserializing into
      /// this type leaves every field at its default.
      /// </summary>
      [DataMember]
      public bool Success
      {
         get
         {
            return _success;
         }
         set
         {
         }
      }

      [DataMember]
      public string ErrorMessage
      {
         get
         {
            return _errorMessage;
         }
         set
         {
         }
      }

      [DataMember]
      public Guid OrgId
      {
         get
         {
            return _orgId;
         }
         set
         {
         }
      }

      [DataMember]
      public string OrgName
      {
         get
         {
            return _orgName;
         }
         set
         {
         }
      }

      [DataMember]
      public string OrgVersion
      {
         get
         {
            return _orgVersion;
         }
         set
         {
         }
      }

      [DataMember]
      public Guid UserId
      {
         get
         {
            return _userId;
         }
         set
         {
         }
      }

      [DataMember]
      public string UserFirstName
      {
         get
         {
            return _userFirstName;
         }
         set
         {
         }
      }

      [DataMember]
      public string UserLastName
      {
         get
         {
            return _userLastName;
         }
         set
         {
         }
      }

      [DataMember]
      public string UserEmailAddress
      {
         get
         {
            return _userEmailAddress;
         }
         set
         {
         }
      }

      [DataMember]
      public string FeatureCode
      {
         get
         {
            return _featureCode;
         }
         set
         {
         }
      }

      [DataMember]
      public string PowerPackName
      {
         get
         {
            return _powerPackName;
         }
         set
         {
         }
      }

      [DataMember]
      public string PowerPackVersion
      {
         get
         {
            return _powerPackVersion;
         }
         set
         {
         }
      }

      [DataMember]
      public int UserCount
      {
         get
         {
            return _userCount;
         }
         set
         {
         }
      }

      [DataMember]
      public string SupportPageUrl
      {
         get
         {
            return _supportPageUrl;
         }
         set
         {
         }
      }

      [DataMember]
      public string FeaturePortalUrl
      {
         get
         {
            return _featurePortalUrl;
         }
         set
         {
         }
      }

      #endregion

      /// <summary>
      /// Gathers the support form details and returns them as JSON
      /// </summary>
      public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
      {
         var tracingSvc = (ITracingService)pvdr.GetService(typeof(ITracingService));
         var context = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));

         tracingSvc.Trace("[SupportFormExtension][Execute] - Start - " + DateTime.Now);
         tracingSvc.Trace(string.Format("[SupportFormExtension][Execute] - Correlation Id : [{0}], Operation Id : [{1}]", context.CorrelationId, context.OperationId));

         // Every step writes directly into a field. If, say, GetUserMetadata throws, the
         // organization fields are already set and still appear in the JSON next to Success =
         // false.
         try
         {
            tracingSvc.Trace("[SupportFormExtension][Execute] - Get ORG Metadata");
            _orgId = context.OrganizationId;
            tracingSvc.Trace(string.Format("[SupportFormExtension][Execute] - OrgId = {0}", OrgId));

            // The out arguments bind to the private fields, so the results land in the object
            // without any later copy.
            GetORGMetadata(context, svc, tracingSvc, out _orgName, out _orgVersion, out _userCount);

            tracingSvc.Trace("[SupportFormExtension][Execute] - ORG Name = " + (OrgName ?? ""));
            tracingSvc.Trace("[SupportFormExtension][Execute] - ORG Version = " + (OrgVersion ?? ""));
            tracingSvc.Trace(string.Format("[SupportFormExtension][Execute] - User Count = {0}", UserCount));

            tracingSvc.Trace("[SupportFormExtension][Execute] - Get User Metafdata");
            _userId = context.UserId;
            tracingSvc.Trace(string.Format("[SupportFormExtension][Execute] - User Id = {0}", UserId));

            GetUserMetadata(UserId, svc, tracingSvc, out _userFirstName, out _userLastName, out _userEmailAddress);

            tracingSvc.Trace("[SupportFormExtension][Execute] - UserFirstName =" + (UserFirstName ?? ""));
            tracingSvc.Trace("[SupportFormExtension][Execute] - UserLastName =" + (UserLastName ?? ""));
            tracingSvc.Trace("[SupportFormExtension][Execute] - UserEmailAddress =" + (UserEmailAddress ?? ""));

            tracingSvc.Trace("[SupportFormExtension][Execute] - Get Feature Code");
            // Output mapping follows parameter order: ppVersion goes to _powerPackVersion,
            // funtionName goes to _powerPackName, and the value found by the feature query goes to
            // _featureCode.
            GetFeatureMetadata(_extensionParams, svc, tracingSvc, out _powerPackVersion, out _powerPackName, out _featureCode, out _supportPageUrl, out _featurePortalUrl);

            tracingSvc.Trace("[SupportFormExtension][Execute] - FeatureCode = " + (FeatureCode ?? ""));
            tracingSvc.Trace("[SupportFormExtension][Execute] - PowerPackName = " + (PowerPackName ?? ""));
            tracingSvc.Trace("[SupportFormExtension][Execute] - PowerPackVersion = " + (PowerPackVersion ?? ""));
            tracingSvc.Trace("[SupportFormExtension][Execute] - SupportPageUrl = " + (SupportPageUrl ?? ""));

            // Reached only after every helper has returned without throwing.
            _success = true;
            tracingSvc.Trace(string.Format("[SupportFormExtension][Execute] - Success = {0}", Success));
         }
         catch (Exception e)
         {
            // The exception is turned into result data rather than rethrown, so a plugin failure
            // never reaches the caller.
            tracingSvc.Trace("[SupportFormExtension][Execute] - Error = " + e.ToString());

            _success = false;
            _errorMessage = e.ToString();
         }
         finally
         {
            tracingSvc.Trace("[SupportFormExtension][Execute] - End - " + DateTime.Now);
         }

         // Serialization runs after the try block, so success and failure both return the same
         // JSON shape.
         return ToJSONString();
      }

      /// <summary>
      /// Sends two requests, current organization and organization resources, before assigning any
      /// output. A failure in either one therefore leaves all three outputs unassigned and
      /// rethrows.
      /// </summary>
      private void GetORGMetadata(IPluginExecutionContext context, IOrganizationService svc, ITracingService tracingSvc, out string orgName, out string orgVersion, out int userCount)
      {
         try
         {
            tracingSvc.Trace("[SupportFormExtension][GetORGMetadata] - Before retrieve current organization");
            var orgResponse = (RetrieveCurrentOrganizationResponse)svc.Execute(new RetrieveCurrentOrganizationRequest());

            tracingSvc.Trace("[SupportFormExtension][GetORGMetadata] - Before retrieve organization resources");
            var orgResources = (RetrieveOrganizationResourcesResponse)svc.Execute(new RetrieveOrganizationResourcesRequest());


            tracingSvc.Trace("[SupportFormExtension][GetORGMetadata] - OrgName = context.OrganizationName");
            // The context name wins whenever it is non-null. If context.OrganizationName is null,
            // the unique name from the response is used instead.
            orgName = context.OrganizationName ?? orgResponse.Detail.UniqueName;

            tracingSvc.Trace("[SupportFormExtension][GetORGMetadata] - OrgVersion =");
            orgVersion = orgResponse.Detail.OrganizationVersion;

            tracingSvc.Trace("[SupportFormExtension][GetORGMetadata] - getting current active user count");
            userCount = orgResources.OrganizationResources.CurrentNumberOfActiveUsers;
         }
         catch (Exception e)
         {
            // A bare throw keeps the original stack trace for the ErrorMessage that Execute
            // records.
            tracingSvc.Trace("[SupportFormExtension][GetORGMetadata][Error] = " + e.ToString());
            throw;
         }
      }

      /// <summary>
      /// Copies three parameter values to the outputs unchanged, then looks up a ppfia_feature
      /// record whose ppfia_featurecode equals the value under funtionName. That record's
      /// ppfia_name becomes the featureCode output.
      /// </summary>
      private void GetFeatureMetadata(Dictionary<string, string> extensionParams, IOrganizationService svc, ITracingService tracingSvc, out string ppVersion, out string functionName, out string featureCode, out string spURL, out string fpURL)
      {
         #region Get the function name and the feature code from the parameters
         // Preset so that featureCode stays null when no record matches or the record has no name,
         // without raising an error.
         featureCode = null;
         try
         {
            tracingSvc.Trace("[SupportFormExtension][GetFeatureMetadata] - Get function name and the feature code from the params");
            // The && chain short-circuits, so a missing key stops the checks and leads to the
            // ArgumentException. A key that is present with a null value still passes this check.
            if (extensionParams.TryGetValue("ppVersion", out ppVersion)
                && extensionParams.TryGetValue("funtionName", out functionName)
                && extensionParams.TryGetValue("spURL", out spURL)
                && extensionParams.TryGetValue("featurePortalURL", out fpURL)
               )
            {
               //All needed values are set
            }
            else
            {
               throw new ArgumentException("The parameters need to have all 4 params plus a support page URL or null");
            }

            // Only the function name must be non-blank; the version and both URLs may be empty or
            // null.
            if (string.IsNullOrWhiteSpace(functionName))
            {
               throw new ArgumentException("Your feature name is missing. Your feature name is " + (functionName ?? ""));
            }

            tracingSvc.Trace("[SupportFormExtension][GetFeatureMetadata] - Call the name to get the code");
            QueryExpression qe = new QueryExpression("ppfia_feature");
            qe.ColumnSet = new ColumnSet("ppfia_name");
            qe.Criteria.AddCondition("ppfia_featurecode", ConditionOperator.Equal, functionName);
            // No ordering is set on the query, so when several features share the code, which
            // record is returned is up to the service.
            Entity retrievedFeature = svc.RetrieveMultiple(qe).Entities.FirstOrDefault();

            if (retrievedFeature != null)
            {
               // Contains is false when the attribute has no value, and in that case featureCode
               // keeps its null.
               if (retrievedFeature.Contains("ppfia_name"))
               {
                  featureCode = retrievedFeature.GetAttributeValue<string>("ppfia_name");
               }
            }
         }
         catch (Exception e)
         {
            tracingSvc.Trace("[SupportFormExtension][GetFeatureMetadata][Error] = " + e.ToString());
            throw;
         }
         #endregion
      }

      /// <summary>
      /// Reads the three columns of the systemuser record. GetAttributeValue yields null for any
      /// column that has no value, so the outputs may be null without an error.
      /// </summary>
      private void GetUserMetadata(Guid userId, IOrganizationService svc, ITracingService tracingSvc, out string userFirstName, out string userLastName, out string userEmailAddress)
      {
         try
         {
            tracingSvc.Trace("[SupportFormExtension][GetUserMetadata] - Retrieving User Metadata");
            Entity userEntity = svc.Retrieve("systemuser",
                                                      userId,
                                                      new ColumnSet("firstname", "lastname", "internalemailaddress"));
            tracingSvc.Trace("[SupportFormExtension][GetUserMetadata] - Finished Retrieving User Metadata");

            userFirstName = userEntity.GetAttributeValue<string>("firstname");
            userLastName = userEntity.GetAttributeValue<string>("lastname");
            userEmailAddress = userEntity.GetAttributeValue<string>("internalemailaddress");
         }
         catch (Exception e)
         {
            tracingSvc.Trace("[SupportFormExtension][GetUserMetadata][Error] = " + e.ToString());
            throw;
         }
      }
   }
}
