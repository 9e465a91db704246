/*
 * Holds helper types for the group editor. GotoEventArgs carries a navigation target and whether
 * the dialog should close afterwards. GroupItem wraps one GroupData entry and derives its display
 * name, suffix, icon and editable version. It also records the first version assigned to it so
 * that HasChanges can detect edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using MelnoTec.Common;
using MelnoTec.Common.GUI;
using MelnoTec.DMS.Connection.Types;
using TorroNix.PropertiesManagement.Models.ObjectModels;
using TorroNix.SystemItems;
using DevExpress.Mvvm.POCO;

namespace TorroNix.PropertiesManagement.Models
{
    internal class GotoEventArgs : EventArgs
    {
        private GotoPath                     m_data;
        private Boolean                      m_CloseDialog;

        public GotoEventArgs(GotoPath path, Boolean closeDialog)
        {
            Data        = path;
            CloseDialog = closeDialog;
        }

        public GotoPath Data         {
            get                      { return m_data;        }
            private set              { m_data = value;       }
        }

        public Boolean  CloseDialog  {
            get                      { return m_CloseDialog; }
            private set              { m_CloseDialog = value;  }
        }
    }

    internal class GroupItem : DevExpress.Mvvm.ViewModelBase {

        private ImageSource             m_Image          = null;
        private bool                    m_ConfigMode     = false;
        private string                  m_InitialSubFileVersion = null;

        internal GroupItem(bool configMode, GroupData data)
        {
            m_ConfigMode = configMode;
            Data = data;
        }

        /// <summary>
        /// Subdossier entries show their subfile id. Config mode prefers the live file name and
        /// falls back to the stored last name only for deleted entries; otherwise the stored last
        /// name wins, then the live name.
        /// </summary>
        public string FileName {                 
            get {
                if ( ( Data.Flags & SubfileFlags.SubDossier ) != 0 ) {
                    return Data.SubfileId;
                }
                if (m_ConfigMode) {
                    if (FileItem != null) {
                        return FileItem.Name;
                    }
                    if (Data.Deleted.HasValue) {
                        return Data.LastName;
                    }
                    return null;
                }
                else {
                    if (!String.IsNullOrEmpty (Data.LastName)) {
                        return Data.LastName;
                    }
                    if (FileItem != null) {
                        return FileItem.Name;
                    }
                    return null;
                }
            }
        }
        public string DisplayFileName {
            get { 
                var    fileName = FileName;
                if (Data.Deleted.HasValue) {
                    fileName += tr._(" (deleted)");
                }
                else if ((Data.Flags & SubfileFlags.SubDossier) != 0) {
                    fileName += tr._ (" (subdossier)");
                }
                else if (!m_ConfigMode && FileItem != null && FileItem.Name != fileName) {
                    fileName += " [" + FileItem.Name + "]";
                }
                return fileName; 
            }
        }
          
        public string SubfileVersion { 
            get                      { return GetValue<string>(); } 
            set                      { 
                // Only the first assignment is kept as the baseline, which is normally the value
                // set while the item is built.
                if (m_InitialSubFileVersion == null) {
                    m_InitialSubFileVersion = value;
                }
                SetValue(value); 
            } 
        }

        public IEnumerable <string> SubfileVersions  { get; set; }
                                            
        public string  IconName {
            get {
                if (Data.Deleted.HasValue || (Data.Flags & SubfileFlags.SubDossier) != 0) {
                    return "error_16x16.png";
                }
                return null;
            }
        }

        public ImageSource Image {
            get {
                // Deleted and subdossier entries show the error icon from IconName instead of an
                // image.
                if (Data.Deleted.HasValue || (Data.Flags & SubfileFlags.SubDossier) != 0) {
                    return null;
                }
                if (FileItem != null) {
                    return FileItem.Image;
                }
                if (m_Image != null) {
                    return m_Image;                    
                }
                // Without a file item, the system icon for the name's extension is looked up once
                // and then cached.
                m_Image = MainActions.IconWrapper.getSystemIconForExtension(Path.GetExtension(FileName));
                return m_Image;
            }
        }

        internal GroupData      Data                  { get; private set; }
        internal FileItem       FileItem              { get; set; }
        internal bool           HasChanges            {
            get {
                // Counts as changed whenever the current version text differs from the first one
                // assigned.
                return SubfileVersion != m_InitialSubFileVersion; 
            }
        }

    }
}
