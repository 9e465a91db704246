/*
 * Static UI actions for the main window. They open the bundled PDF manual and web pages, show the
 * log-file, about and donation dialogs, disconnect, create or open PAC connection files, add
 * server and cloud connections, and build DMS links for items as plain text or HTML. Most actions
 * take an IParentWindow, which hosts their dialogs and receives their error messages. The PAC
 * actions build a connection, run a dialog or login, and then either register it with
 * ConnectionManager or dispose it and return null. For links, CopyLinks calls CreateLinks twice,
 * which calls ToMelveVoURL for each item, either directly or through ItemToHtmlLink.
 */
using DevExpress.Mvvm.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.Common.GUI;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.ClientPlugin.API;
using TorroNix.Models;
using TorroNix.Views;
using TorroNix.SystemItems;
using System.IO;
using System.Diagnostics;
using MelnoTec.Common.Http;
using System.Web;
using MelnoTec.DMS.ClientPlugin.Base;
using MelnoTec.Common.EMail;
using System.Windows;
using System.Diagnostics.CodeAnalysis;
using TorroNix.HomeView.Views;
using MelnoTec.DMS.Connection.Listing;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using System.Windows.Controls;
using MelnoTec.SME.Common;
using MelnoTec.SME.GUI;
using MelnoTec.DMS.Connection.Types.Permissions;
using MelnoTec.Common.Dynamic;
using MelnoTec.DMS.Connection.PushNotification;
using MelnoTec.Common.Logger;
using MelnoTec.DMS.Connection.PushNotification.Event;
using DevExpress.Xpf.Core;
using ScanGui;
using TorroNix.Mail;

namespace TorroNix
{
    /// <summary>
    /// Adapts a possibly null SMTP configuration to IMailConfiguration. Every getter tolerates a
    /// null configuration.
    /// </summary>
    internal class MailConfigurationWrapper : IMailConfiguration
    {
        SmtpConnectionConfiguration mailConfig;

        public MailConfigurationWrapper(SmtpConnectionConfiguration mailConfig)
        {
            this.mailConfig = mailConfig;
        }  
        public string Name 
        { 
            get { return mailConfig?.Name; }
        }

        /// <summary>
        /// A non-blank configured DisplayName wins. Otherwise preset and non-preset configurations
        /// each get their own translated text formatted with the name, and "&lt;no name&gt;" stands
        /// in for a missing name. A null configuration yields an empty string.
        /// </summary>
        public string DisplayName 
        { 
            get 
            {
                if (mailConfig != null)
                {
                    if (!string.IsNullOrWhiteSpace(mailConfig.DisplayName))
                        return mailConfig.DisplayName;
                    else if (mailConfig.IsPreset)
                        return tr._(34, Name ?? "<no name>");
                    else
                        return tr._(35, Name ?? "<no name>");
                }
                return string.Empty;
            }
        }
      
    }

    static class MainActions
    {
        /// <summary>Named text resource of the program, looked up through the translation (the name is the message id).</summary>
        public static string GetResource(string name) => tr._(name);


        public static ThreadDispatcher Dispatcher = new ThreadDispatcher(true, "MainWindow");
        public static SystemIconWrapper IconWrapper = new SystemIconWrapper();

        /// <summary>
        /// Opens the TorroNix.pdf in the documentation folder with the default PDF application.
        /// </summary>
        /// <param name="pwin"></param>
        public static void ActionOpenDocumentation(IParentWindow pwin)
        {
            // Resolved from the executable's folder rather than the working directory, so the
            // manual is found no matter where the program was started.
            string docfile = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath) + "\\documentation\\TorroNix.pdf";

            // A missing file is checked up front so that it gets its own message instead of ending
            // in the catch block.
            if (!File.Exists(docfile))
            {
                Message.Error(pwin, 72, null, null, tr._("Die Datei '{0}' wurde nicht gefunden!", docfile));
                return;
            }

            try
            {
                ProcessStartInfo info = new ProcessStartInfo(docfile);
                // Shell execution is needed to open a document, rather than an executable, with
                // the application associated with its file type.
                info.UseShellExecute = true;
                Process proc = new Process();
                proc.StartInfo = info;
                proc.Start();
            }
            catch (Exception ex)
            {
                Message.Error(pwin, 73, ex, null, tr._("Die Datei '{0}' konnte nicht geöffnet werden!", docfile));
            }
        }

