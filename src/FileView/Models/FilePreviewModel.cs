using TorroNix.Config;
using TorroNix.Preview;
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using TorroNix.SystemItems;
using MelnoTec.DMS.ClientPlugin.API.Contracts.Document;
using MelnoTec.Common;
using DevExpress.Xpf.Grid;
using MelnoTec.Common.DataType;
using MelnoTec.Common.IO;


namespace TorroNix.FileView.Models {
    class FilePreviewModel {
        private IPreviewControllerInt m_previewController = null;

        private BaseItem m_lastItem;
        private object m_lastItemLock = new object();
        private Dictionary<PreviewType, IPreviewItemCollection> m_previewDict = new Dictionary<PreviewType, IPreviewItemCollection>();

        public FilePreviewModel(IPreviewControllerInt previewController) {
            m_previewController = previewController;
        }

        /// <summary>
        /// This is the set of types the skip check compares. A type missing here would not trigger
        /// a rebuild when its visibility changes.
        /// </summary>
        static PreviewType[] PreviewTypes = new PreviewType[]{ PreviewType.PdfPreview, PreviewType.FilePreview, PreviewType.EInvoicePreview, PreviewType.EInvoiceValidation, PreviewType.Details};

        /// <summary>
        /// Creates an empty preview
        /// </summary>
        public void CreatePreview() {
            CreateEmptyPreview();
        }

        /// <summary>
        /// Creates a preview for the given file.
        /// The given file can be the main file or an document attached to a main file
        /// </summary>
        /// <param name="file">The file to preview</param>
        public void CreatePreview(BaseItem file) {
            if (file == null) {
                CreateEmptyPreview();
                return;
            }

            CreateFilePreview(file);
        }

        private void CreateEmptyPreview() {
            lock (m_lastItemLock) {
                m_lastItem = null;
                // Setting m_previewDict to null makes the next CreateFilePreview rebuild even for
                // the same item, because the skip check requires a non-null dictionary.
                m_previewDict = null;
            }

            m_previewController?.ClearPreviews();

            if (m_previewController != null) {
                m_previewController.InfoText = MelnoTec.Common.tr._("Select a file to preview");
            }
        }

        private void CreateFilePreview(BaseItem file, IEnumerable<IPreviewAction> previewCommands = null, IHighlighting highlighting = null) {
            if (m_previewController == null) {
                return;
            }

            ConfigPreviewType previewConfig = ConfigManager.Instance.General.PreviewType.Value;

            lock (m_lastItemLock) {
                // Skip the rebuild only when the same item is still selected and, for every type
                // in PreviewTypes, a tab exists exactly when ShouldShowPreviewTab still wants one.
                // This way a changed preview setting or a newly attached e-invoice rebuilds the
                // panel even though the selection stayed the same.
                if (file == m_lastItem && m_previewDict != null && PreviewTypes.All(a => m_previewDict.ContainsKey(a) == ShouldShowPreviewTab(a, previewConfig, file))) {
                    return;
                }
                // m_lastItem is set before the tabs are built, but m_previewDict is still the old
                // set at this point; it is only swapped at the end, so the skip check above
                // compares against the previous tab set.
                m_lastItem = file;
            }

            m_previewController.ClearPreviews();

            // This is reached only from the public CreatePreview and UpdatePreview, both of which
            // already filter out null, so for those callers this branch does not run.
            if (file == null) {
                CreateEmptyPreview();
                return;
            }

            Dictionary<PreviewType, IPreviewItemCollection> newDict = new Dictionary<PreviewType, IPreviewItemCollection>();
            // The tabs are added in this order, so the PDF tab comes before the file tab in the
            // panel. A tab whose factory returns null is still stored, as a null entry.
            AddPreviewTab(newDict, PreviewType.PdfPreview, previewConfig, file, () => CreatePDFAttachmentPreviewTab(file, previewCommands, highlighting));
            AddPreviewTab(newDict, PreviewType.FilePreview, previewConfig, file, () => CreateFilePreviewTab(file, previewCommands, highlighting));
            AddPreviewTab(newDict, PreviewType.EInvoicePreview, previewConfig, file, () => CreateFileAttachmentPreviewTab(file, previewCommands, PreviewType.EInvoicePreview, highlighting));
            AddPreviewTab(newDict, PreviewType.EInvoiceValidation, previewConfig, file, () => CreateFileAttachmentPreviewTab(file, previewCommands, PreviewType.EInvoiceValidation, highlighting));
            AddPreviewTab(newDict, PreviewType.Details, previewConfig, file, () => CreateFileDescriptionPreviewTab(file));

            // LastTypes is walked in order and the first type that got a tab in this rebuild is
            // selected. If none of them got one, or LastTypes is null, SelectedItem is left as
            // ClearPreviews left it.
            var lastTypes = m_previewController.LastTypes ?? Array.Empty<PreviewType>();
            foreach (var type in lastTypes) {
                if (newDict.TryGetValue(type, out var collection) && collection != null) {
                    m_previewController.SelectedItem = collection;
                    break;
                }
            }

            // The dictionary is replaced as a whole under the lock, so the skip check never sees a
            // half-filled set of tabs.
            lock (m_lastItemLock) {
                m_previewDict = newDict;
            }
        }

