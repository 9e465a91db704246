/*
 * Tracks the application's top-level windows and the order in which they open and close. There are
 * four lists: tab windows that host tabs, DMS main window models, their parent windows plus other
 * registered app parents, and a flat list of shown parent windows. When that flat list becomes
 * empty, the GUI dispatcher shuts down. Start must run first, because RunHomeView completes the
 * task it creates. RunHomeView preloads icons and preview plugins, opens the first tab window,
 * runs the startup checks, reopens saved favorites and then blocks in the WPF message loop until
 * exit. Lookups map a parent or tab id to a tab window and choose the topmost candidate by
 * z-order. dmsWindows, appParents and tabWindows are guarded by a recursive ReaderWriterLockSlim,
 * and every add or remove on windows happens under lock(windows).
 */
using TorroNix.FileView.Models;
using TorroNix.FileView.Views;
using TorroNix.HomeView.Models;
using TorroNix.HomeView.Views;
using TorroNix.IPC;
using TorroNix.Models;
using TorroNix.Notifications;
using TorroNix.Views;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.Models;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Xpf.Core;
using Microsoft.DwayneNeed.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Threading;

namespace TorroNix
{
   /// <summary>
   /// Manager für alle offenen Hauptfenster, Singleton-Klasse.
   /// </summary>
   partial class WindowManager: Singleton<WindowManager>
   {
      /// <summary>
      /// Compared in CheckStartup with both stored accepted versions. The EULA dialog appears only
      /// when both are lower, and accepting it stores this value in the settings.
      /// </summary>
      public const int CurrentEulaVersion = 207;

      #region Consts
      /// <summary>
      /// Parsed into a CKVersion in CheckStartup. The installed Office plugin is flagged as
      /// incompatible when this minimum IsHigher than the plugin's version.
      /// </summary>
      [System.Diagnostics.CodeAnalysis.SuppressMessage(
          "Style",
          "IDE1006:Benennungsstile",
          Justification = "The name is a fixed string.")]
      public const string MinOfficePluginVersion = "6.2.0.0";
      #endregion

      #region Member vars
      /// <summary>
      /// Aller offenen DMS-Hauptfenster.
      /// </summary>
      List<IParentWindowEx> windows = new List<IParentWindowEx>();
      /// <summary>
      /// Models of the DMS main windows. PushDMSMainWindow adds them and MainWindow_Closed removes
      /// them. They are read and written under rwLock.
      /// </summary>
      List<MainWindowModel> dmsWindows = new List<MainWindowModel>();
      /// <summary>
      /// Parent windows of the DMS main windows, plus windows registered through PushAppMainWindow.
      /// TabWin_Closing checks whether the closing window is the single remaining entry.
      /// </summary>
      List<IParentWindowEx> appParents = new List<IParentWindowEx>();
      /// <summary>
      /// One entry per TabWindow built by CreateTabWindow. The entry is removed in that window's
      /// Closed handler.
      /// </summary>
      List<TabWindowInfo> tabWindows = new List<TabWindowInfo>();

      // Synchronize changes to dmsWindows, appParents and tabWindows:
      ReaderWriterLockSlim rwLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

      /// <summary>
      /// Replaced by a new, uncompleted source whenever a DMS window is about to be created, here
      /// and in ConnectAndOpenFavoriteWindows. PushDMSMainWindow completes it, and
      /// GetOrStartDMSWindow waits on it so a caller does not start a second window while one is
      /// under construction.
      /// </summary>
      TaskCompletionSource<object> dmsWindowsTcs;

      /// <summary>
      /// Makes the startup work in InitialMainWindowShown run once. Later calls only wait for the
      /// window's dispatcher.
      /// </summary>
      bool alreadyInitialized;

      /// <summary>
      /// Factory for a fresh home view tab. RunHomeView sets it after preloading and clears it
      /// after the message loop ends. Callers use ?.Invoke, so while it is null a new tab window
      /// has no initial tab.
      /// </summary>
      Func<ITabModel> CreateHomeViewTab;

      /// <summary>
      /// Dispatcher of the thread that ran RunHomeView. It is used for link processing, for Close
      /// during session end and for InvokeShutdown when the last window goes away. It stays null
      /// until RunHomeView's startup lambda sets it.
      /// </summary>
      Dispatcher linkDispatcher;

      /// <summary>
      /// 0 until the first session-ending notification, then 1, set atomically so only that first
      /// notification triggers a Close.
      /// </summary>
      int sessionEnding;

      #endregion // Member vars

      /// <summary>
      /// Win32 GetFocus returns the window with keyboard focus only if it belongs to the calling
      /// thread's message queue, so the fallback in IsWindowFocussed is meaningful only on that
      /// thread.
      /// </summary>
      [DllImport("user32.dll", EntryPoint = "GetFocus")]
      private static extern IntPtr GetFocus();

      #region Startup / Shutdown
      public WindowManager()
      {
      }

      /// <summary>
      /// Created by Start and completed by RunHomeView once the first tab window exists.
      /// ApplicationActive reads it to tell whether the GUI is up.
      /// </summary>
      TaskCompletionSource<object> AppStartTcs;
      /// <summary>
      /// Managed id of the thread that called Start. ApplicationActive compares it with the current
      /// thread so the GUI thread never blocks on its own startup task.
      /// </summary>
      int GuiThreadManagedId;

      /// <summary>
      /// Raised as the last step of RunHomeView, after the message loop has returned and the
      /// plugins and the token safe have been disposed.
      /// </summary>
      public event EventHandler ApplicationExit;

      /// <summary>
      /// Called from the application main thread to signal the start of the application
      /// </summary>
      public void Start()
      {
         // Each call replaces the source. RunHomeView later calls SetResult on it, so without a
         // prior Start that call would hit a null reference, and calling SetResult twice on the
         // same source would throw.
         AppStartTcs = new TaskCompletionSource<object>();
         GuiThreadManagedId = Thread.CurrentThread.ManagedThreadId;
      }

      /// <summary>
      /// Registers a DMS main window model and its parent window in one write-locked step, so
      /// readers never see the model without its parent. Completing dmsWindowsTcs releases any
      /// thread waiting in GetOrStartDMSWindow.
      /// </summary>
      public void PushDMSMainWindow(MainWindowModel wnd)
      {
         rwLock.EnterWriteLock();
         try {
            dmsWindows.Add(wnd);
            appParents.Add(wnd.Window);

            // TrySetResult does not throw if the source was already completed by an earlier push.
            // The null-conditional call covers the state before any window creation has started.
            dmsWindowsTcs?.TrySetResult(null);
         }
         finally { rwLock.ExitWriteLock(); }

         // Subscribed outside the lock. MainWindow_Closed later removes both list entries and
         // unsubscribes itself.
         wnd.Window.Closed += MainWindow_Closed;
      }

      /// <summary>
      /// Registers a parent window that has no DMS main window model, so only appParents learns
      /// about it.
      /// </summary>
      public void PushAppMainWindow(ParentWindowEx wnd)
      {
         rwLock.EnterWriteLock();
         try {
            appParents.Add(wnd);
         }
         finally { rwLock.ExitWriteLock(); }

         // AppMainWindow_Closed removes the window from appParents again when it closes.
         wnd.Closed += AppMainWindow_Closed;
      }

