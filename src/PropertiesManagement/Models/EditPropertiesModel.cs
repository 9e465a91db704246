/*
 * Drives the Properties dialog: it turns the chosen DMS items into properties object models, loads
 * their server data in one progress job and picks the tabs the dialog shows. Each public
 * constructor fills m_PropertiesObjectModels, either for a new folder, for a new PAC entry or for
 * existing items through BuildPropertiesObjectModelList, and then calls Init, which builds the
 * tabs, hooks their GotoPath events and sets the title. For existing items a server lock may be
 * taken on the entries. While that lock is held, lock notifications for the locked ids can close
 * the dialog, and Dispose releases it. Save and Apply check every tab, commit the tab data into
 * the models and let each model save itself inside a progress job.
 */
using TorroNix.PropertiesManagement.Models.ObjectModels;
using TorroNix.PropertiesManagement.Models.TabModels;
using TorroNix.PropertiesManagement.Models.Editors;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MelnoTec.DMS.Connection.Conman;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.ClientPlugin.PAC;
using System.Collections.ObjectModel;

namespace TorroNix.PropertiesManagement.Models
{
	/// <summary>
	/// View Model for the Properties dialog.
	/// </summary>
	class EditPropertiesModel : ViewModelBase, IDisposable
	{
		/// <summary>
		/// Shared by every dialog instance. SaveState writes it only when it is non-null, and
		/// RestoreState sets it only when both size keys are present.
		/// </summary>
		internal static Size? LastDialogSize = null;

		/// <summary>
		/// Set by each public constructor and used for loading, locking and both event
		/// subscriptions. Dispose unsubscribes through it.
		/// </summary>
		private SystemConnection m_Connection = null;
		/// <summary>
		/// Stays null unless the load job acquired a lock. Whether it is null decides if item
		/// notifications are watched (load job) and if every tab gets NoLock (BuildTabList).
		/// </summary>
		private EntryLock m_PropertyLock = null;
		/// <summary>
		/// Starts as an empty array so that the Contains checks in ConnectionItemLockChanged work
		/// before any lock exists. It holds exactly the ids passed to AcquireLock.
		/// </summary>
		private string[] m_LockIDs = new string[0];
		/// <summary>
		/// Set as the first step of Close so that callbacks queued through Invoke skip their
		/// message box and do not close the window a second time.
		/// </summary>
		private bool m_Closing = false;
		/// <summary>
		/// Becomes true in Init only after the tabs exist. Lock notifications that arrive earlier
		/// are ignored.
		/// </summary>
		private bool m_InitCompleted = false;
		private MelnoTec.DMS.ClientPlugin.API.IParentWindow m_ParentWindow = null;
		private IFileSystemView m_ParentView = null;
		/// <summary>
		/// After loading, holds only the models of the selected items. All folder-like models among
		/// them are merged into a single FolderGroupPropertiesObjectModel.
		/// </summary>
		private List<PropertiesObjectModelBase> m_PropertiesObjectModels = new List<PropertiesObjectModelBase>();

		/// <summary>
		/// Used as the first part of exception messages, followed by a blank line and the detail
		/// text.
		/// </summary>
		private static string propertyError = tr._("Metadata object(s) could not be loaded!");
		private static string tabError = tr._("Tab(s) could not be loaded!");

		#region Constructor

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="fsView">A reference to the parent explorer of this dialog.</param>
		private EditPropertiesModel(MelnoTec.DMS.ClientPlugin.API.IParentWindow parentWindow, IFileSystemView fsView)
		{
			m_ParentView = fsView;
			m_ParentWindow = parentWindow;
			// Starts hidden. BuildTabList turns it on only for tab sets that allow editing.
			ApplyVisible = false;
			m_PropertiesObjectModels = new List<PropertiesObjectModelBase>();
		}

		/// <summary>
		/// Constructor used for creating a new folder.
		/// </summary>
		/// <param name="parentWindow"></param>
		/// <param name="parentItem">The parent folder in which the new folder will be created.</param>
		/// <param name="fsView">The parent explorer.</param>
		public EditPropertiesModel(MelnoTec.DMS.ClientPlugin.API.IParentWindow parentWindow,
		                           BaseItem parentItem,
		                           IFileSystemView fsView)
		: this(parentWindow, fsView)
		{
			// The new folder is created on the same connection as its parent.
			m_Connection = parentItem.Connection;

			// When the parent does not map to a folder-like model, the constructor logs and
			// returns before Init. Tabs then stays null and the model list stays empty.
			if (!(CreatePropertiesObjectModel(parentItem) is IFolderPropertyObjectModel model))
			{
				Logging.WriteError(ErrorCodes.PROPERTIES_ERROR);
				return; // return to avoid possible nullref exceptions
			}

			// prepare object model
			FolderPropertiesObjectModel fpom = new FolderPropertiesObjectModel(model, m_Connection);
			// No Id is assigned here. Save later looks for a single folder with a blank Id to
			// navigate to it after creation.
			FolderInfo fi = new FolderInfo()
			{
				Name = tr._("[new folder]")
			};
			fpom.FolderInfo = fi;
			if (parentItem is FolderItem fparent)
			{
				// The new folder inherits one field for each field of its parent. Position is
				// renumbered from the loop index, so a parent with three fields yields positions
				// 0, 1 and 2 whatever positions the parent used.
				fi.Fields = new FolderField[fparent.DataInfo.Fields.Length];
				for (int i = 0; i < fparent.DataInfo.Fields.Length; i++)
				{
					FolderField fromField = fparent.DataInfo.Fields[i];
					FolderField toField = new FolderField()
					{
						FieldId = fromField.FieldId,
						Flags = fromField.Flags,
						DefaultValue = fromField.DefaultValue,
						Position = i
					};
					fi.Fields[i] = toField;
				}

				// The configuration is copied into a new dictionary, so editing the new folder's
				// settings does not change the parent's dictionary.
				if (fparent.DataInfo.Configuration != null)
					fi.Configuration = new Dictionary<string, string>(fparent.DataInfo.Configuration);

				fi.AutomaticOCR = fparent.AutomaticOCR;

				fi.CreateVersionCheckin = fparent.CreateVersionCheckin;
				fi.CreateVersionCreate = fparent.CreateVersionCreate;

				// Builds the new folder's path from the parent's path and name without a doubled
				// slash. A parent "Docs" at "/" gives "/Docs", and a parent "Inv" at "/Docs" gives
				// "/Docs/Inv".
				if (fparent.DataInfo.Path == "/")
					fi.Path = "/" + fparent.DataInfo.Name;
				else
					fi.Path = fparent.DataInfo.Path + "/" + fparent.DataInfo.Name;
			}
			else
			{
				// A parent that is not a FolderItem gives the new folder no fields and the root
				// path.
				fi.Fields = new FolderField[0];
				fi.Path = "/";
			}

			// load fields
			fpom.LoadAdditionalData();

			// BuildTabList and SetTitle look for folder-like models inside a
			// FolderGroupPropertiesObjectModel, so even a single folder is wrapped in a group.
			m_PropertiesObjectModels.Add(new FolderGroupPropertiesObjectModel(fpom));

			// prepare view model
			Init();
			// Init may have turned ApplyVisible on through the multi-folder tab. It is reset here
			// so that Apply stays hidden while a new folder is being created.
			ApplyVisible = false;
		}

