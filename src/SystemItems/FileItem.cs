/*
 * Represents one document of a server connection's tree, with its fetched file data cached in an
 * info object. Most properties read that cache; when it is empty they start an async fetch and
 * return a placeholder until the fetch's change notifications make the view read them again. Data
 * arrives by a blocking fetch in UpdateInfo, a background fetch in UpdateInfoAsync, or data pushed
 * in through SetDataInfo. Each of these sets Info, which derives version and state, and the fetch
 * paths then rebuild the attachment items, the HTML description and, on request, the grouped
 * version children. A failed or access-denied fetch is timestamped so new background fetches are
 * held off for 30 seconds, and shared state changes happen under lock(this).
 */
using TorroNix.Collections;
using TorroNix.Properties;
using MelnoTec.Common;
using MelnoTec.Common.GUI.ParameterClasses;
using MelnoTec.Common.GUI.WPFComponents;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.FileTypePreview;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Windows;

namespace TorroNix.SystemItems
{
	class FileItem : FileSystemEntryItem, IActionItem, ICredentialItem
	{
		/// <summary>
		/// Guid path stored by MergeCredentialsSafe when credentials are merged. SetDataInfo
		/// compares it with new data to drop the cached parent ids, and ParentItemIds falls back to
		/// it while no info is loaded.
		/// </summary>
		private string m_lastGuidPath;
		private bool m_permissionDenied = false;
		/// <summary>
		/// Stays null until UpdateVersions first runs; GetChildItems and SetDataInfo take null to
		/// mean the versions were never loaded.
		/// </summary>
		private System.Collections.ObjectModel.ObservableCollection<BaseItem> m_childVersions = null;	// for structure-view
		private FileVersionData m_info = null;
		private Task<FileVersionData> m_fetchActive = null;		// the async task that updates info
		/// <summary>
		/// Time of the last failed or access-denied fetch, or null after a success. UpdateInfoAsync
		/// skips new requests within 30 seconds of it, while StateString and LoadFailed report
		/// failure whenever it is set and no fetch is running.
		/// </summary>
		private DateTime? m_fetchFailed = null;
		/// <summary>
		/// Set by Update and consumed by the next successful fetch, which then reloads the version
		/// children.
		/// </summary>
		private bool m_updateRequired = false;
		/// <summary>
		/// Derived by the Info setter; the State getter re-derives it only while it is Archived.
		/// </summary>
		private FileState m_state = FileState.Unknown;
		/// <summary>
		/// Built by UpdateHtmlDescription; null until the first build.
		/// </summary>
		private string m_htmlDescription = null;
		private bool m_canBeFavorite;
		private FileAttachmentItemBase m_pdf = null;
		private IEnumerable<FileAttachmentItemBase> m_addtionalAttachments = Array.Empty<FileAttachmentItemBase>();
		private bool m_OnLastVersion = false;
		private CKVersion m_maxVersion = CKVersion.Zero;
		/// <summary>
		/// Null means the set must be rebuilt; every successful background fetch and SetDataInfo
		/// reset it.
		/// </summary>
		private HashSet<Credential> m_credentials = null;
		/// <summary>
		/// Built lazily by ParentItemIds from the guid path and reset by SetDataInfo when that path
		/// changes.
		/// </summary>
		private HashSet<string> m_parentItemIds = null;

		public FileItem(SystemConnection conn, FileSystemEntry fi) : base(conn, fi)
		{
			NumContainers = 0;
			Type = FileTypeNames.GetExtensionTypeName(Name);
			// The icon assignment is wrapped so it can run at once when the extension's icon is
			// cached, or be queued on the dispatcher while the default icon is shown.
			Action setFileSystemIcon = () =>
			{
				this.Image = MainActions.IconWrapper.getSystemIconForExtension(Path.GetExtension(Name));
			};

			if (!MainActions.IconWrapper.HasCachedSystemIconForExtension(Path.GetExtension(Name)))
			{
				this.Image = MainActions.IconWrapper.DefaultIcon;
				MainActions.Dispatcher.BeginInvoke(setFileSystemIcon);
			}
			else
			{
				setFileSystemIcon();
			}
			this.IsZUGFeRD = false;
			// Evaluated once here, so IsFavorite and CanBeFavorite keep this result for the item's
			// lifetime.
			m_canBeFavorite = Helper.HasPermission(this.Connection.Configuration, DMSConnection.FAVORITES);
			// A weak registration keeps the connection from holding this item alive through the
			// handler.
			WeakEventManager<SystemConnection, DMSItemNotificationEventArgs>.AddHandler(conn, nameof(SystemConnection.ItemNotifications), ProcessItemNotifications);
		}

		public override string Name => m_name;

		public override void SetName(IParentWindow pwin, string value)
		{
			// The trimmed value is compared, but the untrimmed value is stored below.
			if (value.Trim() != m_name)
			{
				// With IgnorePropertyChanges set, the name is adopted locally with no validation
				// and no server rename.
				if (!IgnorePropertyChanges)
				{
					if (!UtilityFunctions.ValidFileSystemName(value))
					{
						Message.ErrorBox(pwin, tr._("The selected name is invalid."));
						return;
					}

					// A false result aborts before any local state changes; the flag passed tells
					// the rename whether the lock is this user's own.
					if (!BgJobs.RenameItem(pwin, this, value, Locked && OwnLock))
						return;
				}

				m_name = value;
				// Type and icon follow the new extension, so renaming a file to another extension
				// changes both.
				this.Type = FileTypeNames.GetExtensionTypeName(m_name);
				this.Image = MainActions.IconWrapper.getSystemIconForExtension(Path.GetExtension(Name));
				OnPropertiesChanged(nameof(Name));
			}
		}

		/// <summary>
		/// Dropping the cache makes the next property read start a fetch, and the flag makes that
		/// fetch reload the version list.
		/// </summary>
		public override void Update()
		{
			m_updateRequired = true;
			m_info = null;
			base.Update();
		}

		#region properties
		public long Size
		{
			get
			{
				// Each getter copies m_info to a local because a fetch continuation on another
				// thread may replace the field during the read.
				var current = m_info;
				if (current == null)
				{
					UpdateInfo(async: true);
					// -1 stands for an unknown size until data arrives; it is also returned when
					// FileInfo is null.
					return -1;
				}
				return current.FileInfo?.Size ?? -1;
			}
		}