      /// <summary>
      /// Runs the dialog with the WPF message loop. This method will only return after the last window is closed.
      /// </summary>
      public void RunHomeView(IEnumerable<SystemConnection> connections, HomeViewModel initialModel, Func<HomeViewModel> createRootTabModel)
      {
         // Invoke returns as soon as the async lambda reaches an await that does not complete at
         // once. The message loop below can therefore start while icons and preview plugins are
         // still being preloaded.
         Dispatcher.CurrentDispatcher.Invoke(async () => {
            // The first task walks the ShellNew entries on a pool thread so the system icon lookup
            // for each extension is done before the UI needs it.
            var scanningTasks = new List<Task>
            {
               Task.Run(() => {
                  foreach (var entry in Singleton<ShellNewEntries>.Instance.Entries) {
                     MainActions.IconWrapper.getSystemIconForExtension(entry.Extension);
                  }
               })
            };

            // Each preview plugin's Preload exception is swallowed inside its own task, so one
            // failing plugin neither faults WhenAll nor stops startup.
            scanningTasks.AddRange(Singleton<PluginManager>.Instance.PreviewPlugins.Select(async p => {
               try {
                  await (p.Value).Preload();
               }
               catch { }
            }));
            // The factory, the first tab window and everything after it wait until all preloading
            // tasks have finished.
            await Task.WhenAll(scanningTasks);

            // make window model available for UI creation
            CreateHomeViewTab = () => HomeViewModel.CreateHomeViewTab(createRootTabModel());

            // Must be set before CreateTabWindow, because that window's Closed handler calls
            // linkDispatcher.InvokeShutdown.
            linkDispatcher = Dispatcher.CurrentDispatcher;
            // The first home tab is built from initialModel. Only later tab windows use the
            // createRootTabModel factory stored above.
            var tabWindow = CreateTabWindow(true, HomeViewModel.CreateHomeViewTab(initialModel));
            // From here on, unhandled exceptions on this dispatcher go to
            // UiAppDispatcher_UnhandledExceptionHandler instead of ending the message loop.
            linkDispatcher.UnhandledException += UiAppDispatcher_UnhandledExceptionHandler;
            // Completing the task releases threads blocked in ApplicationActive. Those threads
            // then find a tab window already registered.
            AppStartTcs.SetResult(null);
            // The returned task is not awaited. The startup checks run later on the window's
            // dispatcher.
            InitialMainWindowShown(tabWindow.InitialWindow);
            // Subscribes the session-ending and events-thread-shutdown handlers. An unsubscribe
            // inside ListenForRemoteWindows avoids double registration.
            ListenForRemoteWindows();

            // The task completes when every restored favorite window has been shown. The
            // command-line and start-page steps below are chained onto it so they can reuse a DMS
            // window restored as a favorite.
            var doConnection = ConnectAndOpenFavoriteWindows(connections, initialModel.SelectedConnection?.Connection, tabWindow);

            // Runs when the hide-mainwindow or container argument is defined, or when the
            // hide-mainwindow value arrives in wrapped form.
            if (CommandLineHelper.AnyDefined(Program.cID_HIDE_MAINWINDOW, Program.cID_CONTAINER) || CommandLineHelper.HasWrappedValue(Program.cID_HIDE_MAINWINDOW)) {
               // ContinueWith is not bound to the UI thread here, which is why every window
               // operation below is marshaled through InvokeAsync or BeginInvoke.
               doConnection = doConnection.ContinueWith(t => {
                  // May block until a DMS window being created elsewhere has been pushed.
                  // Otherwise it returns the topmost existing DMS window or creates one.
                  var main = GetOrStartDMSWindow();

                  if (CommandLineHelper.IsDefined(Program.cID_HIDE_MAINWINDOW) || CommandLineHelper.HasWrappedValue(Program.cID_HIDE_MAINWINDOW)) {
                     var window = main.Window;
                     // The link parameters come from the plain argument value when it is defined,
                     // otherwise from its wrapped value.
                     var parms = CommandLineHelper.IsDefined(Program.cID_HIDE_MAINWINDOW) ? CommandLineHelper.GetValue(Program.cID_HIDE_MAINWINDOW) : CommandLineHelper.GetWrappedValue(Program.cID_HIDE_MAINWINDOW);
                     // The resolved link can be null, in which case nothing is processed and the
                     // DMS window is only activated.
                     var link = Singleton<LinkHelper>.Instance.ResolveLink(window, parms, main, true, true);

                     // A Noop link minimizes the tab window instead of bringing the DMS window
                     // forward. The minimize runs on the tab window's dispatcher, and any failure
                     // is only logged.
                     if (link != null && link.Flags.HasFlag(LinkFlags.Noop)) {
                        tabWindow.Window.Dispatcher.BeginInvoke(new Action(() => {
                           try {
                              tabWindow.Window.WindowState = WindowState.Minimized;
                           }
                           catch (Exception ex) {
                              Logging.WriteException(ex);
                           }
                        }));
                     }
                     else {
                        // Activation is queued on the DMS window's own thread.
                        main.Window.InvokeAsync(() => main.Window.Activate());
                     }

                     // Links are processed on linkDispatcher. If linkDispatcher is null, the
                     // comparison with false is false and the link runs inline on the current
                     // thread.
                     if (link != null) {
                        if (linkDispatcher?.CheckAccess() == false) {
                           linkDispatcher.BeginInvoke(new Action(() => link.Process(window, LinkOpenType.Page)));
                        }
                        else {
                           link.Process(window, LinkOpenType.Page);
                        }
                     }
                  }
                  else if (CommandLineHelper.IsDefined(Program.cID_CONTAINER)) {
                     // The container (PAC file) is opened as its connection after the window has
                     // been activated.
                     main.Window.Activate();
                     // Showing the PAC file is queued after the activation, so it runs once the
                     // window is in front.
                     main.Window.InvokeAsync(() =>
                     MainActions.ShowPacFile(main.Window, CommandLineHelper.GetValue(Program.cID_CONTAINER)));
                  }
               });
            }
            // A null SelectedConnection yields null rather than false, so this branch is skipped
            // when no connection is selected.
            if (initialModel.SelectedConnection?.HasMenuItems == false) {
               // Requires a connected selection and none of the command-line arguments handled
               // above, so the two branches never both navigate.
               if (initialModel.SelectedConnection?.Connection.Connected == true &&
                  CommandLineHelper.NotDefined(Program.cID_CONTAINER, Program.cID_HIDE_MAINWINDOW) &&
                  CommandLineHelper.HasWrappedValue(Program.cID_HIDE_MAINWINDOW) == false
                  ) {
                  // No Menu entries, open initial main window (which sets focus/restores minimized state)
                  doConnection = doConnection.ContinueWith(dummy => {
                     // Reuses a DMS window restored from favorites if one exists, otherwise starts
                     // one.
                     var main = GetOrStartDMSWindow();

                     // Restores and activates the window, then navigates to the start page of the
                     // initially selected connection.
                     Action action = () => {
                        // restore from minimized mode, bring to the top
                        main.Window.Activate();
                        GotoPath gotoPath = new GotoPath() { Server = initialModel.SelectedConnection.Connection };
                        Logging.WriteDebug("Goto start page");
                        // Goto the start page
                        main.GotoPath(gotoPath);
                     };

                     // The continuation can run on a pool thread. The action is queued to the
                     // window's thread there and runs directly only when already on it.
                     if (main.Window.InvokeRequired) {
                        main.Window.InvokeAsync(action);
                     }
                     else {
                        action.Invoke();
                     }
                  });
               }
            }
         });

         // Lets Windows Forms forms opened modelessly work under the WPF message loop that is
         // started next.
         WindowsFormsHost.EnableWindowsFormsInterop();
         // Blocks this thread until the application's message loop ends. Everything after this
         // line is shutdown work.
         Application.Current.Run();

         // remove references to views in ViewModels to help garbage collection
         CreateHomeViewTab = null;

         // Runs only after the loop has exited, so no window can still be using the plugins.
         Singleton<PluginManager>.Instance.DisposePlugins();
         Singleton<DatevExport.TokenSafe>.DisposeSingleton();

         // Subscribers are notified after all cleanup above has completed.
         ApplicationExit?.Invoke(this, EventArgs.Empty);
      }

      /// <summary>
      /// Marks most dispatcher exceptions as handled so the application keeps running. Two known
      /// cases are swallowed silently, one specific COM error code gets a generic error message,
      /// and any other exception is logged and shown. If e.Exception is null, the event is left
      /// unhandled.
      /// </summary>
      private void UiAppDispatcher_UnhandledExceptionHandler(object sender, DispatcherUnhandledExceptionEventArgs e)
      {
         // The match compares the exception's message text, so only an InvalidOperationException
         // carrying exactly this text is swallowed.
         if (e.Exception is InvalidOperationException && e.Exception.Message.StartsWith("The calling thread cannot access this object because a different thread owns it.")) {
            // Die WebView wirft manchmal so eine Exception wenn die WindowManager.dmsWindows Liste von einem anderen thread geändert wird
            e.Handled = true;
            return;
         }
         else if (e.Exception is ObjectDisposedException && string.Equals(((ObjectDisposedException)e.Exception).ObjectName, "FakeRootHostingWindow", StringComparison.OrdinalIgnoreCase)) {
            // Disposal of the object named FakeRootHostingWindow is ignored without logging or a
            // message.
            e.Handled = true;
            return;
         }

         // Only this one error code takes the generic error type. All other exceptions are
         // reported through the branch below.
         if (e.Exception is ExternalException ee && ee.ErrorCode == -2147221040) {
            Logging.WriteException(ee);
            Message.Error(null, Message.eErrorType.Generic, e.Exception, null, tr._("An error occurred: \n\n{0}\n\nThe application will continue running.",
               ee.Message));
            e.Handled = true;
         }
         else if (e.Exception != null) {
            // Each remaining exception is logged before the message box is shown, so the log holds
            // it even if the dialog fails.
            Logging.WriteException(e.Exception);
            Message.Error(null, Message.eErrorType.GeneralMFC, e.Exception, null, tr._("An exception occurred: \n\n{0}\n\nThe application will continue running.", e.Exception.Message));
            e.Handled = true;
         }
      }

