/*
 * Builds the local-settings node of the configuration tree. Its bound model values start from the
 * General group of ConfigManager. Its children are a few fixed nodes followed by a proxy over
 * config items that connection plugins supply. The constructor links the collections into a chain
 * and then calls Update, which moves onto the dispatcher thread when needed and fills the children
 * while they are empty. Plugin item lists arrive asynchronously through PluginLoadingTask, and
 * each list is added on the dispatcher thread. The view created by EditControl binds to this
 * object and uses its commands to reset view data, ignored warnings and system links.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using TorroNix.Collections;
using TorroNix.Config.Models;
using TorroNix.Config.Views;
using TorroNix.DatevExport.Config;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.TreeView;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.SME.GUI;
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;

namespace TorroNix.Config
{
	internal class LocalConfigItem : ModelValuesItem
	{
		/// <summary>
		/// Each ModelValue starts from the matching General setting of ConfigManager. Property
		/// initializers run before the constructor body, so InitModelValues in InitEditControlModel
		/// sees all of them.
		/// </summary>
		public ModelValue<bool> SoftwareRendering { get; } = new ModelValue<bool>(ConfigManager.Instance.General.SoftwareRendering);

		public ModelValue<bool> ExtendedLogging { get; } = new ModelValue<bool>(ConfigManager.Instance.General.ExtendedLogging);

        public ModelValue<bool> ShowNotifications { get; } = new ModelValue<bool>(ConfigManager.Instance.General.ShowNotifications);

        public ModelValue<TimeSpan> NotificationInterval { get; } = new ModelValue<TimeSpan>(ConfigManager.Instance.General.NotificationInterval);

        public ModelValue<String> LocalLanguage { get; } = new ModelValue<string>(ConfigManager.Instance.General.LocalLanguage);
        public ModelValue<LanguageSettings> Languages { get; } = new ModelValue<LanguageSettings>(ConfigManager.Instance.General.Languages);

        public ModelValue<bool> EnableResultsHighlighting { get; } = new ModelValue<bool>(ConfigManager.Instance.General.EnableResultsHighlighting);
        public ModelValue<bool> GotoFirstResult { get; } = new ModelValue<bool>(ConfigManager.Instance.General.GotoFirstResult);

		public ModelValue<ConfigPreviewType> PreviewType { get; } = new ModelValue<ConfigPreviewType>(ConfigManager.Instance.General.PreviewType);


        /// <summary>
        /// Null until UpdateInternal first runs. When the constructor runs off the dispatcher
        /// thread, that run is queued, so the task can still be null after construction.
        /// </summary>
        public Task PluginLoadingTask
        {
            get;
			private set;
        }

		public LocalConfigItem(ConfigModel model)
			: base(model, "LocalConfig", tr._("Lokale Einstellungen"))
		{
			IconName = "settings_16x16.png";

			// Plugin item lists go into m_pluginConfigItems, the merged collection sits on top of
			// it, and the proxy shows each merged item as a ServerPluginConfigItem node.
			// m_ChildItems is assigned here, before Update, because UpdateInternal reads
			// ChildItems.
			m_pluginConfigItems = new CompositeCollection<IConfigItem>();
			m_mergedConfigItems = new MergedConfigItemCollection(m_pluginConfigItems);
			m_proxyCollection = new ProxyCollection<IDynTreeItem, IConfigItem>(m_mergedConfigItems, (cItem) => new ServerPluginConfigItem(this, Id, cItem));
			m_ChildItems = new CompositeCollection<IDynTreeItem>();

            Update();

            InitEditControlModel();
        }

        /// <summary>
        /// With a HelperService whose dispatcher denies access, the work is queued with BeginInvoke
        /// and the method returns before it runs. With no HelperService, the null comparison is not
        /// false, so the work runs inline.
        /// </summary>
        internal void Update()
		{
			if (HelperService?.ThreadDispatcher.CheckAccess() == false)
			{
				HelperService.ThreadDispatcher.BeginInvoke(new Action(() => SafeUpdateInternal()));
				return;
			}
			SafeUpdateInternal();
		}

		/// <summary>
		/// Exceptions are logged and swallowed, so neither the constructor nor a queued dispatcher
		/// call sees them.
		/// </summary>
		private void SafeUpdateInternal()
		{
			try
			{
				UpdateInternal();
			}
			catch (Exception e)
			{
				Logging.WriteException(e);
			}
		}

		private void UpdateInternal()
		{
			// Children are added only while ChildItems is empty, so a later Update neither
			// duplicates the fixed nodes nor starts a second plugin load.
			if (ChildItems.Count == 0)
			{
				m_ChildItems.AddCollection(new ObservableCollection<IDynTreeItem>() { new LocalConfigFiletypesItem(this) });
				m_ChildItems.AddCollection(new ObservableCollection<IDynTreeItem>() { new LocalConfigPhoneItem(this) });
				// The DATEV node depends on an application setting, and the DMS+Mail node is added
				// only when the Office plugin is found.
				if (Properties.Settings.Default.DatevConnectAvailable)
				{
					m_ChildItems.AddCollection(new ObservableCollection<IDynTreeItem>() { new DatevConfigItem(this) });
				}

				if (DMSOutlookSettingsIsAvailable())
				{
					m_ChildItems.AddCollection(new ObservableCollection<IDynTreeItem>() { new LocalDMSOutlookSettings(this) });
				}

				// The plugin proxy is added after all fixed nodes, and plugin loading starts only
				// once the proxy is in place.
				m_ChildItems.AddCollection(m_proxyCollection);

				PluginLoadingTask = UpdatePlugInItems();
			}
		}

		private async Task UpdatePlugInItems()
		{
			// Plugins are awaited one after another, and a plugin whose item list is null adds
			// nothing.
			foreach (var itemImport in PluginManager.Instance.ConnectionPlugins)
			{
				var itemsNext = await itemImport.Value.ConfigItems;
				ObservableCollection<IConfigItem> local = itemsNext;
				if (local != null)
				{
					// True on the dispatcher thread or when no HelperService exists, and then the
					// list is added inline. Otherwise the add is dispatched and awaited before the
					// next plugin is read.
					if (!(HelperService?.ThreadDispatcher.CheckAccess() == false))
					{
						AddRootList(local);
					}
					else
					{
						await HelperService.ThreadDispatcher.BeginInvoke(new Action(() => AddRootList(local)));
					}
				}
			}
		}

		private void AddRootList(ObservableCollection<IConfigItem> configItems)
		{
			m_pluginConfigItems.AddCollection(configItems);
		}

		/// <summary>
		/// Disposable children are disposed from an array snapshot. The collections are then
		/// cleared and the proxy disposed, all before the base class disposes.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				foreach (IDisposable item in m_ChildItems.OfType<IDisposable>().ToArray())
				{
					item.Dispose();
				}

				m_ChildItems.Clear();

				m_proxyCollection.Dispose();
				m_pluginConfigItems.Clear();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The server name and version are discarded; only whether the plugin was found matters.
		/// </summary>
		private bool DMSOutlookSettingsIsAvailable()
		{
			return OfficePlugin.FindPlugin(out string serverName, out CKVersion serverVersion);
		}

		private CompositeCollection<IDynTreeItem> m_ChildItems;
		private CompositeCollection<IConfigItem> m_pluginConfigItems;
		private MergedConfigItemCollection m_mergedConfigItems;
		private ProxyCollection<IDynTreeItem, IConfigItem> m_proxyCollection;

		public override ObservableCollection<IDynTreeItem> ChildItems => m_ChildItems;

		public override int SortIndex => 10;


        #region EditControlModelValues

        private void InitEditControlModel()
        {
            // The commands exist only after this runs, which the constructor ensures.
            ResetViewDataCommand = new DelegateCommand(PerformResetViewData);
            ResetMessagesCommand = new DelegateCommand(PerformResetMessages);
            UpdateSystemLinksCommand = new DelegateCommand(PerformUpdateReg);

            InitModelValues();
            LanguageConfigurationIsAvailable = true;
        }

        /// <summary>
        /// Each read creates a new view bound to this item.
        /// </summary>
        public override System.Windows.FrameworkElement EditControl => new LocalGeneralConfig() { DataContext = this };

		public bool IsPushableConfig => false;

		public TimeSpan[] TimeSpans => GeneralConfigGroup.NotificatonTimeSpans;

		public IEnumerable<ConfigPreviewType> PreviewTypes => EnumLoader.PreviewTypes;

		public IEnumerable<String> ClientLanguages => GeneralConfigGroup.AllClientLanguages;

		public IEnumerable<String> ApplicationLanguages => GeneralConfigGroup.AllApplicationLanguages;

		public DelegateCommand ResetViewDataCommand { get; private set; }

		public DelegateCommand ResetMessagesCommand { get; private set; }

		public DelegateCommand UpdateSystemLinksCommand { get; private set; }

		public bool LanguageConfigurationIsAvailable { get; private set; }
		#endregion EditControlModelValues

		/// <summary>
		/// Clears the ignored warnings and resets the registry check before confirming to the user.
		/// </summary>
		private void PerformResetMessages()
		{
			Helper.ResetWarningsToIgnore();
			Helper.ResetRegCheck();
			ShowMessage(tr._("Ignorierte Warnungen wurden zurückgesetzt."));
		}

		/// <summary>
		/// A failure in either reset is logged and shown with its message, and the confirmation is
		/// skipped.
		/// </summary>
		private void PerformResetViewData()
		{
			try
			{
				TorroNix.Models.FileDialogModel.ResetView();
				Singleton<PluginBridge>.Instance.InvokeResetConfig();
				ShowMessage(tr._("Die Ansicht wurde zurückgesetzt."));
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
				ShowError(tr._("Beim Zurücksetzen der Ansicht trat der folgende Fehler auf:\n\nFehler: {0}", ex.Message));
			}
		}

		/// <summary>
		/// Re-enables the registry check, persists the settings, then reruns registry setup with a
		/// parent window built from the model's HelperService.
		/// </summary>
		private void PerformUpdateReg()
		{
			Properties.Settings.Default.DisableRegCheck = false;
			Properties.Settings.Default.Save();
			Program.SetupRegistryEntries(new ExtParentWindow(Model.HelperService), false);
		}
	}
}
