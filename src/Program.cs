using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MelveVo;
using TorroNix.HomeView;
using TorroNix.HomeView.Models;
using TorroNix.IPC;
using TorroNix.Properties;
using MelnoTec.Common;
using MelnoTec.Common.GUI;
using MelnoTec.Common.WPF;
using MelnoTec.DMS;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.SME;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.Grid.TreeList;
using Microsoft.Win32;
using NGettext;
using Application = System.Windows.Forms.Application;

namespace TorroNix
{
	public static class Program
	{
		public static List<string> TempFiles = new List<string>();
		public static HashSet<string> TempPaths = new HashSet<string>();
		public const string cID_HIDE_MAINWINDOW = "link";
		public const string cID_CONTAINER = "file";

		static Program()
		{
			BaseCompatibilityPreferences.ReuseDispatcherSynchronizationContextInstance = true;
		}

		[STAThread]
		static void Main()
		{
			ConfigurationManager.AppSettings.Set("OpenMcdfReadOnly", "false");
			TreeListDataController.DisableThreadingProblemsDetection = true;
			DevExpress.Data.CurrencyDataController.DisableThreadingProblemsDetection = true;
			CompatibilitySettings.RenderPDFPageContentWithDirectX = true;

			ApplicationThemeHelper.ApplicationThemeName = MelnoTec.Common.WPF.ThemeManager.CommonThemeName;
			ApplicationThemeHelper.UpdateApplicationThemeName();
			PrepareDevexpressMVVMWorkaround();
			CheckWin11Roundings();

#if !DEBUG
			try
			{
				if (!FrameworkCheck.RunningFullTrust)
				{
					System.Windows.Forms.MessageBox.Show(tr._("Can't load DMS Manager: set 'loadFromRemoteSources' to 'true' in the 'security' section of the .NET configuration."));
					return;
				}

				if (!FrameworkCheck.HasFrameworkVersion(FrameworkVersion.v4_8))
				{
					System.Windows.Forms.MessageBox.Show(tr._("Can't load DMS Manager: .NET 4.8 or higher is needed!"));
					return;
				}
			}
			catch (Exception E)
			{
				System.Windows.Forms.MessageBox.Show(E.Message);
				return;
			}
#endif

			try
			{
				Helper.InitLog();
				Helper.CheckAndMoveConfigAndLog();
				Helper.InitEvents();
				Helper.HasWebView();

				OfficeAddinConfigMigration.DoMigration();

				Logging.WriteInfo("Starting {0} {1}", Application.ProductName, Application.ProductVersion);
				Logging.WriteInfo(Environment.OSVersion.ToString());
				Logging.WriteInfo("Using .NET " + Environment.Version.ToString());

				if (string.IsNullOrEmpty(TorroNix.Properties.Settings.Default.MachineId))
				{
					TorroNix.Properties.Settings.Default.MachineId = Guid.NewGuid().ToString();
					TorroNix.Properties.Settings.Default.Save();
				}

				if (TorroNix.Properties.Settings.Default.IgnoredServerIds == null)
				{
					TorroNix.Properties.Settings.Default.IgnoredServerIds = new System.Collections.Specialized.StringCollection();
					TorroNix.Properties.Settings.Default.Save();
				}

				try
				{
					string SetDllDirectoryToLoad = AppDomain.CurrentDomain.BaseDirectory;
					if (!string.IsNullOrWhiteSpace(SetDllDirectoryToLoad))
					{
						SetDllDirectoryToLoad = UtilityFunctions.PathCombine(SetDllDirectoryToLoad, Environment.Is64BitProcess ? "64bit" : "32bit");

						if (Directory.Exists(SetDllDirectoryToLoad))
						{
							Win32.SetDllDirectory(SetDllDirectoryToLoad);
						}
					}
				}
				catch (Exception ex)
				{
					Logging.WriteException(ex);
				}

				if (Helper.SoftwareRendering || Singleton<ConfigManager, ConfigManager>.Instance.General.SoftwareRendering.Value)
				{
					RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
				}

				LogArguments();

				if (CommandLineHelper.AnyDefined("setup", "unsetup"))
				{
					bool doUnsetup = CommandLineHelper.IsDefined("unsetup");
					if (doUnsetup)
						RemoveRegistration();
					else
						SetupRegistryEntries(null, false);

					Logging.WriteInfo(doUnsetup ? "Application Unregistered" : "Application Registered");
					return;
				}
				if (CommandLineHelper.HasValue("verify"))
				{
					try
					{
#pragma warning disable CS0612 // Type or member is obsolete
						if (PACConnection.VerifyJournal(CommandLineHelper.GetValue("verify")))
#pragma warning restore CS0612 // Type or member is obsolete
						{
							Message.Info(null, tr._("The file has been sucessfully verified"));
						}
						else
						{
							Message.Info(null, tr._("The file has NOT been verified"));
						}

					}
					catch (Exception ex)
					{
						Message.ErrorBox(null, tr._("Error occured at verification: {0}", ex.Unwrap().Message));
					}
					Logging.WriteInfo("Success");
					return;
				}
				if (CommandLineHelper.HasValue("hash"))
				{
					try
					{
						if (ExportReport.VerifyHash(CommandLineHelper.GetValue("hash")))
						{
							Message.Info(null, tr._("The file has been sucessfully verified"));
						}
						else
						{
							Message.Info(null, tr._("The file has NOT been verified"));
						}

					}
					catch (Exception ex)
					{
						Message.ErrorBox(null, tr._("Error occured at verification: {0}", ex.Unwrap().Message));
					}
					Logging.WriteInfo("Success");
					return;
				}

				if (CommandLineHelper.AnyDefined("pma", "notify", "background"))
				{
					RunPMAApp();
					return;
				}

				if (CommandLineHelper.IsDefined("sme"))
				{
					RunSMEApp();
				}
				else
				{
					RunDMSApp();
				}
			}
			finally
			{
				ProgramRunning = true;

				PhoneManager.DisposeInstance();
			}
		}

