/*
 * Data contract for a single phone lookup hit, grouped by ResultGroup, shown as DisplayText and
 * carrying its actions.
 */
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
    [DataContract(Namespace = "http://schemas.melnotec.com/TelneTec/")]
    public class PhoneLookupResult
    {
        [DataMember]
        public string ResultGroup;

        [DataMember]
        public string DisplayText;

        [DataMember]
        public PhoneLookupAction[] Actions;
    }
}