		/// <summary>
		/// Constructor for creating a new external script link.
		/// </summary>
		/// <param name="parentWindow"></param>
		/// <param name="systemConnection">The current system connection.</param>
		public EditPropertiesModel(MelnoTec.DMS.ClientPlugin.API.IParentWindow parentWindow, SystemConnection systemConnection)
		: this(parentWindow, fsView: null)
		{
			// No lock and no SessionLost subscription are set up on this path. Because fsView is
			// null, GotoPath requests from the tabs are ignored.
			m_Connection = systemConnection;
			m_PropertiesObjectModels.Add(new FolderGroupPropertiesObjectModel(new PacPropertiesObjectModel(systemConnection, true)));
			Init();
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="items">The selected items to show their properties for.</param>
		/// <param name="fsView">The parent explorer view</param>
		public EditPropertiesModel(MelnoTec.DMS.ClientPlugin.API.IParentWindow parentWindow, MelnoTec.DMS.ClientPlugin.API.IParentWindow loadParentWindow, BaseItem[] baseItems,
		                           IFileSystemView fsView)
		: this(parentWindow, fsView)
		{
			try
			{
				// On success this fills m_PropertiesObjectModels and may acquire the server lock.
				// On a handled input error it sets ErrorOccured and returns without throwing.
				BuildPropertiesObjectModelList(loadParentWindow, baseItems);
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
				// Any failure, including one thrown from the load job, is logged and rethrown with
				// the metadata error text plus the innermost message from Unwrap.
				throw new Exception(propertyError + "\r\n\r\n" + ex.Unwrap().Message);
			}

			// When loading reported an error, Init is skipped, so Tabs stays null and no tab
			// exceptions are raised.
			if (!ErrorOccured)
			{
				Init();
			}
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Method for persisting certain parameters of the client state.
		/// </summary>
		/// <param name="state">A reference to the current UIState.</param>
		public static void SaveState(TorroNix.UIState state)
		{
			if (LastDialogSize != null)
			{
				// The width and height are cast from double to int, so 812.6 is stored as 812.
				state.IntParameters["dialogwidth"] = (int)LastDialogSize.Value.Width;
				state.IntParameters["dialogheight"] = (int)LastDialogSize.Value.Height;
			}
		}

		/// <summary>
		/// Method for restoring the last used size of the dialog when reopened.
		/// </summary>
		/// <param name="state">A reference to the current UIState.</param>
		public static void RestoreState(TorroNix.UIState state)
		{
			// Both keys must exist. A state that holds only one of them leaves LastDialogSize
			// unchanged.
			if (state.IntParameters.ContainsKey("dialogwidth") && state.IntParameters.ContainsKey("dialogheight"))
			{
				LastDialogSize = new Size(state.IntParameters["dialogwidth"],
				                          state.IntParameters["dialogheight"]);
			}
		}

		/// <summary>
		/// Checks whether the given item has properties.
		/// </summary>
		/// <param name="item">The item.</param>
		public static bool ValidPropertiesObject(BaseItem item)
		{
			// A proxy is judged by the item it wraps, the same way CreatePropertiesObjectModel
			// unwraps it.
			if (item is ProxyItem pItem)
			{
				item = pItem.Item;
			}

			// Also accepts SearchResultItem and VersionGroupItem, which
			// CreatePropertiesObjectModel does not map. BuildPropertiesObjectModelList handles
			// those two types separately.
			return item is FolderItem
				|| item is FileItem
				|| item is VersionItem
				|| item is VersionGroupItem
				|| item is SearchResultItem
				|| item is ServerItem
				|| item is PACItem
				|| item is VirtualFolderItem
				|| item is FileLinkItem
				|| item is FolderLinkItem;
		}

		#endregion

		#region Propeties

		/// <summary>
		/// Stays null until BuildTabList assigns the finished collection. CanSave, Save and Dispose
		/// read it afterwards.
		/// </summary>
		public ObservableCollection<PropertiesTabModelBase> Tabs
		{
			get { return GetValue<ObservableCollection<PropertiesTabModelBase>>(); }
			set { SetValue(value); }
		}

		public PropertiesTabModelBase SelectedTab
		{
			get { return GetValue<PropertiesTabModelBase>(); }
			set { SetValue(value); }
		}

		public string Title
		{
			get { return GetValue<string>(); }
			set { SetValue(value); }
		}

		public bool ApplyVisible
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Set only by BuildPropertiesObjectModelList when the selection cannot be turned into
		/// models. The item constructor then skips Init.
		/// </summary>
		public bool ErrorOccured
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		/// <summary>
		/// Resolved through the view model's service lookup on every access. All callers use ?. on
		/// it.
		/// </summary>
		public IHelperService HelperService => this.GetService<IHelperService>();

		#endregion

		#region Methods

		/// <summary>
		/// Initializes the object model with the given data and sets the window elements according to the data.
		/// </summary>
		private void Init()
		{
			try
			{
				// Tab construction errors are logged and rethrown with the tab error text, so the
				// dialog never opens with a partial tab set.
				BuildTabList();
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
				throw new Exception(tabError + "\r\n\r\n" + ex.Unwrap().Message);
			}

			if (m_PropertiesObjectModels == null || !m_PropertiesObjectModels.Any())
				throw new Exception(propertyError + "\r\n\r\n" + ErrorCodes.PROPERTIES_ERROR);


			if (Tabs == null || !Tabs.Any())
				throw new Exception(tabError + "\r\n\r\n" + ErrorCodes.PROPERTIES_ERROR);

			// Set before the handlers are attached, so lock notifications are handled from this
			// point on.
			m_InitCompleted = true;

			// WeakEventManager lets the tabs raise GotoPath without holding this view model alive.
			// Dispose removes the same handlers.
			foreach (var tab in Tabs)
				System.Windows.WeakEventManager<PropertiesTabModelBase, GotoEventArgs>.AddHandler(tab, "GotoPath", Tab_GotoPath);

			SetTitle();
		}

		/// <summary>
		/// Creates PropertiesObjectModelBase instances for each selected item.
		/// </summary>
		private void BuildPropertiesObjectModelList(MelnoTec.DMS.ClientPlugin.API.IParentWindow pwin, BaseItem[] items)
		{
			// Rejects an empty selection and a selection whose items come from different
			// connections, because all loads and the single lock go through one connection. The
			// error is shown to the user and not thrown.
			if (items == null || !items.Any() || items.Any(a => (a.Connection != items[0].Connection)))
			{
				Message.Error(pwin, 85, null, null, tr._("Error occurred while loading the metadata object(s)."));
				ErrorOccured = true;
				return;
			}

			m_Connection = items[0].Connection;
			// Subscribed before any loading, so a lost session also closes the dialog while it is
			// open. Both ConnectionSessionLost and Dispose unsubscribe.
			m_Connection.SessionLost += ConnectionSessionLost;
			// Keyed by item id. It collects the selected items and also the parents, link sources,
			// version files and attached files they need, and it stops the same item from getting
			// two models.
			var propertiesObjectModels = new Dictionary<string, PropertiesObjectModelBase>();
			// lockIds marks which models are kept for the dialog. lockIdsWithoutVersions is the
			// set sent to AcquireLock, where a version is replaced by its file's id.
			var lockIds = new HashSet<string>();
			var lockIdsWithoutVersions = new HashSet<string>();
			// Starts true and is AND-ed with a credential or permission check for each item. A
			// single failing item means no lock is acquired at all.
			bool newItems = true;
			// newVersions are fetched by MainId later, while versionsToRetrieve hold files whose
			// MaxVersion is set but which are not on their last version.
			var newVersions = new List<VersionPropertiesObjectModel>();
			var versionsToRetrieve = new List<VersionPropertiesObjectModel>();

			// Copied into a list so that handled items can be removed. Whatever is left after both
			// passes is unsupported and aborts the load.
			List<BaseItem> itemList = new List<BaseItem>(items); // cannot remove items from an array
			VersionGroupItem[] versionGroupItems = itemList.OfType<VersionGroupItem>().ToArray();
			foreach (VersionGroupItem vgi in versionGroupItems)
			{
				// A version group is replaced by its VersionItem children, so selecting one group
				// edits each of its versions.
				itemList.AddRange(vgi.GetChildItemsLegacy(ViewMode.ContentViewStructure)?.Where(a => (a is VersionItem)).ToArray());
				itemList.Remove(vgi);
			}

			// Iterates over a snapshot, because handled items are removed from itemList inside the
			// loop.
			foreach (BaseItem item in itemList.ToArray())
			{
				PropertiesObjectModelBase model = null;

				// An item may already be registered as the parent or link source of an earlier
				// item. The existing model is reused so that both share one instance.
				if (propertiesObjectModels.ContainsKey(item.Id))
				{
					model = propertiesObjectModels[item.Id];
				}
				else
				{
					model = CreatePropertiesObjectModel(item);

					if (model != null)
					{
						propertiesObjectModels.Add(item.Id, model);
					}
				}

				if (model != null)
				{
					itemList.Remove(item);

					if (model is FolderPropertiesObjectModel fpom)
					{
						// For a folder, the lock requires DELETE_FOLDER on its parent. A parent
						// that is not an ICredentialItem counts as a failure.
						newItems = newItems
								&& (item.Parent as ICredentialItem)?.Credentials?.Contains(Credential.DELETE_FOLDER) == true;

						// The parent model is looked up first and created only if missing. A
						// folder directly in the trash folder gets no parent model.
						if (propertiesObjectModels.ContainsKey(item.Parent.Id))
						{
							fpom.ParentFolderModel = propertiesObjectModels[item.Parent.Id] as FolderPropertiesObjectModel ?? throw new InvalidCastException();
						}
						else if (item.Parent.Id != CmSettings.TrashFolderId)
						{
							if (CreatePropertiesObjectModel(item.Parent) is IFolderPropertyObjectModel parentFom)
							{
								fpom.ParentFolderModel = parentFom;
								propertiesObjectModels.Add(item.Parent.Id, parentFom.PropertiesObjectModel);
							}
							else
							{
								throw new InvalidOperationException(tr._("Parent object of type {0} is not a valid {1}!", fpom.Type, fpom.Name)); // should never happen unless we edit the property for root folders
							}
						}

						lockIds.Add(fpom.Id);
						lockIdsWithoutVersions.Add(fpom.Id);
					}
					else if (model is FolderLinkPropertiesObjectModel foLinkPom)
					{
						// A folder link needs a known source id, because the referenced folder
						// model is keyed by it.
						FolderLinkItem folderLink = item as FolderLinkItem;
						if (folderLink?.SourceId == null)
						{
							throw new Exception(tr._("The source folder of the link could not be retrieved!"));
						}

						if (propertiesObjectModels.ContainsKey(folderLink.SourceId))
						{
							foLinkPom.ReferencedFolderModel = propertiesObjectModels[folderLink.SourceId] as FolderPropertiesObjectModel ?? throw new InvalidCastException();
						}
						else
						{
							// The source folder model is created and registered under the source
							// id, so a later item with the same source reuses it.
							foLinkPom.ReferencedFolderModel = CreatePropertiesObjectModel(folderLink.Source) as FolderPropertiesObjectModel;
							propertiesObjectModels.Add(folderLink.SourceId, foLinkPom.ReferencedFolderModel);
						}

						// The parent of the link source comes from the connection's item lookup
						// and becomes the referenced folder's parent model, except for the trash
						// folder.
						BaseItem referenceParentItem = item.Connection.GetItem(folderLink.SourceId)?.Parent;
						if (referenceParentItem != null)
						{
							if (propertiesObjectModels.ContainsKey(referenceParentItem.Id))
							{
								foLinkPom.ReferencedFolderModel.ParentFolderModel = propertiesObjectModels[referenceParentItem.Id] as IFolderPropertyObjectModel ?? throw new InvalidCastException();
							}
							else if (referenceParentItem.Id != CmSettings.TrashFolderId)
							{
								if (CreatePropertiesObjectModel(referenceParentItem) is IFolderPropertyObjectModel parentFom)
								{
									foLinkPom.ReferencedFolderModel.ParentFolderModel = parentFom;
									propertiesObjectModels.Add(referenceParentItem.Id, parentFom.PropertiesObjectModel);
								}
								else
								{
									throw new InvalidOperationException(tr._("Parent object of type {0} is not a valid {1}!", foLinkPom.Type, foLinkPom.Name)); // should never happen unless we edit the property for root folders
								}
							}
						}

						// The source folder is added to the lock set only when its parent grants
						// DELETE_FOLDER, and the link itself only when the link's parent does. The
						// link id always goes into lockIds.
						if (folderLink.Source.Parent is ICredentialItem ici1 && ici1.Credentials?.Contains(Credential.DELETE_FOLDER) == true)
						{
							lockIdsWithoutVersions.Add(foLinkPom.ReferencedFolderModel.Id);
						}

						if (folderLink.Parent is ICredentialItem ici2 && ici2.Credentials?.Contains(Credential.DELETE_FOLDER) == true)
						{
							lockIdsWithoutVersions.Add(foLinkPom.Id);
						}

						lockIds.Add(folderLink.Id);
					}
					else if (model is FilePropertiesObjectModel fpom2)
					{
						// A file needs its parent folder model, which is reused or created here
						// and registered under the parent id.
						if (propertiesObjectModels.ContainsKey(item.Parent.Id))
						{
							fpom2.ParentFolder = propertiesObjectModels[item.Parent.Id] as IFolderPropertyObjectModel ?? throw new InvalidCastException();
						}
						else
						{
							if (CreatePropertiesObjectModel(item.Parent) is IFolderPropertyObjectModel parentFom)
							{
								fpom2.ParentFolder = parentFom;
								propertiesObjectModels.Add(item.Parent.Id, parentFom.PropertiesObjectModel);
							}
							else
							{
								throw new InvalidOperationException(tr._("Parent object of type {0} is not a valid {1}!", fpom2.Type, fpom2.Name)); // should never happen unless we edit the property for root folders
							}
						}

						// For a file, DELETE_FILE is checked on the item itself, unlike folders,
						// where the parent is checked.
						newItems = newItems
								&& (item as ICredentialItem)?.Credentials?.Contains(Credential.DELETE_FILE) == true;

						lockIds.Add(fpom2.Id);
						lockIdsWithoutVersions.Add(fpom2.Id);
					}
					else if (model is FileLinkPropertiesObjectModel flpom)
					{
						// The direct cast is safe because FileLinkPropertiesObjectModel is only
						// created from a FileLinkItem.
						FileLinkItem fileLink = (FileLinkItem)item;
						if (fileLink?.SourceId == null)
						{
							throw new Exception(tr._("The source file of the link could not be retrieved!"));
						}

						if (propertiesObjectModels.ContainsKey(fileLink.SourceId))
						{
							flpom.ReferencedFileModel = propertiesObjectModels[fileLink.SourceId] as FilePropertiesObjectModel ?? throw new InvalidCastException();
						}
						else
						{
							flpom.ReferencedFileModel = CreatePropertiesObjectModel(fileLink.Source) as FilePropertiesObjectModel;
							propertiesObjectModels.Add(fileLink.SourceId, flpom.ReferencedFileModel);
							// The source file's parent is only resolved when the source model is
							// created here. A reused source model already has its parent set.
							if (propertiesObjectModels.ContainsKey(fileLink.Source.Parent.Id))
							{
								flpom.ReferencedFileModel.ParentFolder = propertiesObjectModels[fileLink.Source.Parent.Id] as IFolderPropertyObjectModel ?? throw new InvalidCastException();
							}
							else
							{
								if (CreatePropertiesObjectModel(fileLink.Source.Parent) is IFolderPropertyObjectModel referenceParentFom)
								{
									flpom.ReferencedFileModel.ParentFolder = referenceParentFom;
									propertiesObjectModels.Add(fileLink.Source.Parent.Id, referenceParentFom.PropertiesObjectModel);
								}
								else
								{
									throw new InvalidOperationException(tr._("Parent object of type {0} is not a valid {1}!", flpom.Type, flpom.Name)); // should never happen unless we edit the property for root folders
								}
							}
						}

						// The source file is locked only when it grants DELETE_FILE, and the link
						// only when its parent grants DELETE_FOLDER.
						if (fileLink.Source?.Credentials?.Contains(Credential.DELETE_FILE) == true)
						{
							lockIdsWithoutVersions.Add(flpom.ReferencedFileModel.Id);
						}

						if (fileLink.Parent is ICredentialItem ici1 && ici1.Credentials?.Contains(Credential.DELETE_FOLDER) == true)
						{
							lockIdsWithoutVersions.Add(flpom.Id);
						}

						lockIds.Add(fileLink.Id);
					}
					else if (model is InvalidLinkPropertiesObjectModel)
					{
						// A link without a source is only displayed. It is kept in lockIds but
						// never locked and does not affect newItems.
						lockIds.Add(item.Id);
					}
					else if (model is VersionPropertiesObjectModel vpom)
					{
						// Version data for a single selected version is fetched by MainId. For
						// larger selections, versions are fetched later by their own Id.
						if (items.Length == 1)
						{
							newVersions.Add(vpom);
						}

						// A version's parent is its file, whose parent is a folder. Both are
						// created here when they are not yet registered.
						if (propertiesObjectModels.ContainsKey(item.Parent.Id))
						{
							vpom.ReferencedFileModel = propertiesObjectModels[vpom.SystemItem.Parent.Id] as FilePropertiesObjectModel ?? throw new InvalidCastException();
						}
						else
						{
							FilePropertiesObjectModel fpomv = CreatePropertiesObjectModel(item.Parent) as FilePropertiesObjectModel;
							vpom.ReferencedFileModel = fpomv;
							propertiesObjectModels.Add(item.Parent.Id, fpomv);
							if (propertiesObjectModels.ContainsKey(item.Parent.Parent.Id))
							{
								fpomv.ParentFolder = propertiesObjectModels[item.Parent.Parent.Id] as IFolderPropertyObjectModel ?? throw new InvalidCastException();
							}
							else
							{
								if (CreatePropertiesObjectModel(item.Parent.Parent) is IFolderPropertyObjectModel pfom)
								{
									fpomv.ParentFolder = pfom;
									propertiesObjectModels.Add(item.Parent.Parent.Id, pfom.PropertiesObjectModel);
								}
								else
								{
									throw new InvalidOperationException(tr._("Parent object of type {0} is not a valid {1}!", vpom.Type, vpom.Name)); // should never happen unless we edit the property for root folders
								}
							}
						}

						// The link is made in both directions, so the file model knows which
						// version is being edited.
						vpom.ReferencedFileModel.LinkedVersionModel = vpom;

						// For a version, DELETE_FILE is checked on its parent file.
						newItems = newItems
								&& (item.Parent as ICredentialItem)?.Credentials?.Contains(Credential.DELETE_FILE) == true;

						lockIds.Add(vpom.Id);
						// The version itself is never locked. Its file is locked instead.
						lockIdsWithoutVersions.Add(vpom.ReferencedFileModel.Id);
					}
					else if (model is ServerPropertiesObjectModel sModel)
					{
						// CHANGE_METADATA_STORE is only demanded when the user may create
						// top-level folders. Without that permission, newItems stays as it was.
						if (Helper.HasPermission(item.Connection.Configuration, "CREATE_NEW_TOP_LEVEL_FOLDER"))
						{
							newItems = newItems
										&& Helper.HasPermission(item.Connection.Configuration, "CHANGE_METADATA_STORE");
						}

						lockIds.Add(sModel.Id);
						lockIdsWithoutVersions.Add(sModel.Id);
					}
					else if (model is PacPropertiesObjectModel pacModel)
					{
						newItems = newItems
									&& (item as PACItem)?.Credentials?.Contains(Credential.DELETE_FILE) == true;

						lockIdsWithoutVersions.Add(pacModel.Id);
						lockIds.Add(pacModel.Id);
					}
					else if (model is VirtualItemPropertiesObjectModel vModel)
					{
						// Virtual folders are shown but never locked.
						lockIds.Add(vModel.Id);
					}
				}
			}

			// The second pass handles search results, which CreatePropertiesObjectModel does not
			// map. Any other item still in itemList stays there.
			foreach (BaseItem item in itemList.ToArray())
			{
				if (item is SearchResultItem sri)
				{
					itemList.Remove(item);

					FilePropertiesObjectModel fom = null;
					VersionPropertiesObjectModel vom = null;
					// The file model is keyed by the file id from the search result, so a search
					// hit and a direct selection of the same file share one model.
					if (propertiesObjectModels.ContainsKey(sri.FileInfo.Id))
					{
						fom = propertiesObjectModels[sri.FileInfo.Id] as FilePropertiesObjectModel ?? throw new InvalidCastException();
					}
					else
					{
						fom = new FilePropertiesObjectModel(sri.FileInfo.Id, item.Connection);
						propertiesObjectModels.Add(fom.Id, fom);
						// The parent comes from ParentId when it is registered. Otherwise it is
						// created from item.Parent and registered under the new model's Id.
						if (propertiesObjectModels.ContainsKey(sri.ParentId))
						{
							fom.ParentFolder = propertiesObjectModels[sri.ParentId] as IFolderPropertyObjectModel ?? throw new InvalidCastException();
						}
						else
						{
							if (CreatePropertiesObjectModel(item.Parent) is IFolderPropertyObjectModel parentFom)
							{
								fom.ParentFolder = parentFom;
								propertiesObjectModels.Add(parentFom.Id, parentFom.PropertiesObjectModel);
							}
							else
							{
								throw new InvalidOperationException(tr._("Parent object of type {0} is not a valid {1}!", sri.Type, sri.Name)); // should never happen unless we edit the property for root folders
							}
						}
					}

					if (sri.IsVersion)
					{
						// The version key is the file id, VersionGroupItem.IdSeparator and the
						// version string joined together. It is the same key format the file
						// loading step later uses to find version models.
						string vKey = sri.VersionInfo.Id + VersionGroupItem.IdSeparator + sri.VersionInfo.Version;
						if (propertiesObjectModels.ContainsKey(vKey))
						{
							vom = propertiesObjectModels[vKey] as VersionPropertiesObjectModel ?? throw new InvalidCastException();
						}
						else
						{
							vom = new VersionPropertiesObjectModel(vKey, item.Connection);
							propertiesObjectModels.Add(vKey, vom);
						}

						vom.ReferencedFileModel = fom;
						fom.LinkedVersionModel = vom;
						// For a version hit the version key is kept in lockIds, otherwise the file
						// id is kept. In both cases only the file id goes into the lock set.
						lockIds.Add(vKey);
						if (items.Length == 1)
						{
							newVersions.Add(vom);
						}
					}
					else
					{
						lockIds.Add(fom.Id);
					}

					lockIdsWithoutVersions.Add(fom.Id);
					newItems = newItems
							&& (item as ICredentialItem)?.Credentials?.Contains(Credential.DELETE_FILE) == true;
				}
			}

			// Items of a type neither pass handles end the load with an error message. No lock is
			// taken and no data is fetched.
			if (itemList.Count > 0)
			{
				Message.Error(pwin, 85, null, null, tr._("Error occurred while loading the metadata object(s)."));
				ErrorOccured = true;
				return;
			}

			// Runs inside the progress job. Every server call and the lock happen here, and the
			// catch block releases a lock acquired before a later failure.
			Action loadJob = () =>
			{
				try
				{
					//Lock
					if (newItems && lockIdsWithoutVersions.Count > 0)
					{
						m_PropertyLock = m_Connection.AcquireLock(lockIdsWithoutVersions.ToArray(), true, false);
					}

					// Item notifications are watched only while a lock is held, because they exist
					// to detect the loss of that lock.
					if (m_PropertyLock != null)
					{
						m_LockIDs = lockIdsWithoutVersions.ToArray();
						m_Connection.ItemNotifications += ConnectionItemNotifications;
					}
					else
					{
						m_LockIDs = new string[0];
					}

					//FileLinks
					IEnumerable<KeyValuePair<string, PropertiesObjectModelBase>> links = propertiesObjectModels.Where(a => (a.Value is FileLinkPropertiesObjectModel ||
																																a.Value is FolderLinkPropertiesObjectModel));
					if (links != null && links.Any())
					{
						Dictionary<string, FileSystemEntry> fileSystemEntries = m_Connection.GetEntries(links.Select(a => a.Key).ToArray()).ToDictionary(a => a.Id);

						foreach (var entry in links)
						{
							if (!fileSystemEntries.ContainsKey(entry.Key))
								throw new Exception(tr._("Returned FileSystemEntry is invalid!"));

							if (entry.Value is FileLinkPropertiesObjectModel flModel)
								flModel.FSInfo = fileSystemEntries[entry.Key];
							else if (entry.Value is FolderLinkPropertiesObjectModel dlModel)
								dlModel.FSInfo = fileSystemEntries[entry.Key];
						}
					}


					//Folders
					var folders = propertiesObjectModels.Where(a => (a.Value is FolderPropertiesObjectModel)).ToDictionary(a => a.Key, a => a.Value as FolderPropertiesObjectModel); // Don't use .OfType as it returns FilePropertiesObjectModel* instances as well.
					if (folders != null && folders.Any())
					{
						// All folders are fetched in one GetFolders call. Replies for ids that
						// were not requested are ignored.
						foreach (FolderInfo folderInfo in m_Connection.GetFolders(folders.Select(a => a.Key).ToArray()))
						{
							if (folders.ContainsKey(folderInfo.Id))
							{
								if (folders[folderInfo.Id] is null)
									throw new Exception(tr._("Folder returned is not an instance of a FolderPropertiesObjectModel!"));

								folders[folderInfo.Id].FolderInfo = folderInfo;
							}
						}

						// Every folder model must have received its FolderInfo, otherwise the load
						// fails.
						if (folders.Values.Any(a => (a.FolderInfo == null)))
						{
							throw new Exception(tr._("At least one folders' attributes could not be loaded!"));
						}
					}


					//Files
					var pomFiles = propertiesObjectModels.Where(a => (a.Value is FilePropertiesObjectModel)).ToDictionary(a => a.Key, a => a.Value as FilePropertiesObjectModel); // Don't use .OfType as it returns PropertiesLinkModel* instances as well.
					if (pomFiles != null && pomFiles.Any())
					{
						// All files are fetched in one GetFiles call, and each reply is matched
						// back to its model by id.
						foreach (FileDataInfo fdi in m_Connection.GetFiles(pomFiles.Keys.ToArray()))
						{
							if (pomFiles.ContainsKey(fdi.Id))
							{
								FilePropertiesObjectModel fPropObjModel = pomFiles[fdi.Id] ?? throw new Exception(tr._("File returned is not an instance of a FilePropertiesObjectModel!"));
								fPropObjModel.FileInfo = fdi;
								// True whenever MaxVersion holds text. fdi.OnLastVersion
								// separately says whether the file currently sits on that version.
								bool onLastVersion = !string.IsNullOrWhiteSpace(fdi.MaxVersion);
								// True only for a selection of exactly one plain file, file link
								// or non-version search result.
								bool onSingleVersion = items.Length == 1
													&& (items[0] is FileItem || items[0] is FileLinkItem || (items[0] is SearchResultItem sri && !sri.IsVersion));
								// The key points at MaxVersion when the file is on its last
								// version, and at the zero version otherwise, matching the key
								// format used for search result versions.
								string vKey = fdi.Id + VersionGroupItem.IdSeparator + (fdi.OnLastVersion ? fdi.MaxVersion : CKVersion.Zero.ToString(3));

								// An existing version model is linked. Otherwise one is created
								// when the rule (single selection and a nonzero max version) or
								// (MaxVersion set) holds, because && binds tighter than ||.
								if (propertiesObjectModels.ContainsKey(vKey) && propertiesObjectModels[vKey] is VersionPropertiesObjectModel vom)
								{
									vom.ReferencedFileModel = fPropObjModel;
									fPropObjModel.LinkedVersionModel = vom;
								}
								else if (onSingleVersion && !Helper.GetMaxVersion(fdi).IsZero || onLastVersion)
								{
									VersionPropertiesObjectModel newVom = new VersionPropertiesObjectModel(vKey, fPropObjModel.Connection);
									newVom.ReferencedFileModel = fPropObjModel;
									fPropObjModel.LinkedVersionModel = newVom;
									propertiesObjectModels.Add(vKey, newVom);
									// Only the single-selection case goes into newVersions. Other
									// created models are fetched later through otherVersions by
									// their Id.
									if (onSingleVersion)
									{
										newVersions.Add(newVom);
									}
								}

								// When onLastVersion is true, one of the two branches above has
								// set LinkedVersionModel, so a non-null model is queued here.
								if (onLastVersion && !fdi.OnLastVersion)
								{
									versionsToRetrieve.Add(fPropObjModel.LinkedVersionModel);
								}
							}
						}

						// Every file model must have received its FileInfo, otherwise the load
						// fails.
						if (pomFiles.Values.Any(a => a.FileInfo == null))
						{
							throw new Exception(tr._("At least one files' attributes could not be loaded!"));
						}

						Dictionary<string, FilePropertiesObjectModel> attachedFiles = new Dictionary<string, FilePropertiesObjectModel>();
						List<string> groupDatas = new List<string>();
						// Gathers the SubfileId of each GroupData entry across all files, which
						// can contain the same id more than once.
						foreach (FilePropertiesObjectModel fpom in pomFiles.Values)
						{
							if (fpom.FileInfo?.GroupData != null)
							{
								groupDatas.AddRange(fpom.FileInfo.GroupData.Select(a => a.SubfileId));
							}
						}

						// Each attached id is resolved once. A file that is already loaded is
						// reused, and any other file is created from the connection's item with
						// FileInfo taken from its DataInfo and not from GetFiles.
						foreach (string attachedFileId in groupDatas)
						{
							if (attachedFiles.ContainsKey(attachedFileId))
							{
								continue;
							}
							else if (pomFiles.ContainsKey(attachedFileId))
							{
								attachedFiles.Add(attachedFileId, pomFiles[attachedFileId]);
							}
							else
							{
								FilePropertiesObjectModel fPropObjModel = CreatePropertiesObjectModel(m_Connection.GetItem(attachedFileId)) as FilePropertiesObjectModel;
								if (fPropObjModel != null)
								{
									fPropObjModel.FileInfo = (fPropObjModel.SystemItem as FileItem)?.DataInfo;
									attachedFiles.Add(attachedFileId, fPropObjModel);
									propertiesObjectModels.Add(attachedFileId, fPropObjModel);
									// An attached file with a MaxVersion gets a version model
									// under the same key format, and it is fetched through
									// newVersions by MainId.
									if (!string.IsNullOrWhiteSpace(fPropObjModel.FileInfo?.MaxVersion))
									{
										string vKey = fPropObjModel.Id + VersionGroupItem.IdSeparator + fPropObjModel.FileInfo.MaxVersion;
										if (propertiesObjectModels.ContainsKey(vKey))
										{
											fPropObjModel.LinkedVersionModel = propertiesObjectModels[vKey] as VersionPropertiesObjectModel;
											fPropObjModel.LinkedVersionModel.ReferencedFileModel = fPropObjModel;
										}
										else
										{
											VersionPropertiesObjectModel vom = new VersionPropertiesObjectModel(vKey, fPropObjModel.Connection);
											vom.ReferencedFileModel = fPropObjModel;
											fPropObjModel.LinkedVersionModel = vom;
											propertiesObjectModels.Add(vKey, vom);
										}

										newVersions.Add(fPropObjModel.LinkedVersionModel);
									}
								}
							}
						}

						foreach (FilePropertiesObjectModel file in pomFiles.Values)
						{
							if (file.FileInfo?.GroupData != null)
							{
								// Each file keeps only the attached models listed in its own
								// GroupData. For example, file A listing B and C gets only those
								// two, even if other files attach D.
								file.AttachedFiles = attachedFiles
													.Where(c => file.FileInfo.GroupData.Any(fId => (fId.SubfileId == c.Key)))
													.Select(c => c.Value).ToList();
							}
						}
					}

					//VersionPOM
					var versions = propertiesObjectModels.Where(a => (a.Value is VersionPropertiesObjectModel)).Select(a => (a.Value as VersionPropertiesObjectModel));
					if (versions != null && versions.Any())
					{
						List<VersionInfo> versionInfos = new List<VersionInfo>();

						// Version information for newVersions is requested in one call by MainId.
						if (newVersions.Count > 0)
						{
							versionInfos.AddRange(m_Connection.GetVersions(newVersions.Select(a => a.MainId).ToArray(), true));
						}

						foreach (VersionPropertiesObjectModel vPom in newVersions.Union(versionsToRetrieve))
						{
							// A file that is not on its last version gets a working-version entry
							// only when the file or the version was itself selected. The entry is
							// built locally with the zero version, the file's hash and size, and
							// Modified or, if that is missing, Created as its creation data.
							if (vPom.ReferencedFileModel.FileInfo?.OnLastVersion == false
								&& items.Any(a => a.Id.Equals(vPom.ReferencedFileModel.Id) || a.Id.Equals(vPom.Id)))
							{
								FileDataInfo fileInfo = vPom.ReferencedFileModel.FileInfo;
								VersionInfo workingVersion = new VersionInfo();
								workingVersion.FieldData = new FieldData[0];
								workingVersion.Id = fileInfo.Id;
								workingVersion.Version = CKVersion.Zero.ToString(3);
								workingVersion.Hash = fileInfo.Hash;
								workingVersion.Size = fileInfo.Size;
								if (fileInfo.Modified.HasValue)
								{
									workingVersion.Created = fileInfo.Modified.Value;
									workingVersion.CreatedBy = fileInfo.ModifiedBy;
								}
								else
								{
									workingVersion.Created = fileInfo.Created;
									workingVersion.CreatedBy = fileInfo.CreatedBy;
								}

								versionInfos.Add(workingVersion);
							}
						}

						// Every version model not in newVersions is requested by its own Id in a
						// second batched call.
						IEnumerable<VersionPropertiesObjectModel> otherVersions = versions.Where(a => !newVersions.Contains(a));
						List<VersionInfo> otherVersionInfos = otherVersions != null && otherVersions.Any()
							? m_Connection.GetVersions(otherVersions.Select(a => a.Id).ToArray(), true).ToList()
							: new List<VersionInfo>();
						versionInfos.AddRange(otherVersionInfos);

						// Each returned VersionInfo goes to every version model whose MainId
						// equals its Id. Two models for the same file therefore both receive all
						// of that file's versions.
						foreach (var pom in versionInfos)
						{
							foreach (var vPom in versions.Where(a => pom.Id.Equals(a.MainId)))
							{
								vPom.AddOrReplaceVersionInfo(pom);
							}
						}

						//Sync File-POMs to versions which have not a delayed setup
						foreach (var entry in pomFiles)
						{
							entry.Value.Version?.SyncToFileVersion();
						}

						// Every version model must end with a selected version, otherwise the load
						// fails.
						if (versions.Any(a => (a.SelectedVersion == null)))
						{
							throw new Exception(tr._("At least one versions' attributes could not be loaded!"));
						}
					}

					List<PropertiesObjectModelBase> modelList = new List<PropertiesObjectModelBase>();
					foreach (PropertiesObjectModelBase model in propertiesObjectModels.Values)
					{
						// Folders have to be loaded first so the additional data loaded by the files which reference them can be displayed.

						if (model is IFolderPropertyObjectModel)
							model.LoadAdditionalData();
						else
							modelList.Add(model);
					}


					// Non-folder models load their additional data second, after every folder has
					// finished.
					foreach (PropertiesObjectModelBase model in modelList)
						model.LoadAdditionalData();
				}
				catch
				{
					try
					{
						// A failure while releasing the lock is only logged, so that the original
						// load error is rethrown with its stack trace intact.
						m_PropertyLock?.Dispose();
					}
					catch (Exception ex)
					{
						Logging.WriteException(ex);
					}
					throw;
				}
			};

			MelnoTec.SME.GUI.Progress.ProgressWrapper.RunJob(pwin, tr._("Loading metadata information..."), pw => loadJob());

			// Only the selected items' models are kept. Parents, link sources and attached files
			// stay reachable through the references set above.
			m_PropertiesObjectModels = propertiesObjectModels.Where(a => lockIds.Contains(a.Key)).Select(a => a.Value).ToList();

			// All folder-like selections are merged into one group. Two folders and one file
			// become the file model plus a group of two folders.
			IEnumerable<PropertiesObjectModelBase> subfolders = m_PropertiesObjectModels.Where(a => (a is IFolderPropertyObjectModel));
			if (subfolders?.Any() == true)
			{
				FolderGroupPropertiesObjectModel fgpom = new FolderGroupPropertiesObjectModel(subfolders.Select(a => a as IFolderPropertyObjectModel).ToArray());
				m_PropertiesObjectModels.RemoveAll(a => subfolders.Contains(a));
				m_PropertiesObjectModels.Add(fgpom);
			}
		}

		/// <summary>
		/// Creates the specific PropertiesObjectModel for each
		/// </summary>
		/// <param name="item">The item.</param>
		/// <returns>An object implementing the PropertiesObjectModelBase abstract class.</returns>
		private PropertiesObjectModelBase CreatePropertiesObjectModel(BaseItem item)
		{
			// A null item maps to null, which callers treat as an unsupported item.
			if (item == null)
			{
				return null;
			}
			else if (item is ProxyItem pItem)
			{
				item = pItem.Item;
			}

			if (item is FolderItem fItem)
			{
				return new FolderPropertiesObjectModel(fItem);
			}
			else if (item is FolderLinkItem fli)
			{
				// A link whose source cannot be resolved gets an InvalidLinkPropertiesObjectModel,
				// so it can still be shown.
				if (fli.Source != null)
					return new FolderLinkPropertiesObjectModel(fli);
				else
					return new InvalidLinkPropertiesObjectModel(item);
			}
			else if (item is FileItem fileItem)
			{
				return new FilePropertiesObjectModel(fileItem);
			}
			else if (item is FileLinkItem fl)
			{
				if (fl.Source != null)
					return new FileLinkPropertiesObjectModel(fl);
				else
					return new InvalidLinkPropertiesObjectModel(item);
			}
			else if (item is VersionItem verItem)
			{
				return new VersionPropertiesObjectModel(verItem);
			}
			else if (item is ServerItem serItem)
			{
				return new ServerPropertiesObjectModel(serItem);
			}
			else if (item is PACItem pacItem)
			{
				return new PacPropertiesObjectModel(pacItem, false);
			}
			else if (item is VirtualFolderItem virtFolderItem)
			{
				return new VirtualItemPropertiesObjectModel(virtFolderItem);
			}

			// Item types with no branch above, such as search results and version groups, give
			// null.
			return null;
		}

		/// <summary>
		/// Method for filling the tab control with appropriate data.
		/// </summary>
		private void BuildTabList()
		{
			// The tabs need at least one model. Init's wrapper turns this exception into the tab
			// error message.
			if (m_PropertiesObjectModels == null || !m_PropertiesObjectModels.Any())
			{
				throw new InvalidOperationException(tr._("The metadata information list is empty!"));
			}

			PropertiesTabModelBase versionTab = null;
			ObservableCollection<PropertiesTabModelBase> tabs = new ObservableCollection<PropertiesTabModelBase>();

			// True when the selection holds, for the same file, one model with the working version
			// selected and another without it. Such a mixed set disables the file tabs and the
			// file credential tab.
			bool hasWorkingVersion = m_PropertiesObjectModels
									.Any(m => (m is IFileSystemPropertyObjectModel ifile && ifile.Version != null && ifile.Version.IsWorkingVersionSelected
												&& m_PropertiesObjectModels.Any(a => (a != m && (a is IFileSystemPropertyObjectModel file) && file.Version != null && !file.Version.IsWorkingVersionSelected && file.File == ifile.File))));


			FolderGroupPropertiesObjectModel fgpom = m_PropertiesObjectModels.OfType<FolderGroupPropertiesObjectModel>().FirstOrDefault();

			// The folder branch is taken only when the single model is a non-empty folder group.
			if ((fgpom != null) && (m_PropertiesObjectModels.Count == 1) && (fgpom.Size > 0))
			{
				// Plain folders get the multi-folder tab and the metadata fields tab, and Apply is
				// enabled.
				if ((fgpom.Folders.OfType<ServerPropertiesObjectModel>().Count() == 0) && (fgpom.Folders.OfType<PacPropertiesObjectModel>().Count() == 0))
				{
					tabs.Insert(tabs.Count, new MultiFoldersPropertiesTabModel(m_ParentWindow, fgpom));
					ApplyVisible = true;

					if (fgpom.Folders.Any())
					{
						tabs.Insert(tabs.Count, new MetaFieldsTabModel(m_ParentWindow, fgpom));
						ApplyVisible = true;
					}
				}
				else if (fgpom.Folders.OfType<ServerPropertiesObjectModel>().Count() == 1)
				{
					// A single server gets its own tab. Its metadata fields tab is added only when
					// it has fields, and it is read-only unless CanChangeMetadata allows changes.
					ServerPropertiesObjectModel spom = fgpom.Folders.OfType<ServerPropertiesObjectModel>().First();

					tabs.Insert(tabs.Count, new ServerPropertiesTabModel(m_ParentWindow, spom));
					if (spom.FolderInfo?.Fields?.Any() == true)
					{
						MetaFieldsTabModel mftm = new MetaFieldsTabModel(m_ParentWindow, fgpom);
						mftm.IsReadOnly = !spom.CanChangeMetadata;
						tabs.Insert(tabs.Count, mftm);
					}
				}
				else if (fgpom.Folders.OfType<PacPropertiesObjectModel>().Count() == 1)
				{
					PacPropertiesObjectModel ppmc = fgpom.Folders.OfType<PacPropertiesObjectModel>().First();

					// A PAC always gets three tabs. Apply is shown only for an existing PAC that
					// may be saved.
					tabs.Insert(tabs.Count, new PacPropertiesTabModel(m_ParentWindow, ppmc));
					tabs.Insert(tabs.Count, new PacConfigurationTabModel(m_ParentWindow, ppmc));
					tabs.Insert(tabs.Count, new MetaFieldsTabModel(m_ParentWindow, fgpom));

					ApplyVisible = !ppmc.IsNew && (ppmc.CanSave || ppmc.CanSaveChanges);
				}
			}
			else if (m_PropertiesObjectModels.All(a => (a is IFileSystemPropertyObjectModel pom) && pom.File.Credentials.Contains(Credential.READ_FILE)) && !hasWorkingVersion)
			{
				IFileSystemPropertyObjectModel[] files = m_PropertiesObjectModels.OfType<IFileSystemPropertyObjectModel>().ToArray();

				// When all models refer to the same file, for example several versions of one
				// file, the general tab shows that file once.
				if (Helper.AllEqual(files, a => a.File))
				{
					tabs.Insert(tabs.Count, new MultiFilesPropertiesTabModel(m_ParentWindow, new IFileSystemPropertyObjectModel[] { files.First().File }));
				}
				else
				{
					tabs.Insert(tabs.Count, new MultiFilesPropertiesTabModel(m_ParentWindow, files));
				}

				ApplyVisible = true;

				IEnumerable<VersionPropertiesObjectModel> possibleVersions = files.OfType<VersionPropertiesObjectModel>();
				FilePropertiesObjectModel fom = possibleVersions?.FirstOrDefault()?.ReferencedFileModel;
				//Only a single file or versions of the same file are allowed to use the metadata tab.
				if (files.All(a => (a.FileInfo?.Archived == null))
					&& files.All(a => (a.ParentFolder == files.First().ParentFolder))
					&& ((!possibleVersions?.Any() ?? true) || (files.All(a => (a.File == fom))
																&& !fom.LinkedVersionModel.IsWorkingVersionSelected)))
				{
					FileMetadataPropertiesTabModel fMetadataTab = new FileMetadataPropertiesTabModel(m_ParentWindow, files);
					// The metadata tab is added only when it has entries, and it then becomes the
					// initially selected tab.
					if (fMetadataTab.MetadataList?.Any() == true)
					{
						tabs.Insert(tabs.Count, fMetadataTab);
						versionTab = fMetadataTab;
					}
				}

				//Only a single file or versions are allowed to use the version tab, for files multiple versions may be chosen to start the version tab.
				if ((files.Count() == 1 && files.First().Version != null)
					|| (possibleVersions != null && possibleVersions.Any() && files.All(a => a.Version?.HasWorkingVersion == false)))
				{
					VersionPropertiesTabModel vTab = new VersionPropertiesTabModel(m_ParentWindow, files);
					tabs.Insert(tabs.Count, vTab);

					if (possibleVersions.Any())
					{
						versionTab = vTab;
					}
				}

			}

			var credOMs = m_PropertiesObjectModels.OfType<ICredentialPropertiesObjectModel>();
			var vms = m_PropertiesObjectModels.OfType<VirtualItemPropertiesObjectModel>();
			// Folders inside the group are added to the credential candidates, and Union drops
			// duplicates.
			if (fgpom != null)
				credOMs = credOMs.Union(fgpom.Folders.OfType<ICredentialPropertiesObjectModel>());

			var editableCredOMs = credOMs.Where(a => a.CanChangeCredentials).ToArray();
			if (editableCredOMs.Any())
			{
				// No credential tab is shown when a virtual item is part of the selection.
				if (!vms?.Any() ?? true)
				{
					bool showTab = false;
					string[] files;
					CredEditTabModel.RightsToShow rights = CredEditTabModel.RightsToShow.Folder; // Show only relevant rights
					bool needOneMatchesAll = false;
					bool useFloatingCredentialsMatrix = true;

					// For files and file links, `files` collects parent folder ids and Union
					// removes duplicates. Two files in folder F7 leave ["F7"], so the tab shows,
					// while files in F7 and F8 hide it.
					if (editableCredOMs.All(a => a is FilePropertiesObjectModel || a is FileLinkPropertiesObjectModel) && !hasWorkingVersion)
					{
						files = editableCredOMs.OfType<FilePropertiesObjectModel>().Select(a => a.ParentFolder?.Id).ToArray();
						files = editableCredOMs.OfType<FileLinkPropertiesObjectModel>().Select(a => a.File.ParentFolder?.Id).Union(files).ToArray();
						showTab = (files.Length > 0) && Helper.AllEqual(files, a => (!string.IsNullOrEmpty(a) ? a : string.Empty));

						rights = CredEditTabModel.RightsToShow.File;
						useFloatingCredentialsMatrix = false;
					}
					else if (editableCredOMs.All(a => a is FolderPropertiesObjectModel))
					{
						// Folders must share one parent model id, where a null id counts as an
						// empty string. The folder variant of the tab also gets needOneMatchesAll.
						files = editableCredOMs.OfType<FolderPropertiesObjectModel>().Select(a => a.ParentFolderModel?.Id).ToArray();
						showTab = (files.Length > 0) && Helper.AllEqual(files, a => (!string.IsNullOrEmpty(a) ? a : string.Empty));
						needOneMatchesAll = true;
					}
					else if (editableCredOMs.All(a => a is ServerPropertiesObjectModel))
					{
						// Servers always get the tab. A mix of kinds matches none of the branches
						// and shows no credential tab.
						showTab = true;
					}

					if (showTab)
					{
						tabs.Insert(tabs.Count, new CredEditTabModel(m_ParentWindow, editableCredOMs, rights, needOneMatchesAll, useFloatingCredentialsMatrix));
						ApplyVisible = true;
					}
				}
			}

			// Any selection that produced no specific tab still gets the generic tab, so Tabs is
			// never empty.
			if (tabs.Count() == 0)
				tabs.Add(new GenericPropertiesTabModel(m_PropertiesObjectModels.ToArray()));

			if (m_PropertyLock == null)
			{
				var fgroups = m_PropertiesObjectModels?.OfType<FolderGroupPropertiesObjectModel>();
				// Without a lock, every tab is marked NoLock unless every model is a folder group
				// and no group contains an existing folder. A new folder being created is
				// therefore the only case that is left unmarked.
				if (!(fgroups?.Any() ?? false) || (fgroups.Count() != (m_PropertiesObjectModels?.Count ?? -1)) || fgroups.Any(a => a.Folders != null && a.Folders.Any(b => (b is FolderPropertiesObjectModel fom) && !fom.IsNewFolder)))
				{
					foreach (PropertiesTabModelBase tab in tabs)
					{
						tab.NoLock = true;
					}
				}
			}

			Tabs = tabs;
			// The metadata or version tab is preselected when one was added, otherwise the first
			// tab.
			SelectedTab = versionTab ?? Tabs.First();
		}

		/// <summary>
		/// Method for setting the title of the dialog.
		/// </summary>
		private void SetTitle()
		{
			string subtitle = string.Empty;
			bool existing = true;

			// A subtitle is set only for a single model. Multi-selections get the plain title.
			if (m_PropertiesObjectModels.Count() == 1)
			{
				var model = m_PropertiesObjectModels.First();
				if (model is FolderGroupPropertiesObjectModel fgroup)
				{
					if (fgroup.Folders.Count == 1)
					{
						var folder = fgroup.Folders.First();
						if (folder is FolderPropertiesObjectModel fpm)
						{
							if (fpm.IsNewFolder)
							{
								subtitle = tr._("[new]");
								existing = false;
							}
							else
							{
								subtitle = fpm.Name;
							}
						}
						else if (folder is ServerPropertiesObjectModel spm)
						{
							subtitle = spm.Name;
						}
						else if (folder is PacPropertiesObjectModel ppm)
						{
							if (ppm.IsNew)
							{
								subtitle = tr._("[new PAC]");
								existing = false;
							}
							else
							{
								subtitle = ppm.Name;
							}
						}
					}
				}
				else if (model is FilePropertiesObjectModel fpom)
				{
					subtitle = fpom.Name;
				}
				else if (model is VersionPropertiesObjectModel vpom)
				{
					subtitle = vpom.Name;
				}
			}

			if (!string.IsNullOrEmpty(subtitle))
			{
				// Existing items get the prefixed form, for example "Properties - Invoices", while
				// a new folder or PAC shows only its marker text.
				if (existing)
				{
					Title = tr._("Properties - {0}", subtitle);
				}
				else
				{
					Title = subtitle;
				}
			}
			else
			{
				Title = tr._("Properties");
			}
		}

		/// <summary>
		/// Closes this window.
		/// </summary>
		[Command]
		public void Close()
		{
			// Set before closing so that notification callbacks already queued see it and do
			// nothing.
			m_Closing = true;
			try
			{
				// An InvalidOperationException from closing the window is logged and not passed
				// on.
				HelperService?.CloseWindow();
			}
			catch (InvalidOperationException ex)
			{
				Logging.WriteException(ex);
			}
		}

		/// <summary>
		/// Method for saving the settings.
		/// </summary>
		[Command]
		public void Save()
		{
			bool changes = false;

			// Stops at the first tab that fails CheckData, selects it and saves nothing. Otherwise
			// it records whether any tab has changes.
			foreach (PropertiesTabModelBase tab in Tabs)
			{
				if (!tab.CheckData())
				{
					SelectedTab = tab;
					return;
				}
				changes |= tab.HasChanges;
			}

			// With no changes the dialog closes with a positive result without contacting the
			// server. A failed save keeps it open.
			if (!changes || SaveProperties())
			{
				if (HelperService?.CurrentWindow != null)
				{
					HelperService.CurrentWindow.DialogResult = true;
				}

				// After creating a single new folder, the explorer is moved to it. Errors there
				// are only logged, because the save has already succeeded.
				if ((m_PropertiesObjectModels.Count == 1) && (m_PropertiesObjectModels.First() is FolderGroupPropertiesObjectModel fgpom)
				 && (fgpom.Size == 1) && (fgpom.Folders.First() is FolderPropertiesObjectModel fpm) && string.IsNullOrWhiteSpace(fpm.Id))
				{
					try
					{
						var path = (fpm.SystemItem as TorroNix.SystemItems.FolderItem)?.GotoPath;
						if (path != null)
						{
							TorroNix.GotoPath goTo = new TorroNix.GotoPath();
							// Splits the folder's path into its container and the folder itself.
							// ["A","B","C"] gives structure ["A","B"] and content ["C"].
							goTo.StructurePath = path.StructurePath
													.Take(path.StructurePath.Length - 1).ToArray();

							goTo.ContentPath = path.StructurePath.Skip(path.StructurePath.Length - 1).ToArray();
							goTo.Server = path.Server;

							m_ParentView.GotoPath(goTo);
						}
					}
					catch (Exception ex)
					{
						Logging.WriteException(ex);
					}
				}
				Close();
			}
		}

		/// <summary>
		/// Checks if the Save function of this object can be executed.
		/// </summary>
		/// <returns>True if the Save function can be executed, else false.</returns>
		public bool CanSave()
		{
			// Valid only when Tabs exists and every tab passes CheckData.
			return Tabs?.All(a => a.CheckData()) == true;
		}


		/// <summary>
		/// Method only for commiting changes.
		/// </summary>
		[Command]
		public void Apply()
		{
			// After a successful save, the models and then the tabs are reloaded so the still open
			// dialog shows server state.
			if (SaveProperties())
			{
				Reload();
			}
		}

		/// <summary>
		/// Checks if the Apply function of this object can be executed.
		/// </summary>
		/// <returns>True if the Apply function can be executed, else false.</returns>
		public bool CanApply()
		{
			if (ApplyVisible && CanSave())
			{
				// Apply is enabled only when it is visible, all tabs are valid and at least one
				// tab has changes.
				return Tabs.Any(a => (a.HasChanges));
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Reloads the data from the server and recreates the lists
		/// </summary>
		private void Reload()
		{
			// Models are reloaded before the tabs, so ReloadData on each tab reads the fresh model
			// data.
			foreach (PropertiesObjectModelBase model in m_PropertiesObjectModels)
				model.Reload();

			foreach (PropertiesTabModelBase tabs in Tabs)
				tabs.ReloadData();
		}

		/// <summary>
		/// Method for saving the properties on the server.
		/// </summary>
		private bool SaveProperties()
		{
			Func<IProgressParentWindow, bool> saveJob = pw =>
				{
					// All tabs commit first. If any tab refuses, the job returns false before any
					// model writes to the server.
					foreach (PropertiesTabModelBase tab in Tabs)
					{
						if (!tab.CommitData())
						{
							return false;
						}
					}

					foreach (PropertiesObjectModelBase model in m_PropertiesObjectModels)
					{
						model.SaveChanges(pw);
					}

					return true;
				};

			try
			{
				return MelnoTec.SME.GUI.Progress.ProgressWrapper.RunJob(m_ParentWindow, tr._("Saving metadata information..."), saveJob);
			}
			catch (Exception ex)
			{
				// Cancellation and a lost session return false without a message. A lost session
				// also closes the dialog through ConnectionSessionLost.
				if (ex is OperationCanceledException || ex.InnerException is OperationCanceledException)
				{
					return false;
				}
				else if (ex is DMSSessionLostException || (ex is ContainerException && ex.InnerException is DMSSessionLostException))
				{
					return false;
				}

				// Any other failure is shown to the user, and the dialog stays open.
				Message.ErrorBox(m_ParentWindow, tr._("An error occurred during the saving of the metadata information:\r\n{0}", ex.Unwrap().Message));
				return false;
			}
		}

		/// <summary>
		/// Method call for navigating in the explorer.
		/// </summary>
		private void Tab_GotoPath(object sender, GotoEventArgs args)
		{
			if (args.CloseDialog)
			{
				// With no parent explorer, as for a new PAC entry, navigation requests are
				// ignored.
				if (m_ParentView == null)
				{
					return;
				}
				else if (CanApply() && Message.Question(m_ParentWindow, tr._("There are unsaved changes which will be lost, proceed?")) != MessageBoxResult.Yes)
				{
					return;
				}

				m_ParentView.GotoPath(args.Data);
				Close();
			}
			else
			{
				if (m_ParentView == null)
				{
					return;
				}

				m_ParentView.GotoPath(args.Data);
			}
		}

		/// <summary>
		/// When an item has been changed, check if its instance is in this dialog. If so, and it has been deleted or had it lock changed to exclusive, the dialog will be closed.
		/// </summary>
		private void ConnectionItemNotifications(object sender, DMSItemNotificationEventArgs e)
		{
			// Only lock notifications are passed on. All other notification types are ignored.
			ConnectionItemLockChanged(e.Notifications.Where(a => a.Type == DMSItemNotification.NotificationType.Lock));
		}

		private void ConnectionSessionLost(object sender, SessionLostEventArgs e)
		{
			// Reenters itself on the parent window's thread before touching the window.
			if (m_ParentWindow?.InvokeRequired ?? false)
			{
				m_ParentWindow.Invoke(() => ConnectionSessionLost(sender, e));
				return;
			}

			// Unsubscribes before closing, so a repeated event does not close the window again.
			m_Connection.SessionLost -= ConnectionSessionLost;

			Close();
		}

		private void ConnectionItemLockChanged(IEnumerable<DMSItemNotification> notifications)
		{
			// Nothing is done before Init has completed or when no notifications were given.
			if ((notifications == null) || !notifications.Any() || !m_InitCompleted)
			{
				return;
			}

			IEnumerable<FileSystemEntry> entries;
			bool errorDelivered = false;
			try
			{
				// Only notifications for the ids this dialog locked are checked. Others end the
				// method early.
				string[] ids = notifications.Select(a => a.ItemId).Where(id => m_LockIDs.Contains(id)).ToArray();
				if (ids == null || !ids.Any())
					return;

				// The current lock state is read from the server for the matching ids in one call.
				entries = m_Connection.GetEntries(ids);
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
				if (m_ParentWindow.InvokeRequired)
					m_ParentWindow.Invoke(() =>
					{
						Message.ErrorBox(m_ParentWindow, tr._("Error occurred while attempting to refresh the metadata object(s)."));
						Close();
					});
				return;
			}

			foreach (FileSystemEntry entry in entries)
			{
				if (m_LockIDs.Contains(entry.Id))
				{
					try
					{
						// An entry with no lock, or whose lock flags lack that bit, is treated as
						// lost. The handler is removed at once and the user is told which kind of
						// item was taken.
						if (entry.Lock == null || ((int)entry.Lock.Flags & 0x100) == 0)
						{
							errorDelivered = true;
							// Unregister event handler as early as possible.
							m_Connection.ItemNotifications -= ConnectionItemNotifications;

							if (m_ParentWindow.InvokeRequired)
								m_ParentWindow.Invoke(() =>
								{
									if (!m_Closing)
									{
										if (entry.Type == FileSystemEntryType.File)
										{
											Message.ErrorBox(m_ParentWindow, tr._("Another user has opened and locked file \"{0}\". The metadata values can no longer be changed.", entry.Name));
										}
										else if (entry.Type == FileSystemEntryType.Folder)
										{
											Message.ErrorBox(m_ParentWindow, tr._("Another user has opened and locked folder \"{0}\". The metadata values can no longer be changed.", entry.Name));
										}
										else
										{
											Message.ErrorBox(m_ParentWindow, tr._("Another user has opened and locked item \"{0}\". The metadata values can no longer be changed.", entry.Name));
										}

										Close();
									}
								});
						}
					}
					catch (Exception)
					{
						// A failure while checking an entry also unsubscribes and closes the
						// dialog with the entry's Id in the message.
						errorDelivered = true;
						// Unregister event handler as early as possible.
						m_Connection.ItemNotifications -= ConnectionItemNotifications;
						if (m_ParentWindow.InvokeRequired)
							m_ParentWindow.Invoke(() =>
							{
								if (!m_Closing)
								{
									Message.ErrorBox(m_ParentWindow, tr._("An error occurred loading the item with Id \"{0}\".", entry.Id));
									Close();
								}
							});
					}
				}

				// Stops after the first entry that led to a close, so only one message appears.
				if (m_Closing || errorDelivered)
				{
					break; // END foreach
				}
			}
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Releases all allocated resources.
		/// </summary>
		public void Dispose()
		{
			// Removes the weak GotoPath handlers and disposes each tab that implements
			// IDisposable.
			if (Tabs?.Any() == true)
			{
				foreach (PropertiesTabModelBase tab in Tabs)
				{
					System.Windows.WeakEventManager<PropertiesTabModelBase, GotoEventArgs>.RemoveHandler(tab, "GotoPath", Tab_GotoPath);
					(tab as IDisposable)?.Dispose();
				}
			}

			// Unsubscribing and releasing the lock share one try block, so a failure is logged
			// without stopping disposal of the caller.
			try
			{
				m_Connection.ItemNotifications -= ConnectionItemNotifications;
				m_Connection.SessionLost -= ConnectionSessionLost;

				m_PropertyLock?.Dispose();
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
			}
		}

		#endregion
	}
}
