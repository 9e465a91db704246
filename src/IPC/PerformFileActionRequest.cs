/*
 * Data contract for a request to run the action at ActionLink on the given main-file data.
 */
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
    [DataContract(Namespace = "http://schemas.melnotec.com/TelneTec/")]
    public class PerformFileActionRequest : Request
    {
        [DataMember]
        public string ActionLink;
        
        [DataMember]
        public MainFileData[] FileData;
    }
}