        public static void SendLogFiles(IParentWindow pwin)
        {
            // Logs are looked for in the folder that holds the settings file.
            string path = Path.GetDirectoryName(new IniSettingsProviderEx().GetSettingsPath(true, true));

            if (Directory.Exists(path))
            {
                SendLogfilesModel model = new SendLogfilesModel(pwin, path);
                // A null model, a null log list and an empty list all count as "no logs"; the ??
                // true covers the null cases.
                if (!model?.AvailableLogs?.Any() ?? true)
                {
                    Message.ErrorBox(pwin, tr._("Es sind keine Logdateien im Ordner '{0}' vorhanden.", path));
                    return;
                }
                SendLogfileDialog dlg = new SendLogfileDialog();
                dlg.DataContext = model;
                pwin.HostDialog(dlg);
            }
            else
            {
                // A missing folder gets the same message as an empty one.
                Message.ErrorBox(pwin, tr._("Es sind keine Logdateien im Ordner '{0}' vorhanden.", path));
            }

        }

        public static void ShowAboutBox(IParentWindow pwin)
        {
            AboutBoxModel model = new AboutBoxModel();
            AboutBox box = new AboutBox();
            box.DataContext = model;
            pwin.HostDialog(box);
        }

        /// <summary>
        /// A null entry does nothing. Only the Paypal entry opens the donation dialog. The other
        /// two named services, and any unlisted service, open the URL in the browser.
        /// </summary>
        public static void GotoWebPresence(IParentWindow pwin, ToolbarActionHelper.WebPresence webPresence)
        {
            if (webPresence == null)
                return;

            switch (webPresence.Service)
            {
                case ToolbarActionHelper.WebPresenceService.Facebook:
                case ToolbarActionHelper.WebPresenceService.LinkedIn:
                    VisitWebsite(pwin, webPresence.Url);
                    return;
                case ToolbarActionHelper.WebPresenceService.Paypal:
                    ShowDonationBox(pwin, webPresence.Url);
                    return;
            }

            VisitWebsite(pwin, webPresence.Url);

        }

        public static void ShowDonationBox(IParentWindow pwin, string donationUrl)
        {
            DonationBox dlg = new DonationBox(donationUrl);
            pwin.HostDialog(dlg);
        }


        /// <summary>
        /// Shows the active website in the default web browser.
        /// </summary>
        /// <param name="pwin">parent window</param>
        public static void VisitWebsite(IParentWindow pwin, string url)
        {
            try
            {
                Process.Start(url);
            }
            catch (Exception ex)
            {
                // A failure is always logged, but it is shown to the user only when a parent
                // window is given, so a null pwin means silent logging.
                MelnoTec.Common.Logging.WriteException(ex);
                if(pwin != null)
                    Message.ErrorBox(pwin, 
                        tr._("Die Seite '{0}' liess sich nicht öffnen. Grund: {1}", url, ex.Unwrap().Message));
            }
        }

        /// <summary>
        /// Disconnects the connection and returns true if it was successful
        /// </summary>
        /// <param name="connection">Connection to disconnect</param>
        /// <returns>true, if it was successful</returns>
        public static bool DisconnectConnection( IParentWindow pwin, SystemConnection connection)
        {
            // Only the dialog wording differs between a server and a file-server connection, and
            // UIDisconnect's result is returned unchanged.
            if (connection.IsServerConnection)
                return connection.UIDisconnect(pwin, tr._("Verbindung trennen"), tr._("Möchten Sie die Verbindung zum Server '{0}' trennen?"), true);
            else
                return connection.UIDisconnect(pwin, tr._("Dateiserver trennen"), tr._("Möchten Sie den Dateiserver '{0}' trennen?"), true);
        }