		/// <summary>
		/// Unlike Size, unknown or access-denied sizes are reported as null instead of -1.
		/// </summary>
		public long? SizeValue
		{
			get
			{
				var current = m_info;
				if (current == null)
				{
					UpdateInfo(async: true);
					return null;
				}
				if (current.FileInfo.AccessDenied)
					return null;
				return current.FileInfo.Size;
			}
		}

		public FileState State
		{
			get
			{
				var current = m_info;
				if (current == null)
				{
					UpdateInfo(async: true);
					return FileState.Unknown;
				}
				// Only an Archived state is re-derived from FileInfo on each read, so it can
				// change without a new fetch; other states keep the value the Info setter derived.
				if (m_state == FileState.Archived)
					m_state = Helper.GetFileState(current.FileInfo);
				return m_state;
			}
		}

		public override string StateString
		{
			get
			{
				var current = m_info;
				if (current == null)
				{
					UpdateInfo(async: true);
					// Without data, an error text appears only once a failure is recorded and no
					// fetch is running; otherwise the cell stays empty while loading.
					if (m_fetchFailed != null)
					{
						if (m_fetchActive?.IsCompleted ?? true)
						{
							if (m_permissionDenied)
								return tr._("no permission");
							return tr._("error");
						}
					}
					return string.Empty;
				}
				if (m_permissionDenied)
					return tr._("no permission");

				// Precedence is: missing permission, a lock held by someone else (with special
				// texts for three lock ids), a local checkout with changes, then the server state.
				if (Locked && !OwnLock)
				{
					if (LockInfo.LockId == DMSConnection.OTHER_USER_LOCK)
						return tr._("locked by other user");
					if (LockInfo.LockId == DMSConnection.LEGACY_IMPORT_LOCK)
						return tr._("immutable legacy import");
					if (LockInfo.LockId == DMSConnection.ARCHIVE_LOCK)
						return tr._("locked (archivation job)");
					return tr._("edited by other user");
				}
				Checkout ch = CheckoutManager.FindCheckout(this);
				if (ch != null && ch.HasChanges)
					return tr._("modified");
				return Helper.GetFileStateString(current.FileInfo);
			}
		}

		public override string VersionString
		{
			get
			{
				var current = m_info;
				if (current == null)
				{
					UpdateInfo(async: true);
					return string.Empty;
				}
				return Helper.GetVersionString(current.FileInfo, Connection);
			}
		}

		/// <summary>
		/// Picks the timestamp that matches what StateString reports, so the date and state columns
		/// agree.
		/// </summary>
		public override DateTime? Date
		{
			get
			{
				var current = m_info;
				if (current == null)
				{
					UpdateInfo(async: true);
					return null;
				}
				if (m_permissionDenied)
					return null;

				if (Locked && !OwnLock)
					return LockTimestamp;
				Checkout ch = CheckoutManager.FindCheckout(this);
				if (ch != null && ch.HasChanges)
					return ch.LastModificationTime;
				switch (State)
				{
					case FileState.Created:
						return current.FileInfo.Created;
					case FileState.Modified:
						return current.FileInfo.Modified;
					// For OnVersion the latest version's creation time is used when loaded;
					// otherwise the file's modification time, falling back to its creation time.
					case FileState.OnVersion:
						{
							if (current.VersionInfo != null)
								return current.VersionInfo.Created;
							return current.FileInfo.Modified ?? current.FileInfo.Created;
						}
					case FileState.Archived:
						return current.FileInfo.Archived;
					case FileState.Expired:
						return current.FileInfo.ExpirationDate;

				}
				return null;
			}
		}

		public override string DateString
		{
			get
			{
				var current = m_info;
				if (current == null)
				{
					UpdateInfo(async: true);
					return string.Empty;
				}
				if (current.FileInfo.AccessDenied)
					return string.Empty;
				DateTime? dt = Date;
				if (dt != null)
					return dt.Value.ToShortDateString() + " " + dt.Value.ToShortTimeString();
				return string.Empty;
			}
		}

		public override string UserString
		{
			get
			{
				var current = m_info;
				if (current == null)
				{
					UpdateInfo(async: true);
					return string.Empty;
				}
				// LockInfo is read once so both checks below use the same snapshot.
				LockInfo lockInfo = LockInfo;
				if (Locked && !OwnLock && lockInfo != null)
					return lockInfo.LockedBy;
				Checkout ch = CheckoutManager.FindCheckout(this);
				// A local checkout with changes reports the lock holder, matching the "modified"
				// state shown by StateString.
				if (ch != null && ch.HasChanges && lockInfo != null)
					return lockInfo.LockedBy;
				switch (State)
				{
					case FileState.Created:
						if (!string.IsNullOrEmpty(current.FileInfo.CreatedBy))
							return current.FileInfo.CreatedBy;
						return tr._("(unknown)");
					case FileState.Modified:
						if (!string.IsNullOrEmpty(current.FileInfo.ModifiedBy))
							return current.FileInfo.ModifiedBy;
						return tr._("(unknown)");
					case FileState.OnVersion:
						if (current.VersionInfo != null)
						{
							if (!string.IsNullOrEmpty(current.VersionInfo.CreatedBy))
								return current.VersionInfo.CreatedBy;
							return tr._("(unknown)");
						}
						if (current.FileInfo.Modified == null)
						{
							if (!string.IsNullOrEmpty(current.FileInfo.CreatedBy))
								return current.FileInfo.CreatedBy;
							return tr._("(unknown)");
						}
						if (!string.IsNullOrEmpty(current.FileInfo.ModifiedBy))
							return current.FileInfo.ModifiedBy;
						return tr._("(unknown)");
					case FileState.Archived:
						return current.FileInfo.ArchivedBy;
					case FileState.Expired:
						return string.Empty;
				}
				return string.Empty;
			}
		}

		public override string HtmlDescription
		{
			get
			{
				// Until data exists the base description is shown; once it does, m_htmlDescription
				// is returned, which SetDataInfo with notify false does not rebuild.
				if (!HasInfo)
				{
					UpdateInfo(async: true);
					return base.HtmlDescription;
				}
				return m_htmlDescription;
			}
		}

        public CKVersion MaxVersion
		{
			get
			{
				if (m_info == null)
				{
					UpdateInfo(async: true);
					return CKVersion.Zero;
				}

				return m_maxVersion;
			}
		}

		public bool HasInfo => m_info != null;
		/// <summary>
		/// True only within 30 seconds of a recorded failure; a null timestamp compares as false,
		/// and the MinValue set on cancellation is always too old.
		/// </summary>
		public bool FetchFailed => m_fetchFailed?.AddSeconds(30) > DateTime.Now;
		#endregion

