/*
 * Handles requests from other processes against the running application window. It raises the
 * window, opens links or PAC files, saves a file into the document store, runs plug-in file
 * actions with optional checkouts and looks up phone numbers through connected plug-ins. Most
 * entry points first check WindowManager.ApplicationActive and get or start the app window,
 * throwing RequestException with InstanceNotReady when they cannot. UI work runs on the window's
 * thread through Invoke or InvokeAsync. SaveFileAs and the private Invoke helper retry every 500
 * ms while a progress window is active on that thread or a connection is connecting. Failures
 * reach the caller as RequestException result types such as UserCancel, Failed, InvalidAction or
 * NotSupported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelnoTec.Common;
using Makaretu.Dns;
using Newtonsoft.Json;
using System.Windows;
using MelnoTec.DMS.ClientPlugin;
using System.Diagnostics;
using System.IO;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.SME.GUI.Progress.IPC;
using MelnoTec.DMS.Connection.Config;
using MelnoTec.SME.GUI;
using MelnoTec.SME.GUI.Progress;
using TorroNix.SystemItems;
using TorroNix.FileView;
using TorroNix.FileView.Models;
using TorroNix.Models;
using TorroNix.Views;
using MelnoTec.Common.GUI.IPC;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.PAC;
using MelnoTec.Mapping;
using MelnoTec.Common.GUIWPF;
using MelnoTec.Mapping.Abstractions;
using static MelnoTec.Common.tr;


namespace TorroNix.IPC
{
	/// <summary>
	/// Holds no state of its own; it works through WindowManager, ConnectionManager and
	/// CheckoutManager.
	/// </summary>
	internal static class MainService
	{
		/// <summary>
		/// Passes a closed-document notice to CheckoutManager, treating a null stopAfterUpdate as
		/// false; it does nothing while the application is inactive.
		/// </summary>
		public static void DocumentClosed(string file, bool? stopAfterUpdate)
		{
			if (!WindowManager.Instance.ApplicationActive) return;
			var win = WindowManager.Instance.GetOrStartAppWindow();
			CheckoutManager.DocumentClosed(file, win, stopAfterUpdate ?? false);
		}

		/// <summary>
		/// Activates and raises the app window, returning quietly when the application is inactive
		/// or no window exists.
		/// </summary>
		public static void BringWindowToFront()
		{
			if (!WindowManager.Instance.ApplicationActive) return;
			var win = WindowManager.Instance.GetOrStartAppWindow();
			if (win == null) return;
			BringWindowToFront(win, true);
		}
		/// <summary>
		/// Raises the given window without calling Activate on it first.
		/// </summary>
		public static void BringWindowToFrontSingle(IParentWindowEx window)
		{
			BringWindowToFront(window, false);
		}

		private static void BringWindowToFront(IParentWindowEx window, bool activate)
		{
			Action action = () =>
			{
				if (activate)
				{
					// A failing Activate is ignored so that the raise below still runs.
					try
					{
						window.Activate();
					}
					catch
					{
					}
				}
				// An enabled popup of the window, such as an open dialog, is raised instead of the
				// window under it; with no popup the window itself is used.
				var handle = Win32.GetWindow(window.Handle, Win32.GetWindowCmd.GW_ENABLEDPOPUP);
				if (handle == IntPtr.Zero)
					handle = window.Handle;
				MakeActive(handle);
			};
			// Off the UI thread the action is only queued, so this method returns before the
			// window moves.
			if (window.InvokeRequired)
				window.InvokeAsync(action);
			else
				action();
		}

		/// <summary>
		/// An existing file path is shown as a PAC connection; anything else goes to LinkHelper,
		/// and a link it cannot resolve is ignored.
		/// </summary>
		public static void GotoLink(string uri, OpenType action)
		{
			if (!WindowManager.Instance.ApplicationActive) return;
			var win = WindowManager.Instance.GetOrStartAppWindow();
			// A PAC file handed on by a second instance (file=) opens as its connection.
			if (File.Exists(uri))
			{
				win.InvokeAsync(new Action(() => MainActions.ShowPacFile(win, uri)));
				return;
			}
			var link = LinkHelper.Instance.ResolveLink(win, uri, null);
			if (link == null)
				return;
			win.InvokeAsync(new Action(() =>
			{
				// Links flagged HwndPassThrough are processed without raising the window first.
				if (!link.Flags.HasFlag(LinkFlags.HwndPassThrough))
				{
					BringWindowToFront(win, true);
				}

				// The IPC OpenType is mapped to LinkOpenType before the link is processed.
				link.Process(win, IPCTypeMapping.MapTo<OpenType, LinkOpenType>(action));
			}));
		}

		/// <summary>
		/// Shows a Save As dialog, uploads srcFile to the chosen place and, when doCheckout is set
		/// and the upload is not archived, checks the new file out. It returns the new file link
		/// and checkout path; cancelling the dialog throws UserCancel and a failed job throws
		/// Failed.
		/// </summary>
		public static SaveFileAsResult SaveFileAs(string srcFile, string name, bool doCheckout)
		{
			SaveFileAsResult res = new SaveFileAsResult();
			if (!WindowManager.Instance.ApplicationActive) throw new RequestException(RequestResultType.InstanceNotReady, -1, null);
			var main2 = WindowManager.Instance.GetDMSWindow();
			// Richtigen Parent-Window auswählen. Wenn ein BaseWindow aktiv ist, wird dieses geöffnet
			var win = (IParentWindowEx)main2?.Window ?? WindowManager.Instance.GetOrStartAppWindow();
			if (win == null) throw new RequestException(RequestResultType.InstanceNotReady, -1, null);
			// Off the UI thread the method calls itself again on that thread. While a progress
			// window is active there or a connection is connecting, it sleeps 500 ms and tries
			// again instead of opening a second dialog.
			if (win.InvokeRequired)
			{
				var result = new SaveFileAsResult() { Type = RequestResultType.UserCancel };
				bool showPendingAsync;
				do
				{
					showPendingAsync = false;
					win.Invoke(() =>
					{
						if (ProgressWindow.IsActiveInCurrentThread || SystemConnection.PerformsConnect)
						{
							showPendingAsync = true;
							return;
						}
						result = SaveFileAs(srcFile, name, doCheckout);
					});
					if (showPendingAsync)
					{
						Thread.Sleep(500);
					}

				} while (showPendingAsync);
				return result;
			}
			var flags = BgJobs.UploadFlags.WaitForDialog | BgJobs.UploadFlags.StartedInMainServiceSaveFile;
			GotoPath goTo = null;
			BaseItem item;
			// A selected folder becomes the dialog's start location; a selected server or PAC item
			// starts the dialog at that item's connection.
			if (main2 != null && FileSystemActions.GetSelectedItem(main2, new object(), out item))
			{
				if (item is FolderItem)
				{
					goTo = (item as FolderItem).GotoPath;
				}
				else if (item is ServerItem || item is PACItem)
				{
					goTo = new GotoPath()
					{
						Server = item.Connection
					};
				}
			}

			// Walks up the parent chain to the top-level window, and that window is made
			// foreground before the dialog opens.
			IntPtr h, oldHndl = win.Handle;
			while ((h = Win32.GetParent(oldHndl)) != IntPtr.Zero)
			{
				oldHndl = h;
			}

			MakeActive(oldHndl);

			var dialog = new FileDialog(MainActions.GetResource("labHistSaveAs"));
			BaseItem dstItem = null;
			BgJobs.UploadOperation uploadOperation = null;
			using (var model = new SaveAsFileDialogModel(dialog.Window))
			{
				model.FileName = name;
				// When the suggested name has an extension, only that extension is allowed, in
				// lower case: 'Report.DOCX' limits the dialog to '.docx'.
				if (Path.GetExtension(name).Length > 0)
				{
					model.AllowedExtensions = [Path.GetExtension(name).ToLowerInvariant()];
				}

				if (goTo != null)
				{
					model.GotoItem = goTo;
				}

				if (!(FileDialog.Show(win, dialog, model) ?? false))
				{
					throw new RequestException(RequestResultType.UserCancel, -1, null);
				}

				dstItem = model.DestItem;
				// Archive is added only when versioning is chosen as well.
				if (model.DoVersion)
				{
					flags |= BgJobs.UploadFlags.CreateVersion;
					if (model.DoArchive)
						flags |= BgJobs.UploadFlags.Archive;
				}

				uploadOperation = new BgJobs.UploadOperation();
				uploadOperation.FileName = srcFile;
				uploadOperation.NewName = model.FileName;
				uploadOperation.Options = FileSystemEditOptions.All;
				// Choosing an existing item turns the upload into an update of that item;
				// otherwise the file is uploaded under the new name.
				if (model.UpdateItem != null)
				{
					uploadOperation.UpdateItem = model.UpdateItem;
					uploadOperation.Type = BgJobs.OperationType.Update;
				}
				else
				{
					uploadOperation.Type = BgJobs.OperationType.Rename;
				}
			}

			List<string> loaded = new List<string>();
			string newName = null;
			GotoPath goTo2 = null;
			if (!ProgressWrapper.RunJob<bool>(win, _("Saving file ..."),
				    p =>
				    {
					    // loaded receives keys of the uploaded items, and only the first one is
					    // used. If nothing was loaded, the upload result is returned as it is and
					    // newName stays null.
					    bool b = BgJobs.UploadFilesDirect(p, dstItem, [uploadOperation], flags, loaded);
					    if (loaded.Count == 0) return b;
					    var file = dstItem.Connection.GetItem(loaded[0]) as FileItem;
					    newName = MainActions.ToMelveVoURL(file);
					    goTo2 = file?.GotoPath;
					    // An archived upload is not checked out; a missing file or a failed
					    // checkout makes the whole job fail.
					    if (doCheckout && (flags & BgJobs.UploadFlags.Archive) == 0)
					    {
						    if (file == null)
							    return false;
						    if (!file.HasInfo)
							    file.UpdateInfo(false);
						    var co = CheckoutManager.CreateCheckout(p, p.Progress, file, null, false);
						    if (co == null)
							    return false;
						    co.FromThisSession = true;
						    res.CheckoutPath = co.LocalFile;
					    }

					    return true;
				    }, ProgressWindow.Options.OverrideClose))
			{
				throw new RequestException(RequestResultType.Failed, -1, null);
			}

			res.FileLink = newName;
			// The DMS window is looked up again if there was none, and it then navigates to the
			// new file.
			if (goTo2 != null)
			{
				if (main2 == null)
					main2 = WindowManager.Instance.GetDMSWindow();
				if (main2 != null)
				{
					main2.GotoPath(goTo2);
				}
			}

			return res;
		}

		/// <summary>
		/// Forces hwnd to the foreground in up to three attempts. It restores the window if it is
		/// minimized and calls SetForegroundWindow. It then repeats the call with its thread's
		/// input attached to that of the current foreground window. If the window is still not in
		/// front, it repeats the raise between SystemParametersInfo calls.
		/// </summary>
		internal static void MakeActive(IntPtr hwnd)
		{
			if (Win32.IsIconic(hwnd))
			{
				Win32.ShowWindowAsync(hwnd, (int)Win32.ShowWindowCommands.Restore);
			}

			Win32.SetForegroundWindow(hwnd);
			var foregroundWindow = Win32.GetForegroundWindow();

			var intPtr = IntPtr.Zero;
			uint threadId = Win32.GetWindowThreadProcessId(foregroundWindow, intPtr);
			uint appThread = Win32.GetWindowThreadProcessId(hwnd, intPtr);
			// While the two threads' input is attached, the request comes from the thread that
			// holds the foreground; the attachment is undone right after.
			if (Win32.AttachThreadInput(appThread, threadId, true))
			{
				Win32.BringWindowToTop(hwnd);
				Win32.SetForegroundWindow(hwnd);
				Win32.AttachThreadInput(appThread, threadId, false);
			}

			// Reached only when the earlier attempts left another window in front.
			if (Win32.GetForegroundWindow() != hwnd)
			{
				var zeroAsPointer = IntPtr.Zero;
				Win32.SystemParametersInfo(0x00002000, 0, zeroAsPointer, Win32.SPIF.None);
				Win32.SystemParametersInfo(0x00002001, 0, intPtr, Win32.SPIF.SPIF_SENDCHANGE);
				Win32.BringWindowToTop(hwnd);
				Win32.SetForegroundWindow(hwnd);
				Win32.SystemParametersInfo(0x00002001, 0, zeroAsPointer, Win32.SPIF.SPIF_SENDCHANGE);
			}
		}

		/// <summary>
		/// Runs the plug-in action named by the action URL on files and returns one link per
		/// result. Files with CreateCheckout set also have their new file checked out, with its
		/// local path in CheckoutFile.
		/// </summary>
		public static PerformFileActionResult PerformFileAction(string action, MainFileData[] files)
		{
			if (!WindowManager.Instance.ApplicationActive) throw new RequestException(RequestResultType.InstanceNotReady, -1, null);
			var win = WindowManager.Instance.GetOrStartAppWindow();
			if (win == null) throw new RequestException(RequestResultType.InstanceNotReady, -1, null);

			// Blocks on the async lookup. Its inner Invoke calls marshal to the UI thread (or run at
			// once on it), and its other waits resume off it, so the wait is on this thread only.
			var connAndAction = GetActionAndConnection(win, action).Result;
			var results = new PerformFileActionResult();
			IExtActionMainFileDataReturn[] actionResults;
			try
			{
				actionResults = connAndAction.Item2.PerformFileAction(win, IPCTypeMapping.MapTo<MainFileData[], ExtActionMainFileData[]>(files));
			}
			catch (OperationCanceledException)
			{
				// A cancelled action reaches the caller as UserCancel.
				throw new RequestException(RequestResultType.UserCancel, -1, null);
			}

			// Checkouts anlegen, falls einer der MainFileDatas CreateCheckout == true hat
			if(files.Any(a => a.CreateCheckout))
			{
				Action<IProgressParentWindow> run = p =>
				{
					var fileLinks = new List<MainFileDataReturn>();
					try
					{
						foreach (var a in actionResults)
						{
							var r = IPCTypeMapping.MapTo<IExtActionMainFileDataReturn, MainFileDataReturn>(a);
							fileLinks.Add(r);
							// Each result is matched to its input by SourceId. Only results that
							// have a FileId and whose input asked for a checkout are checked out;
							// a failed checkout leaves CheckoutFile unset but still returns the
							// link.
							if (files.FirstOrDefault(f => f.SourceId == a.SourceId).CreateCheckout &&
							    !string.IsNullOrEmpty(a.FileId))
							{
								if (connAndAction.Item1.GetItem(a.FileId) is FileItem item)
								{
									if (!item.HasInfo)
										item.UpdateInfo(false);
									var chck = CheckoutManager.CreateCheckout(p, p.Progress, item, null, false);
									if (chck != null)
									{
										chck.FromThisSession = true;
										r.CheckoutFile = chck.LocalFile;
									}
								}
							}
						}
					}
					catch(OperationCanceledException)
					{
						throw new RequestException(RequestResultType.UserCancel, -1, null);
					}
					results.FileLinks = fileLinks.ToArray();
				};
				// The checkout job always runs on the UI thread, through win.Invoke when called
				// from another thread.
				if (win.InvokeRequired)
				{
					win.Invoke(() => { ProgressWrapper.RunJob(win, _("Checking out..."), run, ProgressWindow.Options.OverrideClose); });
				}
				else
				{
					ProgressWrapper.RunJob(win, _("Checking out..."), run, ProgressWindow.Options.OverrideClose);
				}
			}
			else
			{
				// Without any checkouts, the results are mapped across directly.
				results.FileLinks = IPCTypeMapping.MapTo<IExtActionMainFileDataReturn[], MainFileDataReturn[]>(actionResults);
			}

			return results;

		}

		/// <summary>
		/// Runs func on the window's thread and returns its value, calling func directly when
		/// already on that thread. Otherwise, while a progress window is active or a connection is
		/// connecting, it waits 500 ms and asks again, so func runs only once that wait is over.
		/// </summary>
		static private async Task<T> Invoke<T>(IParentWindow window, Func<T> func)
		{
			if (!window.InvokeRequired)
				return func();

			T result = default;
			bool showPendingAsync = false;
			do
			{
				showPendingAsync = false;
				var pending = await window.InvokeAsync<bool>(() =>
				{
					if (ProgressWindow.IsActiveInCurrentThread || SystemConnection.PerformsConnect)
					{
						showPendingAsync = true;
						return true;
					}
					result = func();
					return false;
				});
				if (pending)
				{
					await Task.Delay(500);
				}
			} while (showPendingAsync);
			return result;
		}

		static private async Task<Tuple<SystemConnection, IExtAction>> GetActionAndConnection(IParentWindow window, string actionUrl)
		{
			var url = new Uri(actionUrl);
			// urlType holds scheme, authority and path, which the switch compares with its fixed
			// cases.
			var urlType = url.GetLeftPart(UriPartial.Path);
			byte[] linkData = null;
			// sme:// action links name their server inside the link; the data is the action itself
			if (url.Scheme == "sme")
			{
				ActionLink.SplitLink(actionUrl, out url, out string _, out linkData);
				urlType = "sme://";
			}
			// dms-action://PreFlow/<plug-in> names no server (the Uri lower-cases the host), so no
			// connection is looked up for it here.
			bool preFlow = url.Scheme == "dms-action" && url.Host.Equals("PreFlow", StringComparison.OrdinalIgnoreCase);
			if (preFlow)
				urlType = "dms-action://PreFlow/";
			// The connection is looked up and then connected on the UI thread after the window is
			// raised; a failed connect leaves connected false.
			var conn = preFlow ? null : await Invoke(window, () => GetConnection(window, url));
			var connected = !preFlow && await Invoke(window, () =>
			{
				BringWindowToFront();
				if (!conn.Connect(window, false, false, false))
					return false;
				return true;
			});

			switch (urlType)
			{
				case "dms-action://PreFlow/":
				{
					var actionName = Uri.UnescapeDataString(url.AbsolutePath.Trim('/'));
					// The connection is the connected one that has this plug-in loaded.
					var conns = await Invoke(window, () => ConnectionManager.GetServers().Union(ConnectionManager.GetCloudConnections()).Union(ConnectionManager.GetPACS()).Where(a => a.Connected).ToArray());
					if (conns.Length == 0)
						throw new Exception(_("Action for unknown server. Please connect to server: {0}", url));

					foreach (var c in conns)
					{
						// Waits up to 30 s per connection, off the UI thread, for its plug-ins to
						// load; a timeout throws InstanceNotReady.
						if (!await Task.Run(() => c.PluginLoadingTask.Wait(30000)).ConfigureAwait(false))
						{
							throw new RequestException(RequestResultType.InstanceNotReady, -1, null);
						}

						var addon = c.Plugins.FirstOrDefault(a => a.Name == actionName);

						var act = addon?.Addon as IExtAction;
						// The plugin must be an IExtAction with the AsPreFlow feature. Otherwise the
						// result is InvalidAction.
						if (act != null && (act.Features & ExtActionFeatures.AsPreFlow) != 0)
							return new Tuple<SystemConnection, IExtAction>(c, act);
					}
					throw new RequestException(RequestResultType.InvalidAction, -1, _("Action not found: '{0}'", actionName));
				}
				case "sme://":
					// A sme action needs a connected server; ActionLink resolves the action on it
					// from the link data.
					if (!connected)
						throw new Exception(_("Action for unknown server. Please connect to server: {0}", url));
					return new Tuple<SystemConnection, IExtAction>(conn, ActionLink.ResolveLocalAction(conn, linkData));
				default:
					throw new RequestException(RequestResultType.NotSupported, -1, null);
			}
		}

		/// <summary>
		/// Asks ConnectionManager for the URI's connection and opens a file URI that has none as a
		/// PAC file. Otherwise it throws, including ConnectionManager's message when one was given.
		/// </summary>
		internal static SystemConnection GetConnection(IParentWindow pwin, Uri host)
		{
			var conn = ConnectionManager.ConnectionForUri(host, out string msg);
			if (conn == null)
			{
				if (host.IsFile)
				{
					conn = OpenPacFromFile(pwin, host.LocalPath);
					if (conn == null)
					{
						throw new Exception(_("Unable to create connection for '{0}'", host.LocalPath));
					}
					return conn;
				}

				if (!string.IsNullOrEmpty(msg))
					throw new Exception(_("Cannot Create Connection: {0}", msg));

				throw new Exception(_("No connection foudn for '{0}'", host));
			}

			return conn;
		}
		
		/// <summary>
		/// Reuses a known PAC connection matched by absolute file URI and connects it if needed. A
		/// new PACConnection is added only after a successful login; otherwise it is disposed and
		/// null is returned.
		/// </summary>
		internal static SystemConnection OpenPacFromFile(IParentWindow pwin, string filename)
		{
			var fileUri = filename;
			try
			{
				// If the name cannot be parsed as a URI, the raw name is compared instead.
				fileUri = new Uri(filename).AbsoluteUri;
			}
			catch (Exception)
			{
				Logging.WriteError("Error convert filename to Url string: {0}", filename);
			}

			var conn = ConnectionManager.GetPACS().FirstOrDefault(a => a.Uri.Equals(fileUri));
		
			if(conn == null)
			{
				var pac = new PACConnection(filename, Path.GetFileNameWithoutExtension(filename), Helper.AppId);
				var loginHelper = new LoginHelper(pac, LoginHandling.GetLoginHandler(pwin, pac, false));
				if (loginHelper.PerformLogin(false, true) == true)
				{
					return ConnectionManager.AddPAC(pac);
				}
				else
				{
					pac.Dispose();
				}
				return null;
			}

			if (!conn.Connected)
				conn.Connect(false, true);

			return conn;
		}

		/// <summary>
		/// Asks each plug-in of every listed, connected connection to look up the number and
		/// returns one entry per such connection. URIs with no connection, or with a disconnected
		/// one, are skipped, so there can be fewer entries than connectionUris; the overall type is
		/// Ok.
		/// </summary>
		public static LookupPhoneNumberResult LookupPhoneNumber(string[] connectionUris, string phoneNumber)
		{
			var results = new LookupPhoneNumberResult();
			results.Type = RequestResultType.Ok;

			var serverResults = new List<PhoneServerLookupResult>();
			foreach (var serverUri in connectionUris)
			{
				var conn = ConnectionManager.ConnectionForUri(new Uri(serverUri), out var msg);
				if (conn != null && conn.Connected)
				{
					// Blocks without a time limit until the connection's plug-ins are loaded.
					conn.PluginLoadingTask.Wait();
					var resultEntries = new List<PhoneLookupResult>();
					foreach (var plugin in conn.Plugins)
					{
						var result = plugin.Addon.LookupPhoneNumber(phoneNumber);
						if (result != null)
						{
							foreach (var item in result)
							{
								PhoneLookupResult loopRes = new PhoneLookupResult();
								loopRes.ResultGroup = item.ResultGroup;
								loopRes.DisplayText = item.DisplayText;

								// A result without actions gets an empty array, not null.
								if (item.Actions != null)
								{
									loopRes.Actions = item.Actions.Select(a => new PhoneLookupAction
									{
										DisplayName = a.DisplayName,
										ActionLink = a.Link,
										IsDefault = a.IsDefault
									}).ToArray();
								}
								else
								{
									loopRes.Actions = [];
								}

								resultEntries.Add(loopRes);
							}
						}
					}

					PhoneServerLookupResult pslr = new PhoneServerLookupResult();
					pslr.ConnectionUri = serverUri;
					pslr.Results = resultEntries.ToArray();
					serverResults.Add(pslr);
				}
			}
			results.Results = serverResults.ToArray();
			return results;
		}
	}
}
