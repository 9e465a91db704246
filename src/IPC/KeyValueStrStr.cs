using System.Runtime.Serialization;

namespace TorroNix.IPC
{
    /// <summary>
    /// Key-Value(String)-Pair
    /// </summary>
    [DataContract(Namespace = @"http://schemas.melnotec.com/TelneTec/")]
    public class KeyValueStrStr
    {
        /// <summary>
        /// The key
        /// </summary>
        [DataMember]
        public string Key;

        /// <summary>
        /// The value
        /// </summary>
        [DataMember]
        public string Value;
    }
}