		#region preview

		public override string GetPreviewTabHeader(PreviewType tabType)
		{
			// For ZUGFeRD files the two preview tabs get their own headers; other tab types fall
			// through to the base.
			if(IsZUGFeRD == true)
			{
				if(tabType == PreviewType.FilePreview)
				{
					return tr._("PDF preview");
				} else if(tabType == PreviewType.EInvoicePreview)
				{
					return tr._("ZUGFeRD Invoice");
				}	
			}
			return base.GetPreviewTabHeader(tabType);
		}
		
		private bool IsZUGFeRD { get; set; }

		#endregion

		/// <summary>
		/// With async true this only starts or joins a background fetch; with false it blocks on
		/// the connection calls while holding the item's lock.
		/// </summary>
		public void UpdateInfo(bool async)
		{
			if (async)
			{
				UpdateInfoAsync();
				return;
			}
            try
            {
                lock (this)
                {
                    FileDataInfo fi = Connection.GetFile(Id);
                    VersionInfo maxVer = null;
                    // The latest version, with metadata, is fetched only when the file is on its
                    // last version; otherwise MaxVersionInfo stays null.
                    if (fi.OnLastVersion)
                        maxVer = Connection.GetVersion(Id, fi.MaxVersion, withMetadata: true);
                    else
                        maxVer = null;
                    Info = new FileVersionData(fi, maxVer);
                    // A null DataInfo is treated like denied access, so it also counts as a failed
                    // fetch.
                    if (DataInfo?.AccessDenied ?? true)
                    {
                        m_fetchFailed = DateTime.Now;
                        m_permissionDenied = true;
                    }
                    else
                    {
                        m_fetchFailed = null;
                        m_permissionDenied = false;
                    }
                    if (m_updateRequired)
                    {
                        m_updateRequired = false;
                        UpdateVersions();
                    }
                    UpdatePdfAttachment();
                    UpdateHtmlDescription();
                }
                // Notifications are raised after the lock is released, so handlers that read
                // properties do not run under it.
                OnPropertiesChanged();
                OnStructureChanged();
            }
            catch (Exception e)
            {
                // Only a DMSException of type MissingPermissions sets the permission flag; any
                // other error is reported as a general error.
                m_permissionDenied = (e is DMSException dmse) && dmse.Type == RequestResultType.MissingPermissions;
                m_fetchFailed = DateTime.Now;
                OnPropertiesChanged();
            }
        }

		private Task<FileVersionData> UpdateInfoAsync()
		{
			Task<FileVersionData> task = null;
			lock (this)
			{
				// A running fetch is shared, so repeated property reads cause one request; callers
				// get the raw fetch task, which can finish before the continuation below has
				// applied it.
				if (m_fetchActive?.IsCompleted == false)
					return m_fetchActive;
				// Throttle: a failure at second 0 makes calls at second 20 return a completed null
				// task with no request, while a call at second 31 fetches again.
				if (m_fetchFailed != null && (DateTime.Now - m_fetchFailed.Value).TotalSeconds < 30)
					return Task.FromResult<FileVersionData>(null);
				task = m_fetchActive = Connection.GetFileAsync(Id);
			}
			return task.ContinueWith(t =>
			{
				lock (this)
				{
					if (t.IsCompleted && !t.IsFaulted && !t.IsCanceled)
					{
						Info = t.Result;
						// Credentials are rebuilt from the new FileInfo on the next Credentials
						// read.
						m_credentials = null;

						if (DataInfo?.AccessDenied ?? true)
						{
							m_fetchFailed = DateTime.Now;
							m_permissionDenied = true;
						}
						else
						{
							m_fetchFailed = null;
							m_permissionDenied = false;
						}
						if (m_updateRequired)
						{
							// The flag is cleared before UpdateVersions so a later fetch does not
							// reload again unless Update is called.
							m_updateRequired = false;
							// we do not await that task -> the current structure view is getting lost :(
							UpdateVersions();
						}
						UpdatePdfAttachment();
						UpdateHtmlDescription();
					}
					else if (t.IsCanceled)
					{
						m_info = null;
						// MinValue counts as a failure for StateString and LoadFailed but is old
						// enough that the next request is not throttled.
						m_fetchFailed = DateTime.MinValue;
					}
					else
					{
						m_fetchFailed = DateTime.Now;
						m_permissionDenied = (t.Exception?.InnerException as DMSException)?.Type == RequestResultType.MissingPermissions;
						OnPropertiesChanged();
					}
					// Cleared under the lock so the next UpdateInfoAsync starts a new fetch.
					m_fetchActive = null;
				}

				OnPropertiesChanged();
				OnStructureChanged();
				// m_info is read after the lock is released, so a later fetch may already have
				// replaced it.
				return m_info;
			});
		}

        #region pdf attachment

        private void UpdatePdfAttachment()
		{
			// Attachments come from the latest version when it is loaded, otherwise from the
			// working file.
			GroupData[] attachmentData = MaxVersionInfo != null ? MaxVersionInfo.AttachmentData : DataInfo?.AttachmentData;
			m_pdf = PdfAttachmentItem.GetAttachment(Connection, this, attachmentData);
			var additionalAttachments = new List<FileAttachmentItemBase>() {
				EInvoicePreviewItem.GetAttachment(Connection, this, attachmentData),
				EInvoiceValidationItem.GetAttachment(Connection, this, attachmentData)
			};
			// The ZUGFeRD flag checks only the working file's attachments, whichever source the
			// items above used.
			IsZUGFeRD = DataInfo?.AttachmentData?.Any(a => a.Flags.HasFlag(SubfileFlags.EMBEDDED_ZUGFERD_XML_V2)) == true;
			// The two lookups above can return null, which is filtered out here.
			m_addtionalAttachments = additionalAttachments.Where(a => a != null).ToArray();
		}

		#endregion

		#region html preview

		/// <summary>
		/// Wraps the generated tables in a full HTML page with an inline stylesheet and caches the
		/// result for HtmlDescription.
		/// </summary>
		private void UpdateHtmlDescription()
		{
			StringBuilder b = new StringBuilder();
			b.AppendLine("<html>");
			b.AppendLine("<head>");
			b.AppendLine("<style type=\"text/css\">" +
				"body { background-color: #FFFFFF; }" +
				"td { color: #000000; font: 80% Arial; padding-left: 2px; }" +
				"th { color: #FFFFFF; background-color: #003366; font: bold 85% Arial; text-align: justify; padding-left: 2px; }" +
				"tr.row0 { background-color: #FFFFFF; }" +
				"tr.row1 { background-color: #E7E7E7; }" +
				"</style>");
			b.AppendLine("</head>");
			b.AppendLine("<body>");
			b.Append(CreateHtmlDescription());
			b.AppendLine("</body>");
			b.AppendLine("</html>");
			m_htmlDescription = b.ToString();
		}

