/*
 * Wraps a BaseItem as preview info for the preview plugins, optionally backed by an inner
 * IPreviewInfo. Where that inner info is present, its file name, commands, selection and
 * highlighting win; otherwise values come from the item, cast to IActionItem, or from local
 * fallback fields. DownloadFile fetches the item through DownloadManager and records the local
 * path as Uri, and GetPlugin picks the first preview plugin that accepts the item's file
 * extension.
 */
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace TorroNix.Preview.Models
{
    class BaseItemPreviewInfo : IPreviewInfo
    {
        /// <summary>
        /// Optional inner info; every Update* call is forwarded to it as well as stored locally.
        /// </summary>
        private IPreviewInfo m_info;
        private BaseItem m_item;
        /// <summary>
        /// Set only by DownloadFile after a download returns a path; null before that.
        /// </summary>
        private Uri m_uri;
        private IEnumerable<IPreviewAction> m_commands;
        private IHighlighting m_highlighting;

        public BaseItemPreviewInfo(BaseItem item, IPreviewInfo info = null)
        {
            m_info = info;
            Item = item;
        }

        public event EventHandler HighlightingUpdated;

        public bool IsValid => Item is IActionItem;

        /// <summary>
        /// True when the item has a file name; no inner info is needed.
        /// </summary>
        public bool HasFileName => (Item as IActionItem)?.FileName != null;

        public string FileName
        {
            get
            {
                // The inner name is used with its extension swapped for the item's, e.g. inner
                // "scan.PDF" with item name "Report.Docx" gives "scan" + ".docx" = "scan.docx"; if
                // that fails, the error is logged and the inner name is returned unchanged.
                if (!string.IsNullOrEmpty(m_info?.FileName))
                {
                    if (!string.IsNullOrEmpty(Extension))
                    {
                        try
                        {
                            return Path.GetFileNameWithoutExtension(m_info.FileName) + Extension;
                        }
                        catch (Exception ex)
                        {
                            Logging.WriteException(ex);
                        }
                    }

                    return m_info.FileName;
                }

                return (Item as IActionItem)?.FileName;
            }
        }

        public void Update()
        {
            // File info is loaded at most until it succeeds or fails once; an item whose earlier
            // load failed is not retried here.
            if (ProxyItem.Is<FileItem>(Item))
            {
                var fileItem = ProxyItem.As<FileItem>(Item);
                if (!fileItem.HasInfo && !fileItem.LoadFailed)
                {
                    fileItem.UpdateInfo(false);
                }
            }
        }

        public bool CanOpen => (Item as IActionItem)?.CanOpen ?? false;

        public BaseItem Item
        {
            get { return m_item; }
            private set { m_item = value; }
        }

        /// <summary>
        /// Items that are not action items hash an empty byte array, so ToHexString never receives
        /// null.
        /// </summary>
        public string Hash => UtilityFunctions.ToHexString((Item as IActionItem)?.Hash ?? new byte[0]);

        public string Extension => Path.GetExtension(Item?.Name ?? string.Empty).ToLowerInvariant();

        public Uri Uri => m_uri;

        private void _SetUri(Uri value)
        {
            m_uri = value;
        }

        /// <summary>
        /// The inner info's commands take precedence even after UpdateCommands has stored a local
        /// list.
        /// </summary>
        public IEnumerable<IPreviewAction> Commands => m_info?.Commands ?? m_commands;

        public void UpdateCommands(IEnumerable<IPreviewAction> updateContent)
        {
            // Locally a null argument becomes an empty sequence, but the inner info receives the
            // argument exactly as passed.
            m_commands = updateContent ?? Enumerable.Empty<IPreviewAction>();
            m_info?.UpdateCommands(updateContent);
        }

        public IEnumerable<IPreviewSelection> Selection => m_info?.Selection ?? Array.Empty<IPreviewSelection>();

        public IHighlighting Highlighting => m_info?.Highlighting ?? m_highlighting;

        public void UpdateHighlighting(IHighlighting updateContent)
        {
            m_highlighting = updateContent;
            m_info?.UpdateHighlighting(updateContent);

            // Raised on every call, even when the same highlighting is passed again.
            HighlightingUpdated?.Invoke(this, EventArgs.Empty);
        }

        public IPreviewPlugin GetPlugin()
        {
            // The probe URI carries only the lowercased extension of the item's file name; Item
            // must be an IActionItem or the cast throws, and the result is null when no plugin
            // accepts it.
            return PluginManager.Instance.PreviewPlugins.FirstOrDefault(pr =>
                pr.Value.SupportsPreview(new Uri("file://" + Uri.EscapeUriString(Path.GetExtension(((IActionItem)Item).FileName).ToLowerInvariant()))))?.Value;
        }

        public bool DownloadFile(CancelEventArgs e)
        {
            // The lambda lets the download read the caller's Cancel flag while it runs.
            string fileName = DownloadManager.Instance.DownloadFile(
                DummyProgressStatus.Instance, Item, () => e.Cancel, true);
            if(!string.IsNullOrEmpty(fileName))
            {
                _SetUri(new Uri(fileName));
            }

            // Success means a non-empty path came back, the same test that decided whether Uri was
            // set.
            return !string.IsNullOrEmpty(fileName);
        }
    }
}
