/*
 * Runs the program as a notification-area icon that keeps a NotificationManager alive for pending
 * notifications. The constructor sets up connections and translations and builds a context menu
 * that shows pending notifications, toggles starting with Windows, and exits. It then registers
 * itself with the IPC interface and creates and starts the manager. When asked to end with the
 * last instance while autostart is off, it calls StartKill; switching autostart calls StopKill.
 * Exit disposes the manager and the icon and ends the message loop.
 */
using TorroNix.IPC;
using TorroNix.Notifications;
using MelnoTec.Common;
using MelnoTec.DMS;
using Microsoft.Win32;
using System;
using System.Windows.Forms;

namespace TorroNix {
	class NotificationTrayItem : ApplicationContext {

		public static string RegName = tr._("Benachrichtigungen von MelveVo");

		private NotifyIcon trayIcon = new NotifyIcon();
		private MenuItem mnuShowNow;

		private NotificationManager m_notyfiManager;

		private bool killAfterInstance;

		public NotificationTrayItem(bool killWithLastInstance) {
            ConnectionManager.InitConnections();
            Singleton<TranslationManager, TranslationManager>.Instance.Initialize();
            trayIcon.Icon = Helper.GetResourceFileAsIcon("TorroNix.Resources.Images.favicon.ico", null);
			trayIcon.Visible = true;
			trayIcon.ContextMenu = new ContextMenu();

			mnuShowNow = new MenuItem(tr._("Ausstehende Benachrichtigungen anzeigen"));
			mnuShowNow.Click += mnuShowNow_Click;
			mnuShowNow.DefaultItem = true;
            // The item's visibility follows the ShowNotifications setting; UpdateConfig applies it
            // again after that setting changes.
            mnuShowNow.Visible = Singleton<ConfigManager, ConfigManager>.Instance.General.ShowNotifications.Value;
			trayIcon.ContextMenu.MenuItems.Add(mnuShowNow);

			MenuItem mnuStartWindows = new MenuItem(tr._("Mit Windows Starten"));
			bool autostart = IsAutostart;
			killAfterInstance = killWithLastInstance;
			mnuStartWindows.Checked = autostart;
			mnuStartWindows.Click += (a, b) => {
				MenuItem menItem = a as MenuItem;
				if (menItem != null) {
					// Stores the opposite of the current check mark, then reads the registry again
					// so the mark shows what was actually stored, and finally calls StopKill on
					// the manager if one exists.
					IsAutostart = !menItem.Checked;
					menItem.Checked = IsAutostart;
					Manager?.StopKill();
				}
			};
			trayIcon.ContextMenu.MenuItems.Add(mnuStartWindows);

			trayIcon.ContextMenu.MenuItems.Add(new MenuItem(tr._("Beenden"), (a,b) => Exit()));

			trayIcon.MouseDoubleClick += trayIcon_MouseDoubleClick;

			IPCNotificationInterface.TrayItem = this;

			// The manager must be set before the StartKill and Start calls below, which reach it
			// through Manager.
			Manager_set(new NotificationManager(this));

			if(killAfterInstance && !autostart)
				Manager.StartKill();

			Manager.Start();
		}

		public void UpdateConfig() {
            mnuShowNow.Visible = Singleton<ConfigManager, ConfigManager>.Instance.General.ShowNotifications.Value;
		}

		public NotificationManager Manager { get { return m_notyfiManager; } }

		private void Manager_set(NotificationManager mgr) {
			m_notyfiManager = mgr;
		}

		/// <summary>
		/// Autostart is on when a value named RegName exists under the current user's Run key; a
		/// missing key reads as off.
		/// </summary>
		public static bool IsAutostart {
			get {
				using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(
						@"Software\Microsoft\Windows\CurrentVersion\Run", false)) {
					return registryKey != null && registryKey.GetValue(RegName) != null;
				}
			}
			set {
				// Writes only when the state changes: enabling stores the executable path with
				// -background appended, and disabling deletes the value without failing if it is
				// already gone.
				if (value != IsAutostart) {
					using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(
							@"Software\Microsoft\Windows\CurrentVersion\Run", true)) {
						if (value) {
							registryKey.SetValue(RegName, Application.ExecutablePath + " -background");
						} else {
							registryKey.DeleteValue(RegName, false);
						}
					}
				}
			}
		}

		
		void trayIcon_MouseDoubleClick(object sender, MouseEventArgs e) {
			Manager.ShowDialog(true);
		}

		public void Exit() {
			// Disposing the icon removes it from the tray, and Application.Exit then ends the
			// message loop this context runs.
			Manager.Dispose();
			Manager_set(null);
			trayIcon.Dispose();
			Application.Exit();
		}


		void mnuShowNow_Click(object sender, EventArgs e) {
			Manager.ShowDialog(true);
		}

	}
}