		/// <summary>
		/// Works on text elements rather than chars: at most 1021 elements are kept and "..." is
		/// added when more exist, so a 1500-element input becomes 1021 characters plus "...", 1024
		/// in all, before HTML encoding.
		/// </summary>
		public static string ToHtmlFieldValue(string input)
		{
			const int MAX_RESULT_LEN = 1024;

			StringInfo inputAsStringInfo = new StringInfo(input);
			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < Math.Min(MAX_RESULT_LEN - 3, inputAsStringInfo.LengthInTextElements); i++)
			{
				var obj = inputAsStringInfo.SubstringByTextElements(i, lengthInTextElements: 1);
				// A text element longer than one UTF-16 unit, such as a surrogate pair or a base
				// letter with combining marks, is replaced by U+FFFD.
				if (obj.Length > 1)
					builder.Append('\uFFFD');
				else
					builder.Append(obj);
			}

			// The ellipsis is appended whenever the input was cut.
			if (inputAsStringInfo.LengthInTextElements > MAX_RESULT_LEN - 3)
				builder.Append("...");

			return HttpUtility.HtmlEncode(builder.ToString());
		}

		/// <summary>
		/// Builds three to four tables: name and state, the metafields, the latest version when on
		/// it, and general attributes ending with type, location, size and object id.
		/// </summary>
		private string CreateHtmlDescription()
		{
			StringBuilder b = new StringBuilder();
			b.AppendLine("<center>");

			b.AppendLine("<table border=\"0\" cellspacing=\"0\" width=\"100%\">");
			b.Append("<tr><th colspan=\"2\">");
			b.Append(HttpUtility.HtmlEncode(Path.GetExtension(Name)));
			b.AppendLine("</th></tr>");
			b.AppendLine("<tr class=\"row0\" valign=\"center\">");

			b.Append("<td>");
			b.Append(HttpUtility.HtmlEncode(FileName));
			b.AppendLine("</td>");
			b.Append("<td>");
			b.Append(StateString);

			if (State == FileState.OnVersion)
			{
				b.Append(" (");
				b.Append(this.VersionString);
				b.Append(")");
			}
			else if ((this.ExpirationDate != null) && (State != FileState.Expired))
			{
				b.Append(" (");
				b.Append(tr._("expiring: "));
				b.Append(' ');
				b.Append(this.ExpirationDate.Value.ToString("d MMMM yyyy"));
				b.Append(")");
			}
			b.AppendLine("</td>");
			b.AppendLine("</tr>");
			b.AppendLine("<tr><th style=\"padding: 1px\"></th><th style=\"padding: 1px\"></th></tr>");
			b.AppendLine("</table>");

			// Metafields come from the latest version when the file is on it, otherwise from the
			// working file.
			FieldData[] fields = this.OnLastVersion ? this.MaxVersionInfo?.FieldData : this.DataInfo?.FieldData;
			if (fields?.Length > 0)
			{
				b.Append("<table border=\"0\" cellspacing=\"0\" width=\"100%\"><tr><th colspan=\"2\">");
				b.Append(tr._("Metafields"));
				b.AppendLine("</td></tr>");
				foreach (FieldData fld in fields)
				{
					MetadataField field = Connection.GetField(fld.FieldId);
					if (!(field?.NotExists ?? true))
					{
						lock (field)
						{
							// A field whose values are not loaded yet is left out; removing the
							// handler before adding it keeps a single subscription per field even
							// after repeated rebuilds.
							if (field.NeedsValues)
							{
								WeakEventManager<MetadataField, EventArgs>.RemoveHandler(field, nameof(MetadataField.ValuesChanged), HtmlDescriptionChanged);
								WeakEventManager<MetadataField, EventArgs>.AddHandler(field, nameof(MetadataField.ValuesChanged), HtmlDescriptionChanged);
								continue;
							}
						}
						b.Append("<tr><td>");
						b.Append(HttpUtility.HtmlEncode(field.Name));
						b.AppendLine(":");
						b.AppendLine("</td><td>");
						// The value is truncated and encoded by ToHtmlFieldValue, turned into
						// display text, then angle brackets are escaped again.
						b.AppendLine(Helper.GetAsMetafieldDisplayText(FileItem.ToHtmlFieldValue(fld.Data), field.ServerField).Replace("<", "&lt;").Replace(">", "&gt;"));
						b.AppendLine("</td></tr>");
					}
				}
				b.AppendLine("</table>");
			}

			VersionInfo maxVersion = this.MaxVersionInfo;
			if (this.OnLastVersion && maxVersion != null)
			{
				b.Append("<table border=\"0\" cellspacing=\"0\" width=\"100%\"><tr><th colspan=\"2\">");
				b.Append(tr._("Version Informations"));
				b.AppendLine("</td></tr>");
				b.Append("<tr> <td>");
				b.Append(tr._("Creation Date:"));
				b.Append(" </td> <td>");
				b.Append(maxVersion.Created.ToString("f"));
				b.AppendLine("</td></tr>");
				b.Append("<tr> <td>");
				b.Append(tr._("Created By:"));
				b.Append(" </td> <td>");
				b.Append(HttpUtility.HtmlEncode(maxVersion.CreatedBy));
				b.AppendLine("</td></tr>");
				if (!string.IsNullOrEmpty(maxVersion.CreatedOnBehalfOf))
				{
					b.Append("<tr> <td></td> <td>");
					b.Append(tr._("on behalf of {0}", HttpUtility.HtmlEncode(maxVersion.CreatedOnBehalfOf)));
					b.AppendLine("</td></tr>");
				}
				b.AppendLine("</tr>");
			}

			b.Append("<table border=\"0\" cellspacing=\"0\" width=\"100%\"><tr><th colspan=\"2\">");
			b.Append(tr._("Additionial Informations"));
			b.AppendLine("</td></tr>");
			if (Imported != null)
			{
				b.Append("<tr> <td>");
				b.Append(tr._("Imported:"));
				b.Append(" </td> <td>");
				b.Append(Imported.Value.ToString("f"));
				b.AppendLine("</td></tr>");
			}
			if (!string.IsNullOrEmpty(ImportedBy))
			{
				b.Append("<tr> <td>");
				b.Append(tr._("Imported By:"));
				b.Append(" </td> <td>");
				b.Append(HttpUtility.HtmlEncode(ImportedBy));
				b.AppendLine("</td></tr>");
			}
			if (!string.IsNullOrEmpty(DataInfo?.ImportedOnBehalfOf))
			{
				b.Append("<tr> <td></td> <td>");
				b.Append(tr._("on behalf of {0}", HttpUtility.HtmlEncode(DataInfo.ImportedOnBehalfOf)));
				b.AppendLine("</td></tr>");
			}

			b.Append("<tr> <td>");
			b.Append(tr._("Created:"));
			b.Append(" </td> <td>");
			if (Created != null)
				b.Append(Created.Value.ToString("f"));
			else
				b.Append(tr._("(unknown)"));
			b.AppendLine("</td></tr>");
			b.AppendLine();
			if (!string.IsNullOrEmpty(CreatedBy))
			{
				b.Append("<tr> <td>");
				b.Append(tr._("Created By:"));
				b.Append(" </td> <td>");
				b.Append(HttpUtility.HtmlEncode(CreatedBy));
				b.AppendLine("</td></tr>");
			}
			if (!string.IsNullOrEmpty(DataInfo?.CreatedOnBehalfOf))
			{
				b.Append("<tr> <td></td> <td>");
				b.Append(tr._("on behalf of {0}", HttpUtility.HtmlEncode(DataInfo.CreatedOnBehalfOf)));
				b.AppendLine("</td></tr>");
			}
			if (DataInfo?.Modified != null)
			{
				b.Append("<tr> <td>");
				b.Append(tr._("Modified:"));
				b.Append(" </td> <td>");
				b.Append(DataInfo.Modified.Value.ToString("f"));
				b.AppendLine("</td></tr>");
				if (!string.IsNullOrEmpty(DataInfo?.ModifiedBy))
				{
					b.Append("<tr> <td>");
					b.Append(tr._("Modified By:"));
					b.Append(" </td> <td>");
					b.Append(HttpUtility.HtmlEncode(DataInfo.ModifiedBy));
					b.AppendLine("</td></tr>");
				}
				if (!string.IsNullOrEmpty(DataInfo?.ModifiedOnBehalfOf))
				{
					b.Append("<tr> <td></td> <td>");
					b.Append(tr._("on behalf of {0}", HttpUtility.HtmlEncode(DataInfo.ModifiedOnBehalfOf)));
					b.AppendLine("</td></tr>");
				}
			}
			if (Archived != null)
			{
				b.Append("<tr> <td>");
				b.Append(tr._("Archived:"));
				b.Append(" </td> <td>");
				b.Append(Archived.Value.ToString("f"));
				b.AppendLine("</td></tr>");
				if (!string.IsNullOrEmpty(ArchivedBy))
				{
					b.Append("<tr> <td>");
					b.Append(tr._("Archived By:"));
					b.Append(" </td> <td>");
					b.Append(HttpUtility.HtmlEncode(ArchivedBy));
					b.AppendLine("</td></tr>");
				}
				if (DataInfo?.ArchivedOnBehalfOf != null)
				{
					b.Append("<tr> <td></td> <td>");
					b.Append(tr._("on behalf of {0}", HttpUtility.HtmlEncode(DataInfo.ArchivedOnBehalfOf)));
					b.AppendLine("</td></tr>");
				}
			}
			b.AppendLine("</tr>");

			b.Append("<tr> <td>");
			b.Append(tr._("Type:"));
			b.Append(" </td> <td>");
			b.Append(HttpUtility.HtmlEncode(FileTypeNames.GetExtensionTypeName(Name)));
			b.AppendLine("</td></tr>");
			b.Append("<tr> <td>");
			b.Append(tr._("Location:"));
			b.Append(" </td> <td>");
			b.Append(HttpUtility.HtmlEncode(DataInfo?.Path ?? string.Empty));
			b.AppendLine("</td></tr>");
			b.Append("<tr> <td>");
			b.Append(tr._("Size:"));
			b.Append(" </td> <td>");
			// Sizes are rounded up to whole kilobytes: 1500 bytes gives Math.Ceiling(1.46), so 2
			// KB.
			b.AppendFormat("{0} KB", Math.Ceiling(this.Size / 1024.0));
			b.AppendLine("</td></tr>");
			b.Append("<tr> <td>");
			b.Append(tr._("Object-Id:"));
			b.Append(" </td> <td>");
			b.Append(HttpUtility.HtmlEncode(Id));
			b.AppendLine("</td></tr>");
			b.AppendLine("</table></center>");

			return b.ToString();
		}

