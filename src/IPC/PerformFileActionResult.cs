/*
 * Result of a file action, carrying the returned main-file links alongside the common status
 * fields.
 */
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
    [DataContract(Namespace = "http://schemas.melnotec.com/TelneTec/")]
    public class PerformFileActionResult : RequestResult
    {
        [DataMember]
        public MainFileDataReturn[] FileLinks;
    }
}
