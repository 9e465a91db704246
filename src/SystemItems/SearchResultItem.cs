/*
 * Represents one search hit, either a file or one of its versions, as a browsable item that
 * reports which actions the user may take on it. The constructor takes the file record and an
 * optional version record from the search and fills in the name, timestamp, type and parent id.
 * UpdateToFullInfo later refetches both records from the connection. The Can* properties combine
 * three sources: the item's lazily loaded credential set, the lock on the file record, and any
 * checkout found through CheckoutManager. IsVersion decides throughout whether the file or the
 * version record supplies data and whether edit actions apply.
 */
using TorroNix;
using TorroNix.Collections;
using MelnoTec.Common;
using MelnoTec.Common.Extensions;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Exceptions;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorroNix.SystemItems
{
	internal class SearchResultItem : BaseItem, IActionItem, ILockableItem, ICredentialItem
	{
		private string m_guidPath;

		private string m_name;

		/// <summary>
		/// Set by UpdateToFullInfo once the records have been refetched; together with ForceUpdate
		/// it decides whether a later call fetches again.
		/// </summary>
		public bool m_hasFullInfo;

		private bool m_forceUpdate;

		private VersionInfo m_versionInfo;

		private FileDataInfo m_fileInfo;

		/// <summary>
		/// Once created, the same set instance is kept and refilled by ReplaceCredentials, so
		/// holders of the set see later changes; null means the rights are fetched on the next
		/// read.
		/// </summary>
		private HashSet<Credential> m_credentials;

		private HashSet<string> m_parentItemIds;

		private string m_parentId;

		private Dictionary<string, string> m_highlighting = new Dictionary<string, string>();

		public override string Name => m_name;

		public Dictionary<string, string> Highlighting => m_highlighting;

		public long Size
		{
			get
			{
				if (!IsVersion)
				{
					return FileInfo.Size;
				}
				return VersionInfo.Size;
			}
		}

		public bool HasFullInfo => m_hasFullInfo;

		public bool ForceUpdate
		{
			get
			{
				return m_forceUpdate;
			}
			set
			{
				m_forceUpdate = value;
			}
		}

		public override BaseItem Parent
		{
			get
			{
				// Looked up by m_parentId through the connection on first read and stored through
				// the base setter, so later reads reuse it.
				if (base.Parent == null)
				{
					Parent = base.Connection.GetItem(m_parentId);
				}
				return base.Parent;
			}
		}

		protected override uint SortLevel => 0u;

		public VersionInfo VersionInfo => m_versionInfo;

		public FileDataInfo FileInfo => m_fileInfo;

		private bool HasCredential(Credential a)
		{
			return Credentials.Contains(a);
		}

		public HashSet<Credential> Credentials
		{
			get
			{
				try
				{
					// When nothing is cached, the rights for this id are fetched and stored. If
					// the fetch throws, the error is logged and an empty set is returned without
					// caching, so each later read retries and every right check answers false
					// meanwhile.
					return m_credentials ?? ReplaceCredentials(base.Connection.GetCredentials(base.Id));
				}
				catch (Exception ex)
				{
					Logging.WriteException(ex);
					return new HashSet<Credential>();
				}
			}
		}

		public HashSet<Credential> ParentCredentials
		{
			get
			{
				// Delete and destroy rights are read from the containing item, not from the hit; a
				// parent that carries no credentials yields an empty set, which denies both.
				if (Parent is ICredentialItem credentialItem)
				{
					return credentialItem.Credentials;
				}
				return new HashSet<Credential>();
			}
		}

        public HashSet<string> ParentItemIds
        {
            get
            {
                if (m_parentItemIds == null)
                {
                    // Each backslash-separated segment of the guid path is an ancestor id, and
                    // "ROOT" is added; for example "\A\B" gives {A, B, ROOT}. Cached until
                    // UpdateToFullInfo sees the path change.
                    m_parentItemIds = new HashSet<string>(FileInfo.GuidPath.Split(new char[1]
                    {
                        '\\'
                    }, StringSplitOptions.RemoveEmptyEntries));
                    m_parentItemIds.Add("ROOT");
                }
                return m_parentItemIds;
            }
        }

        public string LockIconName => LockableItemHelper.GetLockIconName(LockInfo, this);

		public bool Locked => FileInfo.Lock != null;

		public bool OwnLock
		{
			get
			{
				LockInfo lockInfo = FileInfo.Lock;
				if (lockInfo == null)
				{
					return false;
				}
				return lockInfo.Flags.HasFlag(LockFlags.Local);
			}
		}

		public bool PermanentLock
		{
			get
			{
				LockInfo lockInfo = FileInfo.Lock;
				if (lockInfo == null)
				{
					return false;
				}
				return lockInfo.Flags.HasFlag(LockFlags.Persistent);
			}
		}

		public LockInfo LockInfo
		{
			get
			{
				return FileInfo.Lock;
			}
			set
			{
				FileInfo.Lock = value;
			}
		}

		public bool CanDropLock
		{
			get
			{
				if (!Locked)
				{
					return false;
				}
				// A lock held by someone else can only be dropped with the DropLocks permission;
				// an own lock only while no checkout of this file exists.
				if (!OwnLock)
				{
					return Helper.HasPermission(base.Connection.Configuration, "DropLocks");
				}
				return CheckoutManager.FindCheckout(base.Connection, base.Id) == null;
			}
		}

		public bool IsLocalLock
		{
			get
			{
				if (!Locked || !OwnLock)
				{
					return false;
				}
				// An own persistent lock with no checkout behind it does not count as local, so
				// the edit-type checks treat it like a foreign lock.
				if (PermanentLock && CheckoutManager.FindCheckout(base.Connection, base.Id) == null)
				{
					return false;
				}
				return true;
			}
		}

		public DateTime? LockTimestamp
		{
			get
			{
				if (!Locked)
				{
					return null;
				}
				return new DateTime?(LockInfo.LockTimestamp);
			}
		}

		public string ParentId => m_parentId;

		public string FileId => FileInfo.Id;

		public string FileName => FileInfo.Name;

		public CKVersion Version
		{
			get
			{
				if (VersionInfo != null)
				{
					return new CKVersion(VersionInfo.Version);
				}
				return CKVersion.Zero;
			}
		}

		public byte[] Hash
		{
			get
			{
				try
				{
					if (IsVersion)
					{
						// A missing hash is decoded as an empty string, and any decoding failure
						// yields an empty array rather than an exception.
						return UtilityFunctions.FromHexString(VersionInfo.Hash ?? string.Empty);
					}
					return UtilityFunctions.FromHexString(FileInfo.Hash ?? string.Empty);
				}
				catch
				{
					return new byte[0];
				}
			}
		}

		public bool IsVersion
		{
			get
			{
				if (VersionInfo != null)
				{
					// A version equal to MaxVersion while the file is on its last version is the
					// current file itself, so the hit is treated as the file. Any other held
					// version, or any version while the file is not on its last version, counts as
					// a version.
					if (FileInfo.OnLastVersion && VersionInfo.Version == FileInfo.MaxVersion)
					{
						return false;
					}
					return true;
				}
				return false;
			}
		}

		public bool CanOpen => HasCredential(Credential.Read);

		public bool CanEdit
		{
			get
			{
				if (!HasCredential(Credential.Write))
				{
					return false;
				}
				if (IsVersion)
				{
					return false;
				}
				if (Locked && !IsLocalLock)
				{
					return false;
				}
				// Unknown, archived and expired files are read-only; every other state allows
				// editing.
				switch (Helper.GetFileState(FileInfo))
				{
				case FileState.Unknown:
				case FileState.Archived:
				case FileState.Expired:
					return false;
				default:
					return true;
				}
			}
		}

		public bool CanCreateVersion
		{
			get
			{
				if (!HasCredential(Credential.Version))
				{
					return false;
				}
				if (IsVersion)
				{
					return false;
				}
				if (Locked && !IsLocalLock)
				{
					return false;
				}
				FileState fileState = Helper.GetFileState(FileInfo);
				// New versions are only made from created, modified or on-version files, and not
				// while this item's checkout reports changes.
				if (fileState != FileState.Created && fileState != FileState.Modified && fileState != FileState.OnVersion)
				{
					return false;
				}
				if (CheckoutManager.FindCheckout(this)?.HasChanges ?? false)
				{
					return false;
				}
				return true;
			}
		}

		public bool CanDatevExport => false;

		public bool CanRename => false;

		public bool CanArchive
		{
			get
			{
				if (!HasCredential(Credential.Archive))
				{
					return false;
				}
				if (IsVersion)
				{
					return false;
				}
				if (Locked && !IsLocalLock)
				{
					return false;
				}
				if (CheckoutManager.FindCheckout(this) != null)
				{
					return false;
				}
				// Archiving requires the file to sit on a version and that version to be its
				// latest.
				if (Helper.GetFileState(FileInfo) != FileState.OnVersion)
				{
					return false;
				}
				return FileInfo.OnLastVersion;
			}
		}

		public bool CanRevertTo
		{
			get
			{
				// The file must be editable (as VersionItem asks its file); the hit's own CanEdit is
				// false for every version, so the write right is checked here and lock and state below.
				if (!HasCredential(Credential.Write))
				{
					return false;
				}
				if (!IsVersion)
				{
					return false;
				}
				if (Locked && !IsLocalLock)
				{
					return false;
				}
				// Reverting is offered only for modified or on-version files.
				FileState fileState = Helper.GetFileState(FileInfo);
				if (fileState != FileState.Modified && fileState != FileState.OnVersion)
				{
					return false;
				}
				return true;
			}
		}

		public bool CanDelete
		{
			get
			{
				if (IsVersion)
				{
					return false;
				}
				if (Locked && !OwnLock)
				{
					return false;
				}
				// A file with a nonzero MaxVersion can only be deleted once expired; a zero
				// MaxVersion passes in any state.
				if (!new CKVersion(FileInfo.MaxVersion).IsZero && Helper.GetFileState(FileInfo) != FileState.Expired)
				{
					return false;
				}
				if (!ParentCredentials.Contains(Credential.Delete))
				{
					return false;
				}
				return true;
			}
		}

		public bool CanDestroy
		{
			get
			{
				// A missing connection or configuration denies destroying before any other check
				// runs.
				ConnectionConfiguration configuration = base.Connection?.Configuration;
				if (configuration == null || !Helper.HasPermission(configuration, DMSConnection.DESTROY_ACTION))
				{
					return false;
				}
				if (Locked && !OwnLock)
				{
					return false;
				}
				if (!ParentCredentials.Contains(Credential.ReferenceDelete))
				{
					return false;
				}
				return true;
			}
		}

		public bool CanCheckout
		{
			get
			{
				// Only an item without an existing checkout can be checked out, and then only if
				// CanEdit allows it.
				if (CheckoutManager.FindCheckout(this) == null)
				{
					return CanEdit;
				}
				return false;
			}
		}

		public bool CanStopCheckout
		{
			get
			{
				if (CheckoutManager.FindCheckout(this) == null)
				{
					return false;
				}
				if (Locked == !OwnLock)
				{
					return false;
				}
				return true;
			}
		}

		public bool CanUpdateCheckout
		{
			get
			{
				if (!HasCredential(Credential.Write))
				{
					return false;
				}
				// Needs write rights and a checkout that reports changes; with no checkout the
				// result is false.
				return CheckoutManager.FindCheckout(this)?.HasChanges ?? false;
			}
		}

		public bool CanReadInfo => HasCredential(Credential.Read);

		public bool CanAddFiles => false;

		public bool CanLinkTo
		{
			get
			{
				if (!IsVersion)
				{
					return HasCredential(Credential.Read);
				}
				return false;
			}
		}

		public GotoPath GotoPath
		{
			get
			{
				GotoPath gotoPath = new GotoPath();
				gotoPath.Server = base.Connection;
				// The structure path is the guid path's segments. The content path is the file id,
				// followed by the version formatted with three parts whenever a version record is
				// held, even one that IsVersion treats as the current file.
				gotoPath.StructurePath = FileInfo.GuidPath.Split(new char[1]
				{
					'\\'
				}, StringSplitOptions.RemoveEmptyEntries);
				if (VersionInfo != null)
				{
					gotoPath.ContentPath = new string[2]
					{
						FileInfo.Id,
						CKVersion.ToString(VersionInfo.Version, 3)
					};
				}
				else
				{
					gotoPath.ContentPath = new string[1]
					{
						FileInfo.Id
					};
				}
				return gotoPath;
			}
		}

		public bool IsFavorite => CanBeFavorite && base.Connection.Favorites.ItemIds.Contains(base.Id);

		public bool CreateVersionCreate => false;

		public bool CreateVersionCheckin => false;

		public bool AutomaticOCR => false;

		public bool CanBeFavorite => Helper.HasPermission(base.Connection.Configuration, "FavoriteAdd");

		public bool AlertUserOnChange
		{
			get
			{
				if (CanAlertUserOnChange)
				{
					// True only when the notification permission is granted and the item is a
					// favorite, which in turn needs the FavoriteAdd permission and the id in the
					// favorites list.
					return base.Connection.Favorites.UserNotificationItemIds.Contains(base.Id);
				}
				return false;
			}
		}

		public bool CanAlertUserOnChange
		{
			get
			{
				if (Helper.HasPermission(base.Connection.Configuration, DMSConnection.FAVORITE_CHANGE_NOTIFICATIONS))
				{
					return IsFavorite;
				}
				return false;
			}
		}

		/// <summary>
		/// The base gets the file id, so a version hit shares its id with its file; when a version
		/// record is given, it supplies the timestamp and type.
		/// </summary>
		public SearchResultItem(SystemConnection conn, FileDataInfo fi, VersionInfo vi)
			: base(conn, fi.Id)
		{
			m_fileInfo = fi;
			m_guidPath = fi.GuidPath;
			m_versionInfo = vi;
			m_name = fi.Name;
			SetCredentials(fi.Credentials);
			if (vi != null)
			{
				base.Timestamp = vi.Created;
				base.Type = tr._("File version");
			}
			else
			{
				// A file with no modification time falls back to its creation time.
				base.Timestamp = (fi.Modified ?? fi.Created);
				base.Type = tr._("File");
			}
			string[] obj = fi.GuidPath.Split(new char[1]
			{
				'\\'
			}, StringSplitOptions.RemoveEmptyEntries);
			// The last guid path segment is the direct parent, so "\A\B" yields "B"; an empty path
			// makes the parent "ROOT".
			m_parentId = ((obj.Length != 0) ? obj[obj.Length - 1] : "ROOT");
		}

		public bool HasFileDeps(bool forEdit)
		{
			// The version's group data is used when a version is held and the call is not for
			// editing; editing always uses the file's data. Null group data means no dependencies.
			if (VersionInfo != null && !forEdit)
			{
				if (VersionInfo.GroupData != null)
				{
					return VersionInfo.GroupData.Length != 0;
				}
				return false;
			}
			if (FileInfo.GroupData != null)
			{
				return FileInfo.GroupData.Length != 0;
			}
			return false;
		}

		public FileGroupList GetDeps(bool forEdit)
		{
			if (VersionInfo != null && !forEdit)
			{
				return new FileGroupList(base.Connection, VersionInfo.Id, VersionInfo.Version, VersionInfo.GroupData);
			}
			// The file's list is built with a null version.
			return new FileGroupList(base.Connection, FileInfo.Id, null, FileInfo.GroupData);
		}

		/// <summary>
		/// Hits report CanRename as false, so setting a name does nothing.
		/// </summary>
		public override void SetName(IParentWindow pwin, string value)
		{
		}

		public void UpdateCredentials()
		{
			// Clearing the cache makes the next Credentials read fetch fresh rights from the
			// connection.
			m_credentials = null;
		}

		public void SetCredentials(IEnumerable<Credential> creds)
		{
			ReplaceCredentials(creds);
		}

		private HashSet<Credential> ReplaceCredentials(IEnumerable<Credential> a)
		{
			// Null input is treated as no rights; an existing set is cleared and refilled rather
			// than replaced.
			IEnumerable<Credential> enumerable = a ?? Array.Empty<Credential>();
			HashSet<Credential> result;
			if ((result = m_credentials) == null)
			{
				result = (m_credentials = new HashSet<Credential>(enumerable));
			}
			else
			{
				result.Clear();
				result.UnionWith(enumerable);
			}
			return result;
		}

		public void UpdateToFullInfo()
		{
			if (HasFullInfo && !ForceUpdate)
			{
				return;
			}
			// Records whether the hit showed the then-current version of the file, before the file
			// record is replaced.
			bool flag = m_fileInfo.OnLastVersion && VersionInfo != null && VersionInfo.Version == FileInfo.MaxVersion;
			m_fileInfo = base.Connection.GetFile(base.Id);
			// If the file has since moved off its last version, the stored version would now read
			// as a version, so it is dropped and the hit becomes the file.
			if (flag && !m_fileInfo.OnLastVersion)
			{
				m_versionInfo = null;
			}
			// A file hit on its last version gets the record for MaxVersion; otherwise a held
			// version is refetched by its three-part number, and a hit without a version stays
			// without one.
			if (!IsVersion && m_fileInfo.OnLastVersion)
			{
				m_versionInfo = base.Connection.GetVersion(base.Id, m_fileInfo.MaxVersion, true);
			}
			else if (!Version.IsZero)
			{
				m_versionInfo = base.Connection.GetVersion(base.Id, Version.ToString(3), true);
			}
			m_hasFullInfo = true;
			// A changed guid path invalidates the cached ancestor ids and rights, which are
			// rebuilt on their next read.
			if (m_guidPath != m_fileInfo.GuidPath)
			{
				m_parentItemIds = null;
				m_credentials = null;
				m_guidPath = m_fileInfo.GuidPath;
			}
		}

		/// <summary>
		/// Hits are leaves: they have no children and show no item beneath them.
		/// </summary>
		public override Task<IBaseItemCollection> GetChildItems(ViewMode mode)
		{
			return Task.FromResult(EmptyList);
		}

		public override bool HasChildren(ViewMode mode)
		{
			return false;
		}

		public override bool VisibleChild(ViewMode mode, BaseItem item)
		{
			return false;
		}
	}
}
