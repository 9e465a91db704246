/*
 * Builds the navigation nodes of a system connection: a favorites folder, a field root, field
 * groups and field leaves, and an abstract base for attachment entries that sit under a parent
 * item. The favorites, root and group nodes fill their children from the connection: favorites
 * from Connection.Favorites, and fields and groups via Connection.GetItems. Field and group
 * renames check Helper.ValidFieldName, then run BgJobs.RenameItem, unless IgnorePropertyChanges is
 * set. Attachment items load file or version metadata from the connection on first use and cache
 * it in m_info. Hash, Size and Modified all read that cache.
 */
using System.Threading.Tasks;

using TorroNix.Collections;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection.Types;

using static MelnoTec.Common.tr;
using al = MelnoTec.Common.Strings.AutoLoc_da;

namespace TorroNix.SystemItems
{
    internal class FavoritesRootItem : VirtualFolderItem
    {
        public FavoritesRootItem(SystemConnection conn) : base(conn, al._("e280dfd5"))
        {
            NumChildren = 0;
            IconName = al._("e280dfca");
        }
        public override string Name => _(al._("61abbe54"));
        public override void SetName(IParentWindow pwin, string value) { }
        public override BaseItem Parent
        {
            // With no parent assigned, the connection's root item is reported as the parent.
            get => base.Parent ?? Connection.RootItem;
            set => base.Parent = value;
        }
        public override Task<IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            // Favorites appear only in content view. Any other mode gets EmptyList, and
            // VisibleChild below hides every child in those modes as well.
            if (mode == ViewMode.ContentView)
                return Task.FromResult<IBaseItemCollection>(
                               new WrappedBaseItemCollection(
                                            Connection.Favorites.Items, null));
            return Task.FromResult<IBaseItemCollection>(EmptyList);
        }
        public override bool HasChildren(ViewMode mode)
        {
            // Agrees with GetChildItems: three favorites in content view give true, while zero
            // favorites or another mode give false.
            return mode == ViewMode.ContentView && Connection.Favorites.Items.Count > 0;
        }
        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            return mode == ViewMode.ContentView;
        }
        protected override uint SortLevel => 65736;
    }
    internal class FieldGroupItem : FileSystemEntryItem
    {
        public FieldGroupItem(SystemConnection conn, FileSystemEntry fi) : base(conn, fi)
        {
            Type = _(al._("e88a4bca"));
            IconName = al._("e280df0e");
        }
        public override string Name => m_name;
        public override void SetName(IParentWindow pwin, string value)
        {
            // The trimmed input is compared with the stored name, so "Name " against "Name" is
            // ignored. A real change is stored as given, untrimmed.
            if (value.Trim() != m_name)
            {
                // When IgnorePropertyChanges is set, the name is taken without validation or a
                // rename job.
                if (!IgnorePropertyChanges)
                {
                    if (!Helper.ValidFieldName(value))
                    {
                        Message.ErrorBox(pwin,
                                         _(al._("e281a136")));
                        return;
                    }
                    // If the rename job fails, the old name stays.
                    if (!BgJobs.RenameItem(pwin, this, value, false)) return;
                }
                m_name = value;
            }
        }
        public override Task<IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            return Connection.GetItems(this, new[] {
            typeof(FieldItem),
            typeof(FieldGroupItem)
        }, false);
        }
        public override bool HasChildren(ViewMode mode)
        {
            // Decided from the cached counts, without loading children. One field and zero groups
            // give true.
            return NumChildren + NumContainers != 0;
        }
        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            return true;
        }
        protected override uint SortLevel => 100;
    }
    internal class FieldItem : FileSystemEntryItem
    {
        /// <summary>
        /// Exactly one of these two overlays is visible at a time, as chosen by UpdateIcon.
        /// </summary>
        private readonly IconOverlay m_overlayStd = new IconOverlay { IconName = al._("e280df07") };
        private readonly IconOverlay m_overlayStdLocked = new IconOverlay { IconName = al._("e281a126"), IsVisible = false };

        public FieldItem(SystemConnection conn, FileSystemEntry fi) : base(conn, fi)
        {
            Type = _(al._("e2819fd4"));
            IconOverlays.Add(m_overlayStd);
            IconOverlays.Add(m_overlayStdLocked);

            NumChildren = 0;
            NumContainers = 0;
            // Field calls Connection.GetField(Id) on every access. It is read once here, so the
            // subscription and the first icon update use the same object.
            MetadataField field = Field;
            field.ValuesChanged += OnValuesChanged;
            UpdateIcon(field.ServerField);
        }

        private void UpdateIcon(MetaField serverField)
        {
            // A missing server field counts as not read-only, so the standard overlay shows.
            bool readOnly = serverField?.ConfigReadOnly ?? false;
            m_overlayStd.IsVisible = !readOnly;
            m_overlayStdLocked.IsVisible = readOnly;
        }

        private void OnValuesChanged(object sender, System.EventArgs e)
        {
            if (sender is MetadataField field)
            {
                // An empty name from the field is ignored, so the current name is never cleared by
                // an update.
                if (!string.IsNullOrEmpty(field.Name) && m_name != field.Name)
                {
                    m_name = field.Name;
                }
                // The overlay is updated on every value change, even when the name stays the same.
                UpdateIcon(field.ServerField);
            }
        }

        /// <summary>
        /// Each of these three properties makes its own GetField(Id) lookup.
        /// </summary>
        public MetadataField Field => Connection.GetField(Id);
        public string FieldType => Connection.GetField(Id).FieldType;
        public bool ReadOnly => Connection.GetField(Id).ReadOnly;
        public override string Name => m_name;
        public override void SetName(IParentWindow pwin, string value)
        {
            if (value.Trim() != m_name)
            {
                if (!IgnorePropertyChanges)
                {
                    if (!Helper.ValidFieldName(value))
                    {
                        Message.ErrorBox(pwin, _(al._("e281a1d4")));
                        return;
                    }
                    // After a successful rename, m_name is not set here. It changes only through
                    // OnValuesChanged, or through the else branch when IgnorePropertyChanges is
                    // set.
                    if (!BgJobs.RenameItem(pwin, this, value, false)) return;

                    // NeedsUpdate is set on a thread-pool thread, so SetName returns without
                    // waiting for it.
                    System.Threading.ThreadPool.QueueUserWorkItem(o =>
                    {
                        Connection.GetField(Id).NeedsUpdate = true;
                    });
                }
                else m_name = value;
            }
        }
        public override Task<IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            return Task.FromResult<IBaseItemCollection>(EmptyList);
        }
        public override bool HasChildren(ViewMode mode)
        {
            return false;
        }
        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            return false;
        }
        protected override uint SortLevel => 200;
    }
    internal class FieldRootItem : BaseItem
    {
        public FieldRootItem(SystemConnection conn) : base(conn, al._("e888ecd8"))
        {
            // Both counts start at 1, so HasChildren reports true before any children are loaded.
            NumChildren = 1;
            NumContainers = 1;
        }
        public override string Name => al._("e28598b4");
        public override void SetName(IParentWindow pwin, string value) { }
        public override Task<IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            return Connection.GetItems(this, new[] {
            typeof(FieldItem),
            typeof(FieldGroupItem)
        }, false);
        }
        public override bool HasChildren(ViewMode mode)
        {
            return NumChildren + NumContainers != 0;
        }
        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            return true;
        }
        protected override uint SortLevel => 0;
    }
    internal abstract class FileAttachmentItemBase : BaseItem, IActionItem
    {
        /// <summary>
        /// This is null when the parent does not implement IActionItem. In that case FileName and
        /// GotoPath return null and CanOpen returns false.
        /// </summary>
        private IActionItem m_actionParent;
        private GroupData m_data;
        /// <summary>
        /// Cached metadata, filled by UpdateInfo. Null means it has not been loaded yet or the last
        /// load failed.
        /// </summary>
        private FileVersionData m_info;
        public abstract string LinkIdentifier { get; }
        public abstract PreviewType PreviewType { get; }
        public abstract string FilenameExtension { get; }
        public virtual string FilenamePostfix { get; } = string.Empty;
        /// <summary>
        /// The item id joins the subfile id and the subfile version with a separator.
        /// </summary>
        public FileAttachmentItemBase(SystemConnection conn, BaseItem parent, GroupData gd)
               : base(conn, gd.SubfileId + al._("e280c7a5") + gd.SubfileVersion)
        {
            Parent = parent;
            m_actionParent = parent as IActionItem;
            m_data = gd;
        }
        public string LinkId
        {
            get
            {
                string strVersion = string.Empty;
                // A version number is added only when the parent resolves to a VersionItem.
                // Otherwise that part of the link id is empty, but both separators remain.
                VersionItem parentVer = ProxyItem.As<VersionItem>(Parent);
                if (parentVer != null)
                {
                    strVersion = parentVer.Version.ToString();
                }
                return m_data.FileId + al._("e280c7a5") + strVersion + al._("e88ceb94") + LinkIdentifier;
            }
        }
        public string ParentId => m_data.FileId;
        public override string GetPreviewTabHeader(PreviewType tabType)
        {
            return Parent.GetPreviewTabHeader(tabType);
        }
        public string FileId => m_data.SubfileId;
        public string FileName
        {
            get
            {
                if (m_actionParent == null)
                    return null;
                // Under a FileItem, the parent's name loses its extension and gets the postfix and
                // extension appended. For example, "report.pdf" with an empty postfix and ".png"
                // gives "report.png". Under any other parent, the formatted subfile version is
                // inserted before the postfix.
                if (Parent is FileItem)
                    return System.IO.Path.GetFileNameWithoutExtension(m_actionParent.FileName)
                           + FilenamePostfix + FilenameExtension;
                else
                    return System.IO.Path.GetFileNameWithoutExtension(m_actionParent.FileName)
                           + al._("e280c83f") + new CKVersion(m_data.SubfileVersion).ToString(1, Connection.Configuration.DisplayedVersionFields).Replace(al._("e280c847"), al._("e280c83f"))
                           + FilenamePostfix + FilenameExtension;
            }
        }
        public CKVersion Version => new CKVersion(m_data.SubfileVersion);
        public byte[] Hash
        {
            get
            {
                UpdateInfo();

                // Hash checks the version info first and falls back to the file info. A null hash
                // string is converted as an empty one.
                if (m_info?.VersionInfo != null)
                {
                    return UtilityFunctions.FromHexString(m_info.VersionInfo.Hash ?? string.Empty);
                }

                if (m_info?.FileInfo != null)
                {
                    return UtilityFunctions.FromHexString(m_info.FileInfo.Hash ?? string.Empty);
                }

                return null;
            }
        }
        public long Size
        {
            get
            {
                UpdateInfo();
                // Size and Modified check the file info first and the version info second, the
                // reverse of Hash. UpdateInfo passes null for one of the two.
                if (m_info?.FileInfo != null)
                {
                    return m_info.FileInfo.Size;
                }

                if (m_info?.VersionInfo != null)
                {
                    return m_info.VersionInfo.Size;
                }

                // When no metadata could be loaded, the result is 0. Modified and Hash give null
                // in that case.
                return 0;
            }
        }
        public System.DateTime? Modified
        {
            get
            {
                UpdateInfo();
                if (m_info?.FileInfo != null)
                {
                    return new System.DateTime?(m_info.FileInfo.Created);
                }

                if (m_info?.VersionInfo != null)
                {
                    return new System.DateTime?(m_info.VersionInfo.Created);
                }

                return null;
            }
        }
        /// <summary>
        /// Any subfile version other than CKVersion.Zero marks the item as a version, which makes
        /// UpdateInfo fetch version data instead of file data.
        /// </summary>
        public bool IsVersion => new CKVersion(m_data?.SubfileVersion) != CKVersion.Zero;
        public bool IsFavorite => false;
        public bool AlertUserOnChange => false;
        public bool CreateVersionCreate => false;
        public bool CreateVersionCheckin => false;
        public bool AutomaticOCR => false;
        public bool HasFileDeps(bool forEdit)
        {
            return false;
        }

        public FileGroupList GetDeps(bool forEdit)
        {
            return null;
        }
        public override void SetName(IParentWindow pwin, string value) { }
        public override Task<IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            return Task.FromResult<IBaseItemCollection>(EmptyList);
        }

        public override bool HasChildren(ViewMode mode)
        {
            return false;
        }
        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            return false;
        }
        public bool CanOpen => m_actionParent?.CanOpen ?? false;
        public bool CanEdit => false;
        public bool CanCreateVersion => false;
        public bool CanArchive => false;
        public bool CanRevertTo => false;
        public bool CanDelete => false;
        public bool CanDestroy => false;
        public bool CanCheckout => false;
        public bool CanStopCheckout => false;
        public bool CanUpdateCheckout => false;
        public bool CanBeFavorite => false;
        public bool CanAlertUserOnChange => false;
        public bool CanAddFiles => false;
        public bool CanReadInfo => false;
        public bool CanRename => false;
        public bool CanLinkTo => false;
        public bool CanDatevExport => false;
        public GotoPath GotoPath => m_actionParent?.GotoPath;
        public override string Name => FileName;
        protected override uint SortLevel => 100;
        public void UpdateInfo(bool forceRefresh = false)
        {
            // Cached data is reused unless forceRefresh is true. This check runs outside the lock,
            // so two threads can both start a load.
            if (m_info != null && !forceRefresh)
                return;

            // The cache is cleared before loading. If the load throws, it stays null and the next
            // property access tries again.
            m_info = null;
            try
            {
                lock (this)
                {
                    // Version items get only version info and plain files get only file info. The
                    // other part is passed as null.
                    if (IsVersion)
                        m_info = new FileVersionData(null, Connection.GetVersion(m_data.SubfileId, m_data.SubfileVersion, false));
                    else
                        m_info = new FileVersionData(Connection.GetFile(m_data.SubfileId), null);
                }
                // Listeners are notified only after a successful load. Failures are logged and
                // swallowed, so callers see the empty defaults.
                OnPropertiesChanged();
            }
            catch (System.Exception e)
            {
                Logging.WriteException(e);
            }
        }
    }
}