        private void AddPreviewTab(Dictionary<PreviewType, IPreviewItemCollection> dict, PreviewType type, ConfigPreviewType previewConfig, BaseItem file, Func<IPreviewItemCollection> factory) {
            if (ShouldShowPreviewTab(type, previewConfig, file)) {
                dict[type] = factory();
            }
        }

        /// <summary>
        /// Update the preview
        /// </summary>
        /// <param name="files">files selected for preview</param>
        /// <param name="previewCommands">Commands used for the displayed files</param>
        /// <param name="highlighting">If not <c>null</c> the file specified in <paramref name="highlighting"/>  will be highlighted in the preview if present</param>
        public void UpdatePreview(IEnumerable<BaseItem> files, IEnumerable<IPreviewAction> previewCommands = null, IHighlighting highlighting = null) {
            if (m_previewController == null) {
                return;
            }

            // A preview is shown only for a selection of exactly one item. Null, empty and
            // multiple selections all show the empty preview. Count() enumerates files once here
            // and FirstOrDefault enumerates again.
            BaseItem item = files?.Count() == 1 ? files.FirstOrDefault() : null;

            // This is reset on every update, before the tabs are rebuilt or skipped.
            m_previewController.AlwaysShowDocumentTabHeader = false;

            if (item != null) {
                CreateFilePreview(item, previewCommands, highlighting);
            }
            else {
                CreateEmptyPreview();
            }
        }