        /// <summary>
        /// Creates an unsaved PAC connection and lets the user edit its properties. A cancel or an
        /// exception disposes it and returns null. Otherwise the connection that AddPAC registers
        /// is returned.
        /// </summary>
        public static SystemConnection CreatePacFile(IParentWindow pwin)
        {
            var pac = new MelnoTec.DMS.Connection.PACConnection(Helper.AppId);
            var conn = new SystemConnection(pac);
            // One flag gathers both the cancel path and the exception path, so the cleanup below
            // runs in one place.
            bool error = false;
            try
            {
                var dlg = new TorroNix.PropertiesManagement.Views.PropertiesDialog();
                // The model gets a parent window that wraps the dialog, so its own messages are
                // parented on the dialog and not on pwin. The using block disposes the model
                // before registration.
                using (var model = new TorroNix.PropertiesManagement.Models.EditPropertiesModel(new WpfParentWindow(dlg), conn))
                {
                    // A null dialog result counts as a cancel.
                    if (!TorroNix.PropertiesManagement.Views.PropertiesDialog.Show(pwin, dlg, model).GetValueOrDefault())
                        error = true;
                }
            }
            catch (Exception ex)
            {
                error = true;
                Message.ErrorBox(pwin, ex.Message);
            }
            if (error)
            {
                // Nothing has been added to ConnectionManager yet, so disposing the local
                // connection is the only cleanup.
                conn.Dispose();
                return null;
            }
            return ConnectionManager.AddPAC(pac);
        }

        /// <summary>
        /// Shows an OpenFileDialog for a PAC file and adds it to the PAC list.
        /// </summary>
        /// <returns>added PAC or null</returns>
        public static SystemConnection OpenPacFile(IParentWindow pwin)
        {
            System.Windows.Forms.OpenFileDialog fd = new System.Windows.Forms.OpenFileDialog();
			fd.Filter = tr._("Konfiguration (*.pac)|*.pac");
            fd.Multiselect = false;
            fd.ValidateNames = true;
            fd.CheckFileExists = true;
            fd.CheckPathExists = true;
            // Cancelling the file dialog returns null before any connection is created.
            if (fd.ShowDialog(pwin) != System.Windows.Forms.DialogResult.OK)
                return null;
            return OpenPacFromFile(pwin, fd.FileName);
        }

        /// <summary>
        /// Opens the PAC file <paramref name="filename"/> (command line file=) as its connection and goes to it in the
        /// DMS window.
        /// </summary>
        internal static void ShowPacFile(IParentWindow pwin, string filename)
        {
            var pac = OpenPacFromFile(pwin, filename);
            // A failed open or login ends quietly here. When no DMS window can be obtained, the ?.
            // skips the navigation.
            if (pac != null)
            {
                Singleton<WindowManager, WindowManager>.Instance.GetOrStartDMSWindow()?.GotoPath(new GotoPath { Server = pac });
            }
        }

        internal static SystemConnection OpenPacFromFile(IParentWindow pwin, string filename)
        {
            string uri = filename;
            try
            {
                uri = new Uri(filename).AbsoluteUri;
            }
            catch (Exception ex)
            {
                MelnoTec.Common.Logging.WriteError("Error converting path '{0}' into URI.", filename);
            }
            // An already registered PAC with the same URI is reused instead of being added a
            // second time.
            var conn = ConnectionManager.GetPACS().FirstOrDefault(a => a.Uri.Equals(uri));
            if (conn == null)
            {
                // The connection is named after the file without its extension, so "a.pac" becomes
                // "a".
                var pac = new MelnoTec.DMS.Connection.PACConnection(filename, Path.GetFileNameWithoutExtension(filename), Helper.AppId);
                var login = new LoginHelper(pac, LoginHandling.GetLoginHandler(pwin, pac, false));
                // A false or null login result both count as failure. The new PAC is then disposed
                // and never registered.
                if (login.PerformLogin(false, true).GetValueOrDefault())
                {
                    return ConnectionManager.AddPAC(pac);
                }
                else
                {
                    pac.Dispose();
                    return null;
                }
            }
            else
            {
                // An existing but disconnected PAC is reconnected. It is returned whether or not
                // Connect succeeds.
                if (!conn.Connected)
                    conn.Connect(checkIfCanShowCredDialog: false, simpleMode: true);
                return conn;
            }
        }

