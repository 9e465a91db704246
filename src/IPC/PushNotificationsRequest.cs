/*
 * Data contract request that pushes notifications, grouped with their plugins, to the connection
 * identified by ConnectionUri.
 */
using System.Runtime.Serialization;

namespace TorroNix.IPC
{
    [DataContract(Namespace = "http://schemas.melnotec.com/TelneTec/")]
    public class PushNotificationsRequest : Request
    {
        [DataMember]
        public string ConnectionUri;
        
        [DataMember]
        public IPCNotificationsWithPlugin[] Notifications;
    }
}
