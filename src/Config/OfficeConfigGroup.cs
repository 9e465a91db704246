/*
 * Config group exposing one JSON-backed boolean setting, which it fetches once in the constructor
 * from the shared OutlookAddinSettingsCollector singleton, passing itself as the owner.
 */
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.Config
{
    internal class OfficeConfigGroup : ConfigGroup
    {
        private readonly JsonConfigFileValue<bool> _saveAsMsg;

        public OfficeConfigGroup(IGroupParent parent, string name) : base(parent, name)
        {
            this._saveAsMsg = Singleton<OutlookAddinSettingsCollector, OutlookAddinSettingsCollector>.Instance.GetSaveAsMsgProperty(this);
        }

        public JsonConfigFileValue<bool> SaveAsMsg
        {
            get
            {
                return this._saveAsMsg;
            }
        }
    }
}
