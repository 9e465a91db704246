/*
 * Request naming a closed file; IPCInterface treats a null StopAfterUpdate as false.
 */
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
  [DataContract(Namespace = "http://schemas.dms-vendor.example/TelneTec/")]
  public class DocumentClosedRequest : Request
  {
    [DataMember]
    public string FilePath;
    [DataMember]
    public bool? StopAfterUpdate;
  }
}
