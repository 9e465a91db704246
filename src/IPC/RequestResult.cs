/*
 * Common data-contract base for IPC results, carrying the result type, a numeric code, a message
 * and a call id.
 */
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
    [DataContract(Namespace = "http://schemas.melnotec.com/TelneTec/")]
    public class RequestResult
    {
        [DataMember]
        public RequestResultType Type;
        
        [DataMember]
        public int Code;
        
        [DataMember]
        public string Message;
        
        [DataMember]
        public uint CallId;
    }
}