      /// <summary>
      /// SystemEvents raises this on its own thread. CompareExchange returns the previous value, so
      /// the first call sees 0, sets 1 and runs the cleanup. Every later call sees 1, unsubscribes
      /// the handler and returns.
      /// </summary>
      private void APP_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
      {
         // Wenn Dispatcher noch nicht bereit, dann einfach ignorieren
         if (linkDispatcher != null) {
            // only cleanup for first session ending message
            if (Interlocked.CompareExchange(ref sessionEnding, 1, 0) > 0) {
               // unsubscribe for following calls
               Microsoft.Win32.SystemEvents.SessionEnding -= APP_SessionEnding;
               return;
            }

            // Close is started on the GUI dispatcher, and this events thread waits for its result.
            Logging.WriteDebug("Session ending");
            // Seconds to wait for all tab windows to close before the handler returns.
            int timeout = 15;
            // Dispatcher.Invoke runs Close synchronously on the GUI thread and returns its
            // Task<bool>. That task finishes only when every tab window has finished closing.
            var task = linkDispatcher.Invoke(Close);
            // On timeout only a warning is written. The handler then returns and the session
            // continues ending.
            if (!task.Wait(timeout * 1000)) {
               Logging.WriteWarn("Session ending, application waiting for {0} seconds", timeout);
            }
         }
         else {
            // Session ending before RunHomeView set linkDispatcher is only logged.
            Logging.WriteDebug("application without managed guid GUI application thread");
         }
      }

      /// <summary>
      /// When the SystemEvents thread ends, both handlers are removed so they no longer reference
      /// this manager.
      /// </summary>
      private void APP_EventsThreadShutdown(object sender, EventArgs e)
      {
         UnregisterListenForRemoteWindows();
      }

      /// <summary>
      /// Removing first makes repeated calls safe: removing a handler that is not subscribed does
      /// nothing, and each handler ends up subscribed exactly once.
      /// </summary>
      private void ListenForRemoteWindows()
      {
         UnregisterListenForRemoteWindows();
         Microsoft.Win32.SystemEvents.EventsThreadShutdown += APP_EventsThreadShutdown;
         Microsoft.Win32.SystemEvents.SessionEnding += APP_SessionEnding;
      }

      /// <summary>
      /// Called on events-thread shutdown, in ListenForRemoteWindows and after any DMS main window
      /// closes. After such a close, session-ending handling stays off unless
      /// ListenForRemoteWindows runs again.
      /// </summary>
      private void UnregisterListenForRemoteWindows()
      {
         Microsoft.Win32.SystemEvents.EventsThreadShutdown -= APP_EventsThreadShutdown;
         Microsoft.Win32.SystemEvents.SessionEnding -= APP_SessionEnding;
      }
      #endregion  //  Startup / Shutdown

      #region HomeView: Tabs / Main Window

      /// <summary>
      /// Uses the home tab factory. Before RunHomeView has set it, or after it was cleared, the new
      /// tab window gets no initial tab.
      /// </summary>
      internal TabWindowInfo CreateTabWindow(bool show = true)
      {
         return CreateTabWindow(show, CreateHomeViewTab?.Invoke());
      }

      /// <summary>
      /// Builds a TabWindow with its model, registers it in tabWindows and wires activation and
      /// closing. A window with an initial tab also counts in windows, so closing it can end the
      /// application. The returned info is registered before the window is shown.
      /// </summary>
      private TabWindowInfo CreateTabWindow(bool show, ITabModel initialTabModel)
      {
         var tabWindow = new TabWindow();
         // The handler removes itself, so RestoreState runs only on the first Loaded event.
         RoutedEventHandler loaded = null;
         loaded = (a, _) => {
            tabWindow.RestoreState(show);
            tabWindow.Loaded -= loaded;
         };
         tabWindow.Loaded += loaded;

         // The model becomes the DataContext, and its Tabs collection is bound as the tab
         // control's items.
         var tabModel = new TabWindowModel();
         tabWindow.DataContext = tabModel;
         tabWindow.tabCtrl.ItemsSource = tabModel.Tabs;

         var info = new TabWindowInfo {
            Model = tabModel,
            Window = tabWindow,
         };
         // Set after construction. ShowAppWindowInt and the Closed handler rely on InitialTab,
         // which may be null.
         info.InitialTab = initialTabModel;

         // Registered before the window is shown, so lookups by tab id can find it as soon as tabs
         // are added.
         rwLock.EnterWriteLock();
         tabWindows.Add(info);
         rwLock.ExitWriteLock();

         // Selects the initial tab if none is selected, restores a minimized window and brings it
         // forward. It runs whenever the initial parent window is activated.
         Action action = () => {
            if (tabModel.SelectedTab == null) {
               tabModel.SelectedTab = info.InitialTab;
            }

            // restore from minimized mode, bring to the top
            if (tabWindow.WindowState == WindowState.Minimized && tabWindow.Window != null) {
               // Restores only when the native window exists, because the handle comes from
               // tabWindow.Window.
               Win32.ShowWindow(tabWindow.Window.Handle, (uint)Win32.SW.RESTORE);
            }

            tabWindow.Activate();
         };
         // The parent window for the initial tab. Lookups match tab ids against its Id, and it is
         // the handle used for z-order in FindParentWindow.
         info.InitialWindow = new AppParentWindow(tabWindow, initialTabModel);
         // Dispatcher.Invoke runs the action on the tab window's thread, whichever thread raised
         // Activated.
         info.InitialWindow.Activated += (s, a) => tabWindow.Dispatcher.Invoke(action);

         // On close, the handler unhooks the closing check, drops the info, removes the initial
         // window from windows and notifies the initial tab model. If windows is then empty, the
         // GUI dispatcher is shut down and temporary files are cleaned up. Without an initial tab
         // the window was never in windows, but the count check still runs.
         tabWindow.Closed += (s, a) => {
            tabWindow.Closing -= TabWin_Closing;
            rwLock.EnterWriteLock();
            tabWindows.Remove(info);
            rwLock.ExitWriteLock();

            lock (windows) {
               windows.Remove(info.InitialWindow);
               // Close application if last tab window is closed
               if (windows.Count == 0) {
                  // Shutting down the dispatcher ends Application.Current.Run in RunHomeView when
                  // this is the GUI dispatcher.
                  linkDispatcher.InvokeShutdown();
                  Program.CleanUpTempFiles();
               }
            }
            // Runs after the shutdown request, so the tab model learns of the close in either
            // case.
            initialTabModel?.OnWindowManagerClosing();
         };

         // Only a window with an initial tab gets the closing check and counts toward keeping the
         // application alive.
         if (initialTabModel != null) {
            tabModel.Tabs.Add(initialTabModel);
            tabWindow.Closing += TabWin_Closing;
            lock (windows) {
               windows.Add(info.InitialWindow);
            }
         }

         // A shown window selects its initial tab right away and is brought forward.
         if (show) {
            tabModel.SelectedTab = initialTabModel;
            tabWindow.Show();
            tabWindow.Activate();

            // When a splash screen window exists, SetWindowPos places the tab window directly
            // behind it in z-order, so the splash stays on top. The flags keep the current
            // position and size.
            var dlg = SplashScreen.Window as System.Windows.Forms.IWin32Window;
            var hwndConnecting = dlg?.Handle ?? IntPtr.Zero;
            if (hwndConnecting != IntPtr.Zero) {
               NativeMethods.SetWindowPos(info.InitialWindow.Handle, hwndConnecting, 0, 0, 0, 0,
                  Microsoft.DwayneNeed.Win32.User32.SWP.NOCOPYBITS | Microsoft.DwayneNeed.Win32.User32.SWP.NOMOVE | Microsoft.DwayneNeed.Win32.User32.SWP.NOSIZE);
            }
         }
         else {
            // not shown, select the first tab when the window is shown
            WeakEventManager<TabWindow, EventArgs>.AddHandler(tabWindow, "Shown", (s, a) => {
               // Registered through WeakEventManager, so the subscription does not keep the window
               // alive. The first tab is selected once the window is finally shown.
               tabModel.SelectedTab = tabModel.Tabs.FirstOrDefault();
            });
         }


         // The caller receives the info even when the window is not shown yet.
         return info;
      }

      /// <summary>
      /// InvokeAsync always queues the work on the application dispatcher, even from the UI thread.
      /// The returned task completes with the new parent window, or with null if createWindow
      /// returned null.
      /// </summary>
      public Task<IParentWindowEx> ShowAppWindowAsync(string parentId, Func<IAppParentWindow, IAppWindow> createWindow, AppWindowTabModel tabModel = null)
      {
         return Application.Current.Dispatcher.InvokeAsync(() => ShowAppWindowInt(parentId, createWindow, tabModel)).Task;
      }

      /// <summary>
      /// In den Tabs kann es jetzt mehr als ein AppWindow geben
      /// </summary>
      /// <param name="parentId"></param>
      /// <param name="createWindow"></param>
      /// <returns></returns>
      public IParentWindowEx ShowAppWindow(string parentId, Func<IAppParentWindow, IAppWindow> createWindow)
      {
         // Runs directly on the UI thread, otherwise blocks the calling thread in
         // Dispatcher.Invoke until the window has been created.
         if (Application.Current.Dispatcher.CheckAccess()) {
            return ShowAppWindowInt(parentId, createWindow);
         }
         else {
            return Application.Current.Dispatcher.Invoke(() => ShowAppWindowInt(parentId, createWindow));
         }
      }

