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
        /// Keys of the menu entries for which FileSystemViewHelper adds no action name (the others use the "Action..." names it adds): never set, so those entries stay hidden.
        /// </summary>
        private bool Has([System.Runtime.CompilerServices.CallerMemberName] string key = null) => DefaultActions.Contains(key);

        public bool CanChangepassword => Has(); public bool CanCreateDesktopShortcut => Has(); public bool CanDataExport => Has(); public bool CanDownload => Has();
        public bool CanFind => Has(); public bool CanFindfiles => Has(); public bool CanLinkIn => Has(); public bool CanLinkInRenameto => Has();
        public bool CanLogoff => Has(); public bool CanMailRenameto => Has(); public bool CanMailto => Has(); public bool CanOcrfilesaddtext => Has();
        public bool CanOcrfilesoverride => Has(); public bool CanOcrfilesoverwrite => Has(); public bool CanRevertversion => Has(); public bool CanScanfile => Has();
        public bool CanShowfieldmanager => Has(); public bool CanUpdatemetadata => Has(); public bool CanUpdatemetadatafiles => Has(); public bool CanViewFileinfodetails => Has();
    }
}
