/*
 * Holds the pushed Office add-in settings: the manager creates one group named Office under its
 * RootGroup. That group has a single value, SaveAsMsg, whose key comes from nameof and whose
 * initial value is false.
 */
namespace TorroNix.Config
{
    class PushedOfficeAddInConfigManager : PushConfigManager
    {
        private readonly PushedOfficeAddinConfigGroup m_office;

        internal PushedOfficeAddInConfigManager()
        {
            m_office = new PushedOfficeAddinConfigGroup(RootGroup, nameof(Office));
        }

        public PushedOfficeAddinConfigGroup Office { get { return m_office; } }
    }

    class PushedOfficeAddinConfigGroup : PushGroup
    {
        private readonly JsonConfigPushValue<bool> m_saveAsMsg;

        public PushedOfficeAddinConfigGroup(PushGroup parent, string name)
            : base(parent, name)
        {
            this.m_saveAsMsg = new JsonConfigPushValue<bool>(this, nameof(SaveAsMsg), false);
        }

        public JsonConfigPushValue<bool> SaveAsMsg { get { return m_saveAsMsg; } }
    }
}