      /// <summary>
      /// Show a new AppWindow
      /// </summary>
      /// <param name="parentId"></param>
      /// <param name="createWindow"></param>
      public IParentWindowEx ShowAppWindowInt(string parentId, Func<IAppParentWindow, IAppWindow> createWindow, AppWindowTabModel tabModel = null)
      {
         // preExisting is true only when this method creates the tab model itself. Only then is
         // the tab placed into a tab window here. A caller that passes a tab model, such as the
         // favorites restore, has already added it to a tab window.
         var preExisting = false;
         if (tabModel == null) {
            tabModel = new AppWindowTabModel();
            preExisting = true;
         }

         // createWindow receives the tab's parent window. A null result returns before anything is
         // registered, so nothing needs undoing.
         var window = createWindow(tabModel.TabParentWindow);
         if (window == null) {
            return null; // user cancelled
         }

         if (preExisting) {
            // Upgradeable read lock, because CreateTabWindow may take the write lock below. The
            // recursive lock allows this from the same thread.
            rwLock.EnterUpgradeableReadLock();
            try {
               TabWindowInfo info = null;
               if (!string.IsNullOrEmpty(parentId)) {
                  // Matches parentId against any tab id in a tab window or against that window's
                  // own Id.
                  info = tabWindows.FirstOrDefault(m => m.Model.Tabs.Any(t => t.Id == parentId) || string.Equals(m.Window.Window?.Id, parentId));
               }

               if (info == null) {
                  // With no parentId or no match, a new shown tab window is created with a home
                  // tab from the factory, and the app tab joins it.
                  info = CreateTabWindow(true, CreateHomeViewTab?.Invoke());
               }

               // The window is attached to the tab model before the tab is added and selected.
               tabModel.Window = window;
               info.Model.Tabs.Add(tabModel);
               info.Model.SelectedTab = tabModel;
            }
            finally {
               rwLock.ExitUpgradeableReadLock();
            }
         }
         // Every app window shown through here counts toward keeping the application alive.
         lock (windows) {
            windows.Add(tabModel.TabParentWindow);
         }
         // Closing runs the last-window checks. Closed removes the tab and may end the
         // application.
         tabModel.TabParentWindow.Closing += TabWin_Closing;
         tabModel.TabParentWindow.Closed += APPMainWin_Closed;
         return tabModel.TabParentWindow;
      }

      /// <summary>
      /// Selects the tab whose Id equals the sender's Id, then restores and activates its tab
      /// window. The window work is queued at ContextIdle, so it runs after pending higher-priority
      /// dispatcher work.
      /// </summary>
      private void ActivateWindowTab(object sender, EventArgs e)
      {
         if (!(sender is ParentWindowEx win))
            return;

         rwLock.EnterReadLock();
         try {
            var info = tabWindows.FirstOrDefault(m => m.Model.Tabs.Any(t => t.Id == win.Id));
            if (info != null) {
               // First cannot fail here, because the Any above matched the same predicate.
               var selected = info.Model.Tabs.First(m => m.Id == win.Id);
               info.Model.SelectedTab = selected;
               // Queued to the tab window's own dispatcher while the read lock is held. The queued
               // code runs later, outside the lock.
               info.Window.Dispatcher.InvokeAsync(() => {
                  // restore window if app window is opened in it
                  if (info.Window.WindowState == WindowState.Minimized && info.Window.Window != null) {
                     Win32.ShowWindow(info.Window.Window.Handle, (uint)Win32.SW.RESTORE);
                  }

                  info.Window.Activate();
               }, DispatcherPriority.ContextIdle);
            }
         }
         finally { rwLock.ExitReadLock(); }
      }

      /// <summary>
      /// Cancels the close if the checkout manager refuses for the last app parent, or if the user
      /// declines to disconnect when the last tab window closes. A close already cancelled by
      /// another handler is left as it is.
      /// </summary>
      private void TabWin_Closing(object sender, CancelEventArgs e)
      {
         // Another handler already cancelled, so no dialogs are shown.
         if (e.Cancel)
            return;

         bool isLastWindow = false;
         IParentWindow win = null;
         rwLock.EnterReadLock();
         try {
            // The closing window is the last app parent either when it is the sole entry itself or
            // when its TabWindow's Window is that entry.
            if (appParents.Count == 1) {
               if (appParents[0] == sender) {
                  win = sender as IParentWindow;
               }
               else if (sender is TabWindow && appParents[0] == ((TabWindow)sender).Window) {
                  win = ((TabWindow)sender).Window;
               }
            }
            // Closing the only remaining tab window triggers the disconnect prompts below.
            if (tabWindows.Count == 1 && sender is TabWindow && tabWindows[0].Window == sender) {
               isLastWindow = true;
            }
         }
         finally { rwLock.ExitReadLock(); }

         // LastAppWindowClosing returns true when the checkout manager refuses, which cancels the
         // close.
         if (win != null)
            e.Cancel = LastAppWindowClosing(win);
         if (e.Cancel)
            return;

         // Held while the disconnect dialogs run, so windows cannot change during the prompts.
         lock (windows) {
            if (isLastWindow) {
               IParentWindow temp = sender as IParentWindow;
               if (sender is TabWindow)
                  temp = ((TabWindow)sender).Window;
               // Uses |= so a cancel from the checkout step is never reset.
               e.Cancel |= LastWindowClosing(temp);
            }
         }
      }

      /// <summary>
      /// Unhooks the tab's handlers and removes the tab from its tab window. When the closed tab
      /// was selected, the most recent still-open tab from the selection history is selected
      /// instead. Finally the tab is removed from windows, and the application shuts down if none
      /// remain.
      /// </summary>
      private void APPMainWin_Closed(object sender, EventArgs e)
      {
         if (!(sender is TabParentWindow win))
            return;

         win.Closing -= TabWin_Closing;
         win.Closed -= APPMainWin_Closed;
         var tabModel = win.Model;

         // remember the tab history up to the closed tab, if it was the selected one
         List<string> history = null;
         string id = tabModel.Id;
         // If the read lock is not obtained within 300 ms, history stays null and no replacement
         // tab is selected.
         if (!string.IsNullOrEmpty(id) && rwLock.TryEnterReadLock(300)) {
            try {
               var info = tabWindows.FirstOrDefault(m => m.Model.Tabs.Any(t => t == tabModel));
               if (info != null && info.Model.SelectedTab == tabModel) {
                  lock (info.Model.SelectedTabHistory) {
                     history = info.Model.SelectedTabHistory.ToList();
                     // Drops entries newer than the closed tab. With history [a, b, c, d] and
                     // closed id c, the result is [a, b, c]. If the id is absent, the list ends up
                     // empty.
                     while (history.Count > 0 && history.Last() != id) {
                        history.RemoveAt(history.Count - 1);
                     }
                  }
               }
            }
            finally { rwLock.ExitReadLock(); }
         }

         // Second lock pass: the history was copied first, so the tab can now be removed and a
         // replacement chosen from the copy.
         rwLock.EnterReadLock();
         try {
            var info = tabWindows.FirstOrDefault(m => m.Model.Tabs.Any(t => t == tabModel));
            if (info != null) {
               info.Model.Tabs.Remove(tabModel);
               lock (info.Model.SelectedTabHistory) {
                  if (history != null) {
                     // select the previously selected tab which is still open
                     ITabModel next = null;
                     // Pops before each lookup. From [a, b, c] it tries b, then a. When the list
                     // runs out, lastId is null and no tab matches.
                     while (next == null && history.Count > 0) {
                        history.RemoveAt(history.Count - 1);
                        var lastId = history.LastOrDefault();
                        next = info.Model.Tabs.FirstOrDefault(t => t.Id == lastId);
                     }
                     // The shared history is replaced by the trimmed copy, which now ends at the
                     // tab chosen as next.
                     info.Model.SelectedTabHistory.Clear();
                     info.Model.SelectedTabHistory.AddRange(history);
                     // With no earlier tab still open, selection falls back to the initial tab. If
                     // there is none, the selection is left as it is.
                     if (next != null) {
                        info.Model.SelectedTab = next;
                     }
                     else if (info.InitialTab != null) {
                        info.Model.SelectedTab = info.InitialTab;
                     }
                  }
               }
            }
         }
         finally { rwLock.ExitReadLock(); }

         // Same shutdown rule as the tab window's Closed handler: the last entry leaving windows
         // ends the dispatcher and cleans up temp files.
         lock (windows) {
            windows.Remove(win);
            // Close application if last window is closed
            if (windows.Count == 0) {
               linkDispatcher.InvokeShutdown();
               Program.CleanUpTempFiles();
            }
         }
      }

      /// <summary>
      /// On Closing, writes the model's UI state into the settings and saves them, then detaches
      /// the model from the window and disposes it.
      /// </summary>
      private void CloseMainWindow(object sender, CancelEventArgs e)
      {
         if (sender is MainWindow wnd && wnd.DataContext is MainWindowModel model) {
            model.SaveState(Properties.Settings.Default.UIState);
            Properties.Settings.Default.Save();
            wnd.DataContext = null;
            model.Dispose();
         }
      }

