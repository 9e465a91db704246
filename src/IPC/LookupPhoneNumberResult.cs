using System.Runtime.Serialization;

namespace TorroNix.IPC
{
    /// <summary>
    /// Results of a phone number lookup
    /// </summary>
    [DataContract(Namespace = @"http://schemas.melnotec.com/TelneTec/")]
    public class LookupPhoneNumberResult : RequestResult
    {
        /// <summary>
        /// Results from the server(s)
        /// </summary>
        [DataMember]
        public PhoneServerLookupResult[] Results;
    }
}
