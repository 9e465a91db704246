/*
 * Result with no data beyond what RequestResult carries.
 */
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
  [DataContract(Namespace="http://schemas.dms-vendor.example/TelneTec/")]
  public class CloseResult : RequestResult
  {

  }
}
