/*
 * Configures the shared file dialog for saving a single file. The name box is editable and filled
 * from a clicked file, and the folder open in the dialog becomes the destination. CheckData
 * validates name and destination. The close-enable check calls it without prompts, while DoClose
 * calls it with askUser true. That path also reads the folder's contents, asks before overwriting
 * an existing file and records it in UpdateItem. After a successful close, DestItem, UpdateItem
 * and the base class's m_gotoitem describe where to save, and FileName may have gained the
 * filter's extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.Models
{
    internal class SaveAsFileDialogModel : FileDialogModel
    {
        internal const string WindowType = "save_file_wnd";

        private FileItem m_lastSelected;
        private BaseItem m_destItem;
        private FileItem m_updateItem;

        public SaveAsFileDialogModel(ParentWindowEx pwin, SystemConnection connection = null)
            : base(pwin, connection)
        {
            Title = tr._("Save File");
            CloseCaption = tr._("Save");
            MultiSelection = false; // Da das ausgewählte Item als neuer Datei-Name gesetzt wird
            ShowVersionAndArchive = true;
            FileNameEnabled = true;
        }

        protected override void UpdateSelection()
        {
            // Only a FileItem replaces the name; selecting anything else keeps the typed name, and
            // an empty or whitespace name gets a default.
            m_lastSelected = SelectedFiles.FirstOrDefault() as FileItem;
            if (m_lastSelected != null)
            {
                FileName = m_lastSelected.Name;
            }
            else if (string.IsNullOrWhiteSpace(FileName))
            {
                FileName = tr._("New Document");
            }
        }

        protected override bool InternalCanClose() => CheckData(false);

        /// <summary>
        /// DMS-ablagezielort
        /// </summary>
        public BaseItem DestItem
        {
            get => m_destItem;
            set => m_destItem = value;
        }

        /// <summary>
        /// Datei welche aktualisier werden soll
        /// </summary>
        public FileItem UpdateItem => m_updateItem;

        protected override bool DoClose() => CheckData(true);

        private bool CheckData(bool askUser)
        {
            // All outputs are reset first, so every failed check leaves DestItem and UpdateItem
            // null.
            m_updateItem = null;
            m_gotoitem = null;
            m_destItem = null;

            string strFileName = FileName;

            // Namen prüfen
            if (!UtilityFunctions.ValidFileSystemName(strFileName))
            {
                return false;
            }

            // Rejects names containing the platform's directory separator, such as "sub\a.txt" on
            // Windows.
            if (strFileName.IndexOf(System.IO.Path.DirectorySeparatorChar) >= 0)
            {
                return false;
            }

            // A name that is only an extension, such as ".txt", has an empty stem and is rejected.
            if (System.IO.Path.GetFileNameWithoutExtension(strFileName).Length == 0)
            {
                return false;
            }

            // Example: with filter ".pdf", the name "report" becomes "report.pdf" while
            // "report.PDF" is kept; the extended name is written back to FileName only on the
            // askUser path.
            if (!string.IsNullOrEmpty(SelectedFilter) && !Path.GetExtension(strFileName).Equals(SelectedFilter, System.StringComparison.CurrentCultureIgnoreCase))
            {
                strFileName += SelectedFilter;
            }

            BaseItem destItem = SelectedFolder;
            if (destItem == null)
            {
                return false;
            }

            if (askUser)
            {
                // With prompts, the destination must be a folder, PAC or server item that also
                // implements IActionItem.
                if (!((destItem is FolderItem || destItem is PACItem || destItem is ServerItem) &&
                    destItem is IActionItem))
                {
                    return false; // Abbruch
                }

                try
                {
                    List<BaseItem> items = new List<BaseItem>(destItem.Connection.GetItemsNonCached(destItem, new[] { typeof(FileItem), typeof(FolderItem), typeof(FileLinkItem), typeof(FolderLinkItem) }, true));
                    if (items != null)
                    {
                        // Prüfen ob die Datei schon existiert
                        foreach (var item in items)
                        {
                            // Names are compared ignoring case; a match that is not a file, such
                            // as a folder or link, blocks the save.
                            if (item.Name.Equals(strFileName, StringComparison.CurrentCultureIgnoreCase))
                            {
                                if (!(item is FileItem fileItem))
                                {
                                    return false; // Abbruch wenn der Eintrag keine Datei ist
                                }

                                if (askUser)
                                {
                                    // Overwriting needs an editable file with no checkout found by
                                    // CheckoutManager. A file in the OnVersion state is taken
                                    // without asking; any other state needs a Yes. The loop then
                                    // checks the remaining items.
                                    if (fileItem.CanEdit && CheckoutManager.FindCheckout(fileItem) == null)
                                    {
                                        if (fileItem.State == FileState.OnVersion ||
                                            Message.Question(Window, tr._("The file \"{0}\" already exists\n\nDo you want to overwrite the file?", fileItem.Name)) == MessageBoxResult.Yes)
                                        {
                                            m_updateItem = fileItem;
                                            continue;
                                        }

                                        return false; // Abbruch
                                    }

                                    Message.Info(Window, tr._("Dieses Dokument ist ausgecheckt, Sie können es nicht überschreiben."));
                                    return false; // Hier kein Update erlaubt
                                }
                            }
                        }
                    }

                    FileName = strFileName;
                }
                catch
                {
                    // Any failure while listing or prompting counts as not closable.
                    return false;
                }
            }
            else if (destItem is FolderItem)
            {
            }
            else if (destItem is PACItem && destItem.Connection.Connected)
            {
            }
            else if (destItem is ServerItem && destItem.Connection.Connected && Helper.HasPermission(destItem.Connection.Configuration, "SAVE"))
            {
            }
            else
            {
                // Without prompts, a folder is accepted as is, a PAC item needs a connected
                // connection, and a server item also needs the SAVE permission; anything else
                // disables closing.
                return false; // Abbruch
            }

            // Both paths end here; UpdateItem is set only on the prompt path, after the user
            // agreed or the file was in the OnVersion state.
            m_destItem = destItem;
            m_gotoitem = ((IActionItem)destItem).GotoPath; // Für Kontext merken

            return true;
        }
    }
}
