/*
 * Data contract for an action offered with a phone lookup hit: its display name, its link and
 * whether it is the default.
 */
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
    [DataContract(Namespace = "http://schemas.melnotec.com/TelneTec/")]
    public class PhoneLookupAction
    {
        [DataMember]
        public string DisplayName;

        [DataMember]
        public string ActionLink;

        [DataMember]
        public bool IsDefault;
    }
}
