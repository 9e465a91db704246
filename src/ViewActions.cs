using System.Collections.Generic;

namespace TorroNix
{
    /// <summary>
    /// Container class for holding views and the matching actions.
    /// </summary>
    internal class ViewActions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ViewActions"/> class.
        /// </summary>
        public ViewActions()
        {
            this.DefaultActions = new HashSet<string>();
            this.AdditionalActions = new List<MelnoTec.DMS.ClientPlugin.API.IAction>();
            this.AdditionalToolbarActions = new List<MelnoTec.DMS.ClientPlugin.API.IToolbarAction>();
        }

        /// <summary>
        /// Gets the default actions.
        /// </summary>
        /// <value>
        /// The default actions.
        /// </value>
        public HashSet<string> DefaultActions
        {
            get; private set;
        }

        /// <summary>
        /// Gets the additional actions.
        /// </summary>
        /// <value>
        /// The additional actions.
        /// </value>
        public List<MelnoTec.DMS.ClientPlugin.API.IAction> AdditionalActions
        {
            get; private set;
        }

        /// <summary>
        /// Gets the additional toolbar actions.
        /// </summary>
        /// <value>
        /// The additional toolbar actions.
        /// </value>
        public List<MelnoTec.DMS.ClientPlugin.API.IToolbarAction> AdditionalToolbarActions
        {
            get; private set;
        }

        /// <summary>
        /// Per-action switches named by the menu entries (nameof keys): true when DefaultActions holds the switch's own name.
        /// </summary>
        private bool Has([System.Runtime.CompilerServices.CallerMemberName] string key = null) => DefaultActions.Contains(key);

        public bool CanAddcloud => Has(); public bool CanAddfile => Has(); public bool CanAddpac => Has(); public bool CanAddserver => Has();
        public bool CanArchivefile => Has(); public bool CanArchivefiles => Has(); public bool CanChangepassword => Has(); public bool CanCheckoutinfo => Has();
        public bool CanClipboard => Has(); public bool CanComparefiles => Has(); public bool CanComparesinglefile => Has(); public bool CanConnect => Has();
        public bool CanConverttoPDF => Has(); public bool CanConverttoPDFV2 => Has(); public bool CanCopy => Has(); public bool CanCreateDesktopShortcut => Has();
        public bool CanCreatedocument => Has(); public bool CanCreateversion => Has(); public bool CanCreateversions => Has(); public bool CanCut => Has();
        public bool CanDataExport => Has(); public bool CanDataImport => Has(); public bool CanDatevexport => Has(); public bool CanDatevexportfile => Has();
        public bool CanDeletefile => Has(); public bool CanDeletefiles => Has(); public bool CanDestroy => Has(); public bool CanDestroyfiles => Has();
        public bool CanDisconnect => Has(); public bool CanDownload => Has(); public bool CanDropalllocks => Has(); public bool CanDropalllocksfiles => Has();
        public bool CanDroplock => Has(); public bool CanDroplockfiles => Has(); public bool CanDropuserlocks => Has(); public bool CanDropuserlocksfiles => Has();
        public bool CanEditfiles => Has(); public bool CanEditpacServer => Has(); public bool CanEditpaths => Has(); public bool CanEditserver => Has();
        public bool CanEditsinglefile => Has(); public bool CanFind => Has(); public bool CanFindfiles => Has(); public bool CanInvite => Has();
        public bool CanLinkIn => Has(); public bool CanLinkInRenameto => Has(); public bool CanLinkItem => Has(); public bool CanLinkeditor => Has();
        public bool CanLogoff => Has(); public bool CanMailRenameto => Has(); public bool CanMailto => Has(); public bool CanMarkfavories => Has();
        public bool CanMarkfavory => Has(); public bool CanNewfile => Has(); public bool CanNewserver => Has(); public bool CanOcrfilesaddtext => Has();
        public bool CanOcrfilesoverride => Has(); public bool CanOcrfilesoverwrite => Has(); public bool CanOpenfilereadwrite => Has(); public bool CanOpenfilesreadonly => Has();
        public bool CanOpenfilesreadwrite => Has(); public bool CanOpensinglefilereadonly => Has(); public bool CanOpensinglefilereadwrite => Has(); public bool CanPaste => Has();
        public bool CanPrintfile => Has(); public bool CanPrintfiles => Has(); public bool CanReceivenotification => Has(); public bool CanReceivenotifications => Has();
        public bool CanReconnect => Has(); public bool CanRemoveserver => Has(); public bool CanRename => Has(); public bool CanReverttoversion => Has();
        public bool CanRevertversion => Has(); public bool CanSavepacjournal => Has(); public bool CanScanfile => Has(); public bool CanShowfieldmanager => Has();
        public bool CanStopcheckout => Has(); public bool CanStopcheckouts => Has(); public bool CanUpdatemetadata => Has(); public bool CanUpdatemetadatafiles => Has();
        public bool CanViewFileinfodetails => Has(); public bool CanViewFolderpro => Has(); public bool IsFavory => Has(); public bool IsFavoryPartial => Has();
        public bool IsNotified => Has(); public bool IsNotifiedPartial => Has();
    }
}