		/// <summary>
		/// Runs when a metafield's values arrive, so the skipped rows appear on rebuild.
		/// </summary>
		private void HtmlDescriptionChanged(object sender, EventArgs args)
		{
			UpdateHtmlDescription();
			OnPropertiesChanged(nameof(HtmlDescription));
		}

		#endregion html preview

		public override bool LoadFailed
		{
			get
			{
				// Reports failure while a failure timestamp is set and no fetch is running; the
				// setter changes only the base flag and raises a structure change when it changes.
				if (m_fetchFailed != null)
				{
					if (m_fetchActive?.IsCompleted ?? true)
						return true;
				}
				return base.LoadFailed;
			}
			set
			{
				if (base.LoadFailed != value)
				{
					base.LoadFailed = value;
					OnStructureChanged();
				}
			}
		}

		#region private

		public FileVersionData Info
		{
			get => m_info;
			// Every data source passes through here, so OnLastVersion, m_maxVersion and m_state
			// always match the stored info; null data or null FileInfo resets them.
			private set
			{
				m_info = value;
				if (value?.FileInfo != null)
				{
					OnLastVersion = value.FileInfo.OnLastVersion;
					m_maxVersion = new CKVersion(value.FileInfo.MaxVersion);
					m_state = Helper.GetFileState(value.FileInfo);
				}
				else
				{
					OnLastVersion = false;
					m_maxVersion = CKVersion.Zero;
					m_state = FileState.Unknown;
				}
			}
		}

		public FileDataInfo DataInfo => m_info?.FileInfo;
		public VersionInfo MaxVersionInfo => m_info?.VersionInfo;

