/*
 * Config tree page for one connection's server mail settings. Edits live in a MailSettingsModel
 * bound to a ServerMailSettings view. Editing is guarded by the server-side named lock "$.Email",
 * which PerformAquireLock toggles: it acquires the lock, or saves or rolls back and then releases
 * it. PerformSave sends the model to the server and then reloads from it. Rollback and
 * MailConfigurationChanged events reload from the connection's cached configuration, and the
 * events do so only while this item holds no lock. The view can also call three actions: sending a
 * test mail, writing a PEM file and generating a new certificate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using TorroNix.Config.Views;
using TorroNix.Models;
using TorroNix.Views;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.ClientPlugin.Base.Translator;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.Mapping;
using MelnoTec.SME.GUI.Controls.FileBrowser;
using MelnoTec.SME.GUI.Extensions;
using Microsoft.Win32;

namespace TorroNix.Config;

internal class ServerMailSettingsItem : ConfigTreeItemBase
{
	private SystemConnection m_connection;

	private ServerMailSettings m_editControl;

	private MailSettingsModel m_model;

	private EntryLock m_Lock;

	private bool NoOAuth
	{
		get
		{
			// True only when the permissions list exists and contains the flag. A missing
			// connection, configuration or list yields false, so OAuth stays enabled in the model.
			bool? flag = m_connection?.Configuration?.Permissions?.Contains(DMSConnection.NO_OAUTH_EMAIL);
			if (!flag.HasValue)
			{
				return false;
			}
			return flag == true;
		}
	}

	private bool NoSMIME
	{
		get
		{
			// Follows the same rule as NoOAuth. S/MIME is offered unless the flag is present.
			bool? flag = m_connection?.Configuration?.Permissions?.Contains(DMSConnection.NO_SMIME);
			if (!flag.HasValue)
			{
				return false;
			}
			return flag == true;
		}
	}

	public override FrameworkElement EditControl => m_editControl;

	public override bool HasChanged => m_model.HasChanges;

	public override bool CanSave
	{
		get
		{
			// A missing model or invalid input blocks saving before the base checks run.
			if (m_model?.IsValid != true)
			{
				return false;
			}
			return base.CanSave;
		}
	}

	public ServerMailSettingsItem(ServerConfigItem parent)
		: base(parent, parent.Id + ".mailsettings", tr._("EMail settings"))
	{
		m_connection = parent.Connection;
		IconName = "mail";
		LockId = "$.Email";
		Init();
		// The weak subscription keeps the connection from holding this item alive. Dispose removes
		// it.
		WeakEventManager<SystemConnection, EventArgs>.AddHandler(m_connection, "MailConfigurationChanged", UpdateData);
	}

	private void Init()
	{
		// Init disposes the old model before replacing it. The view is reused and only gets the
		// new DataContext.
		if (m_model != null)
		{
			m_model.Dispose();
		}
		m_model = new MailSettingsModel(this, m_connection?.MailConfiguration, !NoOAuth, !NoSMIME);
		if (m_editControl == null)
		{
			m_editControl = new ServerMailSettings();
		}
		m_editControl.DataContext = m_model;
	}

	public override void PerformSave(bool allowException)
	{
		try
		{
			m_connection.SetMailConfiguration(m_model.ToConnData());
		}
		catch (Exception e)
		{
			if (allowException)
			{
				throw;
			}
			ShowSaveError(e.Message);
			// Returning here skips the reload, so the user's edits survive a failed save.
			return;
		}
		// A successful save reloads fresh data from the server rather than the cached
		// configuration.
		UpdateData(fromServer: true);
	}

	public override void PerformRollback()
	{
		UpdateData(fromServer: false);
	}

	private void UpdateData(object sender, EventArgs args)
	{
		// External changes are ignored while this item holds the lock, so they cannot overwrite
		// edits in progress. The reload is queued on the view's dispatcher. Without a view it does
		// not happen.
		if (!HasLock)
		{
			m_editControl?.Dispatcher.InvokeAsync(delegate
			{
				UpdateData(fromServer: false);
			});
		}
	}

	private void UpdateData(bool fromServer)
	{
		m_model.UpdateData(fromServer ? m_connection?.GetMailConfiguration() : m_connection?.MailConfiguration, !NoOAuth, !NoSMIME);
	}

	public override void PerformAquireLock()
	{
		if (!HasLock)
		{
			try
			{
				// A leftover lock object is released before a new lock is requested.
				if (m_Lock != null)
				{
					PerformReleaseLock();
				}
				m_Lock = m_connection.AcquireNamedLock(LockId);
				base.PerformAquireLock();
			}
			catch (Exception ex)
			{
				// Any partial lock state is cleared. An already-locked result shows who holds the
				// lock, taken from SubMessage.
				PerformReleaseLock();
				if (ex is DMSException { Type: RequestResultType.RE_ALREADY_LOCKED } dMSException)
				{
					ShowError(tr._("This resource is locked by:{0}\nPlease make sure, that no other user is editing the settings.", dMSException.SubMessage));
				}
				else
				{
					ShowError(tr._("Error acquiring lock:{0}", ex.Message));
				}
			}
		}
		else
		{
			// The lock is kept when disconnected or when AskForSave declines. Unsaved changes are
			// rolled back before the release.
			if (!m_connection.Connected || !Model.AskForSave(this, false))
			{
				return;
			}
			if (HasChanged)
			{
				PerformRollback();
			}
			PerformReleaseLock();
		}
		// Runs after acquiring, after a failed acquisition and after a release, but not after the
		// early return.
		RaisePropertiesChanged();
	}

	public override bool PerformReleaseLock()
	{
		try
		{
			if (m_Lock != null)
			{
				// The server lock is released first. If that throws, m_Lock is kept, the base
				// release is skipped and false is returned. The finally block raises property
				// changes on every path.
				m_Lock.Release(false);
				m_Lock = null;
			}
			return base.PerformReleaseLock();
		}
		catch (Exception ex)
		{
			ShowError(tr._("Error releasing lock:{0}", ex.Message));
			return false;
		}
		finally
		{
			RaisePropertiesChanged();
		}
	}

	public void SendTestMail(string profile)
	{
		if (string.IsNullOrWhiteSpace(profile))
		{
			return;
		}
		List<QueryStringValuesProperties> list = new List<QueryStringValuesProperties>();
		QueryStringValuesProperties queryStringValuesProperties = new QueryStringValuesProperties
		{
			ValueName = tr._("Sender address"),
			Criteria = (string s, IEnumerable<string> addrList) => !string.IsNullOrWhiteSpace(s) && !s.Any((char c) => char.IsWhiteSpace(c) && c != ' ')
		};
		QueryStringValuesProperties item = new QueryStringValuesProperties
		{
			ValueName = tr._("Recipient(s) address"),
			Criteria = (string s, IEnumerable<string> addrList) => !string.IsNullOrWhiteSpace(s) && !s.Any((char c) => char.IsWhiteSpace(c) && c != ' ')
		};
		list.Add(queryStringValuesProperties);
		list.Add(item);
		QueryStringDialog queryStringDialog = new QueryStringDialog
		{
			DialogTitle = tr._("Send test email"),
			Values = list.ToArray()
		};
		// A cancelled dialog, or a null result, sends nothing.
		if (!((IParentWindow)HelperService).HostDialog(queryStringDialog).GetValueOrDefault())
		{
			return;
		}
		try
		{
			// NewValue holds the entered sender and recipients. The mail uses the current UI
			// language.
			m_connection.SendSystemMail(queryStringValuesProperties.NewValue, item.NewValue, profile, null, null, TranslationManager.CurrentLanguage);
		}
		catch (Exception ex)
		{
			Logging.WriteException(ex);
			if (ex is DMSException dMSException)
			{
				ShowError(tr._("Send test email failed:\n{0}\n{1}", ex.Message, dMSException.SubMessage));
			}
			else
			{
				ShowError(tr._("Send test email failed:\n{0}", ex.Message));
			}
		}
	}

	public void CreatePemFile(string path, string pem)
	{
		try
		{
			// File.Create overwrites an existing file at the path.
			using (System.IO.FileStream fileStream = System.IO.File.Create(path))
			{
				using StreamWriter streamWriter = new StreamWriter(fileStream)
				{
					AutoFlush = true
				};
				streamWriter.Write(pem);
			}
			ShowMessage(tr._("Certificate successfully exported."));
		}
		catch (Exception ex)
		{
			Logging.WriteException(ex);
			ShowError(tr._("Failed to save certificate to file: {0}", ex.Message));
		}
	}

	public void GenerateCertificate(string profileName)
	{
		if (string.IsNullOrEmpty(profileName))
		{
			return;
		}
		try
		{
			m_connection.GenerateNewMailCertificate(profileName);
			// Reloads from the server so the new certificate appears in the model.
			UpdateData(fromServer: true);
		}
		catch (Exception ex)
		{
			Logging.WriteException(ex);
			ShowError(tr._("Failed to generate new certificate: {0}", ex.Message));
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// Unsubscribes and disposes the model, then detaches the view so it no longer
			// references the model.
			WeakEventManager<SystemConnection, EventArgs>.RemoveHandler(m_connection, "MailConfigurationChanged", UpdateData);
			m_model?.Dispose();
			if (m_editControl != null)
			{
				m_editControl.DataContext = null;
				m_editControl = null;
			}
		}
		base.Dispose(disposing);
	}
}
