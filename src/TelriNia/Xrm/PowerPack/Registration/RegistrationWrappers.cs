/*
 * Turns the results of the registration actions into JSON through Utility.ToJSONString. Each
 * wrapper holds one service result (RetrieveResults, a Status or a licence key string) and
 * inherits the Success and ErrorMessage members that every answer carries. Those two members are
 * fixed at true and null, whatever is assigned to them. RegFormValuesWrapper builds the form
 * values sent with a Submit from the chosen plan alone.
 */
using TelriNia.Xrm.PowerPack.PowerCopy.Common;
using TelriNia.Xrm.PowerPack.RegistrationService;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// The answers of RegistrationExtension's actions as JSON. A wrapper is only built once the
    /// service call succeeded; a failed call throws instead.
    /// </summary>
    [DataContract]
    public abstract class ActionResponseWrapper
    {
        [DataMember]
        public bool Success
        {
            get
            {
                // Always true, and the setter discards its value, so setting it, as a deserializer
                // would, still leaves it true.
                return true;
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
                // Always null; its setter discards its value, as Success's does.
                return null;
            }
            set
            {
            }
        }

        public string ToJSONString()
        {
            return Utility.ToJSONString(this);
        }
    }

    [DataContract]
    public class RetrieveResponseWrapper : ActionResponseWrapper
    {
        private RetrieveResults m_results;

        public RetrieveResponseWrapper(RetrieveResults results)
        {
            m_results = results;
        }

        [DataMember]
        public RetrieveResults Results
        {
            get
            {
                return m_results;
            }
            set
            {
                m_results = value;
            }
        }
    }

    [DataContract]
    public class StatusWrapper : ActionResponseWrapper
    {
        private Status m_status;

        public StatusWrapper(Status status)
        {
            m_status = status;
        }

        [DataMember]
        public Status Status
        {
            get
            {
                return m_status;
            }
            set
            {
                m_status = value;
            }
        }
    }

    /// <summary>
    /// Reads back as UpdateKeyResponse, which LicenseKeyStatus.UpdateKeyFromPOExtension expects.
    /// </summary>
    [DataContract]
    public class LicenseKeyWrapper : ActionResponseWrapper
    {
        /// <summary>
        /// The key as GetLicenseKey returned it, null when the reply left it nil.
        /// </summary>
        private string m_strLicenseKey;

        public LicenseKeyWrapper(string strLicenseKey)
        {
            m_strLicenseKey = strLicenseKey;
        }

        [DataMember]
        public string LicenseKey
        {
            get
            {
                return m_strLicenseKey;
            }
            set
            {
                m_strLicenseKey = value;
            }
        }
    }

    public static class RegFormValuesWrapper
    {
        public static RegFormValues GetRegFormValues(string strPlan)
        {
            // Only Plan is set, since RegFormValues has no other member.
            return new RegFormValues() { Plan = strPlan };
        }
    }
}
