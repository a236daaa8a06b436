/*
 * Declares the data contracts that the registration service's replies and the Submit form values
 * are read from and written as. ErrorCode holds an int Code, RetrieveResults holds the pricing
 * plans and a captcha, Status holds a description, SubmitResults holds a licence key and a Status,
 * and RegFormValues holds the plan. Each class is a plain holder whose properties store and return
 * their backing fields unchanged. The Namespace and Name on each contract fix the XML names the
 * serializer uses.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.RegistrationService
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationService", Name = "ErrorCode")]
    public class ErrorCode
    {
        /// <summary>
        /// An int, so Code reads 0 when the reply has no Code element.
        /// </summary>
        private int CodeField;

        [DataMember]
        public int Code
        {
            get
            {
                return CodeField;
            }
            set
            {
                CodeField = value;
            }
        }
    }

    /// <summary>
    /// The pricing plans to choose from, and the captcha that the submit must answer.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationService", Name = "RetrieveResults")]
    public class RetrieveResults
    {
        /// <summary>
        /// Null when the reply leaves the plans out.
        /// </summary>
        private string[] PricingPlansField;
        private string CaptchaUuidField;
        private string CaptchaImageField;

        /// <summary>
        /// With no Order given, the serializer writes these members in alphabetical order:
        /// CaptchaImage, CaptchaUuid, PricingPlans.
        /// </summary>
        [DataMember]
        public string[] PricingPlans
        {
            get
            {
                return PricingPlansField;
            }
            set
            {
                PricingPlansField = value;
            }
        }

        [DataMember]
        public string CaptchaUuid
        {
            get
            {
                return CaptchaUuidField;
            }
            set
            {
                CaptchaUuidField = value;
            }
        }

        [DataMember]
        public string CaptchaImage
        {
            get
            {
                return CaptchaImageField;
            }
            set
            {
                CaptchaImageField = value;
            }
        }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationService", Name = "Status")]
    public class Status
    {
        private string DescriptionField;

        [DataMember]
        public string Description
        {
            get
            {
                return DescriptionField;
            }
            set
            {
                DescriptionField = value;
            }
        }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationService", Name = "SubmitResults")]
    public class SubmitResults
    {
        private string LicenseKeyField;
        private Status StatusField;

        [DataMember]
        public string LicenseKey
        {
            get
            {
                return LicenseKeyField;
            }
            set
            {
                LicenseKeyField = value;
            }
        }

        [DataMember]
        public Status Status
        {
            get
            {
                return StatusField;
            }
            set
            {
                StatusField = value;
            }
        }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationService", Name = "RegFormValues")]
    public class RegFormValues
    {
        private string PlanField;

        [DataMember]
        public string Plan
        {
            get
            {
                return PlanField;
            }
            set
            {
                PlanField = value;
            }
        }
    }
}