        /// <summary>
        /// Shows the input form to add a new server connection.
        /// </summary>
        /// <param name="pwin">parent window</param>
        /// <param name="host">default host url</param>
        /// <returns>connection with all login parameters set; or null, if the login has failed</returns>
        public static SystemConnection AddServer(IParentWindow pwin, string host = "http://")
        {
            SystemConnection result = null;
            var inputDlg = new NewConnectionOrRequestDialog();
            inputDlg.IsCloud = false;
            // The model receives a factory rather than a window, so its parent wraps the dialog
            // only when it is asked for.
            var model = new NewServerModel(() => new WpfParentWindow(inputDlg));
            model.Host = host;
            inputDlg.LoginControl = new NewServerView() { DataContext = model };
            result = null;
            // The handler stores the new connection and closes the dialog with true.
            // Dispatcher.Invoke moves the close onto the dialog's thread in case the event is
            // raised from another thread.
            model.ConnectionAdded += (o, e) =>
            {
                result = e.Data;
                inputDlg.Dispatcher.Invoke(() => { inputDlg.DialogResult = true; });
            };
            // Closing the dialog any other way returns null.
            if (pwin.HostDialog(inputDlg).GetValueOrDefault())
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Connect to a new server by parameter
        /// </summary>
        /// <param name="pwin"></param>
        /// <param name="serverName"></param>
        /// <param name="host"></param>
        /// <returns></returns>
        public static SystemConnection AddServer(IParentWindow pwin, string serverName, string host)
        {
            // Registers the connection directly, with no dialog or login step, and returns what
            // ConnectionManager.AddServer gives back.
            var result = ConnectionManager.AddServer(new MelnoTec.DMS.Connection.ServerConnection(serverName, host, AppId: Helper.AppId, culture: Helper.GetLanguageSettings()));
            return result;
        }


        /// <summary>
        /// Opens the WPF form to retrieve an login for an cloud service. After login was successful, the connection 
        /// will added and removed after a new loging (account switch).
        /// </summary>
        /// <param name="pwin">Parent window for the login form.</param>
        /// <param name="clientId">Client ID to filter the account model in the drop down box in the form.</param>
        /// <returns>New SystemConnection if login was successful, otherwise null.</returns>
        public static SystemConnection AddCloud(IParentWindow pwin, string clientId = null)
        {
            SystemConnection result = null;
            var inputDlg = new NewConnectionOrRequestDialog();
            inputDlg.IsCloud = true;
            var model = new CloudCredentialModel(() => new WpfParentWindow(inputDlg));
            // The model always gets a non-null ClientId; an empty string stands for "no filter".
            model.ClientId = clientId ?? string.Empty;
            inputDlg.LoginControl = new CloudCredentialView() { DataContext = model };
            result = null;
            model.ConnectionAdded += (o, e) =>
            {
                result = e.Data;
                inputDlg.Dispatcher.Invoke(() =>
                {
                    inputDlg.DialogResult = true;
                });
            };
            if (pwin.HostDialog(inputDlg).GetValueOrDefault())
            {
                return result;
            }
            return null;
        }

        public static SystemConnection AddCloud(IParentWindow pwin, string clientId, string username, string password)
        {
            // This connection acts as a template. GetCloudConnection returns either a matching
            // existing connection or a new one, and isnew tells which.
            var conn = new MelnoTec.DMS.Connection.CloudConnection("auth", clientId, Helper.AppId, Helper.RedirectorDict, culture: Helper.GetLanguageSettings());
            bool isnew;
            var cloud = ConnectionManager.GetCloudConnection(conn, out isnew);
            // Plugin loading is held back while connecting and naming, and released again on
            // success and on failure.
            cloud.SuspendPluginLoad = true;
            // An account that is already connected skips the credentials entirely.
            if (!cloud.Connected)
                cloud.Connect(pwin, username, password);
            if (cloud.Connected)
            {
                var server = cloud.ContentConnection as MelnoTec.DMS.Connection.ServerConnection;
                if (server != null)
                {
                    string login = server.UserName;
                    // For a reused account a warning is shown when the server user name differs
                    // from the given user name.
                    if (!isnew && login != username)
                    {
                        // This is only a warning; the connection is still kept and returned.
                        Message.Warning(pwin, tr._("Das angegebene Passwort entspricht nicht denen der in TorroNix vorhandenen Daten von {0}.", login));
                    }
                }
                // The client name comes from the template connection and renames the returned
                // connection, whether it is new or reused.
                if (!string.IsNullOrEmpty(conn.ClientName))
                    cloud.Name = conn.ClientName;

                // Only a new connection is registered with ConnectionManager and then starts a new
                // session, in that order.
                if (isnew)
                {
                    ConnectionManager.AddCloudConnection(cloud, conn);
                    conn.DoNewSession();
                }
                cloud.SuspendPluginLoad = false;
                return cloud;
            }
            else
            {
                cloud.SuspendPluginLoad = false;
                return null;
            }
        }


        

        /// <summary>
        /// Converts a DataItem into its melvevo://file/id link.
        /// </summary>
        /// <param name="item">DataItem to convert into a link.</param>
        /// <returns>Created melvevo://file/id link.</returns>
        public static string ToMelveVoURL(BaseItem item, bool withPrefix = true)
        {
            // Each later check overrides the id chosen by an earlier one. A link item with a
            // source id uses that id, an attachment uses its LinkId, and versions and search
            // results use their file id.
            string id = item.Id;
            if (item is ILinkItem && !string.IsNullOrEmpty(((ILinkItem)item).SourceId))
                id = ((ILinkItem)item).SourceId;
            if (item is FileAttachmentItemBase)
                id = ((FileAttachmentItemBase)item).LinkId;
            string version = null;
            if (ProxyItem.Is<VersionItem>(item))
            {
                VersionItem vi = ProxyItem.As<VersionItem>(item);
                id = vi.FileId;
                version = vi.Version?.ToString(3);
            }
            var searchResult = item as SearchResultItem;
            if (searchResult != null)
            {
                id = searchResult.FileId;
                if (searchResult.IsVersion)
                    version = searchResult.Version.ToString(3);
            }

            return LinkHelper.Instance.GenerateDMSLink(item.Connection, id, version, LinkFlags.None, readOnly: false, withPrefix: withPrefix);
        }

        /// <summary>
        /// Create a HTML link that contains the correct melvevo:// uri and the displayname of the item.
        /// </summary>
        /// <param name="item">Item to create link for.</param>
        /// <param name="name">name of the item. It will be displayed as link focus text.</param>
        /// <returns>HTML encoded string</returns>
        private static string ItemToHtmlLink(BaseItem item, string name, bool withPrefix = false)
        {
            string url = ToMelveVoURL(item, withPrefix);
            // The URL is the href and the given name is the link text.
            return string.Format("<a href=\"{0}\">{1}</a>", url, name);
        }

        /// <summary>
        /// Creates a list of links for item
        /// </summary>
        /// <param name="items">BaseItem list</param>
        /// <param name="forClipBoard">Generate html mode for clipboard</param>
        /// <param name="htmlMode">HTML mode</param>
        /// <param name="withPrefix">Set true to prepend prefix</param>
        /// <returns>Links</returns>
        public static string CreateLinks(List<BaseItem> items, bool forClipBoard, bool htmlMode, bool withPrefix = false)
        {
            List<string> list = new List<string>();
            foreach (var item in items)
            {
                string name = item.Name;
                // Items of any type not listed below keep their plain name and get no
                // connection-name prefix.
                bool addConnectionName = true;
                if (item is FileItem)
                    name = UtilityFunctions.PathFileCombine((item as FileItem).DataInfo?.Path ?? string.Empty, item.Name);
                else if (item is FolderItem)
                    name = (item as FolderItem).DisplayPath;
                else if (item is VersionItem)
                {
                    // A version is named by its parent file's combined path and name, followed by
                    // the version name in brackets. Without a parent file it uses just the version
                    // name.
                    FileItem parentItem = item.Parent as FileItem;
                    if (parentItem != null)
                    {
                        name = UtilityFunctions.PathFileCombine(parentItem?.DataInfo?.Path ?? string.Empty, parentItem.Name);
                        name += "[" + item.Name + "]";
                    }
                    else
                        name = item.Name;
                }
                else if (item is LinkItem<FolderItem>)
                    name = (item as LinkItem<FolderItem>).Source.DisplayPath;
                else if (item is LinkItem<FileItem>)
                    name = UtilityFunctions.PathFileCombine((item as LinkItem<FileItem>).Source.DataInfo?.Path ?? string.Empty, item.Name);
                else if (item is SearchResultItem)
                {
                    var searchItem = item as SearchResultItem;
                    name = UtilityFunctions.PathFileCombine(searchItem.FileInfo?.Path ?? string.Empty, searchItem.Name);
                    if (searchItem.IsVersion)
                        name += "[" + searchItem.VersionString + "]";
                }
                else if (item is FileAttachmentItemBase)
                {
                    var attItem = item as FileAttachmentItemBase;
                    // An attachment takes its path from the file it hangs on, either directly or
                    // through a parent version. Otherwise it keeps its bare name.
                    if (attItem.Parent is FileItem)
                        name = UtilityFunctions.PathFileCombine((attItem.Parent as FileItem).DataInfo?.Path ?? string.Empty, attItem.Name);
                    else if (attItem.Parent is VersionItem)
                    {
                        var parentVersion = attItem.Parent as VersionItem;
                        if (parentVersion.Parent is FileItem)
                            name = UtilityFunctions.PathFileCombine((parentVersion.Parent as FileItem)?.DataInfo?.Path ?? string.Empty, attItem.Name);
                        else
                            name = attItem.Name;
                    }
                    else
                        name = attItem.Name;
                }
                else
                    addConnectionName = false;
                if (addConnectionName)
                {
                    // The connection name is joined to the name with no separator, so connection
                    // "Main" and name "/docs/a.pdf" become "Main/docs/a.pdf".
                    name = item.Connection.Name + name;
                }

                if (htmlMode)
                {
                    list.Add(ItemToHtmlLink(item, name, withPrefix));
                }
                else
                {
                    string link = ToMelveVoURL(item, withPrefix);
                    // Only when there is more than one item does each plain link get a "|{name}"
                    // suffix, as in "url|{Main/a}". A single link stays bare.
                    if (items.Count > 1)
                        link += "|{" + name + "}";
                    list.Add(link);
                }
            }
            if (htmlMode)
            {
                // Links are joined with <br />. For the clipboard they are wrapped between
                // StartFragment and EndFragment markers behind the header of the Windows HTML
                // clipboard format; otherwise they go into one paragraph.
                if (forClipBoard)
                    return string.Format("Version:0.9\r\nStartHTML:00000158\r\n<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 " +
                    "Transitional//EN\"><HTML><HEAD><META HTTP-EQUIV=\"Content-Type\" CONTENT= \"text/html;" +
                    " charset=utf-8\"><BODY><body>\r\n<!--StartFragment-->{0}<!--EndFragment-->\r\n</body\\>\r\n</html>", string.Join("<br />", list));
                else
                    return string.Format("<p>{0}</p>", string.Join("<br />", list));
            }
            else
                return string.Join("\n", list);
        }

        /// <summary>
        /// Copies the TorroNix links to the system clipboard
        /// </summary>
        /// <param name="itemList">items to create links for</param>
        public static void CopyLinks( List<BaseItem> itemList)
        {
            // Text and HTML are placed on one data object so that the target of a paste can pick
            // the format it supports. The forClipBoard flag changes only the HTML output.
            System.Windows.Forms.DataObject o = new System.Windows.Forms.DataObject();
            o.SetData(System.Windows.Forms.DataFormats.Text, CreateLinks(itemList, forClipBoard: true, htmlMode: false));
            o.SetData(System.Windows.Forms.DataFormats.Html, CreateLinks(itemList, forClipBoard: true, htmlMode: true));
            System.Windows.Forms.Clipboard.SetDataObject(o);
        }

        public static string FilenameToPACLink(string filename)
        {
            // A file that does not exist is returned unchanged rather than as a link.
            if (!File.Exists(filename))
                return filename;

            var uri = new Uri(filename);
            // need to use a server name because of url parsing; we'll ignore it completely
            string url = "melvevo://pac/" + uri.Authority + "/" + uri.Scheme;
            if (!string.IsNullOrEmpty(uri.AbsolutePath))
            {
                if (!uri.AbsolutePath.StartsWith("/"))
                    url += "/";
                url += uri.AbsolutePath;
            }
            return url + "|+=";
        }
    }
}
