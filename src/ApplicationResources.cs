// Parts of the pack-URIs of the home view's icons (Resources/Icons/*_16x16.png, built as WPF resources).
namespace TorroNix
{
    /// <summary>
    /// Holds only const fields, so each value is copied into the code that uses it when that code
    /// is compiled, and changing one needs a rebuild of every user, not just this class.
    /// </summary>
    internal static class ApplicationResources
    {
        public const string AssemblyName = "TorroNix";
        /// <summary>
        /// A WPF pack URI for a resource expects its path to start with "component/" after the
        /// assembly name, which is why this folder part carries that prefix.
        /// </summary>
        public const string IconsFolderName = "component/Resources/Icons";
        public const string PlusIconFileName = "plus_16x16.png";
        public const string ThrashIconFileName = "trash_16x16.png";
        public const string OpenIconFileName = "open_16x16.png";
        public const string HelpIconFileName = "help_16x16.png";
        public const string SettingsIconFileName = "settings_16x16.png";
        public const string UserIconFileName = "user_16x16.png";
        public const string AboutIconFileName = "about_16x16.png";
        public const string CloudIconFileName = "cloud_16x16.png";
        public const string ServerIconFileName = "server_16x16.png";
        public const string RepositoryIconFileName = "repository_16x16.png";
        public const string MailIconFileName = "mail_16x16.png";
        public const string ProductIconFileName = "product_16x16.png";
        public const string WhatNewIconFileName = "whatsnew_16x16.png";
    }
}
