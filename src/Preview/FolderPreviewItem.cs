/*
 * Shows a folder or server item as a navigable file view inside a preview pane, with a nested file
 * preview for whatever is selected in it. ShowPreview checks the link on the control's thread,
 * resolves the item on a worker thread, then builds a FolderNavigationModel for it. m_disposed is
 * checked again after each await because the item can be disposed while waiting. Selection changes
 * are debounced and pushed into FilePreviewModel, and the view's context menu gains the
 * ItemCommands entries, built against wrappers of the selected items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using TorroNix.SystemItems;
using TorroNix.FileView;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using TorroNix.FileView.Views;
using TorroNix.FileView.Models;
using TorroNix.Preview.Views;
using DevExpress.Xpf.Bars;
using DevExpress.Mvvm;
using DevExpress.Data;

namespace TorroNix.Preview
{
    class FolderPreviewItem : PreviewItemBase, IFolderPreviewItem
    {
        /// <summary>
        /// The view. It is null after Dispose, which UpdateSelection relies on to stop work.
        /// </summary>
        private FolderPreview m_ctrl;
        /// <summary>
        /// Kept so that a model created later still receives the extension set earlier through
        /// FSExtension.
        /// </summary>
        private IFSExtension m_fsExt;
        /// <summary>
        /// Wrappers behind the last context menu built; they are disposed when they are replaced or
        /// in Dispose.
        /// </summary>
        private List<IDMSSystemItem> m_menuWrappers;

        public FolderPreviewItem(PreviewController c, string itemName, BaseItem item = null) : base(c, itemName)
        {
            m_ctrl = new FolderPreview();
            
            // A weak subscription, so the view's event does not keep this item alive; Dispose
            // removes it.
            WeakEventManager<FSFileView, UpdateContextMenuEventArgs>.AddHandler(m_ctrl.fileView, nameof(FSFileView.UpdateContextMenu), FileView_UpdateContextMenu);

            if (item != null)
            {
                Model = new FolderNavigationModel(c.Window, item);
            }
            
            // The nested preview must exist before DataContext is set, and ItemInfoText reads and
            // writes its InfoText, so it is never null before Dispose.
            this.FilePreviewController  = new NestedPreviewController(c.Window);
            this.FilePreviewModel       = new FilePreviewModel(this.FilePreviewController);
            this.FilePreviewModel.CreatePreview();
            // Set last: the view binds FilePreviewController, which raises no change.
            m_ctrl.DataContext = this;
        }
        
        /// <inheritdoc />
        public IPreviewInfo Info { get; set; }

        public FilePreviewModel FilePreviewModel { get; private set; }

        public INestedPreviewController FilePreviewController { get; private set; }

        private bool m_disposed;
        /// <summary>
        /// Order matters: setting Model to null unsubscribes the selection handler before the view
        /// and controller are released. m_disposed is set only on the disposing path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                WeakEventManager<FSFileView, UpdateContextMenuEventArgs>.RemoveHandler(m_ctrl?.fileView, nameof(FSFileView.UpdateContextMenu), FileView_UpdateContextMenu);

                Model = null;

                if (m_ctrl != null)
                {
                    m_ctrl.DataContext = null;
                    m_ctrl = null;
                }

                FilePreviewController?.Dispose();
                FilePreviewController = null;

                m_menuWrappers?.ForEach(a => (a as IDisposable)?.Dispose());
                m_menuWrappers = null;

                m_disposed = true;
            }
            
            base.Dispose(disposing);
        }

        /// <inheritdoc />
        public async override Task<bool> ShowPreview(IPreviewInfo info)
        {
            // Hidden while the link is resolved; only the success path at the end shows it again,
            // so after any failure it stays hidden.
            FilePreviewController.HideFallbackBorder = true;

            Uri parsed = null;
            string value = null, select = null;
            SystemConnection con = null;

            if (m_disposed)
                return false;

            // Checks the link and captures parsed, value and con for the worker step. An empty Uri
            // clears the model, and a link with a select part or with no or a disconnected
            // connection only sets a message.
            bool valid = await PreviewController.InvokeAsyncIfNeeded(m_ctrl, () =>
            {
                string query = info?.Uri?.ToString();
                if (string.IsNullOrEmpty(query))
                {
                    Model = null;
                    return false;
                }

                Info = info;
                SplitLink(query, out parsed, out value, out select);
                string relativeUri;
                con = ConnectionManager.ConnectionForUri(parsed, out relativeUri);

                // A link carrying a select part is rejected here, even when its connection is
                // valid.
                if (con == null || !string.IsNullOrEmpty(select))
                {
                    ItemInfoText = tr._("Somethings wrong with the link. Please try again.");
                    return false;
                }

                if (!con.Connected)
                {
                    ItemInfoText = tr._("Not connected.");
                    return false;
                }

                return true;
            });
            if (!valid)
                return false;
            if (m_disposed)
                return false;

            BaseItem dms = null;

            Exception ex = null;
            try
            {
                // GetItem runs off the UI thread. A missing item or a non-folder, non-server item
                // becomes an exception, so every failure leaves through the one reporting path
                // below.
                await Task.Run(() =>
                {
                    dms = con.GetItem(value);

                    if (dms == null)
                        throw new Exception(tr._("System item not found."));

                    if (!ProxyItem.Is<FolderItem>(dms) && !ProxyItem.Is<ServerItem>(dms))
                        throw new Exception(tr._("Link is not a folder."));
                });
            }
            catch (Exception e)
            {
                ex = e;
            }

            if (ex != null)
            {
                Logging.WriteException(ex);
                await PreviewController.InvokeAsyncIfNeeded(m_ctrl, () =>
                {
                    // The exception message is passed as an extra argument to the translated text,
                    // and the model is cleared.
                    ItemInfoText = tr._("Somethings wrong with the link. Please try again.", ex.Message);
                    Model        = null;
                });
                return false;
            }

            if (m_disposed)
                return false;

            await PreviewController.InvokeAsyncIfNeeded(m_ctrl, () =>
            {
                // The text depends on permission: a credential item holding neither read
                // credential gets the permission message, and any other item gets the generic
                // text. The model is rebuilt only when its root is not this item, so showing the
                // same folder again keeps the current model.
                if (dms is ICredentialItem repo && !repo.Credentials.Any(a => (a == Credential.Reporead) || a == Credential.Reportemplateread))
                    ItemInfoText = tr._("No permission to access this item.");
                else
                    ItemInfoText = tr._("Somethings wrong with the link. Please try again.");

                FilePreviewController.HideFallbackBorder = false;
                if (Model?.Root != dms)
                    Model = new FolderNavigationModel(Controller.Window, dms);
            });
            // False if the item was disposed during the last step, although the model may already
            // be set.
            return !m_disposed;
        }

        /// <inheritdoc />
        public override System.Windows.UIElement Control
        {
            get
            {
                return m_ctrl;
            }
        }

        /// <inheritdoc />
        public override string ItemInfoText
        {
            get
            {
                // A null InfoText is reported as an empty string.
                return FilePreviewController.InfoText ?? string.Empty;
            }
            set
            {
                FilePreviewController.InfoText = value;
            }
        }
        
        public FolderNavigationModel Model
        {
            get => GetValue<FolderNavigationModel>();
            // SetValue returns true only when the value changes. The handler then moves from the
            // old model to the new one, and a stored FSExtension is applied to the new model.
            private set
            {
                var oldModel = Model;
                if (SetValue(value))
                {
                    if (oldModel != null)
                        oldModel.SelectedItemsChanged -= Value_SelectedItemsChanged;

                    if (value != null)
                    {
                        value.SelectedItemsChanged += Value_SelectedItemsChanged;
                        if (m_fsExt != null)
                            value.FSExtension = m_fsExt;
                    }
                }
            }
        }

        private void Value_SelectedItemsChanged(object sender, EventArgs e)
        {
            if (FilePreviewModel != null)
            {
                // OfType is deferred, so the selection is read when the preview enumerates it, not
                // at this point.
                var selectedItems = Model?.FileViewModel?.SelectedItems?.OfType<BaseItem>();
                // Debounced by 250 ms and keyed on FilePreviewModel, so a quick run of selection
                // changes updates the preview only once.
                DelayedExecutionExtension.DelayedExecute(FilePreviewModel, 250, () => UpdateSelection(selectedItems));
            }
        }

        private void UpdateSelection(IEnumerable<BaseItem> previewItems)
        {
            // After Dispose m_ctrl is null and the update is skipped. Invoke blocks until the
            // dispatcher has run it.
            if (m_ctrl?.Dispatcher != null)
            {
                m_ctrl.Dispatcher.Invoke(() =>
                {
                    if (FilePreviewModel != null)
                    {
                        FilePreviewModel.UpdatePreview(previewItems, Info?.Commands, null);
                    }
                });
            }
        }

        private void FileView_UpdateContextMenu(object sender, UpdateContextMenuEventArgs e)
        {
            // The menu is extended only when there is at least one command. If no selection can be
            // read, the commands get an empty list.
            if (ItemCommands != null && ItemCommands.Count() > 0)
            {
                if (!FileSystemActions.GetSelectedItems(Model.FileViewModel, sender, out var systemItems))
                    systemItems = new List<BaseItem>();

                List<IDMSSystemItem> wrapperItems = new List<IDMSSystemItem>();
                wrapperItems.AddRange(systemItems.Select(a => new SystemItemWrapper(a)));

                // Commands go right after the first separator, or at the top if there is none.
                // Example: for [Open, Separator, Copy] the index becomes 2, so the commands land
                // between the separator and Copy, in their own order.
                int index = e.Items.FindIndex(a => a is BarItemSeparator);
                if (index < 0)
                    index = 0;
                else
                    index++;


                var p = new PluginExtensionActionParameter()
                {
                    SelectedItems = wrapperItems
                };

                foreach (var action in ItemCommands)
                {
                    // An action with no IsVisible test counts as visible.
                    if (action.IsVisible?.Invoke(p) ?? true)
                    {
                        var item = CreateBarItem(action, p);
                        if (item != null)
                            e.Items.Insert(index++, item);
                    }
                }

                // The wrappers stay alive while the menu's commands may still use p; they are
                // disposed when the next menu is built or when this item is disposed.
                m_menuWrappers?.ForEach(a => (a as IDisposable)?.Dispose());
                m_menuWrappers = wrapperItems;
            }
        }

        /// <summary>
        /// Builds menu items recursively. An action with child actions becomes a submenu, and a
        /// leaf becomes a button whose command runs the action with the same parameter p that
        /// IsEnabled was asked about.
        /// </summary>
        private static BarItem CreateBarItem(IFolderPreviewAction action, PluginExtensionActionParameter p)
        {
            if (action.IsSeparator)
                return new BarItemSeparator();
            else if (action.ChildActions != null && action.ChildActions.Count() > 0)
            {
                var subItem = new BarSubItem { Content = action.Name, IsEnabled = action.IsEnabled(p) };
                foreach (var i in action.ChildActions)
                {
                    var item = CreateBarItem(i, p);
                    if (item != null)
                        subItem.Items.Add(item);
                }
                return subItem;
            }
            else
                return new BarButtonItem { Content = action.Name, IsEnabled = action.IsEnabled(p), Command = new DelegateCommand(() => action.PerformAction(p)) };
        }

        /// <summary>
        /// Enumerated twice per menu build, once by Count and once by foreach.
        /// </summary>
        public IEnumerable<IFolderPreviewAction> ItemCommands { get; set; }

        private class PluginExtensionActionParameter : IFolderPreviewActionParameter
        {
            public List<IDMSSystemItem> SelectedItems { get; set; }
        }
        
        /// <summary>
        /// Stored for future models and applied at once to the current model and the file view.
        /// </summary>
        public IFSExtension FSExtension { set { m_fsExt = value;
                if (Model != null)
                    Model.FSExtension = value;
                if (m_ctrl.fileView != null)
                    m_ctrl.fileView.FSExtension = value;
            } }
    }
}
