namespace TorroNix
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Serverliste
    /// </summary>
    [Serializable]
    public class ServerList : List<ServerConfig>
    {
    }
}
