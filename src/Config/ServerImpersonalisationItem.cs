/*
 * Config tree page that lists a connection's impersonation tokens and lets the user end them. Each
 * token is wrapped in a TokenWrapper for display. Ending a token moves it from Tokens into
 * tokensToRemove, and a non-empty tokensToRemove is what HasChanged reports. Nothing reaches the
 * server until PerformSave drops all collected tokens in one progress job and reloads the list.
 * Rollback, and every later access to the edit control, also reloads from the server when
 * connected, which discards any pending removals.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorroNix.Config.Views;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.ClientPlugin.Base.Translator;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Mvvm;

namespace TorroNix.Config;

internal class ServerImpersonalisationItem : ConfigTreeItemBase
{
	public class TokenWrapper
	{
		private ImpersonalisationToken m_Token;

		public ImpersonalisationToken Token => m_Token;

		public string ApplicationName => m_Token.ApplicationName;

		/// <summary>
		/// Shows the display name followed by the account name in parentheses.
		/// </summary>
		public string RequesterDisplayName => m_Token.RequesterDisplayName + " (" + m_Token.RequesterName + ")";

		public string Expires
		{
			get
			{
				// "G" is the general date/time format of the current culture.
				return m_Token.Expires.ToString("G");
			}
		}

		internal TokenWrapper(ImpersonalisationToken token)
		{
			m_Token = token;
		}
	}

	private SystemConnection m_Connection;

	private Control m_EditControl;

	private ConfigModel m_ConfigModel;

	private List<ImpersonalisationToken> tokensToRemove = new List<ImpersonalisationToken>();

	public DelegateCommand EndImpersonalisationCommand { get; private set; }

	public ObservableCollection<TokenWrapper> Tokens { get; set; }

	public TokenWrapper SelectedToken { get; set; }

	public override bool HasChanged => tokensToRemove.Count > 0;

	public override int SortIndex => 30;

	public override FrameworkElement EditControl
	{
		get
		{
			// The view is built on first access. Later accesses refresh from the server, so
			// returning to the page drops unsaved removals.
			if (m_EditControl == null)
			{
				m_EditControl = new ServerImpersonalisation
				{
					DataContext = this
				};
			}
			else
			{
				UpdateInfos();
			}
			return m_EditControl;
		}
	}

	public ServerImpersonalisationItem(ServerConfigItem parent, ConfigModel configModel, IEnumerable<ImpersonalisationToken> impersonalisationTokens)
		: base(parent, parent.Id + ".impersonalisation", tr._("Impersonation"))
	{
		m_Connection = parent.Connection;
		m_ConfigModel = configModel;
		IconName = "switchuser";
		EndImpersonalisationCommand = new DelegateCommand(PerformEnd, CanEnd);
		InitInfos(impersonalisationTokens);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && m_EditControl != null)
		{
			m_EditControl.DataContext = null;
			m_EditControl = null;
		}
		base.Dispose(disposing);
	}

	private void UpdateInfos()
	{
		// When disconnected, both the list and the pending removals are left as they are.
		if (m_Connection.Connected)
		{
			UpdateInfos(m_Connection.GetServerInformations().ImpersonalisationTokens);
		}
	}

	public override void PerformSave(bool allowException)
	{
		try
		{
			Action<IProgressParentWindow> job = delegate
			{
				// All pending tokens are sent in a single call.
				m_Connection.ContentConnection.DropImpersonalisationTokens((from token in tokensToRemove
				select token.Token).ToArray());
			};
			// NoCancel keeps the drop from being interrupted halfway. HelperService is null when
			// there is no config model.
			ProgressWrapper.RunJob((IParentWindow)m_ConfigModel?.HelperService, tr._("Impersonation removal"), job, ProgressWindow.Options.NoCancel);
			// The reload also empties tokensToRemove, so HasChanged turns false, but only when
			// connected.
			UpdateInfos();
		}
		catch (Exception e)
		{
			// With allowException the caller handles the failure. Otherwise the error is shown and
			// the pending removals stay for another attempt.
			if (allowException)
			{
				throw;
			}
			ShowSaveError(e.Message);
		}
	}

	public override void PerformRollback()
	{
		UpdateInfos();
	}

	private void InitInfos(IEnumerable<ImpersonalisationToken> impersonalisationTokens)
	{
		Tokens = new ObservableCollection<TokenWrapper>();
		UpdateInfos(impersonalisationTokens);
	}

	private void UpdateInfos(IEnumerable<ImpersonalisationToken> tokens)
	{
		// Both lists are cleared on every reload. The selection resets to the first token, or to
		// null if there are none.
		Tokens.Clear();
		tokensToRemove.Clear();
		if (tokens != null)
		{
			foreach (ImpersonalisationToken token in tokens)
			{
				Tokens.Add(new TokenWrapper(token));
			}
		}
		if (Tokens.Count > 0)
		{
			SelectedToken = Tokens[0];
		}
		else
		{
			SelectedToken = null;
		}
	}

	private void PerformEnd()
	{
		TokenWrapper tokenWrapper = SelectedToken;
		// After a removal the first remaining token is selected. For example, ending the second of
		// three tokens selects the first, and ending the last one leaves the selection null, so
		// CanEnd becomes false.
		if (tokenWrapper != null)
		{
			tokensToRemove.Add(tokenWrapper.Token);
			Tokens.Remove(tokenWrapper);
		}
		if (Tokens.Count > 0)
		{
			SelectedToken = Tokens[0];
		}
		else
		{
			SelectedToken = null;
		}
	}

	private bool CanEnd()
	{
		return SelectedToken != null;
	}
}
