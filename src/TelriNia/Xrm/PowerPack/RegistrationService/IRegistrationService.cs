using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.RegistrationService
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationService", Name = "OrgFeatureInfo")]
    [DebuggerStepThrough]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    public class OrgFeatureInfo : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string FeatureCodeField;
        private Guid OrgIdField;
        private string UniqueOrgNameField;

        public OrgFeatureInfo()
        {
        }

        public ExtensionDataObject ExtensionData
        {
            get
            {
                return extensionDataField;
            }
            set
            {
                extensionDataField = value;
            }
        }

        [DataMember]
        public string FeatureCode
        {
            get
            {
                return FeatureCodeField;
            }
            set
            {
                FeatureCodeField = value;
            }
        }

        [DataMember]
        public Guid OrgId
        {
            get
            {
                return OrgIdField;
            }
            set
            {
                OrgIdField = value;
            }
        }

        [DataMember]
        public string UniqueOrgName
        {
            get
            {
                return UniqueOrgNameField;
            }
            set
            {
                UniqueOrgNameField = value;
            }
        }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationService", Name = "VersionInfo")]
    [DebuggerStepThrough]
    [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
    public class VersionInfo : IExtensibleDataObject
    {
        private ExtensionDataObject extensionDataField;
        private string CRMVersionField;
        private string ComponentVersionField;

        public VersionInfo()
        {
        }

        public ExtensionDataObject ExtensionData
        {
            get
            {
                return extensionDataField;
            }
            set
            {
                extensionDataField = value;
            }
        }

        [DataMember]
        public string CRMVersion
        {
            get
            {
                return CRMVersionField;
            }
            set
            {
                CRMVersionField = value;
            }
        }

        [DataMember]
        public string ComponentVersion
        {
            get
            {
                return ComponentVersionField;
            }
            set
            {
                ComponentVersionField = value;
            }
        }
    }
}
