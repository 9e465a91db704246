/*
 * Serializable settings: each CloudConfig holds a name, client id, connection id list and three
 * flags, and CloudList is just a list of them.
 */
using System.Collections.Generic;

namespace TorroNix
{
    [System.Serializable]
    public class CloudConfig
    {
        public string Name = string.Empty;
        public string ClientId = string.Empty;
        public List<string> ConnectionIds = new List<string>();
        public bool AutoConnect;
        public bool ShowNotifications;
        public bool DoPhoneLookup;
    }

    [System.Serializable]
    public class CloudList : List<CloudConfig>
    {
    }
}