      /// <summary>
      /// Removes the model and its parent from both lists in one write-locked step, then
      /// unsubscribes the system event handlers.
      /// </summary>
      private void MainWindow_Closed(object sender, EventArgs e)
      {
         var win = (ParentWindowEx)sender;
         win.Closed -= MainWindow_Closed;

         rwLock.EnterWriteLock();
         try {
            dmsWindows.RemoveAll(m => m.Window == win);
            appParents.RemoveAll(w => w == win);
         }
         finally {
            rwLock.ExitWriteLock();
            // Sits in finally, so the handlers are unsubscribed even if a removal throws.
            UnregisterListenForRemoteWindows();
         }
      }

      /// <summary>
      /// Removes a window registered through PushAppMainWindow. dmsWindows does not hold it, so
      /// only appParents changes.
      /// </summary>
      private void AppMainWindow_Closed(object sender, EventArgs e)
      {
         var win = (ParentWindowEx)sender;
         win.Closed -= AppMainWindow_Closed;

         rwLock.EnterWriteLock();
         try {
            appParents.RemoveAll(w => w == win);
         }
         finally { rwLock.ExitWriteLock(); }
      }

      /// <summary>
      /// Returns an array copy, so callers enumerate outside the lock while windows open and close.
      /// </summary>
      public IEnumerable<MainWindowModel> GetDMSWindows()
      {
         rwLock.EnterReadLock();
         try {
            return dmsWindows.ToArray();
         }
         finally { rwLock.ExitReadLock(); }
      }

      /// <summary>
      /// Liefert das oberste DMS-Hauptfenster
      /// </summary>
      /// <returns>First MainWindow object or null</returns>
      public MainWindowModel GetDMSWindow()
      {
         // Returns the DMS window whose z-order value is smallest. With values [3, 1, 2] it
         // returns dmsWindows[1]. Returns null when no DMS window exists.
         rwLock.EnterReadLock();
         try {
            if (dmsWindows.Count == 0)
               return null;

            // Handles come from casting each parent window to IWin32Window, in the same order as
            // dmsWindows, so the indexes line up.
            var zorder = Helper.GetZOrder(dmsWindows.Select(m => ((System.Windows.Forms.IWin32Window)m.Window).Handle).ToArray());
            var min = zorder.Min();

            // On a tie the first index with the minimum wins.
            for (int i = 0; i < zorder.Length; i++) {
               if (zorder[i] == min) {
                  return dmsWindows[i];
               }
            }
         }
         finally { rwLock.ExitReadLock(); }
         return null;
      }

      /// <summary>
      /// Get or start new MainWindow
      /// </summary>
      /// <param name="parentId">Optionaler Parameter, der die Kontext-ID angibt</param>
      /// <returns>GUI-Tab</returns>
      public MainWindowModel GetOrStartDMSWindow(string parentId = null)
      {
         // Returns the topmost DMS window for the context, or creates one in the right tab window.
         // Creation runs outside the lock, announced through dmsWindowsTcs.
         MainWindowModel mainModel;

         // Upgradeable so the same thread can take the write lock below to replace dmsWindowsTcs.
         rwLock.EnterUpgradeableReadLock();
         try {
            // Starts as the live list. It is replaced by a filtered copy when a parentId is given.
            var matchingWindows = dmsWindows;
            // wait until a window which is currently created is available
            while (dmsWindowsTcs?.Task is Task task && !task.IsCompleted) {
               rwLock.ExitUpgradeableReadLock();
               task.Wait();
               rwLock.EnterUpgradeableReadLock();
            }

            // Limits candidates to DMS windows whose parent Id is one of the tabs of the tab
            // window holding parentId. An unknown parentId sets null, which forces creation of a
            // new window.
            if (!string.IsNullOrEmpty(parentId)) {
               var info = tabWindows.FirstOrDefault(m => m.Model.Tabs.Any(t => t.Id == parentId));
               if (info != null) {
                  var ids = new HashSet<string>(info.Model.Tabs.Select(t => t.Id));
                  // ToList copies the matches, so the z-order indexes refer to this filtered list.
                  matchingWindows = dmsWindows.Where(w => ids.Contains(w.Window.Id)).ToList();
               }
               else
                  matchingWindows = null;
            }

            // An existing match returns the window with the smallest z-order value, as in
            // GetDMSWindow.
            if (matchingWindows != null && matchingWindows.Count > 0) {
               var zorder = Helper.GetZOrder(matchingWindows.Select(m => ((System.Windows.Forms.IWin32Window)m.Window).Handle).ToArray());
               var min = zorder.Min();

               for (int i = 0; i < zorder.Length; i++) {
                  if (zorder[i] == min) {
                     return matchingWindows[i];
                  }
               }
            }

            // create new window
            rwLock.EnterWriteLock();
            try {
               // A fresh uncompleted source makes concurrent callers wait in the loop above until
               // this window is pushed.
               dmsWindowsTcs = new TaskCompletionSource<object>();
            }
            finally { rwLock.ExitWriteLock(); }
         }
         finally { rwLock.ExitUpgradeableReadLock(); }

         mainModel = null;

         // Without a parentId, the topmost suitable tab window is looked up, so the new DMS window
         // joins it instead of opening a new tab window.
         if (string.IsNullOrEmpty(parentId)) {
            // Mutate to use hypothetically existing app window
            parentId = FindParentWindow(null, null)?.Id;
         }

         // ShowAppWindow is synchronous, so mainModel is set by the lambda before the next
         // statement. A null parentId makes ShowAppWindowInt create a new tab window.
         ShowAppWindow(parentId, model => {
            var w = new MainWindow();
            mainModel = new MainWindowModel(model);
            w.DataContext = mainModel;
            w.Closing += CloseMainWindow;
            w.ParentWindow = model;
            return w;
         });

         // Place new window in tab of parent window (instead of it plopping down anywhere)
         foreach (var tab in tabWindows) {
            // Links the model to the tab whose Id equals parentId. With a null parentId no tab
            // matches and TabModel stays unset.
            var matched = tab.Model.Tabs.FirstOrDefault(t => string.Equals(t.Id, parentId));
            if (matched != null) {
               mainModel.TabModel = matched;
               break;
            }
         }

         // Registers the model and completes dmsWindowsTcs, releasing waiting callers.
         PushDMSMainWindow(mainModel);
         return mainModel;
      }

      /// <summary>
      /// Picks a parent window inside one tab window. With a type it prefers the selected tab if it
      /// has that type, then the initial tab, then any app parent of that type among the tabs.
      /// Without a type it prefers the selected tab, then the initial window, then any app parent
      /// among the tabs. It reads appParents, so callers should hold rwLock.
      /// </summary>
      private IParentWindowEx ResolveDMSWindow(TabWindowInfo info, string type)
      {
         // Typed lookup: a tab whose type differs is never returned.
         if (!string.IsNullOrEmpty(type)) {
            if (info.Model.SelectedTab.Type == type) {
               // current tab is right type, use it
               if (info.Model.SelectedTab == info.InitialTab) {
                  return info.InitialWindow;
               }

               // A selected tab that is not the initial one is backed by an app parent with the
               // same Id and type.
               var model = appParents.FirstOrDefault(w => w.Type == type && w.Id == info.Model.SelectedTab.Id);
               if (model != null)
                  return model;
            }

            // Falls back to the initial window when the initial tab has the wanted type, even if
            // another tab is selected.
            if (info.InitialTab?.Type == type) {
               return info.InitialWindow;
            }

            // Last resort: the first app parent of that type whose Id belongs to any tab of this
            // tab window, or null.
            var ids = new HashSet<string>(info.Model.Tabs.Select(t => t.Id));
            return appParents.FirstOrDefault(w => w.Type == type && ids.Contains(w.Id));
         }
         else {
            // Untyped lookup starts with the selected tab.
            if (info.Model.SelectedTab == info.InitialTab) {
               return info.InitialWindow;
            }

            var model = appParents.FirstOrDefault(w => w.Id == info.Model.SelectedTab.Id);
            if (model != null)
               return model;

            // The initial window wins over other tabs. Only a tab window without an initial tab
            // searches its tabs.
            if (info.InitialTab != null) {
               return info.InitialWindow;
            }
            else {
               var ids = new HashSet<string>(info.Model.Tabs.Select(t => t.Id));
               return appParents.FirstOrDefault(w => ids.Contains(w.Id));
            }
         }
      }

      /// <summary>
      /// Reads tabWindows and appParents without taking the lock itself. GetOrStartAppWindow,
      /// GetOrShowAppWindow and GetAppWindow call it under the read lock. A parentId selects the
      /// tab window holding that id, or returns null if none does.
      /// </summary>
      private IParentWindowEx FindParentWindow(string parentId, string type)
      {
         if (!string.IsNullOrEmpty(parentId)) {
            // An id matches either the initial tab or any tab in the window.
            var info = tabWindows.FirstOrDefault(m => m.InitialTab?.Id == parentId || m.Model.Tabs.Any(t => t.Id == parentId));
            if (info != null) {
               return ResolveDMSWindow(info, type);
            }
            return null;
         }

         // Ids of all app parents. A tab counts as backed by a window only if its Id appears here.
         var ids = new HashSet<string>(appParents.Select(w => w.Id));
         // Candidates are tab windows whose initial tab fits the type, or that contain an
         // app-backed tab of the type. An empty type matches every tab.
         var matchingWindows = tabWindows.Where(m =>
            (m.InitialTab != null &&
            (string.IsNullOrEmpty(type) || m.InitialTab.Type == type)) ||
            m.Model.Tabs.Any(t => ids.Contains(t.Id) && (string.IsNullOrEmpty(type) || t.Type == type))).ToArray();
         if (matchingWindows.Length == 0)
            return null;
         // Z-order is read from each candidate's initial window handle, so the topmost tab window
         // is chosen before resolving inside it.
         var zorder = Helper.GetZOrder(matchingWindows.Select(m => m.InitialWindow.Handle).ToArray());
         var min = zorder.Min();

         for (int i = 0; i < zorder.Length; i++) {
            if (zorder[i] == min) {
               return ResolveDMSWindow(matchingWindows[i], type);
            }
         }
         return null;
      }

