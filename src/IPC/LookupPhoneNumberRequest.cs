using System.Runtime.Serialization;

namespace TorroNix.IPC
{
    /// <summary>
    /// Request for phone number lookup
    /// </summary>
    [DataContract(Namespace = @"http://schemas.melnotec.com/TelneTec/")]
    public class LookupPhoneNumberRequest : Request
    {
        /// <summary>
        /// Phone number to lookup
        /// </summary>
        [DataMember]
        public string PhoneNumber;
        
        /// <summary>
        /// Urls of the connections to lookup (if empty, the lookup is only made on the default connection)
        /// </summary>
        [DataMember]
        public string[] ConnectionUris;
    }
}