		/// <summary>
		/// Applies data fetched elsewhere. With notify false only the cache, failure flags and
		/// credentials are updated; the HTML description and attachments are not rebuilt.
		/// </summary>
		public void SetDataInfo(FileDataInfo info, bool notify, VersionInfo maxVer)
		{
			lock (this)
			{
				Info = new FileVersionData(info, maxVer);
				if (DataInfo.AccessDenied)
				{
					m_fetchFailed = DateTime.Now;
					m_permissionDenied = true;
				}
				else
				{
					m_fetchFailed = null;
					m_permissionDenied = false;
				}
				m_credentials = null;
				// A changed guid path means the file moved, so the cached ancestor ids are rebuilt
				// on next use.
				if (m_lastGuidPath != null && m_lastGuidPath != info.GuidPath)
					m_parentItemIds = null;
			}
			if (notify)
			{
				UpdateHtmlDescription();
				UpdatePdfAttachment();
				OnPropertiesChanged();
				OnStructureChanged();
				// Versions are reloaded only when they were already loaded for the structure view.
				if (m_childVersions != null)
				{
					// we do not await that task -> the current structure view is getting lost :(
					UpdateVersions();
				}
			}
		}

		/// <summary>
		/// Missing credentials count as no permission.
		/// </summary>
		private bool HasPermission(Credential c) => Credentials?.Contains(c) ?? false;
		/// <summary>
		/// Rename, delete and destroy are decided by the parent's credentials, not the file's own.
		/// </summary>
		private bool ParentHasPermission(Credential c) => (Parent as ICredentialItem)?.Credentials.Contains(c) ?? false;
		#endregion

		#region IActionItem
		public string FileId => Id;
		public string FileName => m_name;
		public CKVersion Version => CKVersion.Zero;

		public byte[] Hash
		{
			get
			{
				// Unlike most getters this fetches synchronously, blocking the caller until data
				// arrives or the fetch fails.
				if (m_info == null)
					UpdateInfo(async: false);
				if (m_info != null && m_info.FileInfo == null)
				{
					Logging.WriteWarn("Plugin Hashing: Reference file");
					return null;
				}
				if (m_info?.FileInfo.Hash == null)
					return null;
				// The stored hash is a hex string and is returned decoded to bytes.
				return UtilityFunctions.FromHexString(m_info.FileInfo.Hash);
			}
		}

		public bool IsVersion => false;

		public bool CanRename => !(Locked && !OwnLock) && ParentHasPermission(Credential.UPDATE_NAME);
		public bool CanOpen
		{
			get
			{
				if (m_info == null)
				{
					UpdateInfo(async: true);
					return false;
				}
				return HasPermission(Credential.OPEN);
			}
		}

		public bool CanEdit
		{
			get
			{
				if (m_info == null)
				{
					UpdateInfo(async: true);
					return false;
				}
				if (!HasPermission(Credential.UPDATE))
					return false;
				if (Locked && !IsLocalLock)
					return false;
				// Editing also needs a known state that is neither archived nor expired, and any
				// lock must be a local one.
				return State != FileState.Unknown && State != FileState.Archived && State != FileState.Expired;
			}
		}

		public bool CanCreateVersion
		{
			get
			{
				if (m_info == null)
				{
					UpdateInfo(async: true);
					return false;
				}
				if (!HasPermission(Credential.OPEN))
					return false;
				if (!HasPermission(Credential.CREATE_VERSION))
					return false;
				if (Locked && !IsLocalLock)
					return false;
				// A new version can be made only from Created, Modified or OnVersion, and not
				// while a checkout holds unsaved changes.
				if (!(State == FileState.Created || State == FileState.Modified || State == FileState.OnVersion))
					return false;
				Checkout ch = CheckoutManager.FindCheckout(this);
				if (ch != null && ch.HasChanges)
					return false;
				return true;
			}
		}

		public bool CanArchive
		{
			get
			{
				if (m_info == null)
				{
					UpdateInfo(async: true);
					return false;
				}
				if (!HasPermission(Credential.OPEN))
					return false;
				if (!HasPermission(Credential.ARCHIVE))
					return false;
				if (Locked && !IsLocalLock)
					return false;
				if (State != FileState.OnVersion)
					return false;
				if (CheckoutManager.FindCheckout(this) != null)
					return false;
				// Archiving needs OnVersion state, no checkout at all, and the file still on its
				// last version.
				return OnLastVersion;
			}
		}

		public bool CanRevertTo => false;

		public bool CanDelete
		{
			get
			{
				if (m_info == null)
				{
					UpdateInfo(async: true);
					return false;
				}
				if (!ParentHasPermission(Credential.DELETE))
					return false;
				if (Locked && !OwnLock)
					return false;
				// Deleting is allowed when access is denied, when no version exists yet
				// (MaxVersion zero), or when the file has expired; a file on version 3 that has
				// not expired cannot be deleted.
				return (m_info?.FileInfo.AccessDenied ?? false) || MaxVersion.IsZero || State == FileState.Expired;
			}
		}

		public bool CanDestroy
		{
			get
			{
				if (m_info == null)
				{
					UpdateInfo(async: true);
					return false;
				}
				var configuration = Connection?.Configuration;
				// Destroying needs the server-wide destroy option and DELETE_FINAL on the parent
				// folder.
				if (configuration == null || !Helper.HasPermission(configuration, DMSConnection.DESTROY_ACTION))
					return false;
				if (!ParentHasPermission(Credential.DELETE_FINAL))
					return false;
				if (Locked && !OwnLock)
					return false;
				return true;
			}
		}

		public bool CanDatevExport
		{
			get
			{
				if(!Helper.HasPermission(Connection.Configuration, "solution.renlarel.datev.export"))
				{
					return false;
				}
				if (!CanOpen || !CanCreateVersion || !CanEdit)
					return false;
				// Besides the configuration option and the open, create-version and edit rights,
				// the parent must be a FolderItem reporting DATEV fields.
				return (this.Parent as FolderItem)?.HasDatevFields ?? false;
			}
		}

		public bool CanCheckout
		{
			get
			{
				// Edit rights plus no existing checkout; a second checkout of the same item is
				// refused.
				return CheckoutManager.FindCheckout(this) == null && CanEdit && CanOpen;
			}
		}

		public bool CanStopCheckout
		{
			get
			{
				if (CheckoutManager.FindCheckout(this) == null)
					return false;
				if (Locked == !OwnLock)
					return false;
				return true;
			}
		}

