/*
 * Removes named plug-in assemblies and web resources from the organization when asked, and reports
 * the outcome through data-contract properties. Execute gets a service from the factory and builds
 * one SolutionComponentManager for each kind of component. When the parameter string equals the
 * clear option, it deletes every match. It then returns the object serialized by ToJSONString.
 * AnyExist reads the managers, so it only works after Execute has created them.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Org.BouncyCastle.Crypto.Prng;
using TelriNia.Xrm.Common;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.Configuration
{
    [DataContract]
    public abstract class CleanupExtensionBase : POExtension
    {
        /// <summary>
        /// The name arrays come from the constructor, but the managers built from them are only
        /// assigned in Execute.
        /// </summary>
        protected string[] m_astrPlugins;
        protected SolutionComponentManager m_mgrPlugins;
        protected string[] m_astrWebResources;
        protected SolutionComponentManager m_mgrWebResources;

        private string m_strError;


        
        public CleanupExtensionBase(string[] astrPlugins, string[] astrWebResources)
        {
            m_astrPlugins = astrPlugins;
            m_astrWebResources = astrWebResources;
        }

        [DataMember]
        public bool AnyExist
        {
            get
            {
                return m_mgrPlugins.AnyExist() || m_mgrWebResources.AnyExist();
            }
            set
            {
            }
        }

        /// <summary>
        /// Success always reads true, and any value assigned to it, including the one in Execute,
        /// is discarded.
        /// </summary>
        [DataMember]
        public bool Success
        {
            get
            {
                return true;
            }
            set
            {
            }
        }

        [DataMember]
        public string ErrorMessage {
            get
            {
                return m_strError;
            }
            set
            {
                m_strError = value;
            }
        }

        public override string Execute(string strParams,
        System.IServiceProvider pvdr,
        IOrganizationService svc)
        {
            // Create an organization service running as the system user.
            IOrganizationService service = ((IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory))).CreateOrganizationService(null);


            // Both managers share this one service, so their lookups and deletions run under the
            // same identity.
            m_mgrPlugins = new SolutionComponentManager(CrmSchema.PluginAssemblyEntityName, CrmSchema.PluginAssembly.Name, m_astrPlugins, service);
            m_mgrWebResources = new SolutionComponentManager(CrmSchema.Webresource.EntityLogicalName, CrmSchema.PluginAssembly.Name, m_astrWebResources, service);

            // With any other parameter value nothing is deleted, and the managers only serve the
            // existence check.
            if (strParams == ConfigurationOptionsManager.ClearOption)
            {
                m_mgrPlugins.DeleteAll();
                m_mgrWebResources.DeleteAll();
            }

            Success = true;

            return ToJSONString();
        }
    }
}
