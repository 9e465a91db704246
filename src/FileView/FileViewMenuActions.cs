/*
 * Builds and maintains the right-click menu for a file-system view. A fixed set of commands is
 * created once, on first access, and kept both as a list and inside a popup menu. Each command
 * carries delegates that derive visibility, enablement, tooltip, highlighting and check state from
 * a ViewActions value. UpdateMenuActions applies those delegates to the items, recursing into
 * submenus, and then shows only the separators that border visible items. Extra actions supplied
 * with a ViewActions are merged into a copy of the fixed list, and commands reach the current view
 * lazily through a helper that is rebuilt whenever FileSystemView is set.
 */
using TorroNix.Config;
using TorroNix.FileView.Views;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.Common.GUI;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Xpf.Bars;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorroNix.FileView
{
	internal class FileViewMenuActions
	{
		/// <summary>
		/// Shared small-size system icon source, held once for the whole process because the field
		/// is static.
		/// </summary>
		public static SystemIconWrapper IconWrapper = new SystemIconWrapper(MelnoTec.Common.IconSize.Small);

		/// <summary>
		/// The fixed command list, filled by Create; it is never replaced, only copied when extra
		/// actions arrive.
		/// </summary>
		private List<BarItem> items = new List<BarItem>();

		/// <summary>
		/// Null means there are no extra actions; otherwise it is a copy of items with converted
		/// extra actions merged in, and Items returns it instead of items.
		/// </summary>
		private List<BarItem> additionalItems = null;

		/// <summary>
		/// Anchor for where extra actions are inserted; when IndexOf cannot find it in the list,
		/// UpdateMenuActions appends them at the end instead.
		/// </summary>
		private BarItem filter;

		private bool created = false;

		/// <summary>
		/// Replaced on every FileSystemView assignment; the built commands read it through lambdas,
		/// so they always see the current helper.
		/// </summary>
		private FileSystemViewHelper viewHelper;

		private IFSExtension fsExtension;

		/// <summary>
		/// Each thread keeps its own cached resource dictionary; a static initializer would run
		/// only on the first thread, so the Resources getter creates it lazily instead.
		/// </summary>
		[ThreadStatic]
		private static ResourceDictionary resources;

		private PopupMenu popupMenu;

		/// <summary>
		/// Lets only one ToImage conversion run at a time for this instance.
		/// </summary>
		private object lockObj = new object();

		public FileViewMenuActions()
		{
		}

		/// <summary>
		/// Builds every command exactly once, on the first read of Items or PopupMenu or the first
		/// UpdateMenuActions call. Visibility, enablement and the rest are not decided here; the
		/// builder calls store delegates that UpdateItemAction later runs against a ViewActions.
		/// </summary>
		private void Create()
		{
			if (this.created)
			{
				return;
			}
			// The flag is set before building starts, so any call that arrives while items are
			// still being added returns at once.
			this.created = true;
			this.items.Add(new FSContextMenuAction(tr._("Add Server", new object[0]), null).Command(delegate(object a, FileSystemViewHelper b)
			{
				FileSystemActions.AddServer(b.FileSystemView);
			}).VisibleAnd("ActionAdd").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Connect", new object[0]), null).CommandItem((IFileSystemView a, BaseItem b) =>
			{
				b.Connection.Connect(false, true, false);
			}).VisibleAnd("ActionConnect").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Reconnect", new object[0]), null).CommandItem((IFileSystemView a, BaseItem b) =>
			{
				b.Connection.Connect(false, true, false);
			}).VisibleAnd("ActionReload").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Save PAC journal...", new object[0]), null).CommandParent(new Action<IFileSystemView, BaseItem>(FileSystemActions.ActionSavePacJournal)).VisibleAnd("ActionPACJournal").BuildButton(() => this.viewHelper));
			this.items.Add(new BarItemSeparator());
			this.items.Add(new FSContextMenuAction(tr._("Add Cloud", new object[0]), null).Command(delegate(object a, FileSystemViewHelper b)
			{
				FileSystemActions.AddCloud(b.FileSystemView);
			}).VisibleAnd("ActionAddCloud").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("New Server", new object[0]), null).Command(delegate(object a, FileSystemViewHelper b)
			{
				FileSystemActions.AddServer(b.FileSystemView);
			}).VisibleAnd("ActionAdd").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Add PAC", new object[0]), null).Command(delegate(object a, FileSystemViewHelper b)
			{
				FileSystemActions.AddPAC(b.FileSystemView);
			}).VisibleAnd("ActionAddPAC").BuildButton(() => this.viewHelper));
			this.items.Add(new BarItemSeparator());
			this.items.Add(new FSContextMenuAction(tr._("Disconnect", new object[0]), null).CommandItem(delegate(IFileSystemView a, BaseItem b)
			{
				MainActions.DisconnectConnection(a.Window, b.Connection);
			}).VisibleAnd("ActionDisconnect").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Log off", new object[0]), null).CommandItem(delegate(IFileSystemView a, BaseItem b)
			{
				MainActions.DisconnectConnection(a.Window, b.Connection);
			}).VisibleAnd("ActionDisconnect").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Remove Server", new object[0]), null).CommandItem(delegate(IFileSystemView a, BaseItem b)
			{
				// The connection is removed only when disconnecting reports success; if
				// disconnecting fails or is declined, the server entry stays.
				if (MainActions.DisconnectConnection(a.Window, b.Connection))
				{
					ConnectionManager.RemoveConnection(b.Connection, false);
				}
			}).VisibleAnd("ActionSettingsRemove").BuildButton(() => this.viewHelper));
			this.items.Add(new BarItemSeparator());
			BarSubItem barSubItem;
			// The submenu is added to the top-level list first and filled afterwards; barSubItem
			// is reused later for the Account and Properties submenus.
			this.items.Add(barSubItem = (new FSContextMenuAction(tr._("New document", new object[0]), null)).VisibleAnd("ActionNewFolder").BuildMenu());
			barSubItem.Items.Add(new FSContextMenuAction(tr._("New folder", new object[0]), null).CommandParent((IFileSystemView a, BaseItem b) =>
			{
				FileSystemActions.ActionNewFolder(a.Window, b, this.viewHelper.FileSystemView);
			}).BuildButton(() => this.viewHelper));
			// The separator and shell templates are added only when at least one template exists,
			// so an empty template list leaves just the New folder entry.
			if (ShellNewEntries.Instance.Entries.Count > 0)
			{
				barSubItem.Items.Add(new BarItemSeparator());
				foreach (ShellNewEntries.Entry item3 in ShellNewEntries.Instance.Entries)
				{
					// Each template entry gets its own captured item3, so every button creates a
					// file from its own template, with the icon taken from the template's
					// extension.
					barSubItem.Items.Add(new FSContextMenuAction(item3.Name, null)
					{
						Image = MainActions.IconWrapper.getSystemIconForExtension(item3.Extension)
					}.CommandParent(delegate(IFileSystemView a, BaseItem b, IFSExtension c)
					{
						FileSystemActions.ActionNewFile(a, b, item3, c);
					}).EnabledAnd("ActionFileNew").BuildButton(() => this.viewHelper));
				}
			}
			this.items.Add(new FSContextMenuAction(Intls.Addfile, null).CommandParent(delegate(IFileSystemView a, BaseItem b, IFSExtension c)
			{
				FileSystemActions.ActionAddFile(a, b, c);
			}).VisibleAnd("ActionAddFiles").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Scan", new object[0]), null).CommandParent(delegate(IFileSystemView a, BaseItem b, IFSExtension c)
			{
				FileSystemActions.ActionScanFile(a, b, c);
			}).VisibleAnd("ActionAddFiles").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Edit", new object[0]), null).CommandItems(delegate(IFileSystemView a, List<BaseItem> b)
			{
				FileSystemActions.ActionEditFiles(a.Window, b);
			}).VisibleOr(new string[]
			{
				"ActionFileEdit",
				"edit"
			}).EnabledAnd("edit").Highlight(delegate(ViewActions a)
			{
				return a.DefaultActions.Contains("edit") && !a.DefaultActions.Contains("ActionFolderOpenSync");
			}).BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Edit", new object[0]), null).CommandItem(delegate(IFileSystemView a, BaseItem b)
			{
				FileSystemActions.ActionEditFile(a.Window, b, true);
			}).VisibleAnd("ActionFileEditOld").Highlight((ViewActions a) => (!a.DefaultActions.Contains("edit") || a.DefaultActions.Contains("ActionFolderOpenSync")) && !a.DefaultActions.Contains("ActionOpen") && a.DefaultActions.Contains("ActionFileEditOld")).BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Read", new object[0]), null).CommandItems(delegate(IFileSystemView a, List<BaseItem> b)
			{
				FileSystemActions.ActionOpenFiles(a.Window, b, false);
			}).VisibleOr(new string[]
			{
				"ActionFileOpen",
				"ActionOpen"
			}).EnabledAnd("ActionOpen").Highlight((ViewActions a) => (!a.DefaultActions.Contains("edit") || a.DefaultActions.Contains("ActionFolderOpenSync")) && a.DefaultActions.Contains("ActionOpen")).BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Open", new object[0]), null).CommandItems(delegate(IFileSystemView a, List<BaseItem> b)
			{
				FileSystemActions.ActionOpenFiles(a.Window, b, true);
			}).VisibleOr(new string[]
			{
				"ActionFileShellOpen",
				"open"
			}).EnabledAnd("open").Highlight((ViewActions a) => (!a.DefaultActions.Contains("edit") || a.DefaultActions.Contains("ActionFolderOpenSync")) && !a.DefaultActions.Contains("ActionOpen") && !a.DefaultActions.Contains("ActionFileEditOld") && a.DefaultActions.Contains("open")).BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Print", new object[0]), null).CommandItems(new Action<IFileSystemView, List<BaseItem>>(FileSystemActions.Print)).VisibleOr(new string[]
			{
				"ActionFilePrint",
				"print"
			}).EnabledAnd("print").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Compare", new object[0]), null).CommandItems(new Action<IParentWindow, List<BaseItem>>(FileSystemActions.ActionCompareFiles)).VisibleOr(new string[]
			{
				"ActionFileCompare",
				"ActionFileCompare2"
			}).EnabledAnd("ActionFileCompare2").DisabledToolTip(tr._("Select 2 or 3 files to compare", new object[0])).BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Convert to PDF", new object[0]), null).CommandItems(new Action<IFileSystemView, List<BaseItem>>(FileSystemActions.ActionConvertToPdf)).VisibleOr(new string[]
			{
				"ActionConvertToPDFsingle",
				"ActionConvertToPDF"
			}).EnabledAnd("ActionConvertToPDF").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("OCR", new object[0]), null).CommandItems(delegate(IFileSystemView a, List<BaseItem> b)
			{
				List<BaseItem> items = b;
				// The OCR runs as a progress job on the view's window, using the Delayed and
				// AutoOpen options; the selection list is captured for the job.
				ProgressWrapper.RunJob(a.Window, tr._("Running OCR", new object[0]), delegate(MelnoTec.SME.GUI.Progress.IProgressParentWindow w)
				{
					BgJobs.OcrFiles(w, items, false, false);
				}, MelnoTec.SME.GUI.Progress.ProgressWindow.Options.Delayed | MelnoTec.SME.GUI.Progress.ProgressWindow.Options.AutoOpen);
			}).VisibleOr(new string[]
			{
				"ActionFileVersion",
				"ActionFolderVersion"
			}).Enabled(delegate(ViewActions a)
			{
				if (a.DefaultActions.Contains("ActionFileVersion"))
				{
					return a.DefaultActions.Contains("ActionFolderVersion");
				}
				if (a.DefaultActions.Contains("ActionFolderVersion"))
				{
					return false;
				}
				return true;
			}).ToolTip(delegate(ViewActions a)
			{
				if (a.DefaultActions.Contains("ActionFileVersion"))
				{
					return tr._("The existing text is replaced", new object[0]);
				}
				if (a.DefaultActions.Contains("ActionFolderVersion"))
				{
					return tr._("The recognized text is added", new object[0]);
				}
				return null;
			}).BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Revert to version", new object[0]), null).CommandItem(new Action<IParentWindow, BaseItem>(FileSystemActions.ActionRevertToVersion)).VisibleOr(new string[]
			{
				"ActionFileVersion",
				"ActionFileVersionRevert"
			}).EnabledAnd("ActionFileVersionRevert").DisabledToolTip(tr._("Select a single version", new object[0])).BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Stop checkout", new object[0]), null).CommandItems(new Action<IParentWindow, List<BaseItem>>(FileSystemActions.ActionStopCheckouts)).VisibleOr(new string[]
			{
				"ActionFileCheckin",
				"ActionFolderCheckin"
			}).EnabledAnd("ActionFolderCheckin").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("DATEV export", new object[0]), null).CommandItems(new Action<IFileSystemView, List<BaseItem>>(FileSystemActions.DatevExport)).VisibleOr(new string[]
			{
				"ActionFileDatevExport",
				"ActionFileDatev"
			}).EnabledAnd("ActionFileDatev").BuildButton(() => this.viewHelper));
			this.items.Add(new BarItemSeparator());
			this.items.Add(new FSContextMenuAction(tr._("Version", new object[0]), null).CommandItems(new Action<IParentWindow, List<BaseItem>, IFSExtension>(FileSystemActions.ActionCreateVersion)).VisibleOr(new string[]
			{
				"ActionFileVersion",
				"ActionFolderVersion"
			}).EnabledAnd("ActionFolderVersion").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Checkin", new object[0]), null).CommandItems(new Action<IParentWindow, List<BaseItem>>(FileSystemActions.ActionArchiveFiles)).VisibleOr(new string[]
			{
				"ActionFileArchive",
				"ActionFolderArchive"
			}).EnabledAnd("ActionFolderArchive").BuildButton(() => this.viewHelper));
			this.items.Add(new BarItemSeparator());
			// The Account submenu groups the mail and clipboard link commands; its own visibility
			// and enablement are decided separately from those of its children.
			this.items.Add(barSubItem = new FSContextMenuAction(tr._("Account", new object[0]), null).VisibleOr(new string[]
			{
				"ActionFileOpen",
				"ActionFileOpen",
				"ActionOpen",
				"ActionOpen"
			}).EnabledOr(new string[]
			{
				"ActionOpen",
				"ActionOpen"
			}).BuildMenu());
			barSubItem.Items.Add(new FSContextMenuAction(tr._("Mail To", new object[0]), null).CommandItems(delegate(IFileSystemView a, List<BaseItem> b)
			{
				List<BaseItem> items = b;
				ProgressWrapper.RunJob(a.Window, tr._("Composing email", new object[0]), delegate(MelnoTec.SME.GUI.Progress.IProgressParentWindow w)
				{
					BgJobs.MailTo(w, items);
				}, MelnoTec.SME.GUI.Progress.ProgressWindow.Options.Delayed);
			}).VisibleOr(new string[]
			{
				"ActionOpen",
				"ActionFileOpen"
			}).EnabledAnd("ActionOpen").BuildButton(() => this.viewHelper));
			barSubItem.Items.Add(new FSContextMenuAction(tr._("Link In Email", new object[0]), null).CommandItems(delegate(IFileSystemView a, List<BaseItem> b)
			{
				List<BaseItem> items = b;
				ProgressWrapper.RunJob(a.Window, tr._("Composing email", new object[0]), delegate(MelnoTec.SME.GUI.Progress.IProgressParentWindow w)
				{
					// Links are built from the selection first, with the Outlook default-client
					// check passed in, and the mail job then receives those links rather than the
					// files.
					BgJobs.MailLinks(w, MainActions.CreateLinks(items, false, EMailClientDetection.IsOutlookDefaultMailClient(), true));
				}, MelnoTec.SME.GUI.Progress.ProgressWindow.Options.Delayed);
			}).VisibleOr(new string[]
			{
				"ActionOpen",
				"ActionFileOpen"
			}).EnabledAnd("ActionOpen").BuildButton(() => this.viewHelper));
			barSubItem.Items.Add(new FSContextMenuAction(tr._("Link in Clipboard", new object[0]), null).CommandItems((IFileSystemView a, List<BaseItem> b) => MainActions.CopyLinks(b)).VisibleOr(new string[]
			{
				"ActionFileOpen",
				"ActionOpen"
			}).EnabledAnd("ActionOpen").BuildButton(() => this.viewHelper));
			this.items.Add(new BarItemSeparator());
			this.items.Add(new FSContextMenuAction(tr._("Copy", new object[0]), null).Command(delegate(object a, FileSystemViewHelper b)
			{
				// Copy, Cut and Paste all go through the current helper, passing along the
				// command's first argument; Copy and Cut differ only in the boolean flag.
				this.viewHelper.ActionCopyData(a, false, null, null);
			}).VisibleAnd("ActionCopyPath").EnabledAnd("ActionCopy").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Cut", new object[0]), null).Command(delegate(object a, FileSystemViewHelper b)
			{
				this.viewHelper.ActionCopyData(a, true, null, null);
			}).VisibleAnd("ActionCopyPath").EnabledAnd("ActionCut").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Paste", new object[0]), null).Command(delegate(object a, FileSystemViewHelper b)
			{
				this.viewHelper.ActionPaste(a);
			}).VisibleAnd("ActionCopyPath").EnabledAnd("ActionPaste").BuildButton(() => this.viewHelper));
			this.items.Add(new BarItemSeparator());
			this.items.Add(new FSContextMenuAction(tr._("Mark as Favorite", new object[0]), null).CommandItems(new Action<IFileSystemView, List<BaseItem>>(FileSystemActions.ActionChangeFavorite)).VisibleOr(new string[]
			{
				"ActionFileFavorite",
				"ActionFolderFavorite"
			}).EnabledAnd("ActionFolderFavorite").CheckState(delegate(ViewActions a)
			{
				if (a.DefaultActions.Contains("ActionFolderUnfavorite"))
				{
					return new bool?(true);
				}
				if (a.DefaultActions.Contains("ActionFolderOnlysomeUnfavorite"))
				{
					return null;
				}
				return new bool?(false);
			}).BuildCheck(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Receive Notification", new object[0]), null).CommandItems(new Action<IFileSystemView, List<BaseItem>>(FileSystemActions.ActionToggleUserNotification)).VisibleOr(new string[]
			{
				"ActionFileAlertOnChange",
				"ActionAlertOnChange"
			}).EnabledAnd(new string[]
			{
				"ActionFolderUnfavorite",
				"ActionAlertOnChange"
			}).CheckState(delegate(ViewActions a)
			{
				if (a.DefaultActions.Contains("ActionUnalertOnChange"))
				{
					return new bool?(true);
				}
				if (a.DefaultActions.Contains("ActionOnlysomeUnalertOnChange"))
				{
					return null;
				}
				return new bool?(false);
			}).BuildCheck(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Link", new object[0]), null).CommandChildItems(new Action<IFileSystemView, BaseItem, List<BaseItem>>(FileSystemActions.LinkItems)).VisibleOr(new string[]
			{
				"ActionFileLinkTo",
				"ActionSyncAddFiles"
			}).EnabledAnd("ActionSyncAddFiles").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Delete", new object[0]), null).CommandItems(new Action<IParentWindow, List<BaseItem>>(FileSystemActions.ActionDelete)).VisibleOr(new string[]
			{
				"ActionFileDelete",
				"ActionDelete"
			}).EnabledAnd("ActionDelete").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Remove", new object[0]), null).CommandItems((IParentWindow a, List<BaseItem> b) =>
			{
				FileSystemActions.ActionDestroy(a, b, null);
			}).VisibleOr(new string[]
			{
				"ActionDestroy",
				"ActionFileDestroy"
			}).EnabledAnd("ActionDestroy").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Rename", new object[0]), null).CommandItem(delegate(IFileSystemView a, BaseItem b)
			{
				a.RenameSelectedElement(b);
			}).VisibleAnd("ActionRename").Key(Intls.KeyRename).BuildButton(() => this.viewHelper));
			// The Properties submenu is visible when any of the listed keys allows it; its
			// children are then filtered on their own keys.
			this.items.Add(barSubItem = new FSContextMenuAction(tr._("Properties", new object[0]), null).VisibleOr(new string[]
			{
				"ActionFileOpen",
				"ActionProperties",
				"ActionSyncUpdateCheckout",
				"ActionFileVersion",
				"ActionOnlysomeLockHere",
				"ActionFileOnlysomeLockHere",
				"ActionFolderOnlysomeLockHere",
				"ActionFolderVersion",
				"ActionLockHere",
				"ActionFileLockHere",
				"ActionFolderLockHere"
			}).BuildMenu());
			barSubItem.Items.Add(new FSContextMenuAction(tr._("Save As", new object[0]), null).CommandItem(new Action<IFileSystemView, BaseItem>(FileSystemActions.SaveAs)).VisibleOr(new string[]
			{
				"ActionFileOpen",
				"ActionProperties"
			}).BuildButton(() => this.viewHelper));
			barSubItem.Items.Add(new FSContextMenuAction(tr._("Checkout", new object[0]), null).CommandItem(delegate(IFileSystemView a, BaseItem b)
			{
				CheckoutManager.UpdateCheckout(a.Window, b);
			}).VisibleAnd("ActionSyncUpdateCheckout").BuildButton(() => this.viewHelper));
			barSubItem.Items.Add(new BarItemSeparator());
			barSubItem.Items.Add(new FSContextMenuAction(tr._("Update metadata", new object[0]), null).CommandItems(new Action<IParentWindow, List<BaseItem>, IFSExtension>(FileSystemActions.ActionUpdateMetadata)).VisibleOr(new string[]
			{
				"ActionFileVersion",
				"ActionFolderVersion"
			}).EnabledAnd("ActionFolderVersion").BuildButton(() => this.viewHelper));
			barSubItem.Items.Add(new FSContextMenuAction(tr._("Drop Lock", new object[0]), null).CommandItems(delegate(IFileSystemView a, List<BaseItem> b)
			{
				FileSystemActions.DropLock(a, b);
			}).VisibleOr(new string[]
			{
				"ActionFileOnlysomeLockHere",
				"ActionFileLockHere"
			}).EnabledAnd("ActionFileLockHere").BuildButton(() => this.viewHelper));
			barSubItem.Items.Add(new FSContextMenuAction(tr._("Drop All Locks", new object[0]), null).CommandItems(delegate(IFileSystemView a, List<BaseItem> b)
			{
				FileSystemActions.DropLock(a, b);
			}).VisibleOr(new string[]
			{
				"ActionOnlysomeLockHere",
				"ActionLockHere"
			}).EnabledAnd("ActionLockHere").BuildButton(() => this.viewHelper));
			barSubItem.Items.Add(new FSContextMenuAction(tr._("Drop User Locks", new object[0]), null).CommandItems(delegate(IFileSystemView a, List<BaseItem> b)
			{
				FileSystemActions.DropLock(a, b);
			}).VisibleOr(new string[]
			{
				"ActionFolderOnlysomeLockHere",
				"ActionFolderLockHere"
			}).EnabledAnd("ActionFolderLockHere").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Security", new object[0]), null).CommandItem(new Action<IFileSystemView, BaseItem>(FileSystemActions.ShowFieldManager)).VisibleAnd("ActionFieldManager").BuildButton(() => this.viewHelper));
			// Only items that implement IActionItem have a target path; for other items the
			// command does nothing.
			this.items.Add(new FSContextMenuAction(tr._("Goto Path", new object[0]), null).CommandItem((IFileSystemView a, BaseItem b) =>
			{
				if (b as IActionItem != null)
				{
					// Navigation is scheduled on the window through InvokeAsync, and the resulting
					// task is not awaited here.
					a.Window.InvokeAsync<Task<BaseItem>>(() => a.GotoPath((b as IActionItem).GotoPath));
				}
			}).VisibleAnd("ActionFileGoto").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Edit Server", new object[0]), null).CommandItem(delegate(IFileSystemView a, BaseItem b)
			{
				// Opens the configuration for the item's own connection; if the item has no
				// connection, the null-conditional passes a null id.
				ConfigWindow.Show(a.Window, b.Connection?.Id);
			}).VisibleAnd("ActionModify").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Edit Server", new object[0]), null).CommandItem(delegate(IFileSystemView a, BaseItem b)
			{
				ConfigWindow.Show(a.Window, null);
			}).VisibleAnd("ActionSettings").BuildButton(() => this.viewHelper));
			this.items.Add(new BarItemSeparator());
			this.items.Add(new FSContextMenuAction(tr._("Change Password", new object[0]), null).CommandItem(delegate(IFileSystemView a, BaseItem b)
			{
				b.Connection.ChangePassword(a.Window);
			}).VisibleAnd("ActionDisconnect").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Create desktop shortcut", new object[0]), null).CommandItem(new Action<IFileSystemView, BaseItem>(FileSystemActions.CreateMenuShortcut)).VisibleAnd("ActionDisconnect").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Subscribe to folder", new object[0]), null).CommandItem(delegate(IFileSystemView a, BaseItem b)
			{
				FileSystemActions.InviteUser(a, b);
			}).VisibleAnd("ActionCloudAccess").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Data export", new object[0]), null).CommandItem(new Action<IFileSystemView, BaseItem>(FileSystemActions.DataExport)).VisibleAnd("ActionGotoFilesystem").BuildButton(() => this.viewHelper));
			this.items.Add(new FSContextMenuAction(tr._("Data import", new object[0]), null).CommandItem(new Action<IFileSystemView, BaseItem>(FileSystemActions.DataImport)).VisibleAnd("ActionImport").BuildButton(() => this.viewHelper));
			this.items.Add(new BarItemSeparator());
			this.items.Add(new FSContextMenuAction(tr._("Search files", new object[0]), null).CommandItems(delegate(IParentWindow a, List<BaseItem> b)
			{
				// The whole selection is handed over as an array together with the current view.
				FileSystemActions.ActionShowProperties(a, b.ToArray(), this.viewHelper.FileSystemView);
			}).Key(Intls.KeyFind).VisibleOr(new string[]
			{
				"ActionProperties",
				"ActionProperties"
			}).EnabledAnd("ActionProperties").BuildButton(() => this.viewHelper));
			// The popup menu receives the same BarItem instances as the fixed list, so updates
			// made through Items also change what the popup shows while no extra actions are set.
			this.popupMenu = new PopupMenu();
			foreach (BarItem item5 in this.items)
			{
				this.popupMenu.Items.Add(item5);
			}
		}

		/// <summary>
		/// Builds the menu on first use, then returns the merged list from the last
		/// UpdateMenuActions call that had extra actions, or the fixed list otherwise.
		/// </summary>
		public List<BarItem> Items
		{
			get
			{
				this.Create();
				if (this.additionalItems != null)
				{
					return this.additionalItems;
				}
				return this.items;
			}
		}

		public PopupMenu PopupMenu
		{
			get
			{
				this.Create();
				return this.popupMenu;
			}
		}

		/// <summary>
		/// Setting a view wraps it in a new helper and carries over the stored extension; setting
		/// null drops the helper, so commands see a null helper until a view is set again.
		/// </summary>
		public IFileSystemView FileSystemView
		{
			get
			{
				FileSystemViewHelper fileSystemViewHelper = this.viewHelper;
				if (fileSystemViewHelper == null)
				{
					return null;
				}
				return fileSystemViewHelper.FileSystemView;
			}
			set
			{
				if (value != null)
				{
					this.viewHelper = new FileSystemViewHelper(value);
					this.viewHelper.FSExtension = this.fsExtension;
				}
				else
				{
					this.viewHelper = null;
				}
			}
		}

		/// <summary>
		/// Stored so that a helper created later gets it too; if a helper already exists, it is
		/// updated right away, so the two setters can be called in either order.
		/// </summary>
		public IFSExtension FSExtension
		{
			set
			{
				this.fsExtension = value;
				if (this.viewHelper != null)
				{
					this.viewHelper.FSExtension = this.fsExtension;
				}
			}
		}

		/// <summary>
		/// Converts a plugin action into a menu item, recursing through its child actions. The
		/// result is a separator, a check item, a submenu or a plain button.
		/// </summary>
		public BarItem ToContextMenuAction(IAction action)
		{
			if (action.IsSeparator)
			{
				return new BarItemSeparator();
			}
			FSContextMenuAction fsContextMenuAction = new FSContextMenuAction(action.Name, null);
			// Enablement ignores the ViewActions and reads the action's own flag each time items
			// are updated. No visibility delegate is set, so UpdateItemAction treats the item as
			// visible.
			fsContextMenuAction.IsEnabled = ((ViewActions a) => action.IsEnabled);
			fsContextMenuAction.Command((object a, FileSystemViewHelper b) =>
			{
				try
				{
					action.PerformAction();
				}
				catch (Exception ex)
				{
					Logging.WriteException(ex);
					Message.ErrorBox(b.FileSystemView?.Window, ex.Unwrap().Message);
				}
			});
			IMenuAction menuAction = action as IMenuAction;
			if (menuAction != null)
			{
				fsContextMenuAction.IconName = menuAction.IconName;
				// Only IMenuAction adds an icon, a default highlight and a check state. When it
				// supports checking, a check item is returned right away, so any child actions are
				// not turned into a submenu.
				fsContextMenuAction.Highlight((ViewActions a) => menuAction.IsDefault).CheckState((ViewActions a) => new bool?(menuAction.IsChecked));
				if (menuAction.SupportsCheck)
				{
					return fsContextMenuAction.BuildCheck(() => this.viewHelper);
				}
			}
			// A non-empty child list becomes a submenu whose entries are converted by the same
			// method, so nested actions produce nested menus to any depth.
			if (action.ChildActions != null && action.ChildActions.Count<IAction>() > 0)
			{
				BarSubItem barSubItem = fsContextMenuAction.BuildMenu();
				foreach (IAction action2 in action.ChildActions)
				{
					barSubItem.Items.Add(ToContextMenuAction(action2));
				}
				return barSubItem;
			}
			return fsContextMenuAction.BuildButton(() => this.viewHelper);
		}

		/// <summary>
		/// Applies a ViewActions to the whole menu and reports whether any top-level non-separator
		/// item ended up visible. Extra actions are merged into a fresh copy of the fixed list on
		/// every call, so items from earlier calls never pile up.
		/// </summary>
		public bool UpdateMenuActions(ViewActions actions)
		{
			this.Create();
			if (actions.AdditionalActions != null && actions.AdditionalActions.Count > 0)
			{
				this.additionalItems = this.items.ToList<BarItem>();
				// The extra actions go right after the filter item and keep their order. For
				// example, with filter at index 5, two actions land at 6 and 7. If filter is
				// missing, IndexOf gives -1 and they are appended.
				int num = this.additionalItems.IndexOf(this.filter);
				foreach (IAction item in actions.AdditionalActions)
				{
					if (num >= 0)
					{
						List<BarItem> list = this.additionalItems;
						int num2 = num + 1;
						num = num2;
						list.Insert(num2, this.ToContextMenuAction(item));
					}
					else
					{
						this.additionalItems.Add(this.ToContextMenuAction(item));
					}
				}
			}
			else
			{
				this.additionalItems = null;
			}
			// flag records whether any item was visible; flag2 records whether a visible item has
			// been seen since the last separator that was shown; barItemSeparator is the most
			// recent separator, which starts out hidden.
			bool flag = false;
			bool flag2 = false;
			BarItemSeparator barItemSeparator = null;
			foreach (BarItem item2 in this.Items)
			{
				if (item2 as BarItemSeparator != null)
				{
					// Each separator is hidden when it is reached, and the one before it is shown
					// if a visible item came after that earlier separator. Because flag2 is reset
					// only when a separator is shown, a visible item before the first separator
					// also carries over to the next one.
					flag = flag || flag2;
					if (flag2 && barItemSeparator != null)
					{
						barItemSeparator.IsVisible = true;
						flag2 = false;
					}
					barItemSeparator = (item2 as BarItemSeparator);
					barItemSeparator.IsVisible = false;
				}
				else
				{
					this.UpdateItemAction(item2, actions);
					flag2 = (flag2 || item2.IsVisible);
				}
			}
			// The last separator is shown when the items after it contain a visible one, just as
			// in the loop.
			flag = (flag || flag2);
			if (flag2 && barItemSeparator != null)
			{
				barItemSeparator.IsVisible = true;
				flag2 = false;
			}
			return flag;
		}

		/// <summary>
		/// Runs the stored delegates of a single item against the ViewActions, then recurses into
		/// submenus. Items without an FSContextMenuAction tag, such as separators inside submenus,
		/// keep their state, while a submenu's children are still updated.
		/// </summary>
		private void UpdateItemAction(BarItem a, ViewActions b)
		{
			if (a == null)
			{
				return;
			}
			if (a.Tag is FSContextMenuAction)
			{
				FSContextMenuAction fsContextMenuAction = a.Tag as FSContextMenuAction;
				// A missing visibility or enablement delegate counts as true, so an item with
				// neither is always shown and enabled.
				a.IsVisible = (((bool?)fsContextMenuAction.IsVisible?.Invoke(b)) ?? true);
				a.IsEnabled = (((bool?)fsContextMenuAction.IsEnabled?.Invoke(b)) ?? true);
				// An enabled item uses the normal tooltip. A disabled one prefers the disabled
				// tooltip and falls back to the normal one, so for example Compare explains the
				// 2-or-3-file rule only while it is disabled.
				a.ToolTip = (a.IsEnabled ? fsContextMenuAction.DoToolTip?.Invoke(b) : (fsContextMenuAction.DoDisabledToolTip?.Invoke(b) ?? fsContextMenuAction.DoToolTip?.Invoke(b)));
				// Highlighting swaps in a template from the shared resources; a missing or false
				// highlight clears the template back to the default look.
				a.ContentTemplate = (((bool?)fsContextMenuAction.DoHighlight?.Invoke(b)) ?? false) ? (Resources["ActionHighlightingTemplate"] as DataTemplate) : null;
				BarCheckItem barCheckItem = a as BarCheckItem;
				if (barCheckItem != null)
				{
					// Without a check-state delegate the item is unchecked; a delegate may return
					// null to show the indeterminate state.
					barCheckItem.IsChecked = ((fsContextMenuAction.DoCheckState == null) ? new bool?(false) : fsContextMenuAction.DoCheckState(b));
				}
			}
			if (a is BarSubItem)
			{
				foreach (IBarItem subItem in (a as BarSubItem).Items)
				{
					// Submenu entries that are not BarItem become null through the cast and are
					// skipped by the null check at the top.
					this.UpdateItemAction(subItem as BarItem, b);
				}
			}
		}

		public static ResourceDictionary Resources
		{
			get
			{
				if (FileViewMenuActions.resources == null)
				{
					FileViewMenuActions.resources = new CommonResources();
				}
				return FileViewMenuActions.resources;
			}
		}

		/// <summary>
		/// Copies the icon into a new bitmap at 96 DPI, encodes it as PNG into memory and decodes
		/// it into a WPF image.
		/// </summary>
		private ImageSource ToImage(System.Drawing.Image icon)
		{
			object obj = this.lockObj;
			ImageSource result;
			lock (obj)
			{
				using (Bitmap bitmap = new Bitmap(icon))
				{
					bitmap.SetResolution(96f, 96f);
					using (MemoryStream memoryStream = new MemoryStream())
					{
						bitmap.Save(memoryStream, ImageFormat.Png);
						memoryStream.Position = 0L;
						BitmapImage result2 = new BitmapImage();
						result2.BeginInit();
						// OnLoad makes the image read the whole stream during EndInit, so the
						// memory stream can be disposed when the using block ends without breaking
						// the returned image.
						result2.CacheOption = BitmapCacheOption.OnLoad;
						result2.StreamSource = memoryStream;
						result2.EndInit();
						result = result2;
					}
				}
			}
			return result;
		}
	}
}