      /// <summary>
      /// Get newly created or nearest IParentWindow
      /// </summary>
      /// <param name="parentId">Optionaler Parameter, der die Kontext-ID angibt</param>
      /// <returns>Das aktuelle AppMainWindow, wenn ein Fenster zu parentId gefunden wird</returns>
      public IParentWindowEx GetOrStartAppWindow(string parentId = null)
      {
         // Finds an existing window under the read lock. Creation is outside the lock, because a
         // thread holding the read lock may not enter the upgradeable lock that
         // GetOrStartDMSWindow takes.
         rwLock.EnterReadLock();
         try {
            var app = FindParentWindow(parentId, null);
            if (app != null)
               return app;
         }
         finally { rwLock.ExitReadLock(); }

         // No existing window: the parent window of a topmost or newly created DMS window is
         // returned.
         return GetOrStartDMSWindow(parentId).Window;
      }

      /// <summary>
      /// Get existing or create new window with given type
      /// </summary>
      /// <param name="parentId">Optionaler Parameter, der die Kontext-ID angibt</param>
      /// <param name="type">Typ des zu öffnenden Fensters</param>
      /// <param name="createWindow"></param>
      /// <returns></returns>
      public Task<IParentWindowEx> GetOrShowAppWindow(string parentId, string type, Func<IAppParentWindow, IAppWindow> createWindow)
      {
         // An existing window of the type comes back as an already completed task.
         rwLock.EnterReadLock();
         try {
            var app = FindParentWindow(parentId, type);
            if (app != null)
               return Task.FromResult(app);
         }
         finally { rwLock.ExitReadLock(); }

         // Otherwise a new app window is created on the dispatcher. Its tab joins the tab window
         // matching parentId, or a new one.
         return ShowAppWindowAsync(parentId, createWindow);
      }

      /// <summary>
      /// Liefert das oberste Fenster im aktuell ausgewählten Tab.
      /// </summary>
      /// <returns>First MainWindow object or null</returns>
      public IParentWindow GetAppWindow()
      {
         // Without an id or type, this is the window resolved in the topmost suitable tab window,
         // or null.
         rwLock.EnterReadLock();
         try {
            return FindParentWindow(null, null);
         }
         finally { rwLock.ExitReadLock(); }
      }

      public IEnumerable<IParentWindowEx> GetWindows(string parentId)
      {
         // Empty parentId returns all shown windows. Otherwise only windows whose Id is a tab of
         // the tab window holding parentId are returned. An unknown id gives an empty result.
         rwLock.EnterReadLock();
         try {
            if (windows.Count == 0) {
               return Array.Empty<ParentWindowEx>();
            }

            if (string.IsNullOrEmpty(parentId)) {
               return windows.ToArray();
            }

            // The id may match the initial tab or any tab of a tab window.
            var info = tabWindows.FirstOrDefault(m => m.InitialTab?.Id == parentId ||
            m.Model.Tabs.Any(t => t.Id == parentId));
            if (info != null) {
               var ids = new HashSet<string>(info.Model.Tabs.Select(t => t.Id));
               return windows.Where(w => ids.Contains(w.Id)).ToArray();
            }

            return Array.Empty<ParentWindowEx>();
         }
         finally { rwLock.ExitReadLock(); }
      }

      /// <summary>
      /// Closes all MainWindows.
      /// </summary>
      public Task<bool> Close()
      {
         // take a copy (prevent recursivity!)
         rwLock.EnterReadLock();
         // The snapshot lets each CloseTabWindow change tabWindows without the loop touching the
         // live list.
         var arr = tabWindows.ToArray();
         rwLock.ExitReadLock();

         // All tab windows start closing at once, and each task reports whether its window closed.
         Task<bool>[] tasks = arr.Select(m => m.Window.CloseTabWindow()).ToArray();

         // True only if every window closed. With no tab windows, All over an empty set gives
         // true. A faulted close makes Result throw, so the returned task faults too.
         return Task.WhenAll(tasks).ContinueWith(a => a.Result.All(b => b));
      }
      #endregion

      #region Properties
      /// <summary>
      /// Flag is true, if at least one mainwindow is open otherwise flag is false.
      /// </summary>
      public bool ApplicationActive {
         // Before Start it returns false. On the GUI thread it returns whether RunHomeView has
         // completed startup, without blocking, since waiting there would block the thread that
         // must complete the task. Other threads block until startup completes and then get true.
         get {
            // application not yet started
            if (AppStartTcs == null)
               return false;

            if (GuiThreadManagedId == Thread.CurrentThread.ManagedThreadId) {
               // synchronous call on GUI thread
               return AppStartTcs.Task.IsCompleted;
            }

            // cross-thread synchronous call
            AppStartTcs.Task.Wait();
            // Reached only after the wait, so startup has completed.
            return true;
         }
      }
      #endregion // Properties

      #region Methods
      /// <summary>
      /// Prüft ob Fenster ein Fenster der WindowsGuiAnwendung mit Fokus ist.
      /// </summary>
      /// <returns>True wenn Fenster Fokus hat, false wenn nicht.</returns>
      public bool IsWindowFocussed(IntPtr handle)
      {
         // A handle of a known app parent uses that window's own IsFocussed. Any other handle is
         // compared with Win32 GetFocus.
         rwLock.EnterReadLock();
         try {
            var window = appParents.FirstOrDefault(w => handle == w.Handle);
            if (window != null) {
               // Returns from inside the try, so the finally still releases the read lock.
               return window.IsFocussed;
            }
         }
         finally { rwLock.ExitReadLock(); }

         // Untyped main window
         return GetFocus() == handle;
      }
      #endregion  // Methods

      /// <summary>
      /// Maintain internal state after default initial dms tab/window is completely up ond initialized 
      /// </summary>
      /// <returns></returns>
      public Task InitialMainWindowShown(ParentWindowEx win)
      {
         // Repeated calls skip the startup work and return a task that completes once the window's
         // dispatcher has processed an empty action.
         if (alreadyInitialized) {
            return win.InvokeAsync(() => { });
         }

         // Set before the work runs, so a nested or concurrent call made during startup is not
         // treated as the first.
         alreadyInitialized = true;
         CheckoutManager.Initialize();
         if (DXSplashScreen.IsActive) {
            DXSplashScreen.Close();
         }
         SplashScreen.Hide();

         // CheckStartup is queued on the window's dispatcher, because it hosts modal dialogs on
         // that window.
         return win.InvokeAsync(() => {
            CheckStartup(win);
         });
      }