        /// <summary>
        /// Check wether a preview has to be created for the preview type for the given item
        /// </summary>
        /// <param name="tab">preview type</param>
        /// <param name="previewConfig">The preview configtype</param>
        /// <param name="fileToShow">item that will be previewed</param>
        /// <returns>true if a preview has to be created</returns>
        private bool ShouldShowPreviewTab(PreviewType tab, ConfigPreviewType previewConfig, BaseItem fileToShow) {
            if (m_previewController == null || fileToShow == null) {
                return false;
            }

            switch (tab) {
                case PreviewType.EInvoicePreview:
                case PreviewType.EInvoiceValidation:
                    // E-invoice tabs are decided only by the attachments and ignore the preview
                    // setting, including None. Each needs at least one attachment of its own type;
                    // a null attachment list counts as none.
                    return fileToShow.AdditionalAttachments?.Any(a => a.PreviewType == tab) ?? false;
                case PreviewType.FilePreview:
                    // If the file carries an e-invoice attachment and the controller cannot
                    // preview the file itself, the file tab is dropped, whatever the setting says.
                    if (fileToShow.AdditionalAttachments?.FirstOrDefault(a => a.PreviewType == PreviewType.EInvoicePreview) is not null
                        && !m_previewController.IsPreviewSupported(fileToShow)) {
                        return false;
                    }
                    break;
            }

            // Details is shown for every setting handled here. MainFileOnly shows the main file,
            // PreferAttached shows either the PDF or the file, and Both shows the PDF when present
            // plus the file if it can be previewed or there is no PDF. A setting not listed shows
            // nothing.
            switch (previewConfig) {
                case ConfigPreviewType.MainFileOnly:
                    return tab == PreviewType.FilePreview || tab == PreviewType.Details;
                case ConfigPreviewType.None:
                    return tab == PreviewType.Details;
                case ConfigPreviewType.PreferAttached:
                    if (tab == PreviewType.FilePreview) return fileToShow.PdfAttachment == null;
                    if (tab == PreviewType.PdfPreview) return fileToShow.PdfAttachment != null;
                    if (tab == PreviewType.Details) return true;
                    break;
                case ConfigPreviewType.Both:
                    // For example, an attached PDF with an unsupported main file shows only the
                    // PDF; without a PDF, the file tab always appears.
                    if (tab == PreviewType.FilePreview) return m_previewController.IsPreviewSupported(fileToShow) || fileToShow.PdfAttachment == null;
                    if (tab == PreviewType.PdfPreview) return fileToShow.PdfAttachment != null;
                    if (tab == PreviewType.Details) return true;
                    break;
            }

            return false;
        }

        //from here all private method with side effect to the preview

        /// <summary>
        /// Adds a tab for the file itself
        /// </summary>
        /// <param name="item">The BaseItem or attached document</param>
        /// <param name="commands">The commands that should be associated with the newly created tab</param>
        /// <param name="highlighting">If not <c>null</c> the file specified in <paramref name="highlighting"/>  will be highlighted in the preview if present</param>
        private IPreviewItemCollection CreateFilePreviewTab(BaseItem item, IEnumerable<IPreviewAction> commands, IHighlighting highlighting) {
            IPreviewItemCollection collection = CreatePreviewTab(item, PreviewType.FilePreview);
            if (collection != null) {
                SinglePreviewItemAccess access = new SinglePreviewItemAccess(collection);
                access.SetCommands(commands);
                access.SetHighlighting(highlighting);
            }
            return collection;
        }

        /// <summary>
        /// Adds a tab for the lastly continuously attached pdf
        /// </summary>
        /// <param name="item">the main file with attachments</param>
        /// <param name="commands">The commands that should be associated with the newly created tab</param>
        /// <param name="highlighting">If not <c>null</c> the file specified in <paramref name="highlighting"/>  will be highlighted in the preview if present</param>
        private IPreviewItemCollection CreatePDFAttachmentPreviewTab(BaseItem item, IEnumerable<IPreviewAction> commands, IHighlighting highlighting) {
            IPreviewItemCollection collection = CreatePreviewTab(item.PdfAttachment, PreviewType.PdfPreview);
            if (collection != null) {
                SinglePreviewItemAccess access = new SinglePreviewItemAccess(collection);
                access.SetCommands(commands);
                access.SetHighlighting(highlighting);
            }
            return collection;
        }

        /// <summary>
        /// Creates a tab for the first attached document that can be previewed as <paramref name="type"/>.
        /// </summary>
        /// <param name="item">the file</param>
        /// <param name="commands">The commands that should be associated with the newly created tab</param>
        /// <param name="type">the type of the attachment to search for</param>
        /// <param name="highlighting">If not <c>null</c> the file specified in <paramref name="highlighting"/>  will be highlighted in the preview if present</param>
        private IPreviewItemCollection CreateFileAttachmentPreviewTab(BaseItem item, IEnumerable<IPreviewAction> commands, PreviewType type, IHighlighting highlighting) {

            // Only the first attachment of the requested type gets a tab. If the list is null,
            // CreatePreviewTab is still called with a null item.
            IPreviewItemCollection collection = CreatePreviewTab(item.AdditionalAttachments?.FirstOrDefault(a => a.PreviewType == type), type);
            if (collection != null) {
                SinglePreviewItemAccess access = new SinglePreviewItemAccess(collection);
                access.SetCommands(commands);
                access.SetHighlighting(highlighting);
            }
            return collection;
        }

