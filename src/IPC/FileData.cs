/*
 * Serializable file description: a source id, a source file path and a file name.
 */
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
  [DataContract(Namespace="http://schemas.dms-vendor.example/TelneTec/")]
  public class FileData
  {
    [DataMember]
    public string SourceId;
    [DataMember]
    public string SourceFile;
    [DataMember]
    public string FileName;
  }
}
