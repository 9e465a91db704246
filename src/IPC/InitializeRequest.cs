using System.Runtime.Serialization;

namespace TorroNix.IPC
{
    /// <summary>
    /// Initialize request
    /// </summary>
    [DataContract(Namespace = @"http://schemas.melnotec.com/TelneTec/")]
    public class InitializeRequest : Request
    {
        /// <summary>
        /// Minimum API version the client can support (minimum of this functions MinSupportedAsClientAPIVersion and MaxSupportedAsClientAPIVersion...)
        /// </summary>
        [DataMember]
        public uint MinAPIVersion;

        /// <summary>
        /// Maximum API version the client can support (maximum of this functions MinSupportedAsClientAPIVersion and MaxSupportedAsClientAPIVersion...)
        /// </summary>
        [DataMember]
        public uint MaxAPIVersion;
    }
}
