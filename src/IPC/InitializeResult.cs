using System.Runtime.Serialization;

namespace TorroNix.IPC
{
    /// <summary>
    /// Result of the Initialize call
    /// </summary>
    [DataContract(Namespace = @"http://schemas.melnotec.com/TelneTec/")]
    public class InitializeResult : RequestResult
    {
        /// <summary>
        /// API version of the server
        /// </summary>
        [DataMember]
        public uint APIVersion;

        /// <summary>
        /// Version of the native Word/Excel/... client
        /// </summary>
        [DataMember]
        public string ClientVersion;
    }
}
