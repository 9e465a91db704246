namespace TorroNix
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Server-Konfiguration
    /// </summary>
    [Serializable]
    public class ServerConfig
    {
        #region Fields

        /// <summary>
        /// Gets or sets the name of the server to connect to
        /// </summary>
        public string Name = string.Empty;

        /// <summary>
        /// Gets or sets the server's URI
        /// </summary>
        public string Uri = string.Empty;

        /// <summary>
        /// Gets or sets the server's connection id's
        /// </summary>
        public List<string> ConnectionIds = new List<string>();

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether auto sync with the server is enabled
        /// </summary>
        public bool AutoConnect;

        /// <summary>
        /// Gets or sets a value indicating whether system tray notifications should appear for events on this server
        /// </summary>
        public bool ShowNotifications;

        /// <summary>
        /// Gets or sets a value indicating whether phone lookups shall be performed
        /// </summary>
        public bool DoPhoneLookup;

        /// <summary>
        /// Auto discovery related state
        /// </summary>
        public int AutoDiscoveryState;

        #endregion
    }
}