		[MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static void PrepareDevexpressMVVMWorkaround()
		{
			object lockObject = ((System.Collections.ICollection)new Style().Resources).SyncRoot;
			typeof(DevExpress.Xpf.Core.ThemeManager).GetField("lockObject", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, lockObject);
		}

		static void CheckWin11Roundings()
		{
			if (OSVersionHelper.IsWindows11OrGreater())
			{
				ThemedWindow.RoundCorners = true;
			}
		}

		static void LogArguments()
		{
			CommandLineHelper.WriteRawArgsToLog();
			CommandLineHelper.WriteDefinedArgsToLogDebug();
			CommandLineHelper.WriteFoundWrappedArgsToLogDebug();
		}

		static void RunDMSApp()
		{
			Singleton<WindowManager, WindowManager>.Instance.Start();

			IpcServerChannel IpcMainServer = null;
			Mutex IpcMainMutex = null;
			Mutex IpcMutex = null;
			ServiceHost Host = null;

			int Ret = 0;

			Mutex BlockingMutex = new Mutex(false, "DMSBlockingMutex");
			if (!BlockingMutex.WaitOne(5000))
			{
				Message.Error(null, 86, null, null, tr._("Application has blocked startup processes for more than 5 seconds"));
				Logging.WriteInfo("Abort due lock");
				return;
			}

			try
			{
				Ret = SendLink();

				if (Ret == 1)
				{
					Logging.WriteInfo("Success");
					return;

				}

				String RemoteUriName = "DMSMasterService" + Process.GetCurrentProcess().Id.ToString();
				IpcMainServer = CreateIpcServerChannel(RemoteUriName);

				ChannelServices.RegisterChannel(IpcMainServer, true);
				RemotingConfiguration.RegisterWellKnownServiceType(typeof(IPC.LegacyIPCDispatch), "PACCONN", WellKnownObjectMode.Singleton);

				//Diese Instanz ist Master-Instanz bzw eine neue Session zum Ein-klinken vorbereiten
				IpcMainMutex = new Mutex(true, RemoteUriName);

				string URL = "net.pipe://localhost/networking/" + RemoteUriName + "/service";

				Host = new ServiceHost(typeof(TorroNix.IPC.IPCInterface));
				NetNamedPipeBinding Bind = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
				IPCGlobals.SetupBindingLimits(Bind);
				Host.AddServiceEndpoint(typeof(TorroNix.IPC.IIPCMainService), Bind, URL + "/DMS");
				Host.Open();
			}
			catch (AbandonedMutexException)
			{
			}
			catch (Exception ex)
			{
				Message.Error(null, 56, ex, null, tr._("IPC-Connect failed: {0}", ex.Unwrap().Message));
				Logging.WriteInfo("Abort due error");
				return;
			}
			finally
			{
				BlockingMutex.ReleaseMutex();
			}

			//Diese Instanz ist eine neue Session - fragen ob die neue angelegt werden soll
			if (Ret == 2)
			{
				if (CommandLineHelper.IsDefined("link") || CommandLineHelper.HasWrappedValue("link"))
				{
					if (Message.Question((IParentWindow)null, tr._("Another application session is already open - shall the Link be opened in the other session (Yes) or in a new one (No)?")) != MessageBoxResult.Yes)
					{
						Logging.WriteInfo("Start of new session declined");
						return;
					}
				}
				else if (Message.Question((IParentWindow)null, tr._("Another application session is already open - shall the new one be started (Yes) or should it be aborted (No)?")) != MessageBoxResult.Yes)
				{
					Logging.WriteInfo("Start of new session declined");
					return;
				}
			}

			if (!string.IsNullOrEmpty(Helper.GlobalCheckoutPath))
			{
				try
				{
					if (!Directory.Exists(Helper.GlobalCheckoutPath))
					{
						Directory.CreateDirectory(Helper.GlobalCheckoutPath);
					}

					CheckoutManager.CheckoutPath = Helper.GlobalCheckoutPath;
					if (!CheckoutManager.CheckoutPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
					{
						CheckoutManager.CheckoutPath = CheckoutManager.CheckoutPath + Path.DirectorySeparatorChar;
					}
				}
				catch
				{
					Message.ErrorBox(null, tr._("The path {0} specified by the ini-file entry ``CheckoutPath`` does not exist", Helper.GlobalCheckoutPath));
					Logging.WriteInfo("Abort due invalid checkout path");
					return;
				}
			}

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.ThrowException);

			AppDomain.CurrentDomain.UnhandledException += ExceptionHandler;

			RuntimeHelpers.RunClassConstructor(typeof(TableView).TypeHandle);
			CommandManager.RegisterClassInputBinding(typeof(TableView), new InputBinding(ApplicationCommands.NotACommand, new KeyGesture(Key.F5)));

			RuntimeHelpers.RunClassConstructor(typeof(TreeListView).TypeHandle);
			CommandManager.RegisterClassInputBinding(typeof(TreeListView), new InputBinding(ApplicationCommands.NotACommand, new KeyGesture(Key.F5)));

			if (System.Windows.Application.Current == null)
			{
				new App();
				System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
			}

			try
			{
				InitMagicStaticStuff();

				SplashScreen.Hide();
			}
			catch (Exception ex)
			{
				SplashScreen.Hide();

				Logging.WriteException(ex);

				Message.Error(Singleton<WindowManager, WindowManager>.Instance.GetAppWindow(), 72, ex, null, tr._("Error occured at startup. Error message: {0}", ex.Unwrap().Message));
			}

			Logging.WriteInfo("End");

			GC.KeepAlive(IpcMutex);
			GC.KeepAlive(IpcMainMutex);
			GC.KeepAlive(IpcMainServer);
			GC.KeepAlive(Host);
		}

		public static bool DocumentationLoaded
		{
			get;
			private set;
		}

		public static bool FirstStepsLoaded
		{
			get;
			private set;
		}

		static void InitMagicStaticStuff()
		{
			try
			{
				typeof(LightweightCellEditor).GetMethod("RegisterIcon", BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, new object[] { });
			}
			catch
			{
			}

			try
			{
				typeof(DevExpress.Xpf.Core.ConditionalFormatting.Native.ConditionalFormattingHelper<global::DevExpress.Xpf.Grid.LightweightCellEditor>).GetMethod("Init", BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, new object[] { null });
			}
			catch
			{
			}

			try
			{
				typeof(DevExpress.Xpf.Core.ConditionalFormatting.Native.ConditionalFormattingHelper<global::DevExpress.Xpf.Grid.RowControl>).GetMethod("Init", BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, new object[] { System.Windows.Controls.Control.BackgroundProperty });
			}
			catch
			{
			}

			try
			{
				typeof(DevExpress.Xpf.Core.ConditionalFormatting.Native.ConditionalFormattingHelper<global::DevExpress.Xpf.PivotGrid.DataAreaElement>).GetMethod("Init", BindingFlags.Static | BindingFlags.NonPublic)?.Invoke(null, new object[] { null });
			}
			catch
			{
			}
			Singleton<TranslationManager, TranslationManager>.Instance.Initialize();
			ConnectionManager.InitConnections();

			SplashScreen.Show();

			Task.Run(() =>
			{
				foreach (var p in Singleton<PluginManager, PluginManager>.Instance.ConnectionPlugins)
				{
					p.Value?.ToString();
				}
			});

			Task.Run(() =>
			{
				try
				{
					Singleton<PluginManager, PluginManager>.Instance.ToString();

					AssemblyName[] referencedAssemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();
					foreach (AssemblyName assemblyName in referencedAssemblies)
					{
						if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => AssemblyName.ReferenceMatchesDefinition(assemblyName, a.GetName())))
						{
							Assembly assembly = AppDomain.CurrentDomain.Load(assemblyName);
							if (assembly != null)
							{
								foreach (Type f in assembly.GetTypes())
								{
									f.ToString();
								}
							}
						}
					}

					foreach (var p in Singleton<PluginManager, PluginManager>.Instance.ConnectionPlugins)
					{
						referencedAssemblies = p.Value?.GetType().Assembly.GetReferencedAssemblies();
						foreach (AssemblyName assemblyName in referencedAssemblies)
						{
							if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => AssemblyName.ReferenceMatchesDefinition(assemblyName, a.GetName())))
							{
								Assembly assembly = AppDomain.CurrentDomain.Load(assemblyName);
								if (assembly != null)
								{
									foreach (Type f in assembly.GetTypes())
									{
										f.ToString();
									}
								}
							}
						}
					}
				}
				catch (Exception)
				{
				}
			});

			Singleton<ConfigManager, ConfigManager>.Instance.Initialize();

			AdditionalIcons.RegisterIcons();

			CheckoutManager.Initialize();

			BackgroundImageManager.Initialize();

			List<SystemConnection> systemConnections = new List<SystemConnection>();

			if (CommandLineHelper.StartUri() != null)
			{
				if (!Uri.IsWellFormedUriString(CommandLineHelper.StartUri(), UriKind.Absolute))
				{
					Message.Error(SplashScreen.Window, 103, null, null, tr._("The given url is invalid."));
					return;
				}

				string context;
				var connection = ConnectionManager.ConnectionForUri(new Uri(CommandLineHelper.StartUri()), out context);
				if (connection == null)
				{
					Message.Error(SplashScreen.Window, 104, null, null, tr._("The dms could not be found for the given url."));
					return;
				}

				SplashScreen.Status.Status(-1, tr._("Connecting {0}...", connection.Name));
				if (!connection.Connect(SplashScreen.Window))
				{
					return;
				}

				systemConnections.Add(connection);
			}
			else
			{
				foreach (SystemConnection connection in ConnectionManager.GetServers().ToArray().Where(a => a.AutoConnect).Union(ConnectionManager.GetCloudConnections().ToArray().Where(a => a.AutoConnect)))
				{
					if (!connection.Connected)
					{
						SplashScreen.Status.Status(-1, tr._("Connecting {0}...", connection.Name));
						if (connection.Connect(SplashScreen.Window, false, true))
						{
							systemConnections.Add(connection);
						}
					}
				}
			}

			var settingsConnection = systemConnections.Where(a => ConnectionManager.IsGlobalSettingsConnection(a)).FirstOrDefault()?.ContentConnection as ServerConnection;
			if (settingsConnection != null)
			{
				Singleton<TranslationManager, TranslationManager>.Instance.RefreshLanguage(settingsConnection.ClientConfiguration);
			}
			else
			{
				Singleton<TranslationManager, TranslationManager>.Instance.DisableLanguageChange();
			}

			HomeViewModel model = new HomeViewModel();

			if (systemConnections.Count > 0)
			{
				SplashScreen.Status.Status(-1, tr._("Waiting for plugins to load..."));

				Task[] pluginLoadingTasks = systemConnections.Select(a => a.PluginLoadingTask).ToArray();
				Task.WaitAll(pluginLoadingTasks);

				model.SelectedConnection?.Connection.PluginLoadingTask.Wait();

				SplashScreen.Status.Status(-1, tr._("Waiting for data to load..."));

				Task.WaitAll(model.Servers.Where(a => a.Connection.Connected).Select(a => a.LoadingTask).ToArray());
			}

			model.EnsureSelection(true);

			SplashScreen.Status.Status(-1, tr._("Extracting documentation files..."));
			ExtractDocumentation();
			try
			{
				if (File.Exists(Path.GetDirectoryName(Application.ExecutablePath) + "\\DMS-Manager-Doku.chm"))
				{
					DocumentationLoaded = true;
				}
			}
			catch (Exception)
			{
			}

			SplashScreen.Status.Status(-1, tr._("Initializing Main Window..."));

			Singleton<WindowManager, WindowManager>.Instance.RunHomeView(systemConnections, model, () => new HomeViewModel());
		}

		public static void StartNotificationCenter()
		{
			lock (_NotifyMutex)
			{
				if (!IsRunning(_NotificationProcess))
				{
					//Prüft ob DMSManager2 mit NotifyService als Hintergrund läuft
					//wenn nicht wird DMSManager2 mit NotifyService gestartet
					bool ownedNotification;
					using (new Mutex(true, "DMSServerMutex", out ownedNotification))
					{
					}
					if (ownedNotification)
					{
						_NotificationProcess = OpenDMSInstance("--notify");
					}
				}
			}
		}

		static bool IsRunning(Process process)
		{
			if (process == null)
			{
				return false;
			}

			try
			{
				Process.GetProcessById(process.Id);
			}
			catch (ArgumentException)
			{
				return false;
			}
			catch (InvalidOperationException)
			{
				return false;
			}

			return true;
		}

		static void RunPMAApp()
		{
			Logging.WriteInfo("Start PMA");

			bool PMAFirstInstance;

			//ermittelt ob dies die erste Instanz ist. PMA kann nur einmal gleichzeitig laufen
			//der anschliessende Controlfile könnte ansonsten zusammuschreiben  werden

			bool OnlyForPAC = CommandLineHelper.IsDefined("pma.pac");
			Logging.WriteInfo("OnlyForPAC: {0}", !OnlyForPAC);

			using (Mutex pmaFirstmutex = new Mutex(true, "DMSServerMutex", out PMAFirstInstance))
			{
				if (!PMAFirstInstance)
				{
					Logging.WriteError("Application is already running!");
					Message.ErrorBox(null, tr._("Application is already running!"));
					return;
				}

				try
				{
					String RemoteUriName = "DMSMasterService" + Process.GetCurrentProcess().SessionId.ToString();

					ChannelServices.RegisterChannel(CreateIpcServerChannel(RemoteUriName), true);
					new Mutex(true, RemoteUriName);

					string URL = "net.pipe://localhost/networking/" + RemoteUriName + "/service";

					var Host = new ServiceHost(typeof(TorroNix.IPC.IPCNotificationInterface));
					NetNamedPipeBinding Bind = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
					IPCGlobals.SetupBindingLimits(Bind);

					Host.AddServiceEndpoint(typeof(TorroNix.IPC.IIPCNotificationService), Bind, URL + "/DMS");
					Host.Open();
				}
				catch (AbandonedMutexException)
				{
				}
				catch (Exception ex)
				{
					Message.Error(null, 56, ex, null, tr._("IPC-Connect failed: {0}", ex.Unwrap().Message));
					Logging.WriteInfo("Abort due error");
					return;
				}

				if (System.Windows.Application.Current == null)
				{
					new App();
					System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
				}

				PhoneManager.CreateInstance(true);

				//Lazy notification processor im Hintergrund startet
				Singleton<PhoneNotifications, PhoneNotifications>.Instance.ToString();

				NotificationTrayItem PMATrayApp = new NotificationTrayItem(OnlyForPAC);

				try
				{
					System.Windows.Forms.Screen.AllScreens.Any();
					Application.Run(PMATrayApp);
				}
				catch (Exception ex)
				{
					Logging.WriteException(ex);
					PMATrayApp?.Exit();

					Message.Error(null, 72, ex, null, tr._("Error occured at startup. Error message: {0}", ex.Unwrap().Message));
				}
				Logging.WriteInfo("End");
			}
		}

		internal static void CleanUpTempFiles()
		{
			CleanUp(TempFiles);

			CleanUp(CheckoutManager.TempFiles);

			foreach (string Path in TempPaths)
			{
				try
				{
					CleanUp(Directory.GetFiles(Path));
					Directory.Delete(Path, false);
				}
				catch
				{

				}
			}
		}

		private static void CleanUp(IEnumerable<string> tempFiles)
		{
			if (tempFiles != null)
			{
				foreach (string tmp in tempFiles)
				{
					try
					{
						System.IO.FileAttributes attributes = File.GetAttributes(tmp);
						attributes &= ~System.IO.FileAttributes.ReadOnly;   // remove readonly attribute
						File.SetAttributes(tmp, attributes);
					}
					catch
					{
					}

					string logPrefix = !string.IsNullOrWhiteSpace(tmp) ? "Temp-File '" + tmp + "': " : "Temp-File Name is empty or whitespace!";
					try
					{
						File.Delete(tmp);
					}
					catch (UnauthorizedAccessException ex)
					{
						Logging.WriteError(logPrefix + "Not enough permissions to delete file.", ex);
					}
					catch (NotSupportedException ex)
					{
						Logging.WriteError(logPrefix + "File Name is invalid.", ex);
					}
					catch (PathTooLongException ex)
					{
						Logging.WriteError(logPrefix + "Path + File Name exceeds supported length.", ex);
					}
					catch (ArgumentException ex)
					{
						Logging.WriteError(logPrefix + "Path + File Name are invalid.", ex);
					}
					catch (DirectoryNotFoundException ex)
					{
						Logging.WriteError(logPrefix + "Path does not exist.", ex);
					}
					catch (FileNotFoundException ex)
					{
						Logging.WriteError(logPrefix + "File does not exists.", ex);
					}
					catch (IOException ex)
					{
						Logging.WriteError(logPrefix + "Delete failed because file is open or location is locked (e.g. readonly).", ex);
					}
					catch (Exception ex)
					{
						Logging.WriteError(logPrefix + "Unhandled exception while removing file.", ex);
					}
				}
			}
		}

		static void RunSMEApp()
		{

			Logging.WriteInfo("Start SME");

			IpcServerChannel IpcMainServer = null;
			Mutex IpcMainMutex = null;
			ServiceHost Host = null;
			Mutex UniqueHostMutex = null;

			try
			{
				String RemoteUriName = "DMSMasterService" + Process.GetCurrentProcess().Id.ToString();
				IpcMainServer = CreateIpcServerChannel(RemoteUriName);

				ChannelServices.RegisterChannel(IpcMainServer, true);

				//Diese Instanz ist Master-Instanz bzw eine neue Session zum Ein-klinken vorbereiten
				IpcMainMutex = new Mutex(true, RemoteUriName);

				string URL = "net.pipe://localhost/networking/" + RemoteUriName + "/service";

				Host = new ServiceHost(typeof(IPCAppAccess));
				NetNamedPipeBinding Bind = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
				IPCGlobals.SetupBindingLimits(Bind);
				Host.AddServiceEndpoint(typeof(IIPCAppAccess), Bind, URL + "/SME");
				Host.Open();
			}
			catch (AbandonedMutexException)
			{
			}
			catch (Exception ex)
			{
				Message.Error(null, 56, ex, null, tr._("IPC-Connect failed: {0}", ex.Unwrap().Message));
				Logging.WriteInfo("Abort due error");
				return;
			}

			try
			{
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);

				App Instance = new App();
				Instance.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

				IPCAppAccess.Initialize();

				Instance.Run();
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
			}

			Logging.WriteInfo("End");

			GC.KeepAlive(IpcMainMutex);
			GC.KeepAlive(UniqueHostMutex);
			GC.KeepAlive(IpcMainServer);
			GC.KeepAlive(Host);
		}

		private static IpcServerChannel CreateIpcServerChannel(string portName)
		{
			System.Collections.Hashtable properties = new System.Collections.Hashtable();
			properties["name"] = "DMSBlockingMutex";
			properties["portName"] = portName;
			using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
			{
				properties["authorizedGroup"] = identity.Name;
			}
			return new IpcServerChannel(properties, null);
		}

		static void ExceptionHandler(object sender, UnhandledExceptionEventArgs e)
		{
			if (e.ExceptionObject is Exception ex)
			{
				Logging.WriteException(ex);

				if (ProgramRunning)
				{
					//DevExpres Grid crashed (DataControl)
					if (ex is InvalidOperationException || ex is Win32Exception || ex is TaskCanceledException)
					{
						return;
					}
				}

				Message.Error(Singleton<WindowManager, WindowManager>.Instance.GetAppWindow(), 77, ex, null, tr._("Error occured at startup. Error message: {0}", ex.Unwrap().Message));
			}
			else
			{
				Message.Error(Singleton<WindowManager, WindowManager>.Instance.GetAppWindow(), 78, null, null, tr._("Error occured at startup. Error message: {0}", e.ExceptionObject));
			}
		}

		static bool ProgramRunning;
		static bool? _InstalledWithSetup;

		static Process _NotificationProcess;
		static object _NotifyMutex = new object();

		static int SendLink()
		{
			try
			{
				if (!CommandLineHelper.IsDefined("link") && !CommandLineHelper.HasWrappedValue("link") && !CommandLineHelper.IsDefined("file"))
				{
					return 0;
				}

				Process OtherSession = FindOtherSession();
				if (OtherSession != null)
				{
					string PipeName = "DMSMasterService" + OtherSession.Id.ToString();

					try
					{
						string URL = "net.pipe://localhost/networking/" + PipeName + "/service/DMS";
						NetNamedPipeBinding Bind = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
						IPCGlobals.SetupBindingLimits(Bind);

						TorroNix.IPC.IIPCMainService Pipe = System.ServiceModel.ChannelFactory<TorroNix.IPC.IIPCMainService>.CreateChannel(Bind, new EndpointAddress(URL));
						TorroNix.IPC.InitializeResult response = Pipe.Initialize(new TorroNix.IPC.InitializeRequest() { MinAPIVersion = 2, MaxAPIVersion = 2 });
						if (response.Type == RequestResultType.Ok)
						{
							if (CommandLineHelper.IsDefined("link"))
							{
								Pipe.GotoLink(new TorroNix.IPC.GotoLinkRequest
								{
									Uri = CommandLineHelper.GetValue("link"),
									Action = TorroNix.IPC.OpenType.Default
								});
							}
							else if (CommandLineHelper.IsDefined("file"))
							{
								Pipe.GotoLink(new TorroNix.IPC.GotoLinkRequest
								{
									Uri = Path.GetFullPath(CommandLineHelper.GetValue("file")),
									Action = TorroNix.IPC.OpenType.Default
								});
							}
							else
							{
								Pipe.GotoLink(new TorroNix.IPC.GotoLinkRequest
								{
									Uri = CommandLineHelper.GetWrappedValue("link"),
									Action = TorroNix.IPC.OpenType.Default
								});
							}

							return 1;
						}
					}
					catch (EndpointNotFoundException)
					{
					}
					catch (Exception ex)
					{
						Logging.WriteException(ex);
					}

					ChannelServices.RegisterChannel(new IpcClientChannel(), true);

					String remoteURI = String.Format("ipc://{0}/PACCONN", PipeName);
					MelveVo.IIPCInterface Dispatch = (MelveVo.IIPCInterface)Activator.GetObject(typeof(MelveVo.IIPCInterface), remoteURI);

					if (CommandLineHelper.IsDefined("link"))
					{
						Dispatch.Link(CommandLineHelper.GetValue("link"));
					}
					else if (CommandLineHelper.IsDefined("file"))
					{
						Dispatch.Link(Path.GetFullPath(CommandLineHelper.GetValue("file")));
					}
					else
					{
						Dispatch.Link(CommandLineHelper.GetWrappedValue("link"));
					}

					return 1;
				}

				return 0;
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
				return 2;
			}
		}
		public static bool NeedsUpdateRegistry()
		{
			try
			{
				RegistryKey LocalMachineKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64);

				string UniversalPath = GetUniversalName(Application.ExecutablePath);
				RegistryKey myAppKey = LocalMachineKey.OpenSubKey(@"SOFTWARE\Renlarel\MelveVo\Manager");

				if (myAppKey == null)
				{
					return true;
				}
				else
				{
					if (!myAppKey.GetValue("Executable").ToString().Equals(UniversalPath, StringComparison.InvariantCultureIgnoreCase))
					{
						return true;
					}
					if (!string.IsNullOrEmpty(myAppKey.GetValue("").ToString()))
					{
						return true;
					}
				}

				myAppKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("MelveVo.Link", false);
				if (myAppKey == null)
				{
					return true;
				}

				myAppKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("DMSPAConnect\\shell\\open\\command", false);
				if (myAppKey == null)
				{
					return true;
				}

				myAppKey.GetValue("").ToString();
				return false;
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
			}
			return true;
		}

		public static Process OpenDMSInstance(string arg)
		{
			Process myProcess = null;
			try
			{
				ProcessStartInfo myProcessStartInfo = new ProcessStartInfo();
				myProcessStartInfo.FileName = GetUniversalName(Application.ExecutablePath);
				myProcessStartInfo.UseShellExecute = true;

				myProcessStartInfo.Arguments = arg;

				myProcess = new Process();
				myProcess.StartInfo = myProcessStartInfo;
				if (!myProcess.Start())
				{
					Message.Error(null, 57, null, null, tr._("Unable to start DMSManager2"));
					return null;
				}
			}
			catch (Exception ex)
			{
				Message.Error(null, 58, ex, null, tr._("Unable to start DMSManager2: {0}", ex.Unwrap().Message));
			}
			return myProcess;
		}
		internal static void SetupRegistryEntries(IParentWindow pwin, bool runas)
		{
			WindowsIdentity Identity = WindowsIdentity.GetCurrent();
			WindowsPrincipal Principle = new WindowsPrincipal(Identity);

			if (runas == false && Principle.IsInRole(WindowsBuiltInRole.Administrator) == false)
			{
				//RunAS
				try
				{
					RemoveAllOldLinks();
				}
				catch (Exception)
				{
				}


				try
				{
					ProcessStartInfo myProcessStartInfo = new ProcessStartInfo();
					myProcessStartInfo.Verb = "runas";
					myProcessStartInfo.FileName = GetUniversalName(Application.ExecutablePath);
					myProcessStartInfo.UseShellExecute = true;
					var Arg = "setup";
					myProcessStartInfo.Arguments = Arg;

					Process myProcess = new Process();
					myProcess.StartInfo = myProcessStartInfo;
					if (!myProcess.Start())
					{
						Message.Error(pwin, 57, null, null, tr._("Unable to start DMSManager2 with RunAsAdmin-Rights"));
						return;
					}

					myProcess.WaitForExit();
				}
				catch (Exception ex)
				{
					Message.Error(pwin, 58, ex, null, tr._("Unable to start DMSManager2 with RunAsAdmin-Rights: {0}", ex.Unwrap().Message));
				}

				return;
			}

			try
			{
				LocalRegistration();
			}
			catch (Exception ex)
			{
				Message.Error(pwin, 59, ex, null, tr._("Unable to setup because: {0}", ex.Unwrap().Message));
			}
		}

		public static bool InstalledWithSetup
		{
			get
			{
				if (!_InstalledWithSetup.HasValue)
				{
					_InstalledWithSetup = CheckInstalledWithSetup();
				}

				return _InstalledWithSetup.Value;
			}
		}

		private static bool CheckInstalledWithSetup()
		{
			try
			{

				RegistryKey LocalMachineKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64);

				RegistryKey myAppKey = LocalMachineKey.OpenSubKey(@"SOFTWARE\Renlarel\MelveVo\Manager");
				if (myAppKey == null)
				{
					return false;
				}

				string registeredExecutable = myAppKey.GetValue("Executable")?.ToString();
				string installedExecutable = myAppKey.GetValue("DisplayIcon")?.ToString();
				if (string.IsNullOrEmpty(registeredExecutable) || string.IsNullOrEmpty(installedExecutable))
				{
					return false;
				}

				string currentExecutable = Path.GetFullPath(new Uri(Assembly.GetCallingAssembly().CodeBase).LocalPath);
				string installedExecutableFullPath = Path.GetFullPath(installedExecutable);
				return string.Equals(currentExecutable, installedExecutableFullPath, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception ex)
			{
				Logging.WriteException(ex);
			}

			return false;
		}

		private static void LocalRegistration()
		{
			string ExecPath = "\"" + GetUniversalName(Application.ExecutablePath) + "\"";
			RegistryKey Rkeyloc = null;

			try
			{
				RegistryKey RegCR = Microsoft.Win32.Registry.ClassesRoot;

				{
					Rkeyloc = RegCR.CreateSubKey("DMSPAConnect");
					Rkeyloc.SetValue("", "URL:DMSPAConnect");
					Rkeyloc.SetValue("URL Protocol", "");

					Rkeyloc.CreateSubKey("shell\\open\\command").SetValue("", ExecPath + " \"%1\"");
					Rkeyloc.CreateSubKey("DefaultIcon").SetValue("", ExecPath + ",0");
				}

				{
					Rkeyloc = RegCR.CreateSubKey("DMSPAConnects");
					Rkeyloc.SetValue("", "URL:DMSPAConnects");
					Rkeyloc.SetValue("URL Protocol", "");

					Rkeyloc.CreateSubKey("shell\\open\\command").SetValue("", ExecPath + " \"%1\"");
					Rkeyloc.CreateSubKey("DefaultIcon").SetValue("", ExecPath + ",0");
				}


				RegistryKey LocalMachineKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\Renlarel\MelveVo\Manager");
				LocalMachineKey.SetValue("", "MELVEVO Manager");
				LocalMachineKey.SetValue("", "");
				LocalMachineKey.SetValue("DisplayIcon", System.Diagnostics.Process.GetCurrentProcess().ProcessName);
				LocalMachineKey.SetValue("Executable", GetUniversalName(Application.ExecutablePath));

				Rkeyloc = RegCR.CreateSubKey("MelveVo.Link");

				Rkeyloc.CreateSubKey("shell\\open\\command").SetValue("", ExecPath + " --open \"%1\"");
				Rkeyloc.CreateSubKey("DefaultIcon").SetValue("", ExecPath + ",0");

				RegCR.CreateSubKey(".dmslink").SetValue("", "MelveVo.Link");


				//Start DMS Notify beim Login
				RegistryKey curUserKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);

				if (curUserKey.GetValue(NotificationTrayItem.RegName) != null)
				{
					curUserKey.SetValue(NotificationTrayItem.RegName, Application.ExecutablePath + " --notify");
				}
			}
			catch
			{
				throw;
			}
		}

		/// <summary>unsetup: removes the per-user links and the keys LocalRegistration writes.</summary>
		private static void RemoveRegistration()
		{
			try
			{
				RemoveAllOldLinks();
				foreach (string name in new[] { "DMSPAConnect", "DMSPAConnects", "MelveVo.Link", ".dmslink" })
				{
					Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree(name, false);
				}
				RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, RegistryView.Registry64).DeleteSubKeyTree(@"SOFTWARE\Renlarel\MelveVo\Manager", false);
			}
			catch (Exception ex)
			{
				Message.Error(null, 59, ex, null, tr._("Unable to setup because: {0}", ex.Unwrap().Message));
			}
		}

		private static void RemoveAllOldLinks()
		{
			RegistryKey RegCR = Microsoft.Win32.Registry.CurrentUser;
			try
			{
				if (RegCR.OpenSubKey("Software\\Classes\\DMSPAConnect") != null)
				{
					RegCR.DeleteSubKeyTree("Software\\Classes\\DMSPAConnect");
				}

				if (RegCR.OpenSubKey("Software\\Classes\\DMSPAConnects") != null)
				{
					RegCR.DeleteSubKeyTree("Software\\Classes\\DMSPAConnects");
				}

			}
			catch (Exception)
			{
				throw;
			}
		}

		public static string GetUniversalName(string originalPath)
		{
			StringBuilder RemoteName = new StringBuilder(512);
			int RemoteNameLen = RemoteName.Capacity;
			if (originalPath.Length > 2 && originalPath[1] == ':')
			{
				char c = originalPath[0];
				if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))
				{
					if (Win32.WNetGetConnection(originalPath.Substring(0, 2),
						RemoteName, ref RemoteNameLen) == 0)
					{
						DirectoryInfo dir = new DirectoryInfo(originalPath);
						string FileName = Path.GetFullPath(originalPath)
							.Substring(Path.GetPathRoot(originalPath).Length);
						return Path.Combine(RemoteName.ToString().TrimEnd(), FileName);
					}
				}
			}
			return originalPath;
		}

		public static Process FindOtherSession()
		{
			using (Process currentProcess = Process.GetCurrentProcess())
			{
				foreach (Process process in Process.GetProcessesByName(currentProcess.ProcessName))
				{
					Mutex mutex = null;
					try
					{
						mutex = Mutex.OpenExisting("DMSMasterService" + process.Id.ToString());
					}
					catch
					{
						continue; //Process without (but with same name)
					}
					mutex.Close();
					return process;
				}

				return null;
			}
		}
		public static bool ShowOtherInstance(Process otherproc)
		{
			if (Win32.IsIconic(otherproc.MainWindowHandle))
			{
				Win32.ShowWindowAsync(otherproc.MainWindowHandle, 9);
			}
			Win32.SetForegroundWindow(otherproc.MainWindowHandle);
			return true;
		}

		public static void ExtractDocumentation()
		{
			try
			{
				string pathToDoku = Path.GetDirectoryName(Application.ExecutablePath) + "\\DMS-Manager-Doku.chm";

				byte[] abyt = Helper.GetResourceFileAsByteArray("Doc.DMS-Manager-Doc_Help.DMS-Manager-Doku.chm", null);

				if (File.Exists(pathToDoku) && new FileInfo(pathToDoku).Length == abyt.Length)
				{
					return;
				}

				File.WriteAllBytes(pathToDoku, abyt);
			}
			catch (Exception ex)
			{
				Logging.WriteError("Failed to extract documentation.", ex);
			}
		}
	}
}
