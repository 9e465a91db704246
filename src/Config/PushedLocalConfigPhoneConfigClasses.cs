/*
 * Defines the Phone section of a pushed local configuration. It is made of a group of seven
 * JsonConfigPushValue settings and a manager that places the group under its RootGroup as Phone.
 */
namespace TorroNix.Config
{
    class PushedLocalConfigPhoneConfigGroup : PushGroup
    {
        private readonly JsonConfigPushValue<bool> m_enabled;
        private readonly JsonConfigPushValue<string> m_line;
        private readonly JsonConfigPushValue<string> m_extPrefix;
        private readonly JsonConfigPushValue<string> m_countryCode;
        private readonly JsonConfigPushValue<string> m_areaCode;
        private readonly JsonConfigPushValue<string> m_intPhonePrefix;
        private readonly JsonConfigPushValue<bool> m_showNotifications;

        public PushedLocalConfigPhoneConfigGroup(PushGroup parent, string name)
            : base(parent, name)
        {
            // Keys come from nameof, so each stored key equals its property name, e.g. Enabled or
            // AreaCode; renaming a property changes the stored key.
            this.m_enabled = new JsonConfigPushValue<bool>(this, nameof(Enabled), true);
            this.m_line = new JsonConfigPushValue<string>(this, nameof(Line), null);
            this.m_extPrefix = new JsonConfigPushValue<string>(this, nameof(ExtPrefix), null);
            // Only Enabled (true), CountryCode (DE) and ShowNotifications (false) get non-null
            // initial values; Line, ExtPrefix, AreaCode and IntPhonePrefix start as null, so
            // readers can receive null strings.
            this.m_countryCode = new JsonConfigPushValue<string>(this, nameof(CountryCode), "DE");
            this.m_areaCode = new JsonConfigPushValue<string>(this, nameof(AreaCode), null);
            this.m_intPhonePrefix = new JsonConfigPushValue<string>(this, nameof(IntPhonePrefix), null);
            this.m_showNotifications = new JsonConfigPushValue<bool>(this, nameof(ShowNotifications), false);
        }

        public JsonConfigPushValue<bool> Enabled { get { return m_enabled; } }

        public JsonConfigPushValue<string> Line { get { return m_line; } }

        public JsonConfigPushValue<string> ExtPrefix { get { return m_extPrefix; } }

        public JsonConfigPushValue<string> CountryCode { get { return m_countryCode; } }

        public JsonConfigPushValue<string> AreaCode { get { return m_areaCode; } }

        public JsonConfigPushValue<string> IntPhonePrefix { get { return m_intPhonePrefix; } }

        public JsonConfigPushValue<bool> ShowNotifications { get { return m_showNotifications; } }
    }

    class PushedLocalConfigPhoneConfigManager : PushConfigManager
    {
        private readonly PushedLocalConfigPhoneConfigGroup m_phoneGroup;

        internal PushedLocalConfigPhoneConfigManager()
        {
            // The group name comes from nameof(Phone), matching the property that exposes it.
            m_phoneGroup = new PushedLocalConfigPhoneConfigGroup(RootGroup, nameof(Phone));
        }

        public PushedLocalConfigPhoneConfigGroup Phone { get {  return m_phoneGroup; } }
    }
}
