/*
 * Request to open a link with an OpenType action; IPCConnection defaults the action to Goto.
 */
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
  [DataContract(Namespace = "http://schemas.dms-vendor.example/TelneTec/")]
  public class GotoLinkRequest : Request
  {
    [DataMember]
    public string Uri;
    [DataMember]
    public OpenType Action;
  }
}
