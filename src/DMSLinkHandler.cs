/*
 * Opens links whose handle is "melvevo": it resolves the query's id to a DMS item, may narrow it
 * to a version and then to an attachment, and then navigates to the item and opens or edits it.
 * ProcessLink runs on the parent window's thread and re-invokes itself there when called from
 * another thread. Each failure is thrown as an exception, which the single catch logs and shows to
 * the user. GetItemId only builds an identifier string from the same query and does not use the
 * connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using TorroNix.FileView.Models;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.Common.Extensions;
using MelnoTec.DMS;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;

namespace TorroNix
{
    class DMSLinkHandler : ILinkHandler
    {
        /// <summary>
        /// May be null; ProcessLink then navigates in the DMS window obtained from the
        /// WindowManager singleton.
        /// </summary>
        FileSystemViewModel _fileView;
		readonly SystemConnection _connection;

		public DMSLinkHandler(SystemConnection connection, FileSystemViewModel fw)
		{
			_fileView = fw;
			_connection = connection;
		}

		public SystemConnection Connection { get { return _connection; } }

		/// <summary>
		/// Only the "melvevo" handle is accepted, compared without regard to case.
		/// </summary>
		public bool CanProcessLink(string handleName)
		{
			return handleName.ToLower() == "melvevo";
		}

		/// <summary>
		/// Returns null when "id" is missing or empty, otherwise appends ".att." and the "att"
		/// value when one is present, so "id=A1&amp;att=pdf" gives "A1.att.pdf" and "id=A1" gives
		/// "A1".
		/// </summary>
		public string GetItemId(string query)
		{
			var args = HttpUtility.ParseQueryString(query);
			var id = args["id"];
			if (string.IsNullOrEmpty(id))
			{
				return null;
			}
			var att = args["att"];
			if (!string.IsNullOrEmpty(att))
			{
				id = id + ".att." + att;
			}
			return id;
		}

		public void ProcessLink(string query, LinkOpenType type, IParentWindow pwin, LinkFlags flags)
		{
			// The original call returns at once, and the dialogs, navigation and messages below
			// all run on the window's thread.
			if (pwin.InvokeRequired)
			{
				pwin.Invoke(() => ProcessLink(query, type, pwin, flags));
				return;
			}
			try
			{
				var args = HttpUtility.ParseQueryString(query);
				var fullId = args["id"];
				if (string.IsNullOrEmpty(fullId))
				{
					throw new Exception(tr._("Kein OE in der Query-String enthalten."));
				}

				string versionId = null;
				string attId = null;
				// The decoded id may carry "?version" or "?version&attachment": "ABC?2.1&pdf"
				// yields item "ABC", version "2.1" and attachment "pdf", while "ABC?2.1" yields
				// only the version. Without a '?', the "att" parameter is taken as the version id,
				// and no attachment is chosen by name.
				var pathparts = fullId.Split('?');
				if (pathparts is { Length: > 1 })
				{
					fullId = pathparts[0];
					var attIdParts = pathparts[1]?.Split('&');
					if (attIdParts is { Length: > 1 })
					{
						versionId = attIdParts[0];
						attId = attIdParts[1];
					}
					else
					{
						versionId = pathparts[1];
					}
				}
				else
				{
					versionId = args["att"];
				}

				var item = Connection.GetItem(fullId);
				if (item == null)
				{
					throw new Exception(tr._("Das Objekt konnte nicht gefunden werden."));
				}

				// Only a file item is replaced by a VersionItem, and only for a non-empty version
				// text that CKVersion does not report as zero.
				if (!string.IsNullOrEmpty(versionId) && item is FileItem && !new CKVersion(versionId).IsZero)
				{
					var versionInfo = Connection.GetVersion(fullId, versionId, true);
					if (versionInfo == null)
					{
						throw new Exception(tr._("Die Version des Objekts konnte nicht gefunden werden."));
					}
					item = new VersionItem(Connection, versionInfo, item);
				}

				//append attachment to item if its id is found in att-field
				if (!string.IsNullOrEmpty(attId) || flags.HasFlag(LinkFlags.PreferPdf))
				{
					var additionalItems = new List<FileAttachmentItemBase>();
					var fileItem1 = item as FileItem;
					if (fileItem1 is { HasInfo: false }) fileItem1.UpdateInfo(false);
					if (item.PdfAttachment != null)
						additionalItems.Add(item.PdfAttachment);
					if (item.AdditionalAttachments != null)
						additionalItems.AddRange(item.AdditionalAttachments.Where(a => a != null));

					if (!string.IsNullOrEmpty(attId))
					{
						// Identifiers are compared case-insensitively. An unknown attachment is
						// logged, and the link then only shows the item instead of opening it.
						var fileAttachmentItemBase = additionalItems.FirstOrDefault(a => string.Equals(attId, a?.LinkIdentifier, StringComparison.OrdinalIgnoreCase));

						if (fileAttachmentItemBase != null)
						{
							//Immer Element nutzen
							item = fileAttachmentItemBase;
						}
						else
						{
							Logging.WriteError("Attachment " + attId + " in Item " + item.Id + " nicht gefunden. ");
							type = LinkOpenType.Show;
						}
					}
					else if (flags.HasFlag(LinkFlags.PreferPdf))
					{
						// An item whose name already ends in ".pdf" is kept. Otherwise the first
						// attachment identified as "pdfAttachment" or "pdf_attachment", in any
						// case, replaces it, and the item is unchanged if neither exists.
						if (string.IsNullOrEmpty(item.Name) || Path.GetExtension(item.Name).ToLower() != ".pdf")
						{
							string[] tryNames = ["pdfAttachment", "pdf_attachment"];
							for (var i = 0; i < tryNames.Length; i++)
							{
								var s = tryNames[i];
								var fileAttachmentItemBase = additionalItems.FirstOrDefault(a => string.Equals(s, a?.LinkIdentifier, StringComparison.OrdinalIgnoreCase));

								if (fileAttachmentItemBase != null)
								{
									item = fileAttachmentItemBase;
									break;
								}
							}
						}
					}
				}

				if (!(item is IActionItem action))
				{
					throw new Exception(tr._("Auf das Objekt kann nicht zugegriffen werden."));
				}
				
				bool linkWithoutOnlineCheckout = args["linkWithoutOnlineCheckout"].ToBool(); 
				
				GotoPath gotoPath = action.GotoPath;
				ICredentialItem cred = null;
				// Read permission is checked on an ancestor that depends on the item kind: the
				// folder itself, a version's grandparent, an attachment's great-grandparent, or
				// the direct parent. If no credential item is found, no check is made.
				if (item is FolderItem)
				{
					cred = item as ICredentialItem; // adequate
				}
				else if (item is VersionItem)
				{
					cred = item.Parent?.Parent as ICredentialItem; // previous layer
				}
				else if (item is FileAttachmentItemBase)
				{
					cred = item.Parent?.Parent?.Parent as ICredentialItem; // previous layer
				}
				else
				{
					cred = item.Parent as ICredentialItem; // previous layer
				}

				if (cred != null && !cred.Credentials.Contains(Credential.ReadContent))
				{
					throw new Exception(tr._("Keine Berechtigung, auf das Objekt zuzugreifen."));
				}

				if (!flags.HasFlag(LinkFlags.NoNavigation))
				{
					var window = _fileView;
					window ??= Singleton<WindowManager, WindowManager>.Instance.GetOrStartDMSWindow();
					window.Window?.Activate();
					window.GotoPath(gotoPath);
				}

				if (type != LinkOpenType.Show)
				{
					var verbsForFile = ShellExecuteVerbs.GetVerbsForFile(action.FileName);
					// tryEdit holds only if the item is editable, its file has an "oo_edit" or
					// "ms_edit" verb, opening is neither requested nor preferred, and the link did
					// not ask to skip online checkout.
					bool preferOpen = type == LinkOpenType.Open || Helper.PreferOpen(action.FileName);
					bool tryEdit = action.CanEdit;
					tryEdit &= verbsForFile.Contains("oo_edit") || verbsForFile.Contains("ms_edit");
					tryEdit &= !preferOpen;
					tryEdit &= !linkWithoutOnlineCheckout;
					if (item is FileItem fitem)
					{
						if (!fitem.HasInfo)
							fitem.UpdateInfo(false);

						// A file that has an edit verb but cannot be edited prompts the user to
						// open it instead, unless its state is OnVersion, Archived or Expired. Any
						// answer other than Yes ends processing.
						if (!action.CanEdit && !preferOpen)
						{
							if (verbsForFile.Contains("oo_edit") || verbsForFile.Contains("ms_edit"))
							{
								if (fitem.State != FileState.OnVersion && fitem.State != FileState.Archived && fitem.State != FileState.Expired &&
								    Message.Question(pwin, tr._("Dokument {0} kann nicht bearbeitet werden. Soll das Dokument geöffnet werden?", fitem.Name)) != System.Windows.MessageBoxResult.Yes)
								{
									return;
								}
							}
						}
					}
					if (tryEdit)
						CheckoutManager.EditItem(pwin, item, false);
					else if (action.CanOpen)
						ProgressWrapper.RunBackgroundJob(Helper.GetProgress(pwin), pwin, x => BgJobs.OpenFile(x, item, false), false);
				}
			}
			catch (System.Exception ex)
			{
				Logging.WriteException(ex);
				pwin.ShowMessage(ex.Message, tr._("Verknüpfung zu DMS-Objekt öffnen"));
			}
		}
	}
}
