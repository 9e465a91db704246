/*
 * Drives a dialog that creates one new version for each of a set of files at once. The constructor
 * does the following: it works out which files get a PDF created during save, builds one metadata
 * editor per folder field, builds a tree of linked files, and proposes a version from the highest
 * existing one. Save turns the edited values into one VersionInfo per file. It then runs a
 * progress job that converts and uploads PDFs, and after that calls CreateVersion for each file,
 * with dependency files first. OnWindowLoaded subscribes to lock and session notifications, and
 * OnWindowClosing unsubscribes. If a file loses its versionable lock in between, the dialog shows
 * an error and closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.Common.WPF;
using MelnoTec.DMS;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI;
using MelnoTec.SME.GUI.Progress;
using TorroNix.PropertiesManagement.Models;
using TorroNix.PropertiesManagement.Models.Editors;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using static TorroNix.MainActions;
using MelnoTec.DMS.ClientPlugin.Base;
using TorroNix.SystemItems;
using System.IO;
using MelnoTec.DMS.DefinitionFile.Expression;

namespace TorroNix.Models
{
	internal class NewVersionModel : ViewModelBase
	{
		/// <summary>
		/// One file to be versioned, with its current record, its last version and the parent
		/// folder whose Fields decide which metadata editors appear. IsDepFile is not set by the
		/// constructor and stays false unless the caller sets it. Dependency files are left out of
		/// FilenameDisplay and the linked-file tree, inherit no group links, and are versioned
		/// before the others.
		/// </summary>
		public class VersionData
		{
			public FileDataInfo File;
			public VersionInfo LastVersion;
			public FolderInfo Parent;
			public bool IsDepFile;

			public VersionData(FileDataInfo file, VersionInfo lastVersion, FolderInfo parent)
			{
				File = file;
				LastVersion = lastVersion;
				Parent = parent;
			}
		}

		/// <summary>
		/// A flat tree-list node; the tree is formed through ParentId, where RootParentId marks a
		/// top-level node. A null version becomes an empty string, and CreateAttachedFileData uses
		/// that to tell latest-version links apart from pinned ones.
		/// </summary>
		public class TreeListItem
		{
			public const int RootParentId = -1;

			public int Id { get; set; }
			public int ParentId { get; set; }

			public ImageSource Icon { get; set; }
			public string DisplayText { get; set; }
			public string Version { get; set; }

			public TreeListItem(int id, string text, string version = null)
			{
				// The id -1 is reserved for "no parent", and the text must be non-empty; otherwise
				// the constructor throws.
				if (id == RootParentId) throw new ArgumentException();
				Id = id;
				ParentId = RootParentId;

				if (string.IsNullOrEmpty(text)) throw new ArgumentNullException();
				DisplayText = text;

				Version = version ?? string.Empty;
			}

			public TreeListItem(int id, ImageSource icon, string text, string version = null)
				: this(id, text, version)
			{
				Icon = icon;
			}

			/// <summary>
			/// A node may not be its own parent; a child node with equal id and parent throws.
			/// </summary>
			public TreeListItem(int id, int parent, string text, string version = null)
				: this(id, text, version)
			{
				if (id == parent) throw new ArgumentException();

				ParentId = parent;
			}

			public TreeListItem(int id, int parent, ImageSource icon, string text, string version = null)
				: this(id, parent, text, version)
			{
				Icon = icon;
			}
		}

		private IParentWindow m_parentWindow;
		/// <summary>
		/// Filled once from the constructor's files, and the order is kept; Save walks the files in
		/// this order.
		/// </summary>
		private VersionData[] m_data;
		private SystemConnection m_connection;
		/// <summary>
		/// Cache for GetMinimumVersion, filled on its first call and never reset.
		/// </summary>
		private CKVersion m_minVersion;

		/// <summary>
		/// Result of CKVersionHelper.Increment in the constructor; ValidateInitialState reports
		/// false when it is set.
		/// </summary>
		private bool m_maxVersionReached = false;
		/// <summary>
		/// Set by OnWindowClosing so that error boxes queued from notification handlers are skipped
		/// once the window is going away.
		/// </summary>
		private bool m_closing;

		private PDFConversionSource m_PDFConversionSource;
		/// <summary>
		/// Ids of files whose PDF Save does not convert; the save job drops them from its
		/// conversion list. UpdatePdfCreationSettings also compares this list's length with the
		/// counters below.
		/// </summary>
		private string[] m_forcePdfCreation = Array.Empty<string>();
		private int m_numPdfSupported = 0;
		private int m_numPdfEnabled = 0;

		/// <summary>
		/// Remembers that labels were colored red, so that MarkInvalidFields clears them once after
		/// every field has become valid again.
		/// </summary>
		private bool m_colorUpdateNeeded;

		public NewVersionModel(IParentWindow pwin, SystemConnection connection, IEnumerable<VersionData> files, PDFConversionSource pdfConversionSource, Dictionary<string, string> additionalMetadata = null)
		{
			m_parentWindow = pwin;
			m_connection = connection;
			// Materialized once, because several later passes and Save read the same array.
			m_data = files.ToArray();

			m_forcePdfCreation = Array.Empty<string>();
			m_PDFConversionSource = pdfConversionSource;

			// PDF handling is only set up when the server keeps subfiles (no NO_SUBFILES). Otherwise
			// every PDF counter stays zero and the option is hidden.
			if (!Helper.HasPermission(m_connection.Configuration, DMSConnection.NO_SUBFILES))
			{
				// Files whose extension the conversion source can turn into PDF; their count
				// decides whether the PDF option is offered at all.
				VersionData[] pdfSupported = m_data.Where(f => OfficeHelper.CanConvertToPdf(m_PDFConversionSource, Path.GetExtension(f.File.Name))).ToArray();
				m_numPdfSupported = pdfSupported.Length;

				// A lazy query despite its field-like name: it is evaluated again by Count and by
				// each later Where. It keeps the convertible files whose last version already
				// carried an Attachment subfile.
				IEnumerable<VersionData> m_pdfSupported = pdfSupported.Where(a => a.LastVersion?.AttachmentData?.Any(x => x.Flags.HasFlag(SubfileFlags.Attachment)) == true);
				m_numPdfEnabled = m_pdfSupported.Count();

				if (Helper.HasPermission(m_connection.Configuration, DMSConnection.SYNCED_PDF_PREVIEWS))
				{
					// With synced previews, a file is in the force list when its current
					// attachment is an asynchronously created PDF with none of the pending, failed
					// or disabled flags set.
					m_forcePdfCreation = m_pdfSupported.Where(a => a.File.AttachmentData.Any(x => x.Flags.HasFlag(SubfileFlags.Attachment)
						&& x.Flags.HasFlag(SubfileFlags.AsynchronousPDFCreator)
						&& (x.Flags & (SubfileFlags.PDFCreationPending | SubfileFlags.PDFCreationFailed | SubfileFlags.PDFCreationDisabled)) == 0)).Select(f => f.File.Id).ToArray();
				}
				else
				{
					// Otherwise, each enabled file with a binary version is paired with the first
					// Attachment entry of its last version. The pairs are then checked against the
					// server.
					Dictionary<VersionData, GroupData> pdfSupportedLatestVersionData = m_pdfSupported
						.Where(a => !string.IsNullOrEmpty(a.File.BinaryVersion))
						.ToDictionary(a => a, a => a.LastVersion.AttachmentData.First(b => b.Flags.HasFlag(SubfileFlags.Attachment)));
					if (pdfSupportedLatestVersionData.Count > 0)
					{
						FileDataInfo[] pdfFiles = Array.Empty<FileDataInfo>();

						// Loads the subfile records once for the distinct attachment ids; the
						// loading runs inside a progress window.
						Action<IProgressParentWindow> fileInfoJob = _ => pdfFiles = m_connection.GetFiles(pdfSupportedLatestVersionData.Select(x => x.Value.SubfileId).Distinct().ToArray());
						try
						{
							ProgressWrapper.RunJob(m_parentWindow, MelnoTec.Common.tr._("Lade Metadaten..."), fileInfoJob);
						}
						catch (Exception ex)
						{
							if (ex is DMSSessionLostException || (ex is ContainerException && ex.InnerException is DMSSessionLostException))
							{
								// Connection lost message already handled and displayed
								return;
							}

							Logging.WriteError("Fehler beim Laden von Dateiinformationen.", ex);
							// don't abort on this error, simply handle it like no pdf attachment is available
						}

						// Keeps a file only when its attachment's BinaryVersion equals the file's
						// current BinaryVersion, so that the existing PDF still matches the
						// content. For example, file "b7" with PDF "b7" is kept, while PDF "b6" is
						// removed, so that file is converted during Save.
						if (pdfFiles?.Length > 0)
						{
							// Copied to an array first, because removing from a Dictionary while
							// enumerating it throws.
							KeyValuePair<VersionData, GroupData>[] pdfAttachments = pdfSupportedLatestVersionData.ToArray();
							for (int i = 0; i < pdfAttachments.Length; i++)
							{
								var pdfAttachment = pdfAttachments[i];
								var file = pdfFiles.FirstOrDefault(a => string.Equals(a.Id, pdfAttachment.Value.SubfileId));
								if (file == null || !string.Equals(file.BinaryVersion, pdfAttachment.Key.File.BinaryVersion))
								{
									pdfSupportedLatestVersionData.Remove(pdfAttachment.Key);
								}
							}
						}
					}
					m_forcePdfCreation = pdfSupportedLatestVersionData?.Keys.Select(f => f.File.Id).ToArray() ?? Array.Empty<string>();
				}
			}

			// The PDF option is offered only when at least one file can be converted; the checkbox
			// starts unchecked.
			PdfConversionAvailable = m_numPdfSupported > 0;
			PerformPdfConversion = false;

			PdfConversionRequired = false;
			// Derives PerformPdfConversion and PdfConversionRequired from the counters set above.
			UpdatePdfCreationSettings();

			FilenameDisplay = string.Join(", ", m_data.Where(x => !x.IsDepFile).Select(x => x.File.Name));
			MultipleInputFiles = m_data.Length > 1;

			CreateAttachedFileData();

			MetaListModel = new MetadataListModel(true); // meta field editors should always be in 'edit' configuration

			MetadataWrapper[] list = this.GetMetadata(m_data, additionalMetadata);
			// GetMetadata returns null only without a connection, and an empty array when there
			// are no fields; both cases leave LineItems null.
			MetaListModel.LineItems = list == null || !list.Any() ? null : new ObservableCollection<MetadataWrapper>(list);

			// The highest version that already exists among all files; the user must go above it.
			CKVersion min = GetMinimumVersion();

			// MaximalerEintrag
			CKVersion max = new CKVersion(m_connection.Configuration.DefaultVersionIncrement);
			// The increment is built from the configured default version increment. The flag
			// stores the helper's result, and the numbers below are read from min only after this
			// call.
			m_maxVersionReached = CKVersionHelper.Increment(min, max, m_connection.Configuration.DisplayedVersionFields);

			BuildNumber = min.Build;
			PatchNumber = min.Patch;
			MinorNumber = min.Minor;
			MajorNumber = min.Major;

			// With 1 field only Major is shown, with 2 Minor is added, with 3 Patch, and with 4 or
			// more Build. Hidden fields still hold their values, and GetDisplayedVersion uses all
			// four.
			int numDisplayedFields = m_connection.Configuration.DisplayedVersionFields;
			DisplayBuild = (numDisplayedFields >= 4);
			DisplayPatch = (numDisplayedFields >= 3);
			DisplayMinor = (numDisplayedFields >= 2);
			DisplayMajor = true;
		}

		public IHelperService HelperService
		{
			get { return GetService<IHelperService>(); }
		}

		public bool KeepDateAvailable
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool ImportKeepDateAvailable
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public bool KeepDate
		{
			get { return GetValue<bool>(); }
			set
			{
				// The DevExpress SetValue overload runs the callback when the value changes, so
				// toggling KeepDate recomputes the PDF settings.
				SetValue(value, UpdatePdfCreationSettings);
			}
		}

		/// <summary>
		/// With KeepDate set, conversion is checked only when every convertible file is in the
		/// force list. Otherwise, with 3 convertible and 3 enabled the box becomes checked, and
		/// with 1 enabled it becomes indeterminate (null). With 0 enabled the previous value stays.
		/// PdfConversionRequired is recomputed only in the non-KeepDate branch, and only when at
		/// least one file is convertible.
		/// </summary>
		private void UpdatePdfCreationSettings()
		{
			if (KeepDate)
			{
				PerformPdfConversion = m_numPdfSupported == m_forcePdfCreation.Length;
			}
			else if (m_numPdfSupported > 0)
			{
				if (m_numPdfSupported == m_numPdfEnabled)
				{
					PerformPdfConversion = true;
				}
				else if (m_numPdfEnabled > 0)
				{
					PerformPdfConversion = null;
				}
				PdfConversionRequired = m_numPdfSupported == m_numPdfEnabled && m_numPdfEnabled == m_forcePdfCreation.Length;
			}
		}

		public bool ValidateInitialState()
		{
			return !m_maxVersionReached;
		}

		public bool PdfConversionAvailable
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Three-state: null means mixed. Save converts for null only those files whose last
		/// version already had a PDF.
		/// </summary>
		public bool? PerformPdfConversion
		{
			get { return GetValue<bool?>(); }
			set { SetValue(value); }
		}

		public bool PdfConversionRequired
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public uint MajorNumber
		{
			get { return GetValue<uint>(); }
			set { SetValue(value); }
		}

		public uint MinorNumber
		{
			get { return GetValue<uint>(); }
			set { SetValue(value); }
		}

		public uint PatchNumber
		{
			get { return GetValue<uint>(); }
			set { SetValue(value); }
		}

		public uint BuildNumber
		{
			get { return GetValue<uint>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Set only by ValidateDisplayedVersion; CanSave needs it to be true.
		/// </summary>
		public bool ValidVersion
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		public double VersionColumnWidth
		{
			get { return GetValue<double>(); }
			set { SetValue(value); }
		}

		public string FilenameDisplay { get; private set; }
		public bool MultipleInputFiles { get; private set; }

		public List<TreeListItem> AttachedFiles { get; private set; }

		public MetadataListModel MetaListModel { get; private set; }
		public ObservableCollection<MetadataWrapper> MetaFields
		{
			get { return MetaListModel.LineItems; }
		}

		public bool DisplayMajor { get; private set; }
		public bool DisplayMinor { get; private set; }
		public bool DisplayPatch { get; private set; }
		public bool DisplayBuild { get; private set; }

		/// <summary>
		/// Each is called with the file id just before and just after that file's CreateVersion,
		/// inside the save job.
		/// </summary>
		public Action<string> BevoreVersionAction { get; set; }
		public Action<string> AfterVersionAction { get; set; }

		/// <summary>
		/// Show a confirm question when a cancel is wished. Do not use this
		/// if the versioning window is part of a workflow where state should be kept.
		/// </summary>
		public bool WarnIfCancel { get; set; }

		/// <summary>
		/// Stores in ValidVersion whether the version composed from the four number fields is
		/// higher than the highest existing one, according to IsHigher.
		/// </summary>
		[Command]
		public void ValidateDisplayedVersion()
		{
			ValidVersion = GetDisplayedVersion().IsHigher(GetMinimumVersion());
		}

		/// <summary>
		/// A single file gets a short question. For several files the question is worded so that No
		/// means "continue versioning". Any answer other than No closes the dialog with a false
		/// result.
		/// </summary>
		[Command]
		public void Cancel()
		{
			if (WarnIfCancel)
			{
				string question = m_data?.Length == 1
					? MelnoTec.Common.tr._("Versionieren abbrechen?")
					: MelnoTec.Common.tr._("Möchten Sie für alle aufgelisteten Dateien gleichzeitig eine neue Version erstellen?\n\nWählen Sie [b]Ja[/b] um den Vorgang abzubrechen.\nWählen Sie [b]Nein[/b] um mit der Neuversionierung fortzufahren.");
				if (Message.Question(m_parentWindow, MessageBoxImage.Exclamation, question) == MessageBoxResult.No)
					return;
			}
			Close(false);
		}

		/// <summary>
		/// First builds all VersionInfo objects locally without server calls, then runs the PDF
		/// uploads and version creations in one progress job. The dialog closes with true on
		/// success and with false on a reported error.
		/// </summary>
		[Command]
		public void Save()
		{
			List<VersionInfo> fileVersions = new List<VersionInfo>();
			List<Tuple<VersionData, VersionInfo, string>> pdfCreationData = new List<Tuple<VersionData, VersionInfo, string>>();
			Dictionary<string, string> fileIdMapping = new Dictionary<string, string>();

			string funcName = MelnoTec.Common.tr._("Neue Version anlegen");

			CKVersion newVersion = GetDisplayedVersion();

			foreach (var file in m_data)
			{
				VersionInfo info = new VersionInfo();
				info.Id = file.File.Id;
				info.Version = newVersion.ToString(3);

				List<FieldData> fieldData = new List<FieldData>();
				// A field contributes data only when an editor with the same id exists and has no
				// errors; every other folder field is left out of the new version.
				foreach (FolderField folderField in file.Parent.Fields)
				{
					var editor = MetaFields?.FirstOrDefault(x => x.Id.Equals(folderField.FieldId));
					if (editor != null && !editor.HasErrors)
					{
						// An editor that does not cover this file aborts the whole save before any
						// server call. Close(true) lets the caller reload.
						if (!editor.Files.Contains(file.File.Id))
						{
							string msg = MelnoTec.Common.tr._("Versionierung ungültig!");
							MelnoTec.Common.Logging.WriteError(funcName + ": " + msg);
							Message.ErrorBox(m_parentWindow, funcName + ": " + msg);
							Close(true); // aktualisieren, da andere Anwender die Datei versioniert haben könnten
							return;
						}

						string currentData = null;

						// Changed or invalid editors give their current value to every file.
						// Unchanged editors give each file its own stored value, so unchanged
						// mixed fields keep their per-file values. A null value omits the field.
						if (editor.HasChanges || editor.HasInvalidFieldData)
						{
							currentData = editor.GetCurrentData();
						}
						else
						{
							currentData = editor.FilesWithData[file.File.Id];
						}

						if (currentData != null)
						{
							FieldData currentField = new FieldData
							{
								Data = currentData,
								FieldId = editor.Id,
								FileId = info.Id,
								Version = info.Version
							};
							fieldData.Add(currentField);
						}
					}
				}
				info.FieldData = fieldData.ToArray();

				// vererbe Abhängigkeiten
				if (!file.IsDepFile && file.File.GroupData != null && file.File.GroupData.Length > 0)
				{
					// Group links are inherited only by non-dependency files; entries marked
					// Deleted are dropped.
					List<GroupData> groupDataList = new List<GroupData>();
					foreach (var group in file.File.GroupData)
					{
						if (group.Deleted.HasValue)
						{
							continue;
						}
						GroupData newGroupData = new GroupData();
						newGroupData.FileId = file.File.Id;
						newGroupData.Version = newVersion.ToString(3); // Abhängigkeit der neuen Version

						// zeige neuen GroupData Link ; jedoch soll dabei der Bezug auf die alte Version der Primärdatei zeigen
						newGroupData.SubfileId = group.SubfileId;
						newGroupData.SubfileVersion = group.SubfileVersion;

						// Latest-version and where-used links survive only when the linked file is
						// in this same batch, and then they point at the new version. For example,
						// A and B versioned together to 3.0.0 keep A's link to B at 3.0.0; if B is
						// not in the batch, the link is dropped. Other links keep their old
						// subfile version.
						if (group.Flags.HasFlag(SubfileFlags.LatestVersion) || group.Flags.HasFlag(SubfileFlags.WhereUsedLink))
						{
							if (m_data.Any(x => x.File.Id == group.SubfileId))
							{
								newGroupData.SubfileVersion = info.Version;
								groupDataList.Add(newGroupData);
							}
						}
						else
						{
							groupDataList.Add(newGroupData);
						}
					}

					info.GroupData = groupDataList.ToArray();
				}

				// vererbe PDF oder erstelle neues
				if (((!KeepDate && (PerformPdfConversion ?? true)) || PdfConversionRequired) && OfficeHelper.CanConvertToPdf(m_PDFConversionSource, Path.GetExtension(file.File.Name)))
				{
					// Reached when the date is not kept and the box is checked or mixed, or when
					// conversion is required, and the extension can be converted. A mixed box
					// selects only files that already had a PDF.
					if (PerformPdfConversion == true || file.LastVersion?.AttachmentData?.Any(x => x.Flags.HasFlag(SubfileFlags.Attachment)) == true)
					{
						List<GroupData> ad = new List<GroupData>();
						// Only the Attachment entry is carried into the new version's attachment
						// data. If it exists, the PDF later replaces its content; if not, a new
						// subfile is uploaded and attached by the job.
						GroupData attachment = file.File.AttachmentData?.FirstOrDefault(x => x.Flags.HasFlag(SubfileFlags.Attachment));
						if (attachment != null)
						{
							ad.Add(attachment);
							pdfCreationData.Add(new Tuple<VersionData, VersionInfo, string>(file, info, attachment.SubfileId));
						}
						else
						{
							pdfCreationData.Add(new Tuple<VersionData, VersionInfo, string>(file, info, null));
						}
						info.AttachmentData = ad.ToArray();
					}
				}

				if (file.IsDepFile)
				{
					// Dependency files go to the front so they are versioned before their main
					// files; several of them end up in reverse input order.
					fileVersions.Insert(0, info);
				}
				else
				{
					fileVersions.Add(info);
				}

				// Maps ids to names for the progress text only.
				fileIdMapping[file.File.Id] = file.File.Name;
			}

			Action<IProgressParentWindow> job = (_) =>
			{
				// All server changes of the save happen inside this delayed-update scope.
				using (m_connection.RequestDelayedUpdates())
				{
					// Forced files are removed here, so no conversion runs for them; ToArray
					// avoids changing the list while enumerating it.
					if (pdfCreationData.Count > 0 && m_forcePdfCreation.Length > 0)
					{
						foreach (var pdf in pdfCreationData.Where((a) => m_forcePdfCreation.Contains(a.Item1.File.Id)).ToArray())
						{
							pdfCreationData.Remove(pdf);
						}
					}

					int percent = 0;
					if (pdfCreationData.Count > 0)
					{
                        // With PDFs to create, conversion takes 0–50 of the progress and
                        // versioning 50–100; without them, versioning takes the whole range.
                        percent = 50;
						using (var progress = _.Progress.GetProgressRange(0, percent))
						{
							// Each PDF gets an equal share of the conversion range; for example, 4
							// files get 25 each.
							double perFile = 100.0 / pdfCreationData.Count;
							for (int i = 0; i < pdfCreationData.Count; i++)
							{
								var data = pdfCreationData[i];

								IProgressStatusRange fileProgress = progress.GetProgressRange(i * perFile, (i + 1) * perFile);

								BaseItem fileItem = m_connection.GetItem(data.Item1.File.Id);
								// Downloads the current content bypassing the versioned cache;
								// cancelling the progress window aborts the download.
								string tempFile = Singleton<DownloadManager, DownloadManager>.Instance.DownloadFile(
									fileProgress, fileItem, () => { return _.Progress.Cancel; },
									allowVersionedCache: false);

								fileProgress.Status(30, MelnoTec.Common.tr._("Erstellen der PDF-Datei '{0}'...", fileItem.Name));
								string tempPdf = OfficeHelper.ConvertToPdf(_, tempFile);

								IProgressStatusRange upload = fileProgress.GetProgressRange(90, 100, MelnoTec.Common.tr._("Upload und Speichern"));
								// Without an existing attachment, the PDF is uploaded as a new
								// subfile. It is linked to the current file record with version
								// zero through ModifyFile, and also appended to the pending
								// VersionInfo under the new version. With an existing attachment,
								// only that subfile's content is replaced.
								if (string.IsNullOrEmpty(data.Item3))
								{
									//Upload PDF-File and set it as attachment
									string subId = m_connection.UploadNewFile(upload, data.Item1.File.Id, tempPdf, "Converted.pdf");
									FileDataInfo lastFileVersion = m_connection.GetFile(data.Item1.File.Id);
									List<GroupData> list1 = new List<GroupData>();
									if (lastFileVersion.AttachmentData != null)
									{
										list1.AddRange(lastFileVersion.AttachmentData);
									}
									GroupData subGroupData = new GroupData
									{
										FileId = lastFileVersion.Id,
										Version = CKVersion.Zero.ToString(3),
										SubfileId = subId,
										SubfileVersion = CKVersion.Zero.ToString(3),
										Flags = SubfileFlags.Attachment | SubfileFlags.SynchronousPDFCreator
									};
									list1.Add(subGroupData);
									lastFileVersion.AttachmentData = list1.ToArray();
									m_connection.ModifyFile(lastFileVersion);
									list1 = new List<GroupData>();
									if (data.Item2.AttachmentData != null)
									{
										list1.AddRange(data.Item2.AttachmentData);
									}
									subGroupData = new GroupData
									{
										FileId = lastFileVersion.Id,
										Version = data.Item2.Version,
										SubfileId = subId,
										SubfileVersion = CKVersion.Zero.ToString(3),
										Flags = SubfileFlags.Attachment | SubfileFlags.SynchronousPDFCreator
									};
									list1.Add(subGroupData);
									data.Item2.AttachmentData = list1.ToArray();
								}
								else
								{
									// Upload PDF-File
									m_connection.UpdateFile(upload, data.Item3, tempPdf);
								}
								fileProgress.Status(90, MelnoTec.Common.tr._("fertig..."));
							}
						}
					}

					using (var progress = _.Progress.GetProgressRange(percent, 100))
					{
						// Each version gets an equal share of the remaining range; for example, 3
						// files give steps of about 33.3.
						double perVersion = 100.0 / fileVersions.Count;
						for (int i = 0; i < fileVersions.Count; i++)
						{
							progress.Status(perVersion * i, MelnoTec.Common.tr._("Erstelle Version für Datei '{0}'...", fileIdMapping[fileVersions[i].Id]));
							if (BevoreVersionAction != null)
							{
								BevoreVersionAction(fileVersions[i].Id);
							}
							// KeepDate is passed through to the server for each version.
							m_connection.CreateVersion(fileVersions[i], KeepDate);
							if (AfterVersionAction != null)
							{
								AfterVersionAction(fileVersions[i].Id);
							}
						}
					}
				}
				_.Progress.Status(100, MelnoTec.Common.tr._("fertig..."), true);
			};

			bool success = true;
			try
			{
				ProgressWrapper.RunJob(m_parentWindow, funcName, job);
			}
			catch (Exception ex)
			{
				// On a lost session the method returns without closing; the dialog stays open.
				if (ex is DMSSessionLostException || (ex is ContainerException && ex.InnerException is DMSSessionLostException))
				{
					// Connection lost message already handled and displayed
					return;
				}

				MelnoTec.Common.Logging.WriteError(funcName + ", Neue Version: " + ex.Message);
				// Any other failure is logged and shown, and the dialog closes with a false
				// result. Versions created before the failure are not undone here.
				Message.ErrorBox(m_parentWindow, funcName + ": " + ex.Unwrap().Message);
				success = false;
			}

			Close(success);
		}

		public bool CanSave()
		{
			// MarkInvalidFields is the left operand, so it runs, and recolors the labels, on every
			// call, even when the version is invalid.
			return !MarkInvalidFields() && ValidVersion;
		}

		// markiert/enfernt die invaliden Metafelder, und gibt true zurück wenn invalide fälle existieren
		// hier wird ausnahmsweise die im MVVM-Pattern 'verbogen'
		private bool MarkInvalidFields()
		{
			// A field is invalid when it reports so, or when it is required and empty. With mixed
			// data it is invalid only if some file's value is empty. For example, a required mixed
			// field with values for both files passes, but with one file empty it fails.
			IEnumerable<MetadataWrapper> invalidFields = MetaFields?.Where(a => a.IsInvalid || !a.IsOptional && !a.HasData && (!a.MixedData || a.FilesWithData.Any(b => string.IsNullOrEmpty(b.Value))));
			if (invalidFields?.Any() == true)
			{
				m_colorUpdateNeeded = true;

				foreach (MetadataWrapper invalid in invalidFields)
				{
					invalid.LabelColor = "RED";
				}
				foreach (MetadataWrapper valid in MetaFields.Except(invalidFields))
				{
					valid.LabelColor = string.Empty;
				}
				return true; // na, dann gibt es wohl invalid fields
			}
			else if (m_colorUpdateNeeded)
			{
				foreach (MetadataWrapper valid in MetaFields)
				{
					valid.LabelColor = string.Empty;
				}
				m_colorUpdateNeeded = false;
			}
			return false;
		}

		private void Close(bool success = true)
		{
			// DialogResult is set before closing so the caller can read whether saving succeeded.
			if (HelperService?.CurrentWindow != null)
			{
				HelperService.CurrentWindow.DialogResult = success;
			}
			HelperService?.CloseWindow();
		}

		#region WindowEvents

		[Command]
		public void OnWindowLoaded()
		{
			// Must be paired with OnWindowClosing, which removes these same handlers.
			m_connection.SessionLost += m_connection_SessionLost;
			m_connection.ItemNotifications += ConnectionItemNotifications;

			this.OnWindowSizeChanged();
		}

		[Command]
		public void OnWindowClosing()
		{
			// Set before unsubscribing, so handlers already queued on the dispatcher show no more
			// messages.
			m_closing = true;
			m_connection.SessionLost -= m_connection_SessionLost;
			m_connection.ItemNotifications -= ConnectionItemNotifications;
		}

		[Command]
		public void OnWindowSizeChanged()
		{
			// NaN lets the column size itself when there is no metadata model.
			if (MetaListModel == null)
			{
				VersionColumnWidth = double.NaN;
				return;
			}
			if (MetaListModel.WideDisplayMode)
			{
				// In wide mode the version column lines up with the label and editor columns of
				// the metadata list.
				VersionColumnWidth = MetaListModel.LabelWidth + MetaListModel.MultiEditWidth;
			}
			else
			{
				VersionColumnWidth = 50;
			}
		}

		#endregion


		private CKVersion GetDisplayedVersion()
		{
			return new CKVersion(MajorNumber, MinorNumber, PatchNumber, BuildNumber);
		}

		private CKVersion GetMinimumVersion()
		{
			// After the first call, the cached value is used, so later changes to the files' data
			// are not seen.
			if (m_minVersion != null)
			{
				return new CKVersion(m_minVersion);
			}

			// Starts at zero and keeps the highest GetMaxVersion of all files, so without files it
			// stays zero.
			CKVersion min = CKVersion.Zero;
			if (m_data?.Any() == true)
			{
				foreach (VersionData data in m_data)
				{
					if (data.File.GetMaxVersion().IsHigher(min))
					{
						min = data.File.GetMaxVersion();
					}
				}
			}
			m_minVersion = min;

			return new CKVersion(min);
		}

		/// <summary>
		/// Only Locked notifications are passed on; others are ignored.
		/// </summary>
		private void ConnectionItemNotifications(object sender, DMSItemNotificationEventArgs e)
		{
			// fitler for 'Locked' status notifications
			ConnectionItemLockChanged(e.Notifications.Where(a => a.Type == DMSItemNotification.NotificationType.Locked));
		}

		private void ConnectionItemLockChanged(IEnumerable<DMSItemNotification> notifications)
		{
			if (notifications == null || !notifications.Any())
			{
				return;
			}

			IEnumerable<FileSystemEntry> fsentries = null;

			try
			{
				// get name and id for all changed entries
				var ids = notifications
					.Select(a => a.ItemId)
					.Where(id => m_data.Any(a => a.File.Id == id))
					.ToArray();
				// Only ids of files in this dialog are looked up; without a match there is no
				// server call.
				if (ids == null || !ids.Any())
				{
					return;
				}
				fsentries = m_connection.GetEntries(ids).ToArray();
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
				// A failed lookup ends the dialog. The message and the close run on the UI thread
				// when the notification came from another thread.
				var exAction = new System.Action(() =>
				{
					if (!m_closing)
					{
						Message.ErrorBox(m_parentWindow, MelnoTec.Common.tr._("Die Daten des aktuellen Objekts konnten nicht aus dem Archiv geladen werden. Der Vorgang wird abgebrochen."));
						Close();
					}
				});

				if (HelperService?.IWindow?.InvokeRequired == true)
				{
					HelperService.ThreadDispatcher.Invoke(exAction);
				}
				else
				{
					exAction.Invoke();
				}
				return;
			}

			// For the first file whose lock is gone or is no longer marked LockedVersionable, the
			// handler unsubscribes, shows an error and closes. An exception while reading the lock
			// is treated the same way.
			bool stop = false;
			foreach (VersionData item in m_data)
			{
				var fsentry = fsentries.FirstOrDefault(a => a.Id == item.File.Id);
				if (fsentry == null)
				{
					continue;
				}

				var locked = new Action(() =>
				{
					if (!m_closing)
					{
						Message.ErrorBox(m_parentWindow, MelnoTec.Common.tr._("Die Datei '{0}' darf nicht versioniert werden.", item.File.Name));
						Close();
					}
				});
				try
				{
					if (fsentry.Lock == null || (fsentry.Lock.Flags & LockInformation.LockFlags.LockedVersionable) == 0)
					{
						// item lock was cancelled
						stop = true;
						m_connection.ItemNotifications -= ConnectionItemNotifications;
						if (HelperService?.IWindow?.InvokeRequired == true)
						{
							HelperService.ThreadDispatcher.Invoke(locked);
						}
						else
						{
							locked();
						}
					}
				}
				catch (Exception)
				{
					stop = true;
					m_connection.ItemNotifications -= ConnectionItemNotifications;
					if (HelperService?.IWindow?.InvokeRequired == true)
					{
						HelperService.ThreadDispatcher.Invoke(locked);
					}
					else
					{
						locked();
					}
				}

				// At most one error box is shown per notification batch.
				if (m_closing || stop) break;
			}
		}

		private void m_connection_SessionLost(object sender, SessionLostEventArgs e)
		{
			// Re-posts itself to the UI thread; there it only detaches the handler, and other
			// reactions to the lost session happen elsewhere.
			if (HelperService?.IWindow?.InvokeRequired == true)
			{
				HelperService.ThreadDispatcher.BeginInvoke(new EventHandler<SessionLostEventArgs>(this.m_connection_SessionLost), sender, e);
			}
			else
			{
				m_connection.SessionLost -= m_connection_SessionLost;
			}
		}

		/// <summary>
		/// Collects the distinct fields over all files, starts one GetFieldAsync per field, and
		/// records which files use each field and its smallest position. Then it builds one wrapper
		/// per field as the requests finish, merging the values of every file that has the field.
		/// </summary>
		private MetadataWrapper[] GetMetadata(IEnumerable<VersionData> files, Dictionary<string, string> additionalMetadata = null)
		{
			if (m_connection == null)
			{
				return null;
			}

			List<MetadataWrapper> list = new List<MetadataWrapper>();

			Dictionary<string, List<VersionData>> metaFields = new Dictionary<string, List<VersionData>>();
			// sort by pos
			Dictionary<string, int> fieldPositions = new Dictionary<string, int>();

			List<Task<MetaField>> tasks = new List<Task<MetaField>>();

			foreach (VersionData file in files)
			{
				foreach (FolderField field in file.Parent.Fields)
				{
					// add field
					if (!metaFields.ContainsKey(field.FieldId))
					{
						// One request per distinct field id, even when many files share the field.
						tasks.Add(m_connection.GetFieldAsync(field.FieldId));
						metaFields.Add(field.FieldId, new List<VersionData>());
					}
					metaFields[field.FieldId].Add(file);

					// A field used at different positions in different folders is sorted by its
					// smallest position.
					if (fieldPositions.ContainsKey(field.FieldId))
					{
						fieldPositions[field.FieldId] = Math.Min(fieldPositions[field.FieldId], field.Position);
					}
					else
					{
						fieldPositions.Add(field.FieldId, field.Position);
					}
				}
			}

			// Handles the requests in completion order. A finished task is removed, and a null
			// result is logged and skipped.
			while (tasks.Count > 0)
			{
				Task<Task<MetaField>> task = Task.WhenAny(tasks);
				Task<MetaField> ready = null;
				try
				{
					task.Wait();
					ready = task.Result;
				}
				catch (AggregateException aggregateEx)
				{
					if (aggregateEx.InnerExceptions?.Any() == true)
					{
						foreach (var ex in aggregateEx.InnerExceptions)
						{
							Logging.WriteException(ex);
						}
					}
				}
				catch (Exception ex)
				{
					Logging.WriteException(ex);
				}
				if (ready != null)
				{
					tasks.Remove(ready);
				}

				if (ready?.Result == null)
				{
					Logging.WriteWarn("Error while receiving metadata for versioning.");
					continue;
				}

				MetaField readyResult = ready.Result;
				if (metaFields.ContainsKey(readyResult.Id))
				{
					foreach (VersionData file in metaFields[readyResult.Id])
					{
						FolderField ff = file.Parent.Fields.Where
							(a => a.FieldId.Equals(readyResult.Id)).FirstOrDefault();

						if (ff != null)
						{
							// The flags come from the folder of the file being merged; the RESET
							// flag is inverted, so Continue is true when RESET is absent.
							bool active = (ff.Flags & FolderField.FieldFlags.ACTIVE) != 0;
							bool optional = (ff.Flags & FolderField.FieldFlags.OPTIONAL) != 0;
							bool reset = (ff.Flags & FolderField.FieldFlags.RESET) == 0;

							FieldData data = null;
							// A non-empty additional value replaces the file's stored value for
							// this field. Without a match the default pair has a null Value, so
							// the stored data is used.
							var additionalMeta = additionalMetadata?.Where(a => a.Key.Equals(readyResult.Id))?.FirstOrDefault();
							if (additionalMeta == null || string.IsNullOrEmpty(additionalMeta.Value.Value))
							{
								data = file.File.FieldData?.FirstOrDefault(a => a.FieldId == readyResult.Id);
							}
							else
							{
								data = new FieldData() { Data = additionalMeta.Value.Value };
							}

							// The first file creates the wrapper and sets its optional and
							// continue flags; later files only add their data and active state.
							var metadataWrapper = list.Where(a => a.Id.Equals(readyResult.Id)).FirstOrDefault();
							if (metadataWrapper != null)
							{
								metadataWrapper.AddFileData(file.File.Id, data?.Data, active);
							}
							else
							{
								metadataWrapper = MetadataWrapper.Create(file.File.Id, readyResult, data?.Data, active);
								metadataWrapper.IsDeleted = false;
								metadataWrapper.IsOptional = optional;
								metadataWrapper.Continue = reset;
								metadataWrapper.ArchiveMode = true;

								list.Add(metadataWrapper);
							}
						}
					}
				}
			}

			// Every additional metadata key must match a field that was created; otherwise the
			// exception leaves the constructor.
			bool metaMissing = additionalMetadata != null && additionalMetadata.Any(a => list.All(b => !b.Field.Id.Equals(a.Key)));
			if (metaMissing)
			{
				throw new InvalidOperationException(MelnoTec.Common.tr._("Felder verwendet, welche nicht für die Dateien konfiguriert sind!"));
			}

			// The position dictionary holds every field id collected above, so each wrapper finds
			// its sort key.
			return list.Count > 0 ? list.OrderBy(a => fieldPositions[a.Id]).ToArray() : Array.Empty<MetadataWrapper>();
		}

		/// <summary>
		/// Builds a two-group tree of the links of the non-dependency files. Latest-version links
		/// go under header 0 without a version. Pinned links go under header 1 with their version
		/// text. In each group, nodes are sorted by name.
		/// </summary>
		private void CreateAttachedFileData()
		{
			// At least one non-dependency file must have links. With none,
			// there is no attached-file tree.
			VersionData main = m_data?.Where(a => !a.IsDepFile && a.File.GroupData?.Length > 0).FirstOrDefault();
			if (main == null)
			{
				AttachedFiles = null;
				return;
			}

			// Item ids step by 10 (10, 20, 30, …), so they never clash with the header ids 0 and
			// 1.
			const int ParentIdIncrement = 10; // 10 unterelemente/Gruppen pro hauptknoten zulässig
			int dupCounter = 0;

			Dictionary<string, TreeListItem> files = new Dictionary<string, TreeListItem>();
			// Where-used links are skipped, so a file with only those links adds no nodes.
			foreach (GroupData data in m_data.Where(x => !x.IsDepFile && x.File.GroupData?.Length > 0).SelectMany(x => x.File.GroupData))
			{
				// ignoriere WUL
				if (data.Flags.HasFlag(SubfileFlags.WhereUsedLink))
				{
					continue;
				}

				// Latest-version links are keyed by subfile id alone, pinned ones by id plus
				// version. The same file pinned at two versions gives two nodes, while repeated
				// latest links give one.
				string key = data.SubfileId;
				if (!data.Flags.HasFlag(SubfileFlags.LatestVersion))
				{
					key += data.SubfileVersion;
				}

				if (files.ContainsKey(key))
				{
					continue;
				}

				string displayName = data.LastName;
				// Pinned links show their version with the configured number of fields; latest
				// links get an empty version, which decides their group below.
				string version = data.Flags.HasFlag(SubfileFlags.LatestVersion) ? null : new CKVersion(data.SubfileVersion).ToString(1, m_connection.Configuration.DisplayedVersionFields);
				int parentId = ParentIdIncrement * ++dupCounter;

				var iconData = IconWrapper.getSystemIconForExtension(Path.GetExtension(displayName));
				TreeListItem item = iconData != null ? new TreeListItem(parentId, iconData, displayName, version) : new TreeListItem(parentId, displayName, version);
				files.Add(key, item);
			}

			List<TreeListItem> list = new List<TreeListItem>();
			if (files.Any(a => string.IsNullOrWhiteSpace(a.Value.Version)))
			{
				// add header (parent) nodes
				string displayName = MelnoTec.Common.tr._("Verknüpfte Objekte");
				list.Add(new TreeListItem(0, displayName));

				// add leafs for parent (header)
				var current = files.Values.Where(a => string.IsNullOrWhiteSpace(a.Version)).OrderBy(a => a.DisplayText).ToList();
				// The leaves are re-parented here, replacing the RootParentId given at
				// construction.
				current.ForEach(a => a.ParentId = 0);
				list.AddRange(current);
			}

			if (files.Any(a => !string.IsNullOrWhiteSpace(a.Value.Version)))
			{
				// add header (parent) nodes
				string displayName = MelnoTec.Common.tr._("Abhängigkeiten-Liste");
				list.Add(new TreeListItem(1, displayName));

				// add leafs for parent (header)
				var current = files.Values.Where(a => !string.IsNullOrWhiteSpace(a.Version)).OrderBy(a => a.DisplayText).ToList();
				current.ForEach(a => a.ParentId = 1);
				list.AddRange(current);
			}

			// The list is empty when every link was where-used, and then AttachedFiles is null, as
			// when there are no links at all.
			if (list.Count > 0)
			{
				AttachedFiles = list;
			}
			else
			{
				AttachedFiles = null;
			}
		}

	}
}
