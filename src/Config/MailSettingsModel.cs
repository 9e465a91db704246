/*
 * Holds the editable list of mail server entries for a server mail settings config item and tracks
 * whether they differ from the last loaded state. UpdateData rebuilds the list from a
 * MailConnectionConfiguration, resolves the favorite notification server by name from
 * AdditionalData, picks a selected entry, and then records a snapshot through SaveCurrentSettings.
 * HasChanges compares the live list against that snapshot, and ToConnData turns the list back into
 * a configuration. Add and remove commands are enabled only while the parent holds a lock, and
 * certificate, PEM and test mail requests are passed on to the parent item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using DevExpress.Xpf.Grid;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.UI.Plugin.API;
using MelnoTec.DMS.UI.Plugin.Base;
using MelnoTec.DMS.UI.Plugin.Base.ControlHelpers;
using MelnoTec.SecureMail;
using System.Security.Cryptography.X509Certificates;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;

namespace TorroNix.Config
{
	internal class MailSettingsModel : DevExpress.Mvvm.ViewModelBase, IDisposable
	{
		/// <summary>
		/// Favorite server name at the last snapshot; HasChanges compares it with the current
		/// favorite's name.
		/// </summary>
		private string m_lastFavoriteUpdateNotificationServer;
		/// <summary>
		/// Key under which the favorite server name is read from and written to AdditionalData.
		/// </summary>
		private readonly string FavoriteUpdateServerKey = "FavoriteUpdateServer";
		/// <summary>
		/// Server names in list order at the last snapshot; starts empty, so servers added to a
		/// model built without data count as changes.
		/// </summary>
		private string[] m_lastMailServers = Array.Empty<string>();
		private ServerMailSettingsItem m_parent;
		private bool disposedValue;

		public MailSettingsModel(ServerMailSettingsItem parent)
		{
			m_parent = parent;
			MailServers = new ObservableCollection<MailServerSettings>();
		}

		public MailSettingsModel(ServerMailSettingsItem parent, MailConnectionConfiguration mcc, bool hasOAuthPermission, bool hasSMimePermission)
			: this(parent)
		{
			UpdateData(mcc, hasOAuthPermission, hasSMimePermission);
		}

		public bool HasOAuthPermission
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}
		public bool HasSMime
		{
			get { return GetValue<bool>(); }
			set { SetValue(value); }
		}

		#region public properties - w/o update
		public ObservableCollection<MailServerSettings> MailServers
		{
			get { return GetValue<ObservableCollection<MailServerSettings>>(); }
			set { SetValue(value); }
		}

		public MailServerSettings SelectedServer
		{
			get { return GetValue<MailServerSettings>(); }
			// The callback runs after the selection changes, so the newly selected entry refreshes
			// its GUI properties.
			set { SetValue(value, RefreshSelectedServer); }
		}

		private void RefreshSelectedServer()
		{
			if (SelectedServer != null)
				SelectedServer.UpdateGuiProperties();
		}

		public MailServerSettings FavoriteUpdateNotificationServer
		{
			get { return GetValue<MailServerSettings>(); }
			set { SetValue(value); }
		}
		#endregion

		#region command methods
		[DevExpress.Mvvm.DataAnnotations.CommandAttribute()]
		public void AddSmtpServer()
		{
			// New entries start with an empty name and copy the model's current OAuth and S/MIME
			// flags.
			var newServer = new SmtpServerSettings(this, string.Empty, false)
			{
				HasOAuthPermission = HasOAuthPermission,
				HasSMime = HasSMime
			};

			MailServers.Add(newServer);
			SelectedServer = newServer;
			RaisePropertyChanged("MailServers");
		}

		public bool CanAddSmtpServer()
		{
			return Parent.HasLock;
		}

		[DevExpress.Mvvm.DataAnnotations.CommandAttribute()]
		public void RemoveMailServer()
		{
			// The favorite is cleared when its name matches the removed entry, so it is not left
			// pointing at a server that left the list.
			if (FavoriteUpdateNotificationServer != null &&
				string.Equals(FavoriteUpdateNotificationServer.Name, SelectedServer.Name))
			{
				FavoriteUpdateNotificationServer = null;
			}

			MailServers.Remove(SelectedServer);
			// Selection moves to the first entry with ShowServerDetails, or to null if there is
			// none.
			UpdateSelectedServer();
			RaisePropertyChanged("MailServers");
		}

		public bool CanRemoveMailServer()
		{
			// A null selection yields false, so nothing can be removed without a selected entry.
			return Parent.HasLock && (SelectedServer?.AllowRemove ?? false);
		}

		[DevExpress.Mvvm.DataAnnotations.CommandAttribute()]
		public void GetContextMenu(DevExpress.Xpf.Grid.GridMenuEventArgs e)
		{
			if (SelectedServer != null)
			{
				int index = 0;
				// Items are inserted at indexes 0, 1, 2 and so on, keeping the entry's own order
				// at the start of the grid menu.
				foreach (var item in SelectedServer.ContextMenuItems)
				{
					e.Customizations.Add(new DevExpress.Xpf.Bars.InsertBarItemAction
					{
						Item = item,
						ItemIndex = index++
					});
				}
			}
		}

		[DevExpress.Mvvm.DataAnnotations.CommandAttribute()]
		public void FilterServerDisplay(DevExpress.Xpf.Grid.RowFilterEventArgs e)
		{
			// filter out server settings that are not serverside
			if (MailServers.ElementAtOrDefault(e.ListSourceRowIndex)?.ShowServerDetails != true)
			{
				// Rows with no matching entry, or whose entry does not show server details, are
				// hidden; Handled makes the grid use this Visible value.
				e.Visible = false;
				e.Handled = true;
			}
		}

		/// <summary>
		/// saves a given PEM file to a given filepath
		/// </summary>
		public void CreatePemFile(string path, string pem)
		{
			if (!String.IsNullOrEmpty(path) && !String.IsNullOrEmpty(pem))
			{
				m_parent.CreatePemFile(path, pem);
			}
		}

		/// <summary>
		/// generates an S/MIME certificate for the given mail server
		/// </summary>
		public void GenerateCertificate(MailServerSettings ms)
		{
			if (!String.IsNullOrEmpty(ms?.Name))
				m_parent.GenerateCertificate(ms?.Name);
		}

		public void SendTestMail(MailServerSettings ms)
		{
			if (!String.IsNullOrEmpty(ms?.Name))
				m_parent.SendTestMail(ms.Name);
		}



		#endregion

		public ConfigTreeItemBase Parent => m_parent;

		#region Update funcitonality - for my view and model

		public bool HasChanges
		{
			get
			{
				// Order matters: a snapshot of [A, B] against a current list of [B, A] passes the
				// count check but fails SequenceEqual, so this returns true.
				if (MailServers.Count() != m_lastMailServers.Length ||
					!UtilityFunctions.NullEmptyEquals(m_lastFavoriteUpdateNotificationServer, FavoriteUpdateNotificationServer?.Name) ||
					MailServers.Any(a => a.HasChanges) ||
					!m_lastMailServers.SequenceEqual(MailServers.Select(a => a.Name)))
					return true; // one item has changed

				return false; // no item changed
			}
		}

		/// <summary>
		/// A null or empty list counts as valid; otherwise every entry must be valid.
		/// </summary>
		public bool IsValid => MailServers?.Any() != true || MailServers.All(a => a.IsValid);

		/// <summary>
		/// True when any entry was not loaded from the server.
		/// </summary>
		public bool HasNewProfiles => MailServers.Any(a => !a.FromServer);

		public void UpdateData(MailConnectionConfiguration mcc, bool hasOAuthPermission, bool hasSMimePermission)
		{
			HasOAuthPermission = hasOAuthPermission;
			HasSMime = hasSMimePermission;
			// The favorite and the list are reset first, so data missing from mcc leaves no stale
			// entries.
			FavoriteUpdateNotificationServer = null;
			MailServers.Clear();

			if (mcc?.SmtpConnectionConfigurations?.Any() == true)
			{
				foreach (var serverItem in mcc.SmtpConnectionConfigurations)
				{
					// Preset entries are built from the display name and name only, without the
					// permission flags.
					if (serverItem.IsPreset)
						MailServers.Add(new SmtpPreset(this, serverItem.DisplayName, serverItem.Name));
					else
						MailServers.Add(new SmtpServerSettings(this, serverItem)
						{
							HasOAuthPermission = hasOAuthPermission,
							HasSMime = hasSMimePermission
						});
				}
			}

			if (mcc?.AdditionalData?.Any() == true && mcc.AdditionalData.TryGetValue(FavoriteUpdateServerKey, out var favoriteSetting))
			{
				if (!string.IsNullOrWhiteSpace(favoriteSetting))
				{
					// The first entry whose name exactly matches is used; if none matches, the
					// favorite stays null and a warning is logged.
					FavoriteUpdateNotificationServer = MailServers.FirstOrDefault(a => string.Equals(a?.Name, favoriteSetting));
					if (FavoriteUpdateNotificationServer == null)
						Logging.WriteWarn("Can not find details for smtp server {0}", favoriteSetting);
				}
				else
				{
					FavoriteUpdateNotificationServer = null;
					Logging.WriteDebug("Favorite smtp server is set to no selection.");
				}
			}

			UpdateSelectedServer();

			RaisePropertyChanged("MailServers");
			// The snapshot is taken last, so the freshly loaded list and favorite become the
			// baseline for HasChanges.
			SaveCurrentSettings();
		}

		private void SaveCurrentSettings()
		{
			m_lastMailServers = MailServers.Select(a => a.Name).ToArray();
			m_lastFavoriteUpdateNotificationServer = FavoriteUpdateNotificationServer?.Name;
			foreach (var server in MailServers)
			{
				server.SaveCurrentSettings();
			}
		}

		private void UpdateSelectedServer(string name = null)
		{
			if (!string.IsNullOrEmpty(name))
				SelectedServer = MailServers?.FirstOrDefault(a => string.Equals(name, a.Name) && a.ShowServerDetails);
			else
				SelectedServer = MailServers?.FirstOrDefault(a => a.ShowServerDetails);
		}

		/// <summary>
		/// The favorite key is written with an empty string when no favorite is set, so the output
		/// always contains it.
		/// </summary>
		public MailConnectionConfiguration ToConnData() =>
			new MailConnectionConfiguration
			{
				SmtpConnectionConfigurations = MailServers.OfType<SmtpServerSettings>().Select(a => a.ToConnData()).ToArray(),
				AdditionalData = new Dictionary<string, string>
				{
					{ FavoriteUpdateServerKey, FavoriteUpdateNotificationServer?.Name ?? string.Empty }
				}
			};

		#endregion

		#region IDisposable Support
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					// Drops the collection reference; disposedValue turns later calls into no-ops.
					MailServers = null;
				}

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
