/*
 * Data contract for an IPC request that carries a connection URI, a session id, a parent window
 * handle, application and requesting user names, a description and a lifetime. Every field is
 * serialized.
 */
using System;
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
  [DataContract(Namespace="http://schemas.dms-vendor.example/TelneTec/")]
  public class CreateImpersonalisationTokenRequest : Request
  {
    [DataMember]
    public Uri ConnectionUri;

    [DataMember]
    public string SessionId;

    [DataMember]
    public IntPtr ParentWindow;

    [DataMember]
    public string ApplicationName;

    [DataMember]
    public string Description;

    [DataMember]
    public string RequestingUserName;

    [DataMember]
    public string RequestingUserDisplayName;

    [DataMember]
    public TimeSpan LifeTime;
  }

}
