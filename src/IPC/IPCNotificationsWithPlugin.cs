using System.Runtime.Serialization;

namespace TorroNix.IPC
{
    /// <summary>
    /// Class used to send multiple notifications, combined with the name of the plugin that created them.
    /// </summary>
    [DataContract(Namespace = @"http://schemas.melnotec.com/TelneTec/")]
    public class IPCNotificationsWithPlugin
    {
        /// <summary>
        /// Name of the plugin with these notifications
        /// </summary>
        [DataMember]
        public string PluginName;

        /// <summary>
        /// Set to true if these notifications are different from the previously sent ones
        /// </summary>
        [DataMember]
        public bool HasChanged;

        /// <summary>
        /// Notifications
        /// </summary>
        [DataMember]
        public IPCNotification[] Notifications;
    }
}
