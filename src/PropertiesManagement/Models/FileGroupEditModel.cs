/*
 * Edits the list of dependent subfiles (group entries) of a file system object, each shown as a
 * GroupItem with a chosen version. InitGroupData clones the source's GroupData, and ResetGroupData
 * rebuilds Items from those clones, giving each item a list of version choices. Add and Remove
 * change Items through a file dialog and the selection. Data turns every item back into GroupData,
 * mapping the chosen version text to either a flag or an explicit version. ConfigMode must be set
 * before InitGroupData with a real model, because its setter calls InitGroupData(null), which
 * clears the initial data and empties Items.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.WebApi.Types;
using TorroNix.Models;
using TorroNix.PropertiesManagement.Models.ObjectModels;
using TorroNix.SystemItems;
using TorroNix.Views;
using DevExpress.Mvvm.DataAnnotations;
using GroupData = MelnoTec.DMS.Connection.Types.GroupData;

namespace TorroNix.PropertiesManagement.Models
{
    internal class FileGroupEditModel : DevExpress.Mvvm.ViewModelBase
    {
        /// <summary>
        /// Supplies the parent window, the last browsed root path and the navigation target used by
        /// Goto and Add.
        /// </summary>
        private IFileGroupEditParentModel                  m_Parent;
        private ObservableCollection<GroupItem>            m_Items;
        /// <summary>
        /// Cloned GroupData from the last InitGroupData call; HasChanges compares the items against
        /// these exact instances.
        /// </summary>
        private GroupData[]                                m_InitialGroupData;
        /// <summary>
        /// Source model whose AttachedFiles give ResetGroupData the live file items and available
        /// versions; when null, ResetGroupData leaves Items empty.
        /// </summary>
        private IFileSystemPropertyObjectModel             m_InitialIFileSystemPropertyObjectModel;

        internal FileGroupEditModel(IFileGroupEditParentModel parent)
        {
            m_Parent           = parent;
            m_InitialGroupData = Array.Empty<GroupData>();
            m_Items            = new();

            SelectedItems      = new();
        }

        private sealed class VersionInfo {
            public string          Name  { get; set; }
            public SubfileFlags    Flags { get; set; }
        }

        /// <summary>
        /// Pseudo-versions offered in the version combo of config mode, in place of an explicit
        /// number; the order matters, because index 0 alone is offered when a file has no version
        /// yet.
        /// </summary>
        private static VersionInfo[] VersionInfos = new VersionInfo[] {
            new() { 
                        Flags = SubfileFlags.CommonGroupData, 
                        Name  = tr._("only common group data")
                  },
            new() { 
                        Flags = SubfileFlags.HighestVersion,  
                        Name  = tr._("highest version") 
                  }
        };
        
        private static SubfileFlags[] s_SubfileFlagsList = new SubfileFlags[] { 
            SubfileFlags.CommonGroupData, 
            SubfileFlags.HighestVersion 
        };
        
        /// <summary>
        /// Both version-selecting flags together; GetVersionValue and GetResult test and clear
        /// exactly these bits.
        /// </summary>
        private static SubfileFlags   s_flagMask         = SubfileFlags.CommonGroupData  | SubfileFlags.HighestVersion ;

        /// <summary>
        /// Setting false just stores it. Setting true stores !EqualMultiValues, so it can only
        /// become true while the values differ, and in that case the items are rebuilt from the
        /// initial data. Both branches notify only when SetValue reports a real change.
        /// </summary>
        public bool MultiValues                         {
            get                                         { return GetValue<bool>();        }
            set                                         {
                if (value == false) {
                    if (SetValue(false)) {
                        RaisePropertiesChanged(nameof(ChangeEnabled), nameof(ShowMultiValuesLabel));
                    }
                }
                else if (SetValue(!EqualMultiValues)) {
                    ResetGroupData();
                    RaisePropertiesChanged(nameof(ChangeEnabled), nameof(ShowMultiValuesLabel));
                }
            }
        }
        
        /// <summary>
        /// The Multi-Value option is only to be shown if group data without this option is found
        /// and if the editor is not read-only.
        /// </summary>
        public bool HasMultiValues                      {
            // The stored flag is hidden while the editor is read-only.
            get                                         { return GetValue<bool>()         && !ReadOnly; } 
            set                                         { SetValue(value);        }
        }

        /// <summary>
        /// Show the option   'MultiValues'   only if some non-common group data was found
        /// </summary>
        public bool ShowMultiValuesLabel {
            get { return !EqualMultiValues && MultiValues; }
        }
        
        public bool  EqualMultiValues                   {
            get                                         { return GetValue<bool>();        }
            set                                         { SetValue(value);        }
        }

        public ObservableCollection<GroupItem> Items    { 
            get                                         { return m_Items;                 }
        }
        public ObservableCollection<GroupItem> SelectedItems  { 
            get;
            private set;
        }
        public IEnumerable<SubfileFlags> FlagItemsSource {
            get                                         { return s_SubfileFlagsList; }
        }
        public bool ReadOnly { 
            get                                         { return GetValue<bool>();        }
            set                                         { SetValue(value);        }
        }
        public bool ConfigMode { 
            get                                         { return GetValue<bool>();        }
            set                                         { 
                SetValue(value);
                // Clears the initial data and source model, so Items ends up empty until
                // InitGroupData is called again with a model.
                InitGroupData (null);
            }
        } 
        public bool ChangeEnabled {
            // Editing is allowed unless a multi-value state is both offered and active.
            get                                         { return !HasMultiValues || !MultiValues; }   
        } 
        internal SystemConnection Connection            { 
            get; 
            set; 
        }
        
        internal string[]  RootItemIds                  {
            get; set;
        }
        
        internal GroupData[] Data                       {
            get                                         { 
                // Built fresh on each read, so it reflects the versions currently chosen in the
                // items.
                return Items.Select(item => GetResult(item)).ToArray(); 
            }
        }

        /// <summary>
        /// With useVersionData, the group data of the selected version is taken when the model is a
        /// VersionPropertiesObjectModel and has such data; otherwise the file's current group data
        /// is used. Entries are cloned so that edits never touch the source model.
        /// </summary>
        internal void        InitGroupData (IFileSystemPropertyObjectModel fsPOM, bool useVersionData = false)
        {
            m_InitialIFileSystemPropertyObjectModel = fsPOM;
            
            if (fsPOM == null) {
                m_InitialGroupData = Array.Empty<GroupData> ();
            } 
            else {
                if (useVersionData && fsPOM is VersionPropertiesObjectModel versionModel && versionModel.SelectedVersionInfo?.GroupData != null) {
                    m_InitialGroupData = versionModel.SelectedVersionInfo.GroupData.Select (a => Clone(a)).ToArray ();
                }
                else {
                    m_InitialGroupData = fsPOM.FileInfo.GroupData.Select (a => Clone(a)).ToArray ();
                }
            }
            ResetGroupData();
        }
        
        internal bool HasChanges            { 
            get {
                // Any added or removed entry counts as a change.
                if (m_InitialGroupData.Length != Items.Count) return true;
                
                foreach (var gd in m_InitialGroupData) {
                    // Unchanged items still wrap the very clone they were built from, so a
                    // reference comparison finds entries that were replaced.
                    if (!Items.Any(a => a.Data == gd) ) {
                        return true;
                    }
                    if (Items.Any(a => a.HasChanges)) {
                        return true;
                    }         
                }
                
                return false;
            }
        }

        [Command]
        public void Goto ()
        {
            // Only the first selected item is used; CanGoto requires exactly one selection that
            // has a file item.
            var                item = SelectedItems.FirstOrDefault ();
            if (item?.FileItem == null) {
                return;
            }
            
            var                path = item.FileItem.GotoPath;

            // HighestVersion navigates to the file's current maximum version, and an explicit
            // entry navigates to its stored version. CommonGroupData adds no version segment, so
            // the file itself is targeted.
            if (item.Data.Flags.HasFlag (SubfileFlags.HighestVersion)) {
                path.ContentPath = path.ContentPath.Concat (new[] { item.FileItem.MaxVersion.ToString () }).ToArray ();
            }
            else if (!item.Data.Flags.HasFlag (SubfileFlags.CommonGroupData)) {
                path.ContentPath = path.ContentPath.Concat (new[] { item.Data.SubfileVersion }).ToArray ();
            }
            m_Parent.OnGotoPath (path);
        }

        public bool CanGoto ()
        {
            return SelectedItems.Count == 1 && SelectedItems[0].FileItem != null;
        }
        
        [Command]
        public void Add ()
        {
            var         dlg = new FileDialog("Add dependent files");
            using var   ofd = new OpenFileDialogModel (dlg.Window, Connection) {MultiSelection = true};
                
            // Opens the dialog at the previously used location, and the new location is stored
            // back only after the dialog is confirmed.
            ofd.GotoItem = m_Parent.LastRootPath;
            if (FileDialog.Show(m_Parent.ParentWindow, dlg, ofd) != true) {
                return;
            }
            
            m_Parent.LastRootPath = ofd.GotoItem;
                                                
            foreach (var item in ofd.SelItems.ToArray()) {
                
                var action = item as IActionItem;

                // Rejects a pick that is one of the root items being edited, since the group would
                // then reference itself.
                if (RootItemIds != null && RootItemIds.Any(a => a == action.FileId)) {
                    Message.Warning (m_Parent.ParentWindow, tr._("Can not create a self referencing group for the item '{0}'", action.FileName)); 
                    continue;
                }

                // Duplicates are rejected first by subfile id, then by file name using a
                // case-insensitive current-culture comparison.
                var itemFound = Items.FirstOrDefault (a => a.Data.SubfileId == action.FileId);
                if (itemFound != null) {
                    Message.Warning (m_Parent.ParentWindow, tr._("Item '{0}' already added", itemFound.FileName));
                    continue;
                }
                
                itemFound = Items.FirstOrDefault (a => a.FileName.Equals (action.FileName, StringComparison.CurrentCultureIgnoreCase));
                if (itemFound != null) {
                    Message.Warning (m_Parent.ParentWindow, tr._("Item '{0}' already in list", itemFound.FileName));
                    continue;
                }
                           
                // Starts with no flags. Only a plain file pick whose file exists and is neither
                // archived nor expired gets CommonGroupData below; everything else keeps an
                // explicit version.
                var newItem = new GroupItem (ConfigMode, new GroupData {Flags = 0}) {FileItem = Connection.GetItem (action.FileId) as FileItem};
                
                itemFound              = newItem;
                itemFound.Data.SubfileId = action.FileId;
                
                if (!action.IsVersion) {
                    if (itemFound.FileItem != null &&
                        itemFound.FileItem.State != FileState.Archived && 
                        itemFound.FileItem.State != FileState.Expired      ) {
                        itemFound.Data.Flags = SubfileFlags.CommonGroupData;
                    }
                    // Plain picks store the file's maximum version with three fields, or zero when
                    // no file item is found; a version pick stores the picked version instead.
                    itemFound.Data.SubfileVersion = itemFound.FileItem?.MaxVersion.ToString (3) ?? CKVersion.Zero.ToString (3);
                }
                else {
                    itemFound.Data.SubfileVersion = action.Version.ToString (3);
                }
                 
                itemFound.SubfileVersion = GetVersionValue (itemFound.Data);
                var  list   = new List<string> ();
                if (itemFound.FileItem != null) {
                    var  result = Connection.GetVersions (itemFound.FileItem)?.ToArray ();
                    if (result != null && result.Count () > 0) {
                        // Existing versions are listed newest first, in the configured number of
                        // display fields.
                        list.AddRange (result.Select (a => new CKVersion (a.Version)).OrderByDescending (a => a).Select (v => v.ToString (1, Connection.Configuration.DisplayedVersionFields)));
                    }
                    if (ConfigMode && itemFound.FileItem.State != FileState.Archived && itemFound.FileItem.State != FileState.Expired) {
                        // A file whose maximum version is zero gets only the common-group-data
                        // choice, since there is no highest version to point at; otherwise both
                        // pseudo-versions are put at the top of the list.
                        if (itemFound.FileItem.MaxVersion.IsZero) {
                            list.Insert (0, VersionInfos[0].Name);
                        }
                        else {
                            list.InsertRange (0, VersionInfos.Select(a => a.Name));
                        }
                    }
                }
                else {
                    // Without a file item, the only choice offered is the version already shown.
                    list.Add (itemFound.SubfileVersion);
                }
                itemFound.SubfileVersions = list.ToArray ();
                    
                Items.Add (itemFound);
                // Any edit of the list leaves the multi-value state, which re-enables editing.
                MultiValues = false;
            }
        }

        public bool CanAdd ()
        {
            return !ReadOnly && !MultiValues;
        }

        [Command]
        public void Remove ()
        {
            // Takes a snapshot first, because SelectedItems is cleared before the items are
            // removed.
            var deleted = SelectedItems.ToArray ();
            
            SelectedItems.Clear  ();
            foreach (var item in deleted) {
                Items.Remove (item);
            }
            MultiValues = false;
        }
        
        public bool CanRemove ()
        {
            if (SelectedItems.Count > 0 && !ReadOnly && !MultiValues) {
                return true;
            }

            return false;
        }
        
        private void ResetGroupData ()
        {
            // Discards any edits, so this also serves as a revert to the initial data.
            Items.Clear ();
      
            // Uninitialized if import and reimport until here
            if (m_InitialGroupData != null && m_InitialIFileSystemPropertyObjectModel != null) {
                foreach (var data in m_InitialGroupData) {
                    var  newItem = new GroupItem (ConfigMode, data);
                    newItem.SubfileVersion = GetVersionValue (data);
                    var  list    = new List<string> ();
                    
                    // Deleted entries get no file item and no listed versions, so in config mode
                    // they also get no pseudo-versions.
                    if (data.Deleted.HasValue == false) {
                        var  fObj = m_InitialIFileSystemPropertyObjectModel.AttachedFiles.FirstOrDefault (a => a.Id == data.SubfileId);
                        if (fObj != null) {
                            newItem.FileItem = fObj.SystemItem as FileItem;
                            if (fObj.LinkedVersionModel?.AvailableVersions?.Count () > 0) {
                                list.AddRange (fObj.LinkedVersionModel.AvailableVersions.Select (a => new CKVersion (a.Version)).OrderByDescending (a => a).Select (v => v.ToString (1, Connection.Configuration.DisplayedVersionFields)));
                            }
                        }
                    }
                    if (ConfigMode && newItem.FileItem != null && newItem.FileItem.State != FileState.Archived && newItem.FileItem.State != FileState.Expired) {
                        if (newItem.FileItem.MaxVersion.IsZero) {
                            list.Insert (0, VersionInfos[0].Name);
                        }
                        else {
                            list.InsertRange (0, VersionInfos.Select(a => a.Name));
                        }
                    }
                    newItem.SubfileVersions = list.ToArray ();
                    
                    Items.Add (newItem);
                }
            }
        }

        /// <summary>
        /// Produces the text shown as an item's version. In config mode, a flagged entry shows the
        /// matching pseudo-version name; if both flags are set, none matches and the result is
        /// empty. An entry with a zero version shows empty in either mode. Otherwise the version is
        /// shown with the configured display fields, for example "2.1.0" appears in the shortened
        /// form used by the version list.
        /// </summary>
        private string         GetVersionValue (GroupData data)
        {
            if (ConfigMode) {
                var        highID = new CKVersion (data.SubfileVersion);
                if ((data.Flags & s_flagMask) != 0) {
                    foreach (var info in VersionInfos) { 
                        if ((data.Flags & s_flagMask) == info.Flags) {
                            return info.Name;
                        }
                    }
                    return String.Empty;
                }
                else if (highID.IsZero) {
                    return String.Empty;
                }
                return highID.ToString(1, Connection.Configuration.DisplayedVersionFields);
            }
            else {
                var        version     = new CKVersion (data.SubfileVersion);
                if (version.IsZero) {
                    return String.Empty;
                }
                return version.ToString (1, Connection.Configuration.DisplayedVersionFields);
            }
        }

        /// <summary>
        /// Reverses GetVersionValue. If the chosen text equals a pseudo-version name, the flags are
        /// set to that entry and the version becomes zero with three fields. Otherwise both flags
        /// are cleared and the shown version is stored with three fields, so picking "highest
        /// version" yields Flags with HighestVersion and a zeroed version.
        /// </summary>
        private GroupData      GetResult (GroupItem item)
        {
            var              curVersion = Clone (item.Data);
            var              flags      = VersionInfos.FirstOrDefault (a => a.Name == item.SubfileVersion);
            if (flags != null && flags.Name != null) {
                curVersion.SubfileVersion = CKVersion.Zero.ToString (3);
                curVersion.Flags          &= ~s_flagMask;
                curVersion.Flags          |= flags.Flags;
            }
            else {
                curVersion.Flags          &= ~s_flagMask;
                curVersion.SubfileVersion =  CKVersion.ToString (item.SubfileVersion, 3);
            }
            return curVersion;
        }
        
        /// <summary>
        /// Copies every field into a new instance, so changes made through the editor do not reach
        /// the source GroupData.
        /// </summary>
        internal static GroupData Clone (GroupData gd)
        {
            return new GroupData {
                                     Deleted           = gd.Deleted,
                                     DeletedBy         = gd.DeletedBy,
                                     DeletedOnBehalfOf = gd.DeletedOnBehalfOf,
                                     FileId            = gd.FileId,
                                     Flags             = gd.Flags,
                                     LastName          = gd.LastName,
                                     SubfileId         = gd.SubfileId,
                                     SubfileVersion    = gd.SubfileVersion,
                                     Version           = gd.Version
                                 };
        }
    }
}
