using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using TorroNix.Collections;
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;

namespace TorroNix.SystemItems
{
    /// <summary>
    /// TreeView Item for links to files and folders
    /// </summary>
    internal abstract class LinkItem<U> : FileSystemEntryItem, ILinkItem, IActionItem, ICredentialItem
        where U : FileSystemEntryItem, IActionItem, ICredentialItem
    {
        /// <summary>
        /// Linked item whose display data, dates, lock state and most rights are forwarded; null
        /// after SourceRemoved or when the link could not be resolved.
        /// </summary>
        private U kkb;
        /// <summary>
        /// Overlay added once in the constructor; its icon name is appended after the source's icon
        /// name in DisplayIconName.
        /// </summary>
        private BaseItem.IconOverlay kkc = new BaseItem.IconOverlay()
        {
            IconName = LockableItemHelper.EditingIconName,
            IsVisible = true,
        };
        /// <summary>
        /// Returned as is by ParentItemIds, so callers share and may fill this one instance.
        /// </summary>
        private HashSet<string> kkd = new HashSet<string>();

        public LinkItem(SystemConnection conn, FileSystemEntry fi, U source)
            : base(conn, fi)
        {
            this.Type = tr._("Link");
            this.kkb = source;
            if (kkb != null)
            {
                // The handler is wrapped weakly so the source does not keep this link alive; the
                // lambda unsubscribes through whatever kkb holds when it runs.
                kkb.PropertyChanged += EventHandlerExt.MakeWeak<PropertyChangedEventHandler>(onUnderlyingChange, r => this.kkb.PropertyChanged -= r);
                // Source returns kkb, so this reads the type of the source just assigned.
                var st = this.Source.Type;
                if (!string.IsNullOrEmpty(st))
                    this.Type = tr._("Link: {0}", st);
            }
            this.IconOverlays.Add(this.kkc);
        }

        /// <summary>
        /// A null property name means everything changed, so the type label is rebuilt and
        /// structure listeners are told too.
        /// </summary>
        private void onUnderlyingChange(object a, PropertyChangedEventArgs b)
        {
            // we suppose that the parent information (like favorite setting) is not changed on folder items
            if (b.PropertyName == null || b.PropertyName == nameof(this.Source.Type))
            {
                var st = this.Source.Type;
                if (string.IsNullOrEmpty(st))
                    this.Type = tr._("Link");
                else
                    this.Type = tr._("Link: {0}", st);
            }

            // For a single named property only that name is forwarded, so listeners refresh just
            // what the source changed.
            if (b.PropertyName == null)
            {
                OnPropertiesChanged();
                OnStructureChanged();
            }
            else
                OnPropertiesChanged(new[] { b.PropertyName });
        }

        /// <summary>
        /// Name as Visible in Tree 
        /// </summary>
        public override string Name { get { return m_name; } }

        /// <summary>
        /// Set new Name for Item (Renaming)
        /// </summary>
        /// <param name="value"></param>
        public override void SetName(IParentWindow pwin, string value)
        {
            // Only the trimmed value is compared, but the untrimmed value is stored below.
            if (value.Trim() != m_name)
            {
                // While property changes are ignored the name is set locally with no validation
                // and no server rename.
                if (!IgnorePropertyChanges)
                {
                    // An invalid name shows the error and leaves m_name unchanged.
                    if (!UtilityFunctions.ValidFileSystemName(value))
                    {
                        Message.ErrorBox(pwin, tr._("The name must not be empty and not contain \\, /, :, *, ?, \", <, > or |"));
                        return;
                    }
                    // check if rename ok
                    if (!BgJobs.RenameItem(pwin, this, value, false)) return;
                }
                // Reached only after a successful rename, or directly while property changes are
                // ignored.
                m_name = value;
                OnPropertiesChanged(nameof(this.Name));
            }
        }

        /// <summary>
        /// Returns image
        /// </summary>
        public override ImageSource Image
        {
            // With no source this returns null rather than the base image; the setter still writes
            // the base image.
            get
            {
                // reflect change of icon of source object as well
                return this.kkb?.Image;
            }
            set { base.Image = value; }
        }

        /// <summary>
        /// Returns icon
        /// </summary>
        public override string DisplayIconName
        {
            // With no source the string starts with the comma, giving "," followed by the editing
            // icon name.
            get
            {
                // reflect change of icon of source object as well
                return this.kkb?.DisplayIconName + "," + this.kkc.IconName;
            }
        }

        /// <summary>
        /// Version state readable UI string
        /// </summary>
        public override string StateString
        {
            get
            {
                // An unresolved link shows this instead of an empty state.
                if (Source == null)
                    return tr._("Unresolved");

                return Source.StateString;
            }
        }

        /// <summary>
        /// Change Date UTC
        /// </summary>
        public override DateTime? Date
        {
            get { return this.Source?.Date; }
        }

        /// <summary>
        /// Change Date as readable UI string
        /// </summary>
        public override string DateString
        {
            get { return Source?.DateString ?? string.Empty; }
        }

        /// <summary>
        /// Change By readable UI string
        /// </summary>
        public override string UserString
        {
            get { return Source?.UserString ?? string.Empty; }
        }

        /// <summary>
        /// Version readable UI string
        /// </summary>
        public override string VersionString
        {
            get { return Source?.VersionString ?? string.Empty; }
        }

        /// <summary>
        /// Id of source item
        /// </summary>
        public string SourceId
        {
            // Null when there is no source or the source is not a BaseItem.
            get { return (this.Source as BaseItem)?.Id; }
        }

        /// <summary>
        /// Nullify source item
        /// </summary>
        public void SourceRemoved()
        {
            // A new weak wrapper is built here; removing it only detaches the original handler if
            // the wrapper compares equal to the one added in the constructor.
            if (this.kkb != null)
                this.kkb.PropertyChanged -= EventHandlerExt.MakeWeak<PropertyChangedEventHandler>(onUnderlyingChange, r => this.kkb.PropertyChanged -= r);

            // From here every forwarded property falls back to null, false, 0 or an empty string.
            this.kkb = null;
            OnPropertiesChanged();
        }

        /// <summary>
        /// Source item
        /// </summary>
        public U Source
        {
            get { return this.kkb; }
        }

        /// <summary>
        /// Checks the credential on the parent, not on the source; false when the parent carries no
        /// credentials.
        /// </summary>
        private bool kkf(Credential a)
        {
            var parent = this.Parent as ICredentialItem;
            if (parent == null)
                return false;
            return parent.Credentials.Contains(a);
        }

        #region IActionItem

        /// <summary>
        /// Id of file (not a version)
        /// </summary>
        public string FileId
        {
            get { return ((IActionItem)this.Source)?.FileId; }
        }

        /// <summary>
        /// Filename
        /// </summary>
        public string FileName
        {
            get { return ((IActionItem)this.Source)?.FileName; }
        }

        /// <summary>
        /// Version 
        /// </summary>
        public CKVersion Version
        {
            get { return ((IActionItem)this.Source)?.Version; }
        }

        /// <summary>
        /// Hash of version 
        /// </summary>
        public byte[] Hash
        {
            get { return ((IActionItem)this.Source)?.Hash; }
        }

        /// <summary>
        /// Size of version 
        /// </summary>
        public long Size
        {
            // An unresolved link reports size 0.
            get { return ((IActionItem)this.Source)?.Size ?? 0; }
        }

        /// <summary>
        /// is this is a version item
        /// </summary>
        public bool IsVersion
        {
            get { return false; }
        }

        /// <summary>
        /// is this user's favorite
        /// </summary>
        public bool IsFavorite
        {
            get { return ((IActionItem)this.Source)?.IsFavorite ?? false; }
        }

        /// <summary>
        /// alert user on change
        /// </summary>
        public bool AlertUserOnChange
        {
            get { return ((IActionItem)this.Source)?.AlertUserOnChange ?? false; }
        }

        /// <summary>
        /// Can create a version on create
        /// </summary>
        public bool CreateVersionCreate
        {
            get { return ((IActionItem)this.Source)?.CreateVersionCreate ?? false; }
        }

        /// <summary>
        /// Can create a version on checkin
        /// </summary>
        public bool CreateVersionCheckin
        {
            get { return ((IActionItem)this.Source)?.CreateVersionCheckin ?? false; }
        }

        /// <summary>
        /// Automatic OCR
        /// </summary>
        public bool AutomaticOCR
        {
            get { return ((IActionItem)this.Source)?.AutomaticOCR ?? false; }
        }

        /// <summary>
        /// open a version 
        /// </summary>
        public bool CanOpen
        {
            get { return ((IActionItem)this.Source)?.CanOpen ?? false; }
        }

        /// <summary>
        /// export a version to DATEV
        /// </summary>
        public bool CanDatevExport
        {
            get { return ((IActionItem)this.Source)?.CanDatevExport ?? false; }
        }

        /// <summary>
        /// update a version 
        /// </summary>
        public bool CanEdit
        {
            get { return ((IActionItem)this.Source)?.CanEdit ?? false; }
        }

        /// <summary>
        /// create new version by uploading new content 
        /// </summary>
        public bool CanCreateVersion
        {
            get { return ((IActionItem)this.Source)?.CanCreateVersion ?? false; }
        }

        /// <summary>
        /// archive a version 
        /// </summary>
        public bool CanArchive
        {
            get { return ((IActionItem)this.Source)?.CanArchive ?? false; }
        }

        /// <summary>
        /// revert file to this version (creates a new version with content of this version)
        /// </summary>
        public bool CanRevertTo
        {
            // we never have the permission to do this with links
            get { return false; }
        }

        /// <summary>
        /// delete a version 
        /// </summary>
        public bool CanDelete
        {
            // we check "delete" permissions on link object as well as on source object
            get
            {
                // Delete, destroy and rename use the parent's rights, not the source's, so a link
                // can be removed even when the target cannot be.
                if (!this.kkf(Credential.DELETE))
                    return false;

                // A lock held by someone else blocks the action; Locked and OwnLock also take the
                // source's lock into account.
                if (this.Locked && !this.OwnLock)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// Destroy a version; General DESTROY permission is required as well
        /// </summary>
        public bool CanDestroy
        {
            get
            {
                // Destroy also needs the connection-wide permission; without a configuration it is
                // refused.
                var config = this.Connection?.Configuration;
                if (config == null || !Helper.HasPermission(config, DMSConnection.DESTROY_ACTION))
                    return false;
                // we check "destroy" permissions on link object as well as on source object
                if (!this.kkf(Credential.DESTROY))
                    return false;

                // Same lock rule as CanDelete.
                if (this.Locked && !this.OwnLock)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// check out a version 
        /// </summary>
        public bool CanCheckout
        {
            get { return ((IActionItem)this.Source)?.CanCheckout ?? false; }
        }

        /// <summary>
        /// stop checkout of a version 
        /// </summary>
        public bool CanStopCheckout
        {
            get { return ((IActionItem)this.Source)?.CanStopCheckout ?? false; }
        }

        /// <summary>
        /// update checkout of a version 
        /// </summary>
        public bool CanUpdateCheckout
        {
            get { return ((IActionItem)this.Source)?.CanUpdateCheckout ?? false; }
        }

        /// <summary>
        /// set/drop favorite flag 
        /// </summary>
        public bool CanBeFavorite
        {
            get { return ((IActionItem)this.Source)?.CanBeFavorite ?? false; }
        }

        /// <summary>
        /// set/drop whether user alerting on changes
        /// </summary>
        public bool CanAlertUserOnChange
        {
            get { return ((IActionItem)this.Source)?.CanAlertUserOnChange ?? false; }
        }

        /// <summary>
        /// add files 
        /// </summary>
        public bool CanAddFiles
        {
            // this makes no sense for virtual folders
            get { return false; }
        }

        /// <summary>
        /// Read information like Vault or Dav
        /// </summary>
        public bool CanReadInfo
        {
            // we forward this permission to the link object
            get { return ((IActionItem)this.Source)?.CanReadInfo ?? false; }
        }

        /// <summary>
        /// rename
        /// </summary>
        public bool CanRename
        {
            get
            {
                // Renaming the link needs RENAME on the parent and is blocked by a foreign lock.
                if (!this.kkf(Credential.RENAME))
                    return false;

                if (this.Locked && !this.OwnLock)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// link
        /// </summary>
        public bool CanLinkTo
        {
            // linking to virtual folders makes no sense
            get { return false; }
        }

        /// <summary>
        /// GotoPath for selection of this item after navigation to parent
        /// </summary>
        public GotoPath GotoPath
        {
            get { return ((IActionItem)this.Source)?.GotoPath; }
        }

        /// <summary>
        /// Whether this item has dependend files
        /// </summary>
        public bool HasFileDeps(bool forEdit)
        {
            return ((IActionItem)this.Source)?.HasFileDeps(forEdit) ?? false;
        }


        /// <summary>
        /// Get a list of referenced files (might have multiple groups)
        /// </summary>
        public FileGroupList GetDeps(bool forEdit)
        {
            return ((IActionItem)this.Source)?.GetDeps(forEdit);
        }

        #endregion

        /// <summary>
        /// Get list of files and folders contained by this folder
        /// </summary>
        public override Task<IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            // Returns a null task, not an empty list, when there is no source; callers awaiting it
            // must handle that.
            return this.Source?.GetChildItems(mode);
        }

        /// <summary>
        /// HasChildren
        /// </summary>
        public override bool HasChildren(ViewMode mode)
        {
            return this.Source?.HasChildren(mode) ?? false;
        }

        /// <summary>
        /// VisibleChild
        /// </summary>
        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            return this.Source?.VisibleChild(mode, item) ?? false;
        }


        #region ICredentialItem
        /// <summary>
        /// setting of the credentials cannot be allowed; use the source if you need this function
        /// </summary>
        public void SetCredentials(IEnumerable<Credential> creds) 
        {}

        /// <summary>
        /// Forwards the refresh to the source; SetCredentials ignores the call because link rights
        /// come from the source.
        /// </summary>
        public void UpdateCredentials()
        {
            (this.Source as ICredentialItem)?.UpdateCredentials();
        }
        #endregion

        #region ILockableItem
        /// <summary>
        /// Lock state of item (cached data)
        /// </summary>
        public override bool Locked
        {
            // Locked if either the link itself or its source is locked.
            get { return base.Locked || (this.Source?.Locked ?? false); }
        }

        public override bool OwnLock
        {
            get
            {
                // The link's own lock wins; only then is the source's owner status used.
                if (base.Locked) return base.OwnLock;
                return this.Source?.OwnLock ?? false;
            }
        }

        /// <summary>
        /// Does a permanent lock exists on the file
        /// </summary>
        public override bool PermanentLock
        {
            // Only the source's permanent lock counts; the link's own lock never makes this true.
            get { return this.Source?.PermanentLock ?? false; }
        }

        /// <summary>
        /// Rich lock infos (cached data)
        /// </summary>
        public override LockInfo LockInfo
        {
            // The link's own lock info takes precedence over the source's.
            get { return base.LockInfo ?? (this.Source as FileSystemEntryItem)?.LockInfo; }
            set { base.LockInfo = value; }
        }

        public override string LockIconName
        {
            get
            {
                // The link's own icon is used when it is locked or when the source is not; the
                // source icon only shows for a source-only lock. Locked is true here whenever the
                // source is locked, so the source branch is only reached if Locked is overridden
                // further.
                if (Locked || !(this.Source?.Locked ?? false)) return base.LockIconName;
                return this.Source.LockIconName;
            }
        }

        public override string ParentId
        {
            get
            {
                // Prefers the source's parent id so navigation goes to where the target lives.
                return (Source as FileSystemEntryItem)?.ParentId ?? base.ParentId;
            }
            set { base.ParentId = value; }
        }

        public override bool CanDropLock
        {
            get
            {
                // When locked, dropping follows the link's base rules; otherwise the source
                // decides.
                if (Locked) return base.CanDropLock;
                return (this.Source as FileSystemEntryItem)?.CanDropLock ?? false;
            }
        }

        public override bool IsLocalLock
        {
            get { return (this.Source as FileSystemEntryItem)?.IsLocalLock ?? false; }
        }

        public override DateTime? LockTimestamp
        {
            get
            {
                // Locked also covers source locks, so this returns the base timestamp in that case
                // as well.
                if (Locked) return base.LockTimestamp;
                return this.Source?.LockTimestamp;
            }
        }

        #endregion

        #region ICredentialItem
        public HashSet<Credential> Credentials
        {
            // A new empty set is returned on each call when there is no source, so writes to it
            // are lost.
            get { return (this.Source as ICredentialItem)?.Credentials ?? new HashSet<Credential>(); }
        }

        public HashSet<Credential> ParentCredentials
        {
            // Rights are read from the parent, in line with kkf.
            get { return (this.Parent as ICredentialItem)?.Credentials ?? new HashSet<Credential>(); }
        }
        #endregion

        #region IParentItemId
        /// <summary>
        /// Same instance on every call.
        /// </summary>
        public HashSet<string> ParentItemIds
        {
            get { return this.kkd; }
        }
        #endregion
    }
}
