/*
 * Configures the shared file dialog for opening, in one of two modes: picking files (with or
 * without versions), or, when files are hidden, picking folder, server or PAC items. The hide
 * flags set in the constructor are applied in three places. IsItemAllowed decides what is listed,
 * SelItems narrows the base selection to the same kinds, and InternalCanClose and UpdateSelection
 * read SelItems. Each read of SelItems also recomputes the base class's m_gotoitem from the first
 * selected item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TorroNix.SystemItems;
using MelnoTec.Common;

namespace TorroNix.Models
{
    internal class OpenFileDialogModel : FileDialogModel
    {
        internal const string WindowType = "open_file_wnd";

        /// <summary>
        /// Returned by SelItems as the same instance every time; each get clears and refills it, so
        /// a reference held by a caller changes on the next get.
        /// </summary>
        private readonly List<BaseItem> m_selItems = new List<BaseItem>();

        private bool m_HideFiles;
        private bool m_HideFileVersions;

        public OpenFileDialogModel(ParentWindowEx pwin, SystemConnection connection = null, bool hideFiles = false, bool hideVersions = false)
            : base(pwin, connection)
        {
            m_HideFiles = hideFiles;
            // Hiding files also hides versions, so in folder mode no VersionItem is listed or
            // passes the SelItems filter.
            if (m_HideFiles)
            {
                m_HideFileVersions = true;
            }
            else
            {
                m_HideFileVersions = hideVersions;
            }

            Title = tr._("Select File");
            CloseCaption = tr._("Select");
            FileNameEnabled = false;
        }

        public IEnumerable<BaseItem> SelItems
        {
            get
            {
                m_gotoitem = null;
                m_selItems.Clear();

                if (SelectedFiles.Count > 0)
                {
                    // Example: with hideFiles false and hideVersions true, a selection of one
                    // FileItem and one VersionItem yields only the FileItem; with hideFiles true
                    // only folder, server and PAC items remain.
                    var lst = SelectedFiles.Where(item =>
                        {
                            if (m_HideFiles && (item is FolderItem || item is ServerItem || item is PACItem))
                            {
                                return true;
                            }
                            if (!m_HideFiles && item is FileItem)
                            {
                                return true;
                            }
                            if (!m_HideFileVersions && item is VersionItem)
                            {
                                return true;
                            }

                            return false;
                        }).ToArray();

                    m_selItems.AddRange(lst);
                }
                else if (SelectedFolder != null && m_HideFiles)
                {
                    // In folder mode with nothing selected, the folder currently open counts as
                    // the selection.
                    m_selItems.Add(SelectedFolder);
                }

                //  Ermittlung GotoItem
                m_gotoitem = null;
                if (m_selItems.Count > 0)
                {
                    BaseItem itm = m_selItems.First();

                    if (itm is FileItem || itm is VersionItem)
                    {
                        // A file or version uses its parent's go-to path; this stays null if the
                        // parent is not an IActionItem.
                        m_gotoitem = (itm.Parent as IActionItem)?.GotoPath;
                    }
                    else if (itm is FolderItem || itm is ServerItem || itm is PACItem)
                    {
                        m_gotoitem = ((IActionItem) itm).GotoPath;
                    }
                }

                return m_selItems;
            }
        }

        /// <summary>
        /// Single selection needs exactly one matching item, multi-selection at least one.
        /// </summary>
        protected override bool InternalCanClose() => 
            MultiSelection ? SelItems.Count() > 0 : SelItems.Count() == 1;

        /// <summary>
        /// In folder mode this check never allows closing on a double-click.
        /// </summary>
        protected override bool InternalCanCloseOnDoubleClick() => !m_HideFiles && InternalCanClose();

        protected override void UpdateSelection()
        {
            List<string> lstNames = new List<string>();
            string strFiles = string.Empty;

            foreach (BaseItem itm in SelItems)
            {
                if (itm is VersionItem versionItem)
                {
                    // A version is shown as its file name, a hyphen and the version item's own
                    // name.
                    lstNames.Add($"{versionItem.FileName}-{itm.Name}");
                }
                else
                {
                    lstNames.Add(itm.Name);
                }
            }

            // Names are quoted when there are several or the only one contains a space: "a b.txt"
            // becomes "\"a b.txt\"", and x and y become "\"x\" \"y\""; no items leaves an empty
            // string.
            if (lstNames.Count > 1 || (lstNames.Count == 1 && lstNames[0].Contains(' ')))
            {
                strFiles = $"\"{string.Join("\" \"", lstNames.ToArray())}\"";
            }
            else if (lstNames.Count == 1)
            {
                strFiles = lstNames[0];
            }

            FileName = strFiles;
        }

        protected override bool IsItemAllowed(BaseItem item)
        {
            // Base rules are checked first; this override can only narrow them.
            bool isAllowed = base.IsItemAllowed(item);
            if (!isAllowed)
            {
                return isAllowed;
            }

            if (item is FileItem)
            {
                return !m_HideFiles;
            }

            if (item is VersionItem)
            {
                return !m_HideFileVersions;
            }

            return true;
        }
    }
}