		public bool CanUpdateCheckout
		{
			get
			{
				if (!HasPermission(Credential.UPDATE))
					return false;
				Checkout ch = CheckoutManager.FindCheckout(this);
				if (ch == null)
					return false;
				// Only a checkout holding changes can be updated, and only with UPDATE rights.
				return ch.HasChanges;
			}
		}

		public bool CanAddFiles => false;

		public bool CanReadInfo => HasPermission(Credential.OPEN) || ParentHasPermission(Credential.READ_INFO);

		public bool CanLinkTo => Helper.HasPermission(Connection.Configuration, DMSConnection.SUPPORTS_LINKS) && HasPermission(Credential.OPEN);

		public GotoPath GotoPath
		{
			get
			{
				// Fetches synchronously; returns null when no data could be loaded.
				if (m_info == null)
					UpdateInfo(async: false);
				FileVersionData current = m_info;
				if (current == null)
					return null;
				GotoPath path = new GotoPath();
				path.Server = Connection;
				// The guid path is split on backslashes with empty segments dropped, so "\a\b\"
				// yields ["a", "b"].
				path.StructurePath = current.FileInfo.GuidPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
				path.ContentPath = new[] { current.FileInfo.Id };
				return path;
			}
		}

		public bool IsFavorite => m_canBeFavorite && Connection.Favorites.ItemIds.Contains(Id);
		public bool CanBeFavorite => m_canBeFavorite && (CanOpen || IsFavorite);
		/// <summary>
		/// Needs the item to be a favorite, the server option and the item id in the notification
		/// list.
		/// </summary>
		public bool AlertUserOnChange =>
			// only true if both is on
			 CanAlertUserOnChange && Connection.Favorites.UserNotificationItemIds.Contains(Id);

		public bool CreateVersionCreate => false;

		public bool CreateVersionCheckin => false;

		public bool AutomaticOCR => false;

		public bool CanAlertUserOnChange => Helper.HasPermission(Connection.Configuration, DMSConnection.FAVORITE_CHANGE_NOTIFICATIONS) && IsFavorite;

		public bool HasFileDeps(bool forEdit)
		{
			if (m_info == null)
				UpdateInfo(async: false);
			// For editing, or when no latest version is loaded, the working file's groups are
			// used; otherwise the latest version's.
			if (forEdit || MaxVersionInfo == null)
				return m_info?.FileInfo?.GroupData?.Length > 0;
			return MaxVersionInfo.GroupData?.Length > 0;
		}

		public FileGroupList GetDeps(bool forEdit)
		{
			if (m_info == null)
				UpdateInfo(async: false);
			if (forEdit || MaxVersionInfo == null)
				return new FileGroupList(Connection, Id, null, Helper.CloneGroupDataArr(m_info?.FileInfo?.GroupData));
			// A version-based list carries the version id and number, while the working-file list
			// above passes null as version.
			return new FileGroupList(Connection, MaxVersionInfo.Id, MaxVersionInfo.Version, Helper.CloneGroupDataArr(MaxVersionInfo.GroupData));
		}
		#endregion

		public override void CheckPathElementChange(string id)
		{
			FileVersionData current = m_info;
			if (current == null)
				return;
			// A plain substring test on the guid path decides whether a changed path element
			// concerns this file.
			if (current.FileInfo.GuidPath.Contains(id))
				UpdateInfo(async: true);
		}

		public override async Task<IBaseItemCollection> GetChildItems(ViewMode mode)
		{
			// Versions appear as children only in the structure view and only when the server
			// reports any.
			if (mode != ViewMode.ContentViewStructure)
				return EmptyList;
			if (NumChildren == 0)
				return EmptyList;
			var setupVersions = Task.CompletedTask;
			lock (this)
			{
				if (m_childVersions == null)
					setupVersions = UpdateVersions();
			}
			// The version load is awaited outside the lock, which is taken again to read the
			// result.
			await setupVersions;
			lock (this)
			{
				// Null is returned when the load found no versions and the collection was never
				// created.
				if (m_childVersions == null)
					return null;
				return new WrappedBaseItemCollection(m_childVersions);
			}
		}

		/// <summary>
		/// Loads versions, sorts them newest first, optionally hides the current one, then lists
		/// the first MaxDisplayedVersions singly and the rest in groups. With 10 versions, 3
		/// singles and groups of 3, the items are 3 singles, a group of 3 and a group of 4, because
		/// a lone leftover joins the previous group.
		/// </summary>
		private async Task UpdateVersions()
		{
			var fItems = await Connection.GetVersionsAsync(this);
			lock (this)
			{
				if (fItems == null)
				{
					m_childVersions?.Clear();
					return;
				}

				if (m_childVersions == null)
					m_childVersions = new ObservableCollection<BaseItem>();
				else
					m_childVersions.Clear();

				List<VersionItem> versions = new List<VersionItem>(fItems);
				// Negating the ascending comparer gives descending order, newest version first.
				versions.Sort((a, b) => { return -(new CKVersion.AscendingComparer()).Compare(a.Version, b.Version); });

				if (this.HideLastVersion)
				{
					for (int i = 0; i < versions.Count; i++)
					{
						// Only the first version equal to MaxVersion is removed.
						if (versions[i].Version == this.MaxVersion)
						{
							versions.RemoveAt(i);
							break;
						}
					}
				}

				// Add all items as single items until the threshold is reached
				int index = 0;
				for (; index < Properties.Settings.Default.MaxDisplayedVersions && index < versions.Count; ++index)
					m_childVersions.Add(versions[index]);

				// Don't group items if there is only one left
				if (versions.Count - index == 1)
				{
					m_childVersions.Add(versions[index++]);
				}
				else
				{
					// Add groups of visible versions until the end of the list has been reached
					while (index < versions.Count)
					{
						// Get the next group of versions
						int count = Math.Min(
							Math.Max(1, Properties.Settings.Default.MaxVersionsPerGroup),
							versions.Count - index);

						List<VersionItem> range = versions.GetRange(index, count);
						index += range.Count;

						// Ensure leftover versions get their own new group
						if (versions.Count - index == 1)
							range.Add(versions[index++]);

						m_childVersions.Add(new VersionGroupItem(Connection, this, range));
					}
				}
			}
		}

		#region notifications

