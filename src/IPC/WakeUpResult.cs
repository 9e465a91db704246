/*
 * Field-less result for a wake-up request, holding only the common status fields.
 */
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
    [DataContract(Namespace = "http://schemas.melnotec.com/TelneTec/")]
    public class WakeUpResult : RequestResult
    {
    }
}
