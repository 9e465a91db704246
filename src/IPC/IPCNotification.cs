/*
 * Serializable notification sent over IPC, with an id, a due date, a title, a description and its
 * list of actions.
 */
using System;
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
  [DataContract(Namespace="http://schemas.dms-vendor.example/TelneTec/")]
  public class IPCNotification
  {
    [DataMember]
    public string Id;
    [DataMember]
    public DateTime DueDate;
    [DataMember]
    public string Title;
    [DataMember]
    public string Description;
    [DataMember]
    public IPCNotificationAction[] Actions;
  }
}
