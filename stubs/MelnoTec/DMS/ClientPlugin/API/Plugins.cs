// Stand-in for the plug-in contracts of MelnoTec.DMS.ClientPlugin.API (MEF connection plug-ins, system items, menus, config items).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace MelnoTec.DMS.ClientPlugin.API
{
	public interface IDMSPluginMetadata
	{
		string Name { get; }
		string DisplayName { get; }
		string Version { get; }
		string AssemblyPath { get; }
		string PluginAPIVersion { get; }
	}

	public interface IDMSPlugin
	{
	}

	public interface IConnectionPlugin : IDisposable
	{
		Task<ObservableCollection<IConfigItem>> ConfigItems { get; }
		IConnectionAddon Createinstance(string connectionUri, string id, Dictionary<string, string> configuration);
	}

	public interface IConnectionAddon : IDisposable
	{
		IEnumerable<ILinkHandler> LinkHandler { get; }
		IEnumerable<ISystemItem> RootItems { get; }
		Task<ObservableCollection<IConfigItem>> ConfigItems { get; }
		Task<ObservableCollection<IMenuItem>> MenuItems { get; }
		Task<bool> HasDatev { get; }
		bool Disconnecting();
		void GetActions(IActionContext context, out IEnumerable<IAction> actions, out IEnumerable<IToolbarAction> toolbarActions);
		Task<IDictionary<string, string>> GetConfiguration();
		Task<IEnumerable<IPluginStatusItem>> GetPluginStatusItems();
		IEnumerable<IConnectionNotification> GetNotifications(ref object context, ref bool hasChanged);
		IEnumerable<IPhoneLookupResult> LookupPhoneNumber(string phoneNumber);
		IEnumerable<IPluginConfigItem> LoadPluginConfigurationItems();
		void SavePluginConfigurationItems(IEnumerable<IPluginConfigItem> items);
		void ProcessLink(string query, LinkOpenType type, IParentWindow pwin);
		IAppWindow RestoreWindow(IAppParentWindow parent, string restoreId, string restoreParameters);
	}

	public interface ILinkHandler
	{
		bool CanProcessLink(string handleName);
		void ProcessLink(string query, LinkOpenType type, IParentWindow pwin, LinkFlags flags);
	}

	public interface IHasLoadFailedProperty
	{
		bool LoadFailed { get; }
	}

	public interface ISystemItem : INotifyPropertyChanged, IHasLoadFailedProperty
	{
		string Id { get; }
		string Name { get; set; }
		string DisplayName { get; }
		string IconName { get; }
		byte[] Icon { get; }
		int NumChildren { get; }
		int NumContainers { get; }
		bool StructureChanged { get; }
		bool ShowViewControl { get; }
		IViewControlWrapper ViewControl { get; }
		SystemItemProperties ItemProperties { get; }
		ItemVisibility VisibleIn { get; }
		ObservableCollection<ISystemItem> ChildItems { get; }
		bool HasChildItems(ItemVisibility visibility);
		Task<IEnumerable<IExtAction>> GetExternalActions();
	}

	public interface IDMSSystemItem : ISystemItem
	{
	}

	public interface IViewControlWrapper : INotifyPropertyChanged
	{
		UIElement Control { get; }
		ViewProperties ViewProperties { get; }
		event EventHandler SelectionChanged;
		void Attached();
		void Detached();
		IEnumerable<ISelection> GetSelection();
		void Goto(string[] contentPath);
	}

	public interface ISelection
	{
		IEnumerable<ISelectionInfo> SelectionInfo { get; }
	}

	public interface ISelectionInfo
	{
		string FieldName { get; }
	}

	public interface IFileSelectionInfo : ISelectionInfo
	{
		string Link { get; }
	}

	public interface IFolderSelectionInfo : ISelectionInfo
	{
		string Link { get; }
	}

	public interface IUriSelectionInfo : ISelectionInfo
	{
		Uri Uri { get; }
	}

	public interface IMenuItem
	{
		string Id { get; }
		string Name { get; }
		bool HasView { get; }
		bool ShowOldMenu { get; }
		ICommand Command { get; }
		ICommand MainItemCommand { get; }
		ObservableCollection<IMenuItem> SubItems { get; }
		IViewControlWrapper CreateView();
	}

	public interface IMenuModel : INotifyPropertyChanged
	{
		string AddonId { get; }
		ObservableCollection<IMenuItem> MenuItems { get; }
		IMenuItem SelectedMenuItem { get; set; }
	}

	public interface IConfigItem : INotifyPropertyChanged
	{
		string Id { get; }
		string Name { get; }
		string ImageName { get; }
		int SortIndex { get; }
		ObservableCollection<IConfigItem> ChildItems { get; }
		IConfigItemControlWrapper ControlWrapper { get; }
		event EventHandler UpdateItem;
		event EventHandler LocksChanged;
	}

	public interface IConfigItemControlWrapper
	{
		ICommand SaveCommand { get; }
		ICommand RevertCommand { get; }
		ICommand RevertToDefaultCommand { get; }
		Action AcquireLockCommand { get; }
		Action ReleaseLockCommand { get; }
		bool HasChanges { get; }
		string LockId { get; }
		bool IsEditable { get; set; }
		bool ShowDefaultToolbarItems { get; }
		ObservableCollection<IToolbarItemModel> AdditionalToolbarItems { get; }
		ObservableCollection<IContextMenuItemModel> ContextMenuItems { get; }
		FrameworkElement CreateControl();
		void DisposeControl();
		void Update();
	}

	public interface IToolbarItemModel
	{
		string Name { get; }
		string IconName { get; }
		string ToolTip { get; }
		ICommand Command { get; }
		int OrderIndex { get; }
		bool IsSeparator { get; }
		bool IsVisible { get; }
		bool IsEnabled { get; }
		bool AlignRight { get; }
		bool IsPermanent { get; }
		IEnumerable<IToolbarItemModel> MenuActions { get; }
	}

	public interface IContextMenuItemModel
	{
		string Name { get; }
		string IconName { get; }
		string ToolTip { get; }
		bool Highlight { get; }
		ICommand Command { get; }
		int OrderIndex { get; }
		bool IsSeparator { get; }
		bool IsVisible { get; }
		bool IsEnabled { get; }
		IEnumerable<IContextMenuItemModel> MenuActions { get; }
	}

	public interface IPluginConfigItem
	{
		object Value { get; set; }
		PluginConfigItemValueType ValueType { get; }
	}

	public interface IPluginStatusItem
	{
		string Name { get; }
		string Text { get; }
	}

	public interface IPluginStatusItemWithProgress : IPluginStatusItem
	{
		int CurrentValue { get; }
		int MinValue { get; }
		int MaxValue { get; }
	}

	public interface IConnectionNotification
	{
		string Id { get; }
		string Title { get; }
		string Description { get; }
		DateTime? DisplayDate { get; }
		DateTime DueDate { get; }
		int? SortValue { get; }
		IEnumerable<IConnectionNotificationAction> Actions { get; }
	}

	public interface IConnectionNotificationAction
	{
		string DisplayName { get; }
		string ActionLink { get; }
		bool IsDefault { get; }
	}

	public interface IDashboardEntry
	{
		long Id { get; }
		string NotificationId { get; }
		string Title { get; }
		string Description { get; }
		string Application { get; }
		int ApplicationSortOrder { get; }
		int TitleSortOrder { get; }
		DateTime? DisplayDate { get; }
		DateTime? NotifyFrom { get; }
		DateTime ShowFrom { get; }
		IDashboardEntryData Data { get; }
	}

	public interface IDashboardEntryData
	{
		IDashboardEntryAction MainAction { get; }
		IEnumerable<IDashboardEntryAction> AdditionalActions { get; }
	}

	public interface IDashboardEntryAction
	{
		string Name { get; }
		string Link { get; }
		string Icon { get; }
	}

	public interface IActionLink
	{
		string DisplayName { get; }
		string Link { get; }
		bool IsDefault { get; }
	}

	public interface IPhoneLookupResult
	{
		string ResultGroup { get; }
		string DisplayText { get; }
		IEnumerable<IActionLink> Actions { get; }
	}

	public interface IPhoneCall
	{
		CallState State { get; }
		CallOrgins Orgins { get; }
		string CallerId { get; }
		string CalledId { get; }
		event EventHandler Changed;
		void HangUp();
	}

	// The host's telephony (TorroNix.PhoneManager).
	public interface IPhoneManager
	{
		bool IsEnabled { get; }
		bool Enabled { get; }
		string Line { get; }
		string IsLocalRegex { get; }
		string ExtLinePrefix { get; }
		string CountryPrefix { get; }
		string AreaPrefix { get; }
		string CountryCode { get; }
		string AreaCode { get; }
		string IntPhonePrefix { get; }
		bool ShowNotifications { get; }
		IPhoneCall MakeCall(string number);
		string[] GetLineNames();
	}

	// The host's services as plug-ins receive them (TorroNix.PluginBridge).
	public interface IMelveVo
	{
		string AppId { get; }
		bool UseExtendedLogging { get; }
		string ClientLanguage { get; }
		IPhoneManager PhoneManager { get; }
		IDatevConnect DatevConnect { get; }
		event EventHandler ResetConfig;
		event EventHandler RefreshRequested;
		void BringWindowToFront();
		void UpdateActions();
		void GotoLink(string link, LinkOpenType type = LinkOpenType.OpenOnParent);
		Task<IDMSSystemItem> GetItemAsync(string link);
		string GetConfigPath();
		string GetExecutablePath();
		void InvokeResetConfig();
		void RequestRefresh();
		bool EnsureHasWebView(string parentId);
		MelnoTec.DMS.App.Connect.OpenFileResult OpenFile(MelnoTec.DMS.App.Connect.OpenFileRequest request);
		MelnoTec.DMS.App.Connect.SaveFileResult SaveFile(MelnoTec.DMS.App.Connect.SaveFileRequest request);
		IScanImportResult ScanImport(MelnoTec.DMS.App.Connect.ScanImportRequest request);
		MelnoTec.DMS.App.Connect.SelectFieldsResult SelectFields(MelnoTec.DMS.App.Connect.SelectFieldsRequest request);
		IPreviewController GetPreviewController(IParentWindow parentWindow);
		bool HasPreviewSupport();
		void WakeNotifictionManager();
		IParentWindow GetAppWindow();
		IParentWindow GetOrStartDMSWindow();
		Task<IParentWindowEx> ShowAppWindowAsync(string parentId, Func<IAppParentWindow, IAppWindow> createWindow);
		IParentWindowEx ShowAppWindow(string parentId, Func<IAppParentWindow, IAppWindow> createWindow);
		void OpenConfiguration(string parentId, string path);
		IEnumerable<IParentWindowEx> GetWindows(string parentId);
		// The menu preview control (a WPF Control); typed by its WindowsBase base so that PluginBridge also loads where WPF is missing.
		DependencyObject CreateMenuPreviewControl();
		void AddTempFile(string filename);
		string GenerateActionLink(string connectionId, byte[] data, string owner);
		void OnConfigurationChanged(string connectionId);
		void StartDragAndDrop(IParentWindow parent, bool notMove, params IDMSSystemItem[] items);
		void StartDragAndDrop(IParentWindow parent, bool notMove, Dictionary<string, byte[]> additionalData, params IDMSSystemItem[] items);
		bool AskForSecondFactor(IParentWindow parent, string connectionId, out string secondFactor);
		IMailConfiguration[] GetMailConfigurations(string connectionId);
	}

	// Serialized DMS access through connection handles (TorroNix.PluginBridge).
	public interface IConnectionLink
	{
		MelnoTec.DMS.App.Connect.ConnectionCreateHandleResult ConnectionCreateHandle(MelnoTec.DMS.App.Connect.ConnectionCreateHandleRequest request);
		MelnoTec.DMS.App.Connect.ConnectionActionResult ConnectionAction(MelnoTec.DMS.App.Connect.ConnectionActionRequest request);
		void ConnectionDestroyHandle(MelnoTec.DMS.App.Connect.ConnectionDestroyHandleRequest request);
	}

	// DATEV online upload (TorroNix.DatevExport.DatevConnect).
	public interface IDatevConnect
	{
		Task<bool> performUpload(IEnumerable<MelnoTec.DATEVconnect.IDatevExportArchive> exportArchives, Action<MelnoTec.DATEVconnect.IDatevExportArchive> onSuccess, IWebViewBrowserHelper browserHelper);
	}

	// A mail (SMTP) configuration of a connection (TorroNix.MailConfigurationWrapper).
	public interface IMailConfiguration
	{
		string Name { get; }
		string DisplayName { get; }
	}
	public interface IWebViewBrowserHelper
	{
		Func<IParentWindow> HelperService { get; }
		bool DeleteCookies { get; }
	}
	// Outcome of a scan import (TorroNix.ScanImportResultWrapper).
	public interface IScanImportResult
	{
		IReadOnlyList<IScanImportElementResult> Sucessfull { get; }
		IReadOnlyList<IScanImportElementResult> Failed { get; }
		IReadOnlyList<IScanImportElementResult> Invalid { get; }
	}

	// One element of a scan import outcome (TorroNix.ScanImportElementResultWrapper).
	public interface IScanImportElementResult
	{
		int Count { get; }
		string Name { get; }
		string Detail { get; }
	}

	public interface IPdfCreator
	{
		byte[] CreatePdf(IEnumerable<System.Drawing.Image> images);
	}

	// Marks app windows that belong to no connection (their AddonId starts with this type's name).
	public static class NoConnectionPlugin
	{
	}

	// Display names and key gestures of the standard file view commands.
	public static class Intls
	{
		public static string Addfile => MelnoTec.Common.tr._("Add file...");
		public const string KeyRename = "F2";
		public const string KeyFind = "Ctrl+F";
	}

	// Icon names (in the program's icon notation) of the standard edit commands.
	public static class Images
	{
		public const string DocAdd16 = "far-file-alt:0.75:0.75 fas-plus:0.5:0.5:tl";
		public const string FolderAdd16 = "fas-folder:1.0:1.0:c:#dfaf00 fas-plus:0.5:0.5:tl";
		public const string Delete16 = "fas-trash-alt";
		public const string Save16 = "far-save";
		public const string DocUndo16 = "fas-undo";
		public const string Close16 = "fas-times-circle";
	}

	public class ItemNotificationEventArgs : EventArgs
	{
		public string ParentId { get; set; }
		public Dictionary<string, string>[] Entries { get; set; }
	}
}
