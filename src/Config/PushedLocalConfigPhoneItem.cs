/*
 * View model for the phone page of pushed local settings. It wraps every value of the Phone group
 * from a new PushedLocalConfigPhoneConfigManager in a ModelValue and calls InitModelValues once
 * all are set. It also supplies a PhoneConfig view bound to itself.
 */
using MelnoTec.DMS.WebBrowser.AppWrapping;
using TorroNix.Config.Views;

namespace TorroNix.Config
{
    class PushedLocalConfigPhoneItem : PushedGlobalSettingsConfigItem
    {
        internal PushedLocalConfigPhoneItem(PushedGlobalSettingsGroupItem parent, ConfigurationPartConfigWrapper configWrapper)
            : base(parent, new PushedLocalConfigPhoneConfigManager(), configWrapper)
        {
            var phoneGroup = m_ConfigManager as PushedLocalConfigPhoneConfigManager;

            this.Enabled = new ModelValue<bool>(phoneGroup.Phone.Enabled);
            this.Line = new ModelValue<string>(phoneGroup.Phone.Line);
            this.ExtPrefix = new ModelValue<string>(phoneGroup.Phone.ExtPrefix);
            this.CountryCode = new ModelValue<string>(phoneGroup.Phone.CountryCode);
            this.AreaCode = new ModelValue<string>(phoneGroup.Phone.AreaCode);
            this.IntPhonePrefix = new ModelValue<string>(phoneGroup.Phone.IntPhonePrefix);
            this.ShowNotifications = new ModelValue<bool>(phoneGroup.Phone.ShowNotifications);
            InitModelValues();
        }

        /// <summary>
        /// Asks PhoneManager.Instance for the line names on every read, so this item does not cache
        /// the list.
        /// </summary>
        public string[] LineNames => PhoneManager.Instance.GetLineNames();

        public ModelValue<bool> Enabled { get; private set; }

        public ModelValue<string> Line { get; private set; }

        public ModelValue<string> ExtPrefix { get; private set; }

        public ModelValue<string> CountryCode { get; private set; }

        public ModelValue<string> AreaCode { get; private set; }

        public ModelValue<string> IntPhonePrefix { get; private set; }

        public ModelValue<bool> ShowNotifications { get; private set; }

        /// <summary>
        /// A new PhoneConfig view is built on each read.
        /// </summary>
        public override System.Windows.FrameworkElement EditControl => new PhoneConfig() { DataContext = this };
    }
}
