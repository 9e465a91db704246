/*
 * One action of an IPC notification: a display name, the link it triggers and whether it is the
 * default.
 */
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
  [DataContract(Namespace="http://schemas.dms-vendor.example/TelneTec/")]
  public class IPCNotificationAction
  {
    [DataMember]
    public string DisplayName;
    [DataMember]
    public string ActionLink;
    [DataMember]
    public bool IsDefault;
  }
}
