/*
 * Data contract request to save SourceFile under FileName, also creating a checkout when
 * CreateCheckout is set.
 */
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
    [DataContract(Namespace = "http://schemas.melnotec.com/TelneTec/")]
    public class SaveFileAsRequest : Request
    {
        [DataMember]
        public string SourceFile;

        [DataMember]
        public string FileName;

        [DataMember]
        public bool CreateCheckout;
    }
}
