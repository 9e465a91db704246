/*
 * Stores one or more prepared files into a destination folder item through background upload jobs,
 * and orders items for folder views. Action options come either from a per-action flag string or
 * from a static default shared by every instance built without an action link. PerformFileAction
 * validates the files and resolves the destination, optionally through a folder or save-as dialog.
 * It then builds one upload operation per file, derives upload flags from the options and runs the
 * upload inside a progress job. Resulting ids are mapped back onto the return entries, and a
 * background task jumps to the first resulting link.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Threading.Tasks;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using System.IO;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.Connection;
using TorroNix;
using TorroNix.IPC;
using ConnectionTypes = MelnoTec.DMS.Connection.Types;
using System.Runtime.Serialization.Json;
using DevExpress.Internal;
using MelnoTec.Common;
using DevExpress.Mvvm;
using MelnoTec.SME.GUI.Progress;
using TorroNix.Views;
using TorroNix.Models;
using MelnoTec.DMS.ClientPlugin.Base;
using TorroNix.SystemItems;

namespace TorroNix
{
    /// <summary>
    /// Bindable extension action whose option properties raise change notifications through
    /// SetProperty, so a dialog can edit them directly.
    /// </summary>
    class FolderSaveAction : ViewModelBase, IExtAction
    {
        public const string ActionName = "save_to_folder";

        public ExtActionFeatures Features => ExtActionFeatures.None;
        /// <summary>
        /// Option bag read and written by reference through GetCurrentOptions; DoVersion starts as
        /// true only in the shared default instance, because the action-link constructor overwrites
        /// every field.
        /// </summary>
        class Opts
        {
            public bool ShowDestinationDialog;
            public bool DoVersion = true;
            public bool DoArchive;
            public bool AddDefaultMailMetaDataToDestinationFolder;
        }

        BaseItem _parent;
        Opts _opts;
        
        /// <summary>
        /// Instances made here keep _opts null, so all their option reads and writes go to the
        /// static _defOpts shared by every such instance.
        /// </summary>
        public FolderSaveAction(BaseItem parent)
        {
            _parent = parent;
        }

        /// <summary>
        /// Param is read as positional '1'/'0' characters: position 0 dialog, 1 version, 2 archive,
        /// 3 mail metadata; for example "0110" gives no dialog, version, archive and no mail
        /// metadata.
        /// </summary>
        public FolderSaveAction(TorroNix.SystemConnection connection, DMSActionLink action)
        {
            _opts = new Opts();
            _opts.ShowDestinationDialog = this.GetBoolFromString(action.Param, 0);
            _opts.DoVersion = this.GetBoolFromString(action.Param, 1);
            _opts.DoArchive = this.GetBoolFromString(action.Param, 2);
            _opts.AddDefaultMailMetaDataToDestinationFolder = this.GetBoolFromString(action.Param, 3);
            BaseItem item = connection.GetItem(action.Data);
            if (item == null)
                throw new Exception(tr._("Ziel Item existiert nicht"));
            _parent = item;
        }

        static Opts _defOpts = new Opts();
        /// <summary>
        /// Any character other than '1', a missing position or an empty string yields false; for
        /// "10", position 3 is past the end and gives false.
        /// </summary>
        private bool GetBoolFromString(string param, int pos)
        {
            return (!String.IsNullOrEmpty(param) && param.Length > pos && param[pos] == '1');
        }

        private Opts GetCurrentOptions()
        {
            if (_opts == null)
                return _defOpts;
            return _opts;
        }

        public bool ShowDestinationDialog
        {
            get { return GetCurrentOptions().ShowDestinationDialog; }
            set { SetProperty(ref GetCurrentOptions().ShowDestinationDialog, value, () => ShowDestinationDialog); }
        }

        public bool DoVersion
        {
            // The parent's CreateVersionCreate is OR-ed in, so setting this to false can still
            // read back true for such a parent.
            get { return GetCurrentOptions().DoVersion || ((_parent as IActionItem)?.CreateVersionCreate ?? false); }
            set { SetProperty(ref GetCurrentOptions().DoVersion, value, () => DoVersion); }
        }

        public bool DoArchive
        {
            get { return GetCurrentOptions().DoArchive; }
            set { SetProperty(ref GetCurrentOptions().DoArchive, value, () => DoArchive); }
        }

        public bool AddDefaultMailMetaDataToDestinationFolder
        {
            get { return GetCurrentOptions().AddDefaultMailMetaDataToDestinationFolder; }
            set { SetProperty(ref GetCurrentOptions().AddDefaultMailMetaDataToDestinationFolder, value, () => AddDefaultMailMetaDataToDestinationFolder); }
        }

        public string ParentId { get { return _parent.Id; } }

        #region IExtAction Members

        private ConnectionTypes.FileSystemEditOptions _editOptions;

        public ConnectionTypes.FileSystemEditOptions Options { get => _editOptions; set => _editOptions = value; }

        /// <summary>
        /// Returns one entry per input file, in input order; a cancelled dialog surfaces as
        /// OperationCanceledException and every other validation failure as an Exception with a
        /// translated message.
        /// </summary>
        public IExtActionMainFileDataReturn[] PerformFileAction(IParentWindow pwin, IExtActionMainFileData[] files)
        {
            // Re-enters on the host window's thread, so the dialogs and progress jobs below always
            // run on that thread.
            if (pwin.InvokeRequired)
            {
                return pwin.Invoke(() => PerformFileAction(pwin, files));
            }
            // Entries are created up front with only SourceId so the result loop can fill FileLink
            // and FileId by index later.
            ExtActionMainFileDataReturn[] retval = (from a in files
                                                     select new ExtActionMainFileDataReturn
                                                     {
                                                         SourceId = a.SourceId
                                                     }).ToArray();

            foreach (IExtActionMainFileData a in files)
            {
                if (!File.Exists(a.SourceFile))
                {
                    throw new Exception(tr._("Original Datei existiert nicht: %1", a.SourceFile));
                }
                // A name such as "a\b" splits into two parts and is rejected; only a bare file
                // name is accepted as the target.
                if (a.FileName.Split(Path.DirectorySeparatorChar).Length > 1)
                {
                    throw new Exception(tr._("Zielname enthält ungültigen \"\\\""));
                }
                if (!UtilityFunctions.ValidFileSystemName(a.FileName))
                {
                    throw new Exception(tr._("Der Dateiname %0 enthält ungültige Zeichen", a.FileName));
                }
            }
            BaseItem destItem = _parent;
            IActionItem destObj = destItem as IActionItem;
            if (destObj == null)
                throw new Exception(tr._("Nicht berechtigt, Zielordner"));

            ExtParentWindow pw = null;

            BgJobs.UploadOperation[] ops;
            BaseItem updateItem = null;

            pw = new ExtParentWindow(pwin);
            
            // When a dialog or versioning follows, the host window is activated first if it
            // supports it.
            if (ShowDestinationDialog || DoVersion)
            {
                if (pwin is IParentWindowEx)
                    ((IParentWindowEx)pwin).Activate();
                ProgressWrapper.RunJob(pw, tr._("Dokument(e) ablegen"), (p) => {
                    return true;
                });
            }

            ops = new BgJobs.UploadOperation[files.Length];

            // Several files share one destination picked in a single-selection folder dialog and
            // are always uploaded as new files, never as updates of an existing item.
            if (files.Length > 1)
            {
                if (ShowDestinationDialog) // one destination for all
                {
                    FileDialog fd = new FileDialog(DocumentActions.SavePathCache.Key);
                    using (OpenFileDialogModel ofd = new OpenFileDialogModel(fd.Window, this._parent.Connection, true))
                    {
                        ofd.MultiSelection = false;
                        ofd.GotoItem = destObj.GotoPath;
                        if (FileDialog.Show(pw, fd, ofd) != true) throw new OperationCanceledException();
                        if (ofd.SelItems.Count() == 0) throw new OperationCanceledException();
                        destItem = ofd.SelItems.First();
                        destObj = destItem as IActionItem;
                        if (!(destObj?.CanAddFiles ?? false)) throw new Exception(tr._("Keine Berechtigung für Zielordner"));
                    }
                }

                // Checked again here because without the dialog destObj is still the original
                // parent.
                if (!destObj.CanAddFiles) throw new Exception(tr._("Keine Berechtigung für Zielordner"));

                for (int i = 0; i < files.Length; i++)
                {
                    ops[i] = new BgJobs.UploadOperation()
                    {
                        FileName = files[i].SourceFile,
                        NewName = files[i].FileName,
                        Type = BgJobs.OperationType.Rename,
                    };

                    // Metadata is attached only for non-empty field data; each value passes
                    // through TranslateFieldValue so dates reach the server in its format.
                    if (files[i].FieldData != null && files[i].FieldData.Count > 0)
                        ops[i].Metadata = files[i].FieldData.Select(a => new ConnectionTypes.FieldData
                        {
                            FieldId = a.Key,
                            Data = this.TranslateFieldValue(this._parent.Connection, a.Key, a.Value),
                        }).ToArray();

                    ops[i].Options = this.Options;
                }
            } else
            {
                // A single file may be renamed, redirected or turned into an update of an existing
                // item through the save-as dialog.
                IExtActionMainFileData file = files.First();

                string newName = file.FileName;
                if (ShowDestinationDialog)
                {
                    FileDialog fd = new FileDialog("Ziel auswählen");
                    using (SaveAsFileDialogModel ofd = new SaveAsFileDialogModel(fd.Window, this._parent.Connection))
                    { 
                        ofd.DoVersion = this.DoVersion;
                        ofd.DoArchive = this.DoArchive;
                        ofd.FileName = file.FileName;
                        // Restricts the dialog to the source extension, lower-cased: "Report.PDF"
                        // allows only ".pdf"; a name without an extension leaves the dialog
                        // unrestricted.
                        if (Path.GetExtension(file.FileName).Length > 0)
                        {
                            ofd.AllowedExtensions = new string[] { Path.GetExtension(file.FileName).ToLowerInvariant() };
                        }
                        ofd.GotoItem = destObj.GotoPath;
                        if (FileDialog.Show(pwin, fd, ofd) != true) throw new OperationCanceledException();
                        // The user's choices are written back through the properties, so with the
                        // shared defaults they persist for later instances.
                        DoVersion = ofd.DoVersion;
                        DoArchive = ofd.DoArchive;
                        destItem = ofd.DestItem;
                        updateItem = ofd.UpdateItem;
                        destObj = destItem as IActionItem;
                        newName = ofd.FileName;
                    }
                }


                if (!destObj.CanAddFiles) throw new Exception(tr._("Keine Berechtigung für Zielordner"));


                BgJobs.UploadOperation op = new BgJobs.UploadOperation()
                {
                    FileName = file.SourceFile,
                    NewName = newName,
                };
                if (file.FieldData != null && file.FieldData.Count > 0)
                    op.Metadata = file.FieldData.Select(a => new ConnectionTypes.FieldData
                    {
                        FieldId = a.Key,
                        Data = this.TranslateFieldValue(this._parent.Connection, a.Key, a.Value),
                    }).ToArray();

                op.Options = this.Options;

                // An item picked for overwriting in the dialog turns the operation into an update
                // of that item; otherwise the file is added as a new one.
                if (updateItem != null)
                {
                    op.UpdateItem = updateItem;
                    op.Type = BgJobs.OperationType.Update;
                }
                else
                {
                    op.Type = BgJobs.OperationType.Rename;
                }

                ops[0] = op;
            }
            // Archive is only honoured together with versioning: DoVersion false and DoArchive
            // true adds no Archive flag.
            BgJobs.UploadFlags flags = BgJobs.UploadFlags.WaitForDialog;
            if (DoVersion)
            {
                flags |= BgJobs.UploadFlags.CreateVersion;

                if (DoArchive)
                {
                    flags |= BgJobs.UploadFlags.Archive;
                }
            }

            if (AddDefaultMailMetaDataToDestinationFolder)
                flags |= BgJobs.UploadFlags.AddDefaultMailMetaDataToDestinationFolder;

            List<string> resultIds = new List<string>();
            
            // The job reports failure when the upload produced no item ids.
            Func<IProgressParentWindow, bool> job = (p) =>
            {
                BgJobs.UploadFilesDirect(p, destItem, ops, flags, resultIds);

                if (resultIds.Count == 0)
                    return false;
                return true;
            };

            ProgressWrapper.RunJob(pw, tr._("Dokument(e) ablegen"), job, ProgressWindow.Options.None);

            // The i-th returned id fills the i-th return entry; ids that no longer resolve to an
            // item leave that entry without a link.
            if (resultIds.Count > 0)
            {
                for (int i = 0; i < resultIds.Count; i++)
                {
                    var id = resultIds[i];
                    BaseItem bitem = this._parent.Connection.GetItem(id);
                    if (bitem != null)
                    {
                        retval[i].FileLink = MainActions.ToMelveVoURL(bitem, true);
                        retval[i].FileId = bitem.Id;
                    }
                }
            } else if (updateItem != null) {
                retval[0].FileLink = MainActions.ToMelveVoURL(updateItem, true);
                retval[0].FileId = updateItem.Id;
            }

            // The jump runs in the background, so the result is returned without waiting for
            // navigation.
            Task.Run(() => this.TryJumpToFolder(retval));
            return retval;
        }

        private void TryJumpToFolder(IEnumerable<ExtActionMainFileDataReturn> data)
        {
            // Only the first entry that has a link is opened.
            var item = data.FirstOrDefault(a => !String.IsNullOrEmpty(a.FileLink));
            string gotoFolder = item?.FileLink;
            if (!String.IsNullOrEmpty(gotoFolder))
            {
                MainService.GotoLink(gotoFolder, OpenType.Goto);
            }
        }
        /// <summary>
        /// Reformats Date and CalendarDate values parsed with the invariant culture into the
        /// server's matching format; other field types, unknown fields, unparsable values and any
        /// exception (which is logged) return the value unchanged.
        /// </summary>
        private string TranslateFieldValue(SystemConnection conn, string fid, string value)
        {
            try
            {
                var field = conn.GetFields(fid).FirstOrDefault();
                if (field != null)
                {
                    DateTime dt;
                    switch (field.Type)
                    {
                        case "Date":
                        case "CalendarDate":
                            {
                                if (DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dt))
                                {
                                    string dtFormat = (field.Type == "Date") ? MetaDataViewModel.serverDateFormat : MetaDataViewModel.serverCalendarDateFormat;
                                    value = dt.ToString(dtFormat);
                                }
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
            return value;
        }
        #endregion
    }

    /// <summary>
    /// Sorts folder view items by group, sort flags, sort value and then name.
    /// </summary>
    class FolderViewComparer : IComparer<BaseItem>
    {
        public int Compare(BaseItem a, BaseItem b)
        {
            return StaticCompare(a, b);
        }

        public static int StaticCompare(BaseItem a, BaseItem b)
        {
            // Two server items or two PAC items with equal SortValue but different connections are
            // ordered by their connection's position in SystemConnection.Connections; different
            // SortValues decide at once.
            if ((a is ServerItem && b is ServerItem) || (a is PACItem && b is PACItem))
            {
                if (a == b)
                    return 0;
                if (a.SortValue == b.SortValue)
                {
                    // Same connection, or neither connection found in the list, falls through to
                    // the general rules below.
                    if (a.Connection != b.Connection)
                        foreach (SystemConnection conn in SystemConnection.Connections)
                        {
                            if (conn == a.Connection)
                                return -1;
                            if (conn == b.Connection)
                                return 1;
                        }
                } else
                {
                    if (a.SortValue < b.SortValue)
                        return -1;
                    else
                        return 1;
                }
            }
            // AlwaysTop on a or AlwaysBottom on b puts a first; flags matter only when the two
            // items' flags differ.
            if (a.SortFlags != b.SortFlags)
            {
                if (a.SortFlags.HasFlag(BaseItem.ItemSortFlags.AlwaysTop) ||
                    b.SortFlags.HasFlag(BaseItem.ItemSortFlags.AlwaysBottom))
                    return -1;
                if (a.SortFlags.HasFlag(BaseItem.ItemSortFlags.AlwaysBottom) ||
                    b.SortFlags.HasFlag(BaseItem.ItemSortFlags.AlwaysTop))
                    return 1;
            }
            if (a.SortValue > b.SortValue)
                return 1;
            else if (a.SortValue < b.SortValue)
                return -1;
            // Names compare logically, so digit runs count as numbers: "Item2" sorts before
            // "Item10".
            return Win32.StrCmpLogicalW(a.Name, b.Name);
        }
    }
}
