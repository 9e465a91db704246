/*
 * Shows a repository item in a preview model, either handed in directly or resolved from a preview
 * link. The constructors, Item and SetItem wrap the item in a BaseItemPreviewInfo and push it to
 * the model through SelectionChanged, while SetHighlighting and SetCommands change the current
 * info in place. ShowPreview splits the link and checks the connection through
 * PreviewController.InvokeAsyncIfNeeded with the model's control, loads the item on a worker task,
 * then pushes the result back the same way. The m_disposed flag is checked before the first await
 * and after each later one, so a disposed preview returns false without touching the model.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Collections.Generic;

using TorroNix.Preview.Models;
using TorroNix.SystemItems;

using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.ClientPlugin.Base;

namespace TorroNix.Preview
{
    internal class FilePreviewItem : PreviewItemBase
    {
        /// <summary>
        /// Created by InitModel in every constructor; Control and ItemInfoText read straight
        /// through it.
        /// </summary>
        private PreviewControlModel m_model;
        /// <summary>
        /// Null after the name-only constructor until an item is set or loaded.
        /// </summary>
        private BaseItemPreviewInfo m_item;
        /// <summary>
        /// Set only by a disposing Dispose call; ShowPreview reads it between awaits.
        /// </summary>
        private Boolean m_disposed;

        public FilePreviewItem(PreviewController c, String itemName, BaseItem item) : base(c, itemName)
        {
            // Wrapped with no preview information.
            m_item = new BaseItemPreviewInfo(item, null);
            InitModel();
        }

        // The item's name names the preview.
        public FilePreviewItem(PreviewController c, BaseItem item) : this(c, item?.Name, item)
        {
        }

        public FilePreviewItem(PreviewController c, String itemName) : base(c, itemName)
        {
            InitModel();
        }        

        private void InitModel()
        {
            m_model = new PreviewControlModel();
            // After the name-only constructor m_item is still null, so the model starts empty.
            m_model.SelectionChanged(m_item);
        }

        protected override void Dispose(Boolean disposing)
        {
            // A call with disposing false runs only the base logic.
            base.Dispose(disposing);
            if (disposing)
            {
                m_model?.Dispose();
                m_disposed = true;
            }
        }        

        private PreviewControlModel Model
        {
            get { return m_model; }
        }        

        public BaseItem Item
        {
            get { return m_item.Item; }
            set
            {
                // Reference comparison: the same item again is a no-op. A new item loses any
                // commands, selection and highlighting.
                if (value != m_item?.Item)
                {
                    m_item = new BaseItemPreviewInfo(value, null);
                    m_model?.SelectionChanged(m_item);
                }
            }
        }

        public void SetItem(BaseItem item, IEnumerable<IPreviewAction> commands = null, IEnumerable<IPreviewSelection> selection = null,
            IHighlighting highlighting = null)
        {
            // Only the item is compared, so passing the same item with new commands, selection or
            // highlighting changes nothing here; SetCommands and SetHighlighting cover those
            // cases.
            if (item != m_item?.Item)
            {
                m_item = new BaseItemPreviewInfo(item, new PreviewInformation(null, commands, selection, highlighting));
                m_model?.SelectionChanged(m_item);
            }
        }

        public void SetHighlighting(IHighlighting highlighting)
        {
            // Updates the existing info without calling SelectionChanged; does nothing while no
            // item is held.
            m_item?.UpdateHighlighting(highlighting);
        }
        public void SetCommands(IEnumerable<IPreviewAction> commands)
        {
            m_item?.UpdateCommands(commands);
        }

        public override UIElement Control
        {
            get { return Model.Control; }
        }

        public override String ItemInfoText
        {
            get { return Model.InfoText; }
            set { Model.InfoText = value; }
        }        

        
        /// <summary>
        /// Returns true only when the link resolved, the item loaded and the model received it.
        /// </summary>
        public override async Task<Boolean> ShowPreview(IPreviewInfo info)
        {
            SystemConnection conn = null;
            String id = null;
            String version = null;
            Uri serverUri;
            String path;

            if (m_disposed)
            {
                return false;
            }

            // The lambda's result decides whether loading goes on; each failure branch leaves its
            // own message in ItemInfoText.
            if (!await PreviewController.InvokeAsyncIfNeeded(Model.Control, () =>
            {
                String link = info?.Uri?.ToString();
                if (String.IsNullOrEmpty(link))
                {
                    // A missing link clears the preview instead of reporting an error.
                    m_model.SelectionChanged(null);
                    return false;
                }

                // The outputs land in captured locals that the worker task below reads.
                SplitLink(link, out serverUri, out id, out version);
                conn = ConnectionManager.ConnectionForUri(serverUri, out path);
                if (conn == null)
                {
                    ItemInfoText = tr._("No connection found for URI");
                    return false;
                }
                if (!conn.Connected)
                {
                    ItemInfoText = tr._("Not connected to server");
                    return false;
                }

                return true;
            }))
            {
                return false;
            }

            // Dispose may have run while the first step was awaited.
            if (m_disposed)
            {
                return false;
            }

            try
            {
                // The lookup runs on the thread pool; m_item is replaced only if it succeeds.
                m_item = await Task.Run(() =>
                {
                   var item = conn.GetItem(id);
                   if (item == null)
                   {
                       throw new Exception(tr._("No item found for Url"));
                   }
                   // The version part applies only to FileItem; for any other item type the item
                   // itself is shown.
                   if (!String.IsNullOrEmpty(version) && (item is FileItem))
                   {
                        var v = conn.GetVersion(id, version, false);
                        if (v == null)
                        {
                            throw new Exception(tr._("No version found for Url"));
                        }
                        item = new VersionItem(conn, v, item);
                    }

                    // The caller's info travels with the loaded item.
                    return new BaseItemPreviewInfo(item, info);
                });
            }
            catch (Exception ex)
            {
                // Any failure, including the two thrown above, is logged, shown as a message and
                // clears the view, while m_item keeps its previous value.
                Logging.WriteException(ex);
                await PreviewController.InvokeAsyncIfNeeded(Model.Control, () =>
                {
                    ItemInfoText = tr._("Exception occurred: {0}", ex.Message);
                    m_model.SelectionChanged(null);
                });

                return false;
            }

            // Checked again because the load may have finished after disposal.
            if (m_disposed)
            {
                return false;
            }

            await PreviewController.InvokeAsyncIfNeeded(Model.Control, () =>
            {
                m_model.SelectionChanged(m_item);
            });
            return true;
        }
    }
}
