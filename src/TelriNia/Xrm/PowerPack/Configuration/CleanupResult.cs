/*
 * Holds the same three contract values as the cleanup extension: whether any component exists,
 * success and an error message. Here they are plain stored properties that a caller fills in
 * before serialization.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.Configuration
{
    // Data contract object used by integration web service to return data to the caller.
    [DataContract]
    public class CleanupResult
    {


        /// <summary>
        /// Until they are set, the fields keep their defaults: AnyExist and Success read false and
        /// ErrorMessage reads null.
        /// </summary>
        private bool m_boolAnyExist;
        private bool m_boolSuccess;
        private string m_strErrorMessage;

        public CleanupResult()
        {
        }


        [DataMember]
        public bool AnyExist
        {
            get
            {
                return m_boolAnyExist;
            }
            set
            {
                m_boolAnyExist = value;
            }
        }

        [DataMember]
        public bool Success
        {
            get
            {
                return m_boolSuccess;
            }
            set
            {
                m_boolSuccess = value;
            }
        }
        [DataMember]
        public string ErrorMessage
        {
            get
            {
                return m_strErrorMessage;
            }
            set
            {
                m_strErrorMessage = value;
            }
        }
    }
}