      /// <summary>
      /// Runs the startup checks in order: the EULA, the registry entries, the framework warning,
      /// an update check, the Office plugin version and disabled state, and finally the
      /// notification wiring. Declining the EULA closes the window and skips everything after it.
      /// </summary>
      private void CheckStartup(ParentWindowEx win)
      {
         bool eulaShown = false;
         // Both stored values must be below the current version. With stored 206 and 206 the
         // dialog shows, and with either at 207 it is skipped.
         if (Helper.EulaAccepted < CurrentEulaVersion && Properties.Settings.Default.EulaAccepted < CurrentEulaVersion) {
            var startupModel = new StartupModel(win);
            var startup = new Startup { DataContext = startupModel };
            win.HostDialog(startup);
            // Closing the window here can end the application through the Closed handlers.
            if (!startupModel.Accepted) {
               win.Close();
               return;
            }
            // Remembered so the update check below is skipped on the run that showed the EULA.
            eulaShown = true;
            Properties.Settings.Default.EulaAccepted = CurrentEulaVersion;
            Properties.Settings.Default.Save();
         }

         // Asked only when neither the setting nor Helper disables the check and Program reports
         // the registry as outdated.
         if (!Properties.Settings.Default.DisableRegCheck && !Helper.DisableRegCheck && Program.NeedsUpdateRegistry()) {
            var regModel = new SimpleTaskDialogModel(tr._("Registry entries")) {
               CheckBoxText = tr._("Do not show this message again"),
               CheckBoxVisible = true
            };
            regModel.AddControl(new SimpleTaskLabel {
               Text = tr._("The registry entries of the application are not up to date."),
               Description = tr._("Do you want to update the registry entries now?")
            });
            regModel.AddControl(new SimpleTaskButton {
               Text = tr._("Update registry entries"),
               Description = tr._("The registry entries will be updated."),
               Result = SimpleTaskResult.Yes
            });
            regModel.AddControl(new SimpleTaskButton {
               Text = tr._("Skip"),
               Description = tr._("The registry entries stay unchanged."),
               Result = SimpleTaskResult.No
            });
            var regDialog = new SimpleTaskDialog { DataContext = regModel };
            win.HostDialog(regDialog);
            // Only the Yes button rewrites the registry entries. Skip leaves them unchanged.
            if (regModel.Result == SimpleTaskResult.Yes) {
               Program.SetupRegistryEntries(win, false);
            }
            // The checkbox is honoured for either button and stops this dialog on later starts.
            if (regModel.CheckBoxChecked) {
               Properties.Settings.Default.DisableRegCheck = true;
               Properties.Settings.Default.Save();
            }
         }

         // The key under which the framework warning's do-not-show choice is stored.
         const string frameworkWarningKey = "InvalidFrameworkVersionForPlugins";
         if (Helper.InvalidFrameworkVersionForPlugins && !Helper.IsWarningIgnored(frameworkWarningKey)) {
            var frameworkModel = new SimpleTaskDialogModel(tr._("Warning")) {
               CheckBoxText = tr._("Do not show this message again"),
               CheckBoxVisible = true,
               ButtonText = tr._("OK")
            };
            frameworkModel.AddControl(new SimpleTaskLabel {
               Text = tr._("Unsupported .NET Framework version"),
               Description = tr._("Some plugins need a newer version of the .NET Framework.")
            });
            var frameworkDialog = new SimpleTaskDialog { DataContext = frameworkModel };
            win.HostDialog(frameworkDialog);
            if (frameworkModel.CheckBoxChecked) {
               Helper.AddWarningToIgnore(frameworkWarningKey);
            }
         }

         // Runs on a pool thread so the update check does not block this startup dialog sequence.
         if (!Helper.UpdateCheckDisabled && !eulaShown) {
            ThreadPool.QueueUserWorkItem(o => Singleton<UpdateHandling>.Instance.CheckForUpdates(win, false));
         }

         try {
            // Checked only when a plugin is found and its version is not zero.
            if (OfficePlugin.FindPlugin(out string pluginPath, out CKVersion pluginVersion) && !pluginVersion.IsZero) {
               var appVersion = new CKVersion(UtilityFunctions.ApplicationVersion);
               var minVersion = new CKVersion(MinOfficePluginVersion);
               var pluginBaseVersion = new CKVersion(pluginVersion.Major, pluginVersion.Minor, pluginVersion.Patch, 0u);
               // Incompatible when the minimum IsHigher than the plugin version, or when the
               // plugin's base version IsHigher than the application version.
               if (minVersion.IsHigher(pluginVersion) || pluginBaseVersion.IsHigher(appVersion)) {
                  // Set even when the warning dialog is suppressed, so the IPC layer knows about
                  // the mismatch regardless of the dialog setting.
                  LegacyIPCDispatch.IncompatiblePluginVersion = true;
                  if (!Properties.Settings.Default.IgnoreOfficePluginVersion) {
                     var versionModel = new SimpleTaskDialogModel(tr._("Warning")) {
                        CheckBoxText = tr._("Do not show this message again"),
                        CheckBoxVisible = true,
                        ButtonText = tr._("OK")
                     };
                     versionModel.AddControl(new SimpleTaskHTMLLabel {
                        Text = tr._("Incompatible Office plugin"),
                        Description = tr._("The installed Office plugin version {0} is not compatible with this version of the application.", pluginVersion.ToString(0))
                     });
                     var versionDialog = new SimpleTaskDialog { DataContext = versionModel };
                     win.HostDialog(versionDialog);
                     if (versionModel.CheckBoxChecked) {
                        Properties.Settings.Default.IgnoreOfficePluginVersion = true;
                        Properties.Settings.Default.Save();
                     }
                  }
               }
               else {
                  // A compatible plugin resets the ignore flag, so a later incompatibility shows
                  // the warning again.
                  Properties.Settings.Default.IgnoreOfficePluginVersion = false;
                  Properties.Settings.Default.Save();

                  string disabledWarningKey = "DisabledOfficePlugins";
                  // Names of the Office applications where the plugin is disabled. They are always
                  // logged, and the dialog is shown only if not ignored.
                  string[] disabledApps = OfficePlugin.GetDisabledPluginApps();
                  if (disabledApps.Length != 0) {
                     Logging.WriteInfo("Office plugin disabled in: " + string.Join(", ", disabledApps));
                     if (!Helper.IsWarningIgnored(disabledWarningKey)) {
                        var disabledModel = new SimpleTaskDialogModel(tr._("Warning")) {
                           CheckBoxText = tr._("Do not show this message again"),
                           CheckBoxVisible = true,
                           ButtonText = tr._("OK")
                        };
                        disabledModel.AddControl(new SimpleTaskLabel {
                           Text = tr._("Office plugin disabled"),
                           Description = tr._("The Office plugin is disabled in: {0}", string.Join(", ", disabledApps))
                        });
                        disabledModel.AddControl(new SimpleTaskButton {
                           Text = tr._("Enable plugin"),
                           Description = tr._("The Office plugin will be enabled again."),
                           Result = SimpleTaskResult.Yes
                        });
                        disabledModel.AddControl(new SimpleTaskButton {
                           Text = tr._("Ignore"),
                           Description = tr._("The Office plugin stays disabled."),
                           Result = SimpleTaskResult.Cancel
                        });
                        var disabledDialog = new SimpleTaskDialog { DataContext = disabledModel };
                        win.HostDialog(disabledDialog);
                        if (disabledModel.Result == SimpleTaskResult.Yes) {
                           // The result of re-enabling decides which message is shown.
                           if (!OfficePlugin.ReenablePlugin()) {
                              Message.Info(win, tr._("The Office plugin could not be enabled."));
                           }
                           else {
                              Message.Info(win, tr._("The Office plugin has been enabled. Please restart the Office applications."));
                           }
                        }
                        if (disabledModel.CheckBoxChecked) {
                           Helper.AddWarningToIgnore(disabledWarningKey);
                        }
                     }
                  }
               }
            }
         }
         catch {
         }

         // ConfigManager and PushNotificationManager are wired here after all earlier checks. Any
         // exception in the Office plugin block above is swallowed, so this setup still runs.
         Singleton<ConfigManager>.Instance.ConfigurationSaved += (s, a) => Singleton<PushNotificationManager>.Instance.WakeUpIpc();
         Singleton<ConfigManager>.Instance.General.ShowNotifications.PropertyChanged += NotificationPropertyChanged;
         Singleton<ConfigManager>.Instance.Phone.ShowNotifications.PropertyChanged += NotificationPropertyChanged;
         // The notification center starts when either the general or the phone notification
         // setting is on.
         if (Singleton<ConfigManager>.Instance.General.ShowNotifications.Value || PhoneManager.Instance.ShowNotifications) {
            Program.StartNotificationCenter();
         }
         // Push notifications start regardless of the notification settings.
         Singleton<PushNotificationManager>.Instance.Start();
      }

      #region Notification center, Push
      /// <summary>
      /// Reacts to both notification settings. If either is on, the notification center starts. If
      /// both are off, the push manager's IPC is closed.
      /// </summary>
      private void NotificationPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
      {
         if (Singleton<ConfigManager>.Instance.General.ShowNotifications.Value || PhoneManager.Instance.ShowNotifications) {
            Program.StartNotificationCenter();
         }
         else {
            // close named pipe in case it owns one
            Singleton<PushNotificationManager>.Instance.CloseIpc();
         }
      }
      #endregion

      #region Checkout management
      /// <summary>
      /// Inverts CheckoutManager.PrepareClose: true means the close must be cancelled.
      /// </summary>
      public bool LastAppWindowClosing(IParentWindow win)
      {
         // checkout manager
         return !CheckoutManager.PrepareClose(win);
      }

      /// <summary>
      /// Asks each connection in turn to disconnect. The first refusal returns true, which cancels
      /// the close, and the remaining connections are not asked. When all agree, push notifications
      /// and plugins are torn down and false is returned.
      /// </summary>
      public bool LastWindowClosing(IParentWindow win)
      {
         // Ask to disconnect every connection
         foreach (var connection in SystemConnection.Connections.ToArray()) {
            // The first loop skips null entries.
            if (connection != null) {
               string dialogCaption = tr._("Disconnect from DMS Server");
               string heading = tr._("Do you want to disconnect from the DMS Server '{0}'?");
               // Server connections and private connections get different captions and questions.
               // The connection name fills the {0} placeholder.
               if (connection.IsServerConnection) {
                  dialogCaption = tr._("Disconnect from Server");
                  heading = tr._("Do you want to disconnect from Server '{0}'?");
               }
               else {
                  dialogCaption = tr._("Disconnect from private connection");
                  heading = tr._("Do you want to disconnect from the private connection of user '{0}'?");
               }

               // UIDisconnect returning false means the user declined, which keeps the window
               // open.
               if (!connection.UIDisconnect(win, dialogCaption, heading, false)) {
                  return true;
               }
            }
         }

         // The push notifications and the plugins end only after every connection agreed to
         // disconnect, so a declined prompt leaves them running.
         Singleton<PushNotificationManager>.DisposeSingleton();
         // Iterates a copy, so unloading plugins cannot break the enumeration.
         foreach (var connection in SystemConnection.Connections.ToArray()) {
            connection.UnloadPlugins();
         }
         // Checkout cleanup runs last, after plugins are unloaded.
         CheckoutManager.DoClose();

         // False lets the closing window continue to close.
         return false;
      }
      #endregion