		private void ProcessItemNotifications(object sender, DMSItemNotificationEventArgs args)
		{
			// Notifications can arrive on other threads; the handler re-queues itself on the
			// dispatcher before reading item state.
			if (MainActions.Dispatcher?.InvokeRequired ?? false)
			{
				MainActions.Dispatcher.BeginInvoke(new EventHandler<DMSItemNotificationEventArgs>(ProcessItemNotifications), sender, args);
				return;
			}

			GroupData[] attachmentData = MaxVersionInfo != null ? MaxVersionInfo.AttachmentData : DataInfo?.AttachmentData;
			IEnumerable<string> subfileIds = attachmentData?.Select(gd => gd.SubfileId);
			if (subfileIds?.Any() == true)
			{
				// A refetch starts only when a notification names one of this file's attachment
				// subfiles.
				if (args.Notifications?.Any(a => subfileIds.Contains(a.ItemId)) == true)
					UpdateInfo(true);
			}
		}
		#endregion
		#region folder stuff

		public override bool HasChildren(ViewMode mode)
		{
			if (LoadFailed)
				return false;
			if (mode != ViewMode.ContentViewStructure)
				return false;
			if (NumChildren > 1)
				return true;
			// With exactly one version the expander depends on whether it would be hidden; while
			// data is missing it is shown and corrected once data arrives.
			if (NumChildren == 0)
				return false;
			if (m_info == null)
				return true;
			if (HideLastVersion)
				return false;
			return true;
		}

		public override bool VisibleChild(ViewMode mode, BaseItem item)
		{
			return mode != ViewMode.ContentViewStructure;
		}


		protected override uint SortLevel => 1000;

		public bool OnLastVersion
		{
			get { return m_OnLastVersion; }
			private set { m_OnLastVersion = value; }
		}
				
		/// <summary>
		/// Used by UpdateVersions to drop the current version and by HasChildren to treat a single
		/// version as no children.
		/// </summary>
		private bool HideLastVersion => this.OnLastVersion && this.State != FileState.Archived && this.State != FileState.Expired;

		#endregion

		public string GetFieldValue(string field)
		{
			// The working file's value wins; the latest version is consulted only when the file
			// lacks the field.
			FieldData ff = this.DataInfo?.FieldData?.FirstOrDefault(a => a.FieldId == field);
			if (ff != null)
				return ff.Data;
			ff = this.MaxVersionInfo?.FieldData?.FirstOrDefault(a => a.FieldId == field);
			return ff?.Data;
		}

		#region Credentials

		public HashSet<Credential> Credentials
		{
			get
			{
				try
				{
					var c = m_credentials;
					if (c == null)
					{
						// A cache miss rebuilds from the fetched FileInfo, or asks the connection
						// synchronously when no data is loaded yet; the result is then cached.
						if (m_info == null)
							UpdateInfo(async: true);
						return MergeCredentialsSafe(m_info?.FileInfo.Credentials ?? Connection.GetCredentials(Id));
					}
					else
					{
						if (m_info == null)
							UpdateInfo(async: true);
						return c;
					}
				}
				catch (Exception ex)
				{
					// Any failure is logged and yields an empty set, so every permission check
					// reports false.
					Logging.WriteException(ex);
					return new HashSet<Credential>();
				}
			}
		}
		public HashSet<Credential> ParentCredentials => (Parent as ICredentialItem)?.Credentials ?? new HashSet<Credential>();
		public HashSet<string> ParentItemIds
		{
			get
			{
				// With no data and no stored path an empty set is returned and nothing is cached,
				// so a later read builds the real set.
				if (m_info == null && m_lastGuidPath == null)
					return new HashSet<string>();
				if (m_parentItemIds == null)
				{
					if (m_info != null)
						m_parentItemIds = new HashSet<string>(m_info.FileInfo.GuidPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries));
					else
						m_parentItemIds = new HashSet<string>(m_lastGuidPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries));
					// Besides the guid path segments, the set holds the server id and the file's
					// own id.
					m_parentItemIds.Add(ConnectionItem.SERVER_ID);
					m_parentItemIds.Add(Id);
				}
				return m_parentItemIds;
			}
		}

		public void SetCredentials(IEnumerable<Credential> creds)
		{
			MergeCredentialsSafe(creds);
		}
		private HashSet<Credential> MergeCredentialsSafe(IEnumerable<Credential> creds)
		{
			IEnumerable<Credential> cs = creds ?? Enumerable.Empty<Credential>();
			var c = m_credentials;
			// An existing set is cleared and refilled in place, so callers holding it see the new
			// contents.
			if (c == null)
				m_credentials = c = new HashSet<Credential>(cs);
			else
			{
				c.Clear();
				c.UnionWith(cs);
			}
			// Recording the guid path lets SetDataInfo notice later moves and ParentItemIds work
			// without loaded data.
			if(m_info != null)
				m_lastGuidPath = m_info.FileInfo.GuidPath;
			return c;
		}
		public void UpdateCredentials()
		{
			m_credentials = null;
			// Clearing the failure time lifts the 30-second throttle so the fetch below starts at
			// once.
			m_fetchFailed = null;
			UpdateInfo(true);
		}
		#endregion
		#region IFileItem

		public override FileAttachmentItemBase PdfAttachment => m_pdf;
		public override IEnumerable<FileAttachmentItemBase> AdditionalAttachments => m_addtionalAttachments;

		#endregion

		#region IAttributesProvider
		public DateTime? Created => m_info?.FileInfo?.Created;
		public string CreatedBy => m_info?.FileInfo?.CreatedBy;
		public DateTime? Imported => m_info?.FileInfo?.Imported;
		public string ImportedBy => m_info?.FileInfo?.ImportedBy;
		public DateTime? Archived => m_info?.FileInfo?.Archived;
		public string ArchivedBy => m_info?.FileInfo?.ArchivedBy;
		public DateTime? ExpirationDate => m_info?.FileInfo?.ExpirationDate;
		/// <summary>
		/// The span from archiving to expiration, or null when either date is missing; archived on
		/// one day and expiring 365 days later gives 365 days.
		/// </summary>
		public TimeSpan? ArchiveSpan => (DataInfo?.Archived != null && DataInfo?.ExpirationDate != null)
			? DataInfo.ExpirationDate.Value.Subtract(DataInfo.Archived.Value) : new TimeSpan?();
		public TimeSpan? RemainingArchiveSpan
		{
			get
			{
				// An expired file reports zero; otherwise the time from now until expiration,
				// which is negative once that date has passed.
				if (State == FileState.Expired)
					return TimeSpan.Zero;
				return DataInfo?.ExpirationDate != null ? (TimeSpan?)DataInfo.ExpirationDate.Value.Subtract(DateTime.Now) : null;
			}
		}
		#endregion
	}
}
