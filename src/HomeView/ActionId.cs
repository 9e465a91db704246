// Ids of the connection menu entries and of the server settings page opened from the menu.
namespace TorroNix.HomeView
{
    internal static class ActionId
    {
        public const string ItemSearch = "ItemSearch";
        public const string ItemHotfolder = "ItemHotfolder";
        public const string ItemScanImport = "ItemScanImport";

        /// <summary>
        /// Appended to the connection id: path of the SSL page below the server's settings node.
        /// </summary>
        public const string FeatureSslServer = "/SslServer";
    }
}
