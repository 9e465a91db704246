/*
 * Exposes host-application services to plugins: window lookup and activation, link navigation and
 * resolution, file open and save dialogs, scan import, field selection, drag and drop, and a
 * handle-based connection API. The dialog-style methods build their work as a lambda and run it on
 * the parent window's thread through Invoke when InvokeRequired is true, otherwise on the calling
 * thread. Open, save and field selection turn a null lambda result into a result with Cancelled
 * set, so callers get an object back. Connection handles live in one dictionary guarded by a lock:
 * ConnectionCreateHandle adds an entry, ConnectionAction looks one up, and ConnectionDestroyHandle
 * removes and disposes it. Most other members hand off to shared singletons such as WindowManager,
 * ConnectionManager and PluginManager.
 */
namespace TorroNix
{
    using MelnoTec.DMS.ClientPlugin.API;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using MelnoTec.Common;
    using TorroNix.SystemItems;
    using MelnoTec.DMS.App.Connect;
    using TorroNix.FileView.Models;
    using System.Reflection;
    using System.IO;
    using MelnoTec.Common.Plugin;
    using System.Runtime.ConstrainedExecution;
    using TorroNix.DatevExport;
    using TorroNix.FileView.Views;
    using TorroNix.Models;
    using DevExpress.Xpf.Printing;
    using DevExpress.XtraPrinting;
    using DevExpress.Xpf.Docking;
    using MelnoTec.SME.GUI.Progress;
    using MelnoTec.DMS.Connection.Types;
    using TorroNix.Views;
    using MelnoTec.Common.Expression;
    using MelnoTec.Common.Crypto.Sec;
    using MelnoTec.DMS.Connection;
    using TorroNix.HomeView.Views;
    using MelnoTec.DMS.ClientPlugin.Base;

    /// <summary>
    /// Shared through the Singleton base. Its state is the handle dictionary, the two events and a
    /// lazily created static connector used by a property further down.
    /// </summary>
    class PluginBridge : Singleton<PluginBridge>, IMelveVo, MelnoTec.DMS.ClientPlugin.API.IConnectionLink
    {
        public PluginBridge()
        {
        }

        #region IConnectionLink implementation

        /// <summary>
        /// Maps handle strings to their ConnectionDispatch. Create, destroy and action each touch
        /// it only inside lock(connections), so concurrent plugin calls cannot corrupt it.
        /// Assigning through the indexer means a repeated handle replaces the earlier entry.
        /// </summary>
        private Dictionary<string, ConnectionDispatch> connections = new Dictionary<string, ConnectionDispatch>();

        #endregion

        public string AppId => Helper.AppId;

        public void BringWindowToFront()
        {
            TorroNix.IPC.MainService.BringWindowToFront();
        }

        public void UpdateActions()
        {
            // GetDMSWindows may return null. The coalesce gives an empty array, so the loop then
            // runs zero times instead of throwing.
            var windows = Singleton<WindowManager>.Instance.GetDMSWindows() ?? Array.Empty<MainWindowModel>();
            foreach (var window in windows)
                window.OnUpdateActions();
        }

        public void GotoLink(string link, LinkOpenType type = LinkOpenType.OpenOnParent)
        {
            // If no window can be found or started, the null-conditional skips the whole call and
            // the link is dropped without an error. Otherwise the activation and navigation run on
            // the window's own thread, with activation first so the window comes to the front
            // before it navigates.
            var window = Singleton<WindowManager>.Instance.GetOrStartDMSWindow();
            window?.Window.Invoke(() =>
            {
                window.Window.Activate();
                window.GotoLink(link, type, false);
            });
        }

        public Task<IDMSSystemItem> GetItemAsync(string link)
        {
            try
            {
                // The continuation wraps the resolved BaseItem in SystemItemWrapper so plugins
                // only see IDMSSystemItem. A null resolution stays null. If the resolve task
                // faulted, reading a.Result throws inside the continuation, so the returned task
                // faults too.
                return PluginAPIHelpers.ResolveLink(link).ContinueWith<IDMSSystemItem>(a =>
                {
                    BaseItem? result = a.Result;
                    if (result == null)
                        return null;
                    else
                        return new SystemItemWrapper(result);
                });
            }
            catch (Exception ex)
            {
                // A synchronous throw from ResolveLink is turned into a faulted task. Callers then
                // see every failure through the task instead of as an exception at call time.
                var tsc = new TaskCompletionSource<IDMSSystemItem>();
                tsc.SetException(ex);
                return tsc.Task;
            }
        }