        /// <summary>
        /// Create a tab for the file details
        /// </summary>
        /// <param name="item">The file</param>
        private IPreviewItemCollection CreateFileDescriptionPreviewTab(BaseItem item) {
            return CreatePreviewTab(item, PreviewType.Details);
        }

        /// <summary>
        /// Create a preview tab
        /// </summary>
        /// <param name="item">the file item to preview</param>
        /// <param name="tabType">the type of the tab to create</param>
        private IPreviewItemCollection CreatePreviewTab(BaseItem item, PreviewType tabType) {
            IPreviewItem preview = null;
            switch (tabType) {
                case PreviewType.Details:
                    // .Result blocks the calling thread until the controller has added the tab.
                    preview = m_previewController.AddItemDescriptionPreview(item, GetTabHeader(item, tabType)).Result;
                    break;
                case PreviewType.FilePreview:
                case PreviewType.PdfPreview:
                case PreviewType.EInvoiceValidation:
                case PreviewType.EInvoicePreview:
                    preview = m_previewController.AddItemPreview(item, GetTabHeader(item, tabType)).Result;
                    break;
            }

            IPreviewItemCollection collection = null;
            if (preview != null) {
                // The controller is not asked directly which collection it created; the new tab is
                // found as the collection that contains the returned item. If none contains it,
                // the result is null and no commands or highlighting are set.
                collection = m_previewController.PreviewItems.FirstOrDefault(a => a.Items?.Contains(preview) ?? false);
                if (collection != null) {
                    // The collection is named after the enum member, for example "PdfPreview",
                    // whatever header text it shows.
                    collection.Name = Enum.GetName(typeof(PreviewType), tabType);
                }
            }

            return collection;
        }

        /// <summary>
        /// Gets the header for a preview type
        /// </summary>
        /// <param name="item">The preview item</param>
        /// <param name="tabType">the type of preview</param>
        /// <returns>the heder text for the tab</returns>
        private string GetTabHeader(BaseItem item, PreviewType tabType) {
            // A header supplied by the item wins; the fallback is used only when it is null or
            // empty. The ampersand marks the access-key letter.
            string tabHeader = item?.GetPreviewTabHeader(tabType);
            if (!string.IsNullOrEmpty(tabHeader)) {
                return tabHeader;
            }

            switch (tabType) {
                case PreviewType.Details:
                    return MelnoTec.Common.tr._("&Details");
                case PreviewType.PdfPreview:
                    return MelnoTec.Common.tr._("&Document");
                case PreviewType.EInvoicePreview:
                    return MelnoTec.Common.tr._("&E-invoice");
                case PreviewType.EInvoiceValidation:
                    return MelnoTec.Common.tr._("E&-invoice validation");
                default:
                    return MelnoTec.Common.tr._("&Preview");
            }
        }

        /// <summary>
        /// Gives access to the file preview item of a collection that holds exactly one item
        /// </summary>
        private sealed class SinglePreviewItemAccess {
            private IPreviewItemCollection m_collection;

            public SinglePreviewItemAccess(IPreviewItemCollection collection) {
                m_collection = collection;
            }

            public void SetCommands(IEnumerable<IPreviewAction> commands) {
                GetFilePreviewItem()?.SetCommands(commands);
            }

            public void SetHighlighting(IHighlighting highlighting) {
                GetFilePreviewItem()?.SetHighlighting(highlighting);
            }

            private IPreviewItem GetSingleItem() {
                if (HasSingleItem()) {
                    return m_collection?.Items?.FirstOrDefault();
                }
                return null;
            }

            private bool HasSingleItem() {
                return m_collection?.Items?.Count == 1;
            }

            private FilePreviewItem GetFilePreviewItem() {
                return GetSingleItem() as FilePreviewItem;
            }
        }
    }
}