      #region Favorite Management
      /// <summary>
      /// Stored as ConnectionId for favorites without a connection. It also identifies DMS
      /// favorites that need no specific connection.
      /// </summary>
      const string ServerConnectionId = "_server_";

      /// <summary>
      /// Recreates each saved favorite as a tab in the given tab window. DMS favorites get a
      /// MainWindow that navigates to the start page, and plugin favorites are restored by the
      /// plugin's addon. Each tab is added at once, and its window is created later on the
      /// dispatcher. On an exception the tasks collected so far are still awaited.
      /// </summary>
      private Task ConnectAndOpenFavoriteWindows(IEnumerable<SystemConnection> connections, SystemConnection selectedConnection, TabWindowInfo info)
      {
         List<Task> awaiter = new List<Task>();
         try {
            // check for an existing favorite
            if (Properties.Settings.Default.FavoriteWindows == null ||
                Properties.Settings.Default.FavoriteWindows.Count == 0)
               return Task.CompletedTask;

            // Each favorite is handled independently. A missing connection or plugin skips only
            // that entry.
            foreach (var item in Properties.Settings.Default.FavoriteWindows) {
               SystemConnection con = null;
               // A connection is required unless the entry uses the server marker and has no
               // plugin name. Entries whose connection is not connected are skipped.
               if (item.ConnectionId != ServerConnectionId || !string.IsNullOrEmpty(item.PluginName)) {
                  con = connections.FirstOrDefault(a => a.Connected && a.ServerUserId == item.ConnectionId);
                  if (con == null)
                     continue;
               }

               AppWindowTabModel tabModel = new AppWindowTabModel();
               tabModel.Title = item.Title;

               Func<IAppParentWindow, IAppWindow> createFunc;
               // An empty plugin name marks a DMS main window favorite.
               if (string.IsNullOrEmpty(item.PluginName)) {
                  // Each DMS favorite replaces the source. The first PushDMSMainWindow completes
                  // whichever source is current, which releases waiters in GetOrStartDMSWindow.
                  dmsWindowsTcs = new TaskCompletionSource<object>();
                  createFunc = model => {
                     var w = new MainWindow();
                     var main = new MainWindowModel(model);

                     main.TabModel = tabModel;

                     w.DataContext = main;
                     w.Closing += CloseMainWindow;
                     w.ParentWindow = model;
                     PushDMSMainWindow(main);

                     // goto path after window is loaded and shown
                     info.Window.Dispatcher.InvokeAsync(() => {
                        // Navigates only with a connected selected connection and the same
                        // command-line guard as RunHomeView, so it does not compete with link or
                        // container handling.
                        if ((selectedConnection?.Connected == true) &&
                           CommandLineHelper.NotDefined(Program.cID_CONTAINER, Program.cID_HIDE_MAINWINDOW) &&
                           CommandLineHelper.HasWrappedValue(Program.cID_HIDE_MAINWINDOW) == false) {
                           GotoPath gotoPath = new GotoPath {
                              Server = selectedConnection
                           };
                           main.GotoPath(gotoPath);
                        }
                     });

                     tabModel.Window = w;
                     return w;
                  };
               }
               else {
                  // con is non-null here, because a non-empty plugin name always forces the
                  // connection lookup above.
                  var selectedPlugin = con.Plugins.FirstOrDefault(a => a.Name == item.PluginName);
                  if (selectedPlugin == null)
                     continue;

                  createFunc = model => {
                     // The addon rebuilds its window from the stored restore id and parameter.
                     var window = selectedPlugin.Addon.RestoreWindow(model, item.RestoreId, item.RestoreParam);
                     // A failed restore removes the tab on the UI thread, deletes the favorite
                     // (enable false) and returns null, so ShowAppWindowInt registers nothing.
                     if (window == null) {
                        Application.Current.Dispatcher.InvokeAsync(delegate () { return info.Model.Tabs.Remove(tabModel); });
                        SetFavorite(con, item.PluginName, string.Empty, item.RestoreId, null, false);
                        return null;
                     }
                     tabModel.Window = window;
                     return window;
                  };
               }

               // The tab is added before its window exists. Passing the tab model makes
               // ShowAppWindowInt skip the tab window placement.
               info.Model.Tabs.Add(tabModel);
               // Each window is created on the application dispatcher, in the order the favorites
               // were read.
               awaiter.Add(ShowAppWindowAsync(null, createFunc, tabModel));
            }
         }
         catch (Exception ex) {
            Logging.WriteException(ex);
         }

         // Completes when every queued window has been created or rejected.
         return Task.WhenAll(awaiter);
      }
      /// <summary>
      /// Determines if the given connection + windowId is saved in the configuration
      /// </summary>
      /// <param name="connection"></param>
      /// <param name="pluginName"></param>
      /// <param name="restoreId"></param>
      /// <returns></returns>
      public bool IsFavorite(SystemConnection connection, string pluginName, string restoreId)
      {
         // Matching uses the connection's ServerUserId or the server marker for a null connection,
         // the plugin name with null treated as empty, and the exact restore id.
         var list = Properties.Settings.Default.FavoriteWindows;
         if (list == null)
            return false;

         // Title and restore parameter do not take part in the match.
         return list.Any(a => a.ConnectionId == (connection?.ServerUserId ?? ServerConnectionId) && a.PluginName == (pluginName ?? string.Empty) && a.RestoreId == restoreId);
      }

      /// <summary>
      /// Under lock(this), adds a favorite if no matching entry exists, or removes every matching
      /// entry. The settings are saved in both cases. A null plugin name is stored as empty, so
      /// IsFavorite matches it later.
      /// </summary>
      public void SetFavorite(SystemConnection connection, string pluginName, string currentTitle, string restoreId, string restoreParam, bool enable)
      {
         // The lock serializes changes to the shared favorites list and its save.
         lock (this) {
            if (pluginName == null)
               pluginName = string.Empty;

            if (Properties.Settings.Default.FavoriteWindows == null)
               Properties.Settings.Default.FavoriteWindows = new WindowFavoriteList();

            // Adding is skipped when an entry with the same connection, plugin name and restore id
            // already exists, so duplicates are not stored.
            if (enable) {
               if (!IsFavorite(connection, pluginName, restoreId)) {
                  Properties.Settings.Default.FavoriteWindows.Add(new WindowFavorite {
                     ConnectionId = connection?.ServerUserId ?? ServerConnectionId,
                     Title = currentTitle,
                     PluginName = pluginName,
                     RestoreId = restoreId,
                     RestoreParam = restoreParam
                  });
               }
            }
            else {
               // RemoveAll removes every entry with that connection, plugin name and restore id.
               Properties.Settings.Default.FavoriteWindows.RemoveAll(a => a.ConnectionId == (connection?.ServerUserId ?? ServerConnectionId) && a.PluginName == pluginName && a.RestoreId == restoreId);
            }

            // Saved even when nothing changed.
            Properties.Settings.Default.Save();
         }
      }
      #endregion

      #region HomeView: Window Search / Resolution

      /// <summary>
      /// Returns the tab window whose Tabs contains this exact model instance, or null.
      /// </summary>
      public TabWindowInfo GetTabWindow(ITabModel model)
      {
         rwLock.EnterReadLock();
         try {
            return tabWindows.FirstOrDefault(a => a.Model.Tabs.Contains(model));
         }
         finally { rwLock.ExitReadLock(); }
      }
      #endregion

      /// <summary>
      /// Parent window of the initial tab of a tab window.
      /// </summary>
      private sealed partial class AppParentWindow : WpfParentWindowEx
      {
         /// <summary>
         /// When non-empty, this tab id replaces the base Id, so the initial tab's parent window
         /// matches lookups by its tab id.
         /// </summary>
         private string tabId;

         /// <summary>
         /// An empty or null tabId falls back to the base Id.
         /// </summary>
         public override string Id {
            get {
               if (!string.IsNullOrEmpty(tabId)) {
                  return tabId;
               }
               return base.Id;
            }
         }
      }

      /// <summary>
      /// Groups a tab window with its model, its optional initial tab and the parent window of that
      /// tab. CreateTabWindow creates one per window, and the lookups in this class search these
      /// entries.
      /// </summary>
      public class TabWindowInfo
      {
         public TabWindowModel Model { get; set; }

         public TabWindow Window { get; set; }

         public ITabModel InitialTab { get; set; }

         public ParentWindowEx InitialWindow { get; set; }
      }
   }
}
