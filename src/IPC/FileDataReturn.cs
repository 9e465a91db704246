/*
 * Pairs a source id with a file link in IPC replies.
 */
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
  [DataContract(Namespace="http://schemas.dms-vendor.example/TelneTec/")]
  public class FileDataReturn
  {
    [DataMember]
    public string SourceId;
    [DataMember]
    public string FileLink;
  }
}