        public string GetConfigPath()
        {
            return Helper.ConfigPath;
        }

        public string GetExecutablePath()
        {
            return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
        }

        public event EventHandler? ResetConfig;

        public void InvokeResetConfig()
        {
            // The null-conditional makes raising the event with no subscribers a no-op.
            // RequestRefresh below uses the same pattern.
            ResetConfig?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler? RefreshRequested;

        public void RequestRefresh()
        {
            RefreshRequested?.Invoke(this, EventArgs.Empty);
        }

        public bool EnsureHasWebView(string parentId)
        {
            var windows = Singleton<WindowManager>.Instance.GetWindows(parentId);
            // Prefers the window whose Id equals parentId. Failing that it takes the first window
            // in the list, and with an empty list it passes null to Helper.EnsureHasWebView.
            return Helper.EnsureHasWebView(windows.FirstOrDefault(a => a.Id == parentId) ?? windows.FirstOrDefault());
        }

        public OpenFileResult OpenFile(OpenFileRequest request)
        {
            // Builds, shows and evaluates the dialog. It returns null on cancel, on a refused
            // selection or on error, and the caller turns that null into Cancelled.
            Func<OpenFileResult> func = () =>
            {
                // Wraps the plugin's window so the error boxes below have a parent. It stays null
                // when the request carries no window.
                IParentWindow? parent = request.ParentWindow != null ? new ExtParentWindow(request.ParentWindow) : null;
                OpenFileDialogModel? model = null;
                try
                {
                    SystemConnection? conn = null;
                    if (!string.IsNullOrEmpty(request.RootConnection))
                    {
                        try
                        {
                            // A malformed or unknown RootConnection is only logged. The dialog is
                            // still shown, with conn left null.
                            conn = ConnectionManager.ConnectionForUri(new Uri(request.RootConnection), out _);
                        }
                        catch (Exception ex)
                        {
                            Logging.WriteException(ex);
                        }
                    }

                    var dialog = new FileDialog("SelectFolderDialog");
                    // The using block disposes the model on every return path, including the early
                    // cancels and the exception path.
                    using (model = new OpenFileDialogModel(dialog.Window, conn, request.SelectFolder, request.HideFileVersions) { MultiSelection = request.MultiSelection })
                    {
                        if (request.AllowedExtensions != null)
                            model.AllowedExtensions = request.AllowedExtensions;
                        if (!string.IsNullOrEmpty(request.InitialDirectory))
                            model.GotoLink(request.InitialDirectory, true);

                        // Show returns bool?, and anything other than true (false or null) counts
                        // as a cancel.
                        if (FileDialog.Show(request.ParentWindow, dialog, model) != true)
                            return null!;
                        if (model.SelItems.Count() == 0)
                            return null!;

                        var result = new OpenFileResult();
                        var selectedFiles = new List<SelectedFile>();
                        foreach (var file in model.SelItems)
                        {
                            // One selected entry that is not an IActionItem rejects the whole
                            // selection, not just that entry.
                            if (!(file is IActionItem))
                                return null!;
                            IActionItem actionItem = (IActionItem)file;
                            // File items refresh their info before CanOpen is read. Other items
                            // are checked for the Read credential only when they implement
                            // ICredentialItem, and items that are neither pass unchecked.
                            if (file is FileItem fileItem)
                            {
                                fileItem.UpdateInfo(false);
                                if (!actionItem.CanOpen)
                                {
                                    Message.ErrorBox(parent, "NoOpenAccess.Error".tr(file.Name));
                                    return null!;
                                }
                            }
                            else
                            {
                                if (file is ICredentialItem ci)
                                {
                                    if (!ci.Credentials.Contains(Credential.Read))
                                    {
                                        Message.ErrorBox(parent, "NoOpenAccess.Error".tr(file.Name));
                                        return null!;
                                    }
                                }
                            }

                            var selectedFile = new SelectedFile();
                            selectedFile.FileId = actionItem.FileId;
                            selectedFile.FileName = actionItem.FileName;
                            selectedFile.FileSize = actionItem.Size;
                            // Each file's link is built with ToMelveVoURL(file, true), the same
                            // form used for the parent links below.
                            selectedFile.FileLink = MainActions.ToMelveVoURL(file, true);
                            selectedFiles.Add(selectedFile);
                        }

                        result.SelectedFiles = selectedFiles.ToArray();
                        var firstFile = model.SelItems.First();
                        if (firstFile.Connection.IsCloudConnection)
                            result.ServerURI = "cloud://" + model.SelItems.First().Connection.ClientId;
                        else
                            result.ServerURI = model.SelItems.First().Connection.Uri;

                        // When the parent is not an IActionItem, the sentinel id
                        // "ParentDirectoryError" is returned and the link points at the
                        // connection's root item instead.
                        if (firstFile.Parent is IActionItem)
                        {
                            result.ParentDirectoryId = firstFile.Parent.Id;
                            result.ParentDirectoryLink = MainActions.ToMelveVoURL(firstFile.Parent, true);
                        }
                        else
                        {
                            result.ParentDirectoryId = "ParentDirectoryError";
                            result.ParentDirectoryLink = MainActions.ToMelveVoURL(firstFile.Connection.RootItem, true);
                        }

                        return result;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure is logged and shown with the unwrapped message, then control
                    // falls through to the null return.
                    Logging.WriteException(ex);
                    Message.ErrorBox(parent, "LoadFilesAndFolders.Error".tr(ex.Unwrap().Message));
                }

                return null!;
            };


            OpenFileResult? backendResult = null;
            // With no ParentWindow the null-conditional yields null and "== true" is false, so the
            // lambda runs on the calling thread.
            if (request.ParentWindow?.InvokeRequired == true)
                backendResult = request.ParentWindow.Invoke(func);
            else
                backendResult = func();

            // Callers always receive an object. A null from the lambda becomes Cancelled = true.
            if (backendResult == null)
                backendResult = new OpenFileResult() { Cancelled = true };
            return backendResult;
        }

        public SaveFileResult SaveFile(SaveFileRequest request)
        {
            // Follows the same pattern as OpenFile: resolve an optional root connection, show the
            // dialog, then map the chosen target into a result or return null.
            Func<SaveFileResult> func = () =>
            {
                IParentWindow? parent = request.ParentWindow != null ? new ExtParentWindow(request.ParentWindow) : null;
                try
                {
                    SystemConnection? conn = null;
                    if (!string.IsNullOrEmpty(request.RootConnection))
                    {
                        try
                        {
                            conn = ConnectionManager.ConnectionForUri(new Uri(request.RootConnection), out _);
                        }
                        catch (Exception ex)
                        {
                            Logging.WriteException(ex);
                        }
                    }

                    var dialog = new FileDialog("FileSave.Headline");
                    using (var model = new SaveAsFileDialogModel(dialog.Window, conn))
                    {
                        model.ShowVersionAndArchive = false;
                        // Prefills the file name the plugin proposed. AllowedExtensions and
                        // InitialDirectory are applied only when supplied.
                        model.FileName = request.InitialFilename;
                        if (request.AllowedExtensions != null)
                            model.AllowedExtensions = request.AllowedExtensions;
                        if (!string.IsNullOrEmpty(request.InitialDirectory))
                            model.GotoLink(request.InitialDirectory, true);

                        // An empty file name counts as a cancel even if the dialog was confirmed.
                        if (FileDialog.Show(parent, dialog, model) != true || string.IsNullOrEmpty(model.FileName))
                            return null!;

                        var result = new SaveFileResult();

                        result.Filename = model.FileName;
                        // ServerURI and the parent link are taken from DestItem. The cloud/URI
                        // choice and the "ParentDirectoryError" fallback match OpenFile.
                        if (model.DestItem.Connection.IsCloudConnection)
                            result.ServerURI = "cloud://" + model.DestItem.Connection.ClientId;
                        else
                            result.ServerURI = model.DestItem.Connection.Uri;
                        if (model.DestItem is IActionItem)
                        {
                            result.ParentDirectoryId = model.DestItem.Id;
                            result.ParentDirectoryLink = MainActions.ToMelveVoURL(model.DestItem, true);
                        }
                        else
                        {
                            result.ParentDirectoryId = "ParentDirectoryError";
                            result.ParentDirectoryLink = MainActions.ToMelveVoURL(model.DestItem.Connection.RootItem, true);
                        }

                        // When the model reports an UpdateItem, its id and link go into
                        // ExistingFileId and ExistingFileLink. Otherwise those fields stay unset.
                        if (model.UpdateItem != null && model.UpdateItem != null)
                        {
                            result.ExistingFileId = model.UpdateItem.Id;
                            result.ExistingFileLink = MainActions.ToMelveVoURL(model.UpdateItem, true);
                        }

                        return result;
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                    Message.ErrorBox(parent, "LoadFilesAndFolders.Error".tr(ex.Unwrap().Message));
                }

                return null!;
            };


            SaveFileResult backendResult = null;
            if (request.ParentWindow?.InvokeRequired == true)
                backendResult = request.ParentWindow.Invoke(func);
            else
                backendResult = func();

            // A null from the lambda becomes Cancelled = true, as in OpenFile.
            if (backendResult == null)
                backendResult = new SaveFileResult() { Cancelled = true };
            return backendResult;
        }

        public IScanImportResult ScanImport(ScanImportRequest request)
        {
            // Converts the file at request.FileName through the connection's scan import while a
            // progress window is shown. It returns a wrapped result, or null when nothing came
            // back.
            Func<IScanImportResult> func = () =>
            {
                Logging.WriteInfo("File.InsertScanFile.Change.Message", request.ActionDisplayName, request.ParentWindow.Id, request.FileName);
                SystemConnection? conn = null;
                // A bad RootConnection is only logged here, leaving conn null.
                if (!string.IsNullOrEmpty(request.RootConnection))
                {
                    try
                    {
                        conn = ConnectionManager.ConnectionForUri(new Uri(request.RootConnection), out _);
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteException(ex);
                    }
                }

                // Assigned inside the job lambda and read after RunJob returns, so it stays null
                // when the job throws.
                ScanImportResult? scanResult = null;
                try
                {
                    ProgressWrapper.RunJob(request.ParentWindow, "ScanImportConvert.Headline".tr(), win =>
                    {
                        // The source stream stays open until the import task has finished, because
                        // the blocking wait happens inside this using block.
                        using (var sourceFile = File.OpenRead(request.FileName))
                        {
                            var task = conn.ContentConnection.ScanImport(sourceFile, request.ScanRefName);
                            task.Progress += (a, b) =>
                            {
                                // Forwards the progress value, the status and the value of the
                                // "Filename" parameter to the progress window. When Parameters is
                                // null, null is passed as that third argument.
                                win.Progress.Status(b.Progress, b.Status, b.Parameters?.FirstOrDefault(p => p.Key == "Filename").Value);
                            };
                            // Blocks the job's thread until the import task completes and takes
                            // its result. A failure surfaces here as an exception.
                            scanResult = Task.Run(async () => await task).Result;
                        }
                    });
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                    // The error text is the translated prefix followed by the unwrapped exception
                    // message.
                    request.ParentWindow.ShowMessage("ScanImport.Error".tr() + ex.Unwrap().Message, "ScanImport.Warning.ErrorTitle".tr(), MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // Unlike the open and save dialogs, this method returns null as it is and does not
                // turn it into a Cancelled result.
                if (scanResult == null)
                    return null;
                else
                    return new ScanImportResultWrapper(scanResult);
            };

            IScanImportResult backendResult = null;
            if (request.ParentWindow?.InvokeRequired == true)
                backendResult = request.ParentWindow.Invoke(func);
            else
                backendResult = func();
            return backendResult;
        }

        public SelectFieldsResult SelectFields(SelectFieldsRequest request)
        {
            // Opens the field management view for one connection and returns the chosen fields.
            // The result is Cancelled when the view is dismissed or when the selection is not
            // allowed.
            Func<SelectFieldsResult> func = () =>
            {
                IParentWindow? parent = request.ParentWindow != null ? new ExtParentWindow(request.ParentWindow) : null;
                try
                {
                    SystemConnection? conn = null;
                    // A connection is required here. Without one the user sees an error and the
                    // result is Cancelled, and a malformed URI throws into the outer catch.
                    if (!string.IsNullOrEmpty(request.Connection))
                    {
                        conn = ConnectionManager.ConnectionForUri(new Uri(request.Connection), out _);
                    }
                    else
                    {
                        Message.ErrorBox(parent, "DefaultConnectionError.Error".tr());
                        return new SelectFieldsResult() { Cancelled = true };
                    }

                    var fieldManagement = new TorroNix.FieldManagement.Views.FieldManagement();
                    var mode = request.MultiSelection ? TorroNix.FieldManagement.Models.FieldManagementModel.ManagementViewMode.MultiSelection : TorroNix.FieldManagement.Models.FieldManagementModel.ManagementViewMode.SingleSelection;
                    // Fields the caller already has are passed as BlockedForSelection. When none
                    // are given, an empty array is used.
                    var model = new TorroNix.FieldManagement.Models.FieldManagementModel(new WpfParentWindow(fieldManagement), conn, mode) { BlockedForSelection = request.SelectedFields ?? new string[0] };
                    fieldManagement.DataContext = model;
                    parent.HostDialog(fieldManagement);

                    // SelectedResult reflects whether the hosted dialog ended with a confirmed
                    // selection.
                    if (model.SelectedResult)
                    {
                        var r = new SelectFieldsResult();
                        // In single-selection mode more than one pick is refused, e.g. with
                        // MultiSelection false and two items chosen the user gets a warning and
                        // the result is Cancelled.
                        if (!request.MultiSelection && model.SelectedItems.Count > 1)
                        {
                            Message.Warning(parent, "SelectFields.Selection.Multi.Warning".tr());
                            r.Cancelled = true;
                        }
                        else
                        {
                            r.Cancelled = false;
                            r.SelectedFields = model.SelectedItems.ToArray();
                        }
                        return r;
                    }
                    return new SelectFieldsResult() { Cancelled = true };
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                    Message.ErrorBox(parent, "FieldSelection.Error".tr(ex.Unwrap().Message));
                }

                // Reached only after an exception. The null is turned into Cancelled below.
                return null!;
            };


            SelectFieldsResult backendResult = null;
            if (request.ParentWindow?.InvokeRequired == true)
                backendResult = request.ParentWindow.Invoke(func);
            else
                backendResult = func();

            if (backendResult == null)
                backendResult = new SelectFieldsResult() { Cancelled = true };
            return backendResult;
        }

        public ConnectionCreateHandleResult ConnectionCreateHandle(ConnectionCreateHandleRequest request)
        {
            // Only connection API version 2 is accepted, e.g. 1 or 3 yields
            // UnknownAPIVersionException. Errors in this API are returned inside the result, never
            // thrown.
            if (request.ConnectionAPI < 2 || request.ConnectionAPI > 2)
                return new ConnectionCreateHandleResult() { Exception = new SerializedException() { Type = "UnknownAPIVersionException" } };

            // IsWellFormedUriString returns false for null or empty input. At least one of
            // ConnectionURI and ConnectionId must be usable, otherwise code -104 is returned.
            bool hasConnectionUri = Uri.IsWellFormedUriString(request.ConnectionURI, UriKind.RelativeOrAbsolute);
            bool hasConnectionId = !string.IsNullOrWhiteSpace(request.ConnectionId);
            if (!hasConnectionUri && !hasConnectionId)
                return new ConnectionCreateHandleResult() { Exception = new SerializedException() { Type = "ConnectionException", SerializedParameters = CreateParameters(ExceptionErrorType.CustomTranslatable, -104L, "Either ConnectionURI or ConnectionId has to be set") } };

            var result = new ConnectionCreateHandleResult();
            try
            {
                SystemConnection conn = null;
                // Looks the connection up by id first. The URI is used only when there is no id or
                // the id does not resolve.
                if (hasConnectionId)
                    conn = ConnectionManager.ConnectionForId(request.ConnectionId);
                if (conn == null && hasConnectionUri)
                    conn = ConnectionManager.ConnectionForUri(new Uri(request.ConnectionURI), out _);

                // If neither lookup finds a connection, the result carries no handle and no
                // exception.
                if (conn != null)
                {
                    // The dispatch gets this bridge, the connection and the caller's callback
                    // handler, and its generated Handle is both returned and used as the
                    // dictionary key.
                    var dispatch = new ConnectionDispatch(this, conn, request.CallbackHandler);
                    result.ConnectionHandle = dispatch.Handle;
                    lock (connections)
                    {
                        connections[dispatch.Handle] = dispatch;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                // Unlike the validation error above, which is marked CustomTranslatable, this one
                // is marked CustomTranslated and carries the raw exception message.
                result.Exception = new SerializedException() { Type = "ConnectionException", SerializedParameters = CreateParameters(ExceptionErrorType.CustomTranslated, -104L, ex.Message) };
            }
            return result;
        }

        public void ConnectionDestroyHandle(ConnectionDestroyHandleRequest request)
        {
            // A wrong API version is ignored silently, since this method has no result to report
            // it in.
            if (request.ConnectionAPI < 2 || request.ConnectionAPI > 2)
                return;

            try
            {
                ConnectionDispatch? dispatch = null;
                lock (connections)
                {
                    // An unknown handle is a no-op. KeepConnected is copied onto the dispatch
                    // before Dispose, so disposal sees the caller's choice.
                    if (connections.ContainsKey(request.ConnectionHandle))
                    {
                        dispatch = connections[request.ConnectionHandle];
                        connections.Remove(request.ConnectionHandle);
                        dispatch.KeepConnected = request.KeepConnected;
                        dispatch.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures during disposal are only logged and never reach the caller.
                Logging.WriteException(ex);
            }
        }

        public ConnectionActionResult ConnectionAction(ConnectionActionRequest request)
        {
            if (request.ConnectionAPI < 2 || request.ConnectionAPI > 2)
                return new ConnectionActionResult() { Exception = new SerializedException() { Type = "UnknownAPIVersionException" } };

            ConnectionDispatch dispatch;
            // Only the lookup runs under the lock. The action itself runs outside it, so a long
            // action does not block creating or destroying other handles.
            lock (connections)
            {
                if (!connections.ContainsKey(request.ConnectionHandle))
                    return new ConnectionActionResult() { Exception = new SerializedException() { Type = "ConnectionException", SerializedParameters = CreateParameters(ExceptionErrorType.CustomTranslated, -106L, "Handle does not exist") } };
                dispatch = connections[request.ConnectionHandle];
            }
            return dispatch.ConnectionAction(request);
        }

        private string[] CreateParameters(params object[] values)
        {
            // Serializes each value in order through ConnectAPI.Serialize. The callers pass error
            // type, numeric code and message.
            return values.Select(value => ConnectAPI.Serialize(value)).ToArray();
        }

        public IPreviewController GetPreviewController(IParentWindow parentWindow)
        {
            // Wraps the plugin's window before handing it to the preview plugin manager.
            return Singleton<PluginManager>.Instance.GetPreviewController(new ExtParentWindow(parentWindow));
        }

        public bool HasPreviewSupport()
        {
            // True as soon as at least one preview plugin is registered.
            return Singleton<PluginManager>.Instance.PreviewPlugins.Any();
        }

        public void WakeNotifictionManager()
        {
            Singleton<Notifications.PushNotificationManager>.Instance.WakeUp();
        }

        public IParentWindow GetAppWindow()
        {
            return Singleton<WindowManager>.Instance.GetAppWindow();
        }

        public IParentWindow? GetOrStartDMSWindow()
        {
            // Returns null when no DMS window exists and none could be started.
            return Singleton<WindowManager>.Instance.GetOrStartDMSWindow()?.Window;
        }

        public Task<IParentWindowEx> ShowAppWindowAsync(string parentId, Func<IAppParentWindow, IAppWindow> createWindow)
        {
            return Singleton<WindowManager>.Instance.ShowAppWindowAsync(parentId, createWindow);
        }

        public IParentWindowEx? ShowAppWindow(string parentId, Func<IAppParentWindow, IAppWindow> createWindow)
        {
            return Singleton<WindowManager>.Instance.ShowAppWindow(parentId, createWindow);
        }

        public void OpenConfiguration(string parentId, string path)
        {
            Config.ConfigWindow.Show(parentId, path);
        }

        public IEnumerable<IParentWindowEx> GetWindows(string parentId)
        {
            return Singleton<WindowManager>.Instance.GetWindows(parentId).Select(a =>
            {
                // Unwraps ExtParentWindowEx back to the window object it wraps. Other windows pass
                // through unchanged.
                if (a is ExtParentWindowEx ex)
                    return ex.Parent;
                return a;
            });
        }

        public IPhoneManager PhoneManager => TorroNix.PhoneManager.Instance;

        public DependencyObject CreateMenuPreviewControl()
        {
            return new MenuPreviewControl();
        }

        public void AddTempFile(string filename)
        {
            // Adds the name only if it is not already in TempFiles, so repeated calls leave a
            // single entry.
            if (!Program.TempFiles.Contains(filename))
                Program.TempFiles.Add(filename);
        }

        public string GenerateActionLink(string connectionId, byte[] data, string owner)
        {
            var conn = ConnectionManager.ConnectionForId(connectionId);
            // An unknown connection id throws ArgumentException with a translated message instead
            // of returning a link.
            if (conn != null)
                return ActionLink.CreateLink(conn, data, owner);
            throw new ArgumentException("The connection id does not exists".tr(), nameof(connectionId));
        }

        public void OnConfigurationChanged(string connectionId)
        {
            var conn = ConnectionManager.ConnectionForId(connectionId);
            // An unknown connection id is ignored.
            if (conn != null)
                conn.ConfigurationChanged();
        }

        public void StartDragAndDrop(IParentWindow parent, bool notMove, params IDMSSystemItem[] items)
        {
            // Forwards to the overload below with no additional data.
            StartDragAndDrop(parent, notMove, null, items);
        }

        public void StartDragAndDrop(IParentWindow parent, bool notMove, Dictionary<string, byte[]>? additionalData, params IDMSSystemItem[] items)
        {
            List<BaseItem> realItems = new List<BaseItem>();
            // Only items of type SystemItemWrapper are unwrapped to their BaseItem. Other
            // IDMSSystemItem implementations are skipped, and when none remain no drag starts.
            foreach (var item in items.OfType<SystemItemWrapper>())
                realItems.Add(item.Item);

            if (realItems.Any())
                FileSystemDragDrop.StartDrag(new ParentWindowDragDropView(parent), null, realItems, null, null, notMove, additionalData);
        }

        public bool UseExtendedLogging => Singleton<ConfigManager>.Instance.General.ExtendedLogging.Value;

        public string ClientLanguage => Helper.GetLanguageSettings().ClientLanguage;

        /// <summary>
        /// Created on the first read of the property below and reused afterwards. Being static, it
        /// is shared by every instance.
        /// </summary>
        private static IDatevConnect? _datevConnect = null;
        public IDatevConnect DatevConnect
        {
            get
            {
                if (_datevConnect == null)
                {
                    var result = new DatevConnect(Singleton<TokenSafe>.Instance, new MessageHandlerFactory(), new TranslationHelper(), DatevOnlineHelper.UseSandbox);
                    _datevConnect = result;
                    return result;
                }
                else
                {
                    return _datevConnect;
                }
            }
        }

        public bool AskForSecondFactor(IParentWindow parent, string connectionId, out string secondFactor)
        {
            var connection = ConnectionManager.ConnectionForId(connectionId);
            // The connection lookup result, which may be null, is passed on to the two-factor
            // prompt as it is.
            return AskTwoFactor.GetSecondFactor(parent, connection, out secondFactor);
        }

        public IMailConfiguration[] GetMailConfigurations(string connectionId)
        {
            var conn = ConnectionManager.ConnectionForId(connectionId);
            // The null-conditional chain gives an empty array when the connection or its mail
            // configuration is missing. Entries that are null or have no name are skipped.
            return conn?.MailConfiguration?.SmtpConnectionConfigurations?
                .Where(a => a != null && !string.IsNullOrEmpty(a.Name))
                .Select(a => new MailConfigurationWrapper(a))
                .ToArray() 
                ?? Array.Empty<IMailConfiguration>();
        }
    }
}
