/*
 * Configuration tree entry for connecting to Datev, placed at sort index 190. The constructor
 * copies the current sandbox setting and the phone manager's line names, then calls
 * InitModelValues. Each read of EditControl builds a fresh DatevControl with a new
 * DatevManagerModel over the shared TokenSafe instance, with offline access always off.
 */
namespace TorroNix.DatevExport.Config
{
    using TorroNix.Config;

    using static MelnoTec.Common.tr;

    internal class DatevConfigItem : ModelValuesItem
    {
        private bool _useSandbox;
        private bool _useOfflineAccess;

        public DatevConfigItem(ConfigTreeItemBase parent)
            : base(parent, nameof(DatevConfigItem), _("Mit Datev® verbinden"))
        {
            this._useSandbox = DatevOnlineHelper.UseSandbox;
            this._useOfflineAccess = false;
            this.IconName = "SuV";
            LineNames = PhoneManager.Instance.GetLineNames();
            InitModelValues();               
        }

        public string[] LineNames { get; }

        public override System.Windows.FrameworkElement EditControl => new DatevControl() { DataContext = new DatevManagerModel(_useSandbox, _useOfflineAccess,
            MelnoTec.Common.Singleton<TokenSafe, TokenSafe>.Instance) };

        public override int SortIndex => 190;
    }
}
