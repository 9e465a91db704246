/*
 * Reply that carries the created token string alongside the RequestResult status fields.
 */
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
  [DataContract(Namespace="http://schemas.dms-vendor.example/TelneTec/")]
  public class CreateImpersonalisationTokenResult : RequestResult
  {
    [DataMember]
    public string Token;
  }
}
