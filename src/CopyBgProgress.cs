/*
 * Runs a copy or upload of items as a background job on a document-management connection, and
 * answers the job's pauses with dialogs. StartJob locks the destination. It then takes one of two
 * routes, both supplied by subclasses: a local route through DoLocalCopy, with this object as the
 * communication channel, or a server route through DoCopy, with the destination connection as the
 * channel. While the job runs, JobHalt receives the job's halt arguments and routes them by their
 * "action" value to a dialog handler, which returns a reply dictionary such as action=skip. The
 * lock taken in StartJob is held until a negative start result, an exception, or one of
 * JobFinished, JobCanceled, JobError or JobException releases it.
 */
using static TorroNix.BgJobs;
using TorroNix.Models;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.Models;
using MelnoTec.DMS.Connection;
using MelnoTec.SME.GUI.Progress;
using System;
using System.Collections.Generic;
using System.Linq;
using Action = System.Action;

namespace TorroNix
{
    /// <summary>
    /// Generic over the element type U of the items to copy. Subclasses implement DoLocalCopy and
    /// DoCopy and must assign m_bgJob, because the three IBgProgressCommunication members at the
    /// end read m_bgJob.Id before doing anything else.
    /// </summary>
    abstract class CopyBgProgress<U> : BgProgressBase, IBgProgressCommunication
    {
        /// <summary>
        /// Target of the copy, already passed through the folder-link resolution in the
        /// constructor. Its Connection is used for locking, for item lookups in the conflict
        /// dialogs, and for progress text.
        /// </summary>
        protected SystemItems.BaseItem m_destination;
        /// <summary>
        /// The items handed to the subclass copy routines. This class only stores the sequence and
        /// never enumerates it.
        /// </summary>
        protected IEnumerable<U> m_copyItems;
        /// <summary>
        /// Connection the items come from. StartJob compares it by reference with the destination
        /// connection to choose between the local and the server copy route.
        /// </summary>
        SystemConnection m_sourceConnection;
        /// <summary>
        /// When true, StartJob always uses DoLocalCopy, even when source and destination share one
        /// connection.
        /// </summary>
        bool m_forceLocal;
        /// <summary>
        /// Lock on the destination item, acquired in StartJob. It is non-null only between a
        /// successful acquire and ReleaseLock.
        /// </summary>
        EntryLock m_lock;
        /// <summary>
        /// Job whose notifications, cancel flag and resume are reached through the
        /// IBgProgressCommunication members. It is not assigned anywhere in this class.
        /// </summary>
        protected BackgroundJob m_bgJob;
        /// <summary>
        /// Set once in the constructor. Like m_forceLocal, it forces the local route in StartJob.
        /// </summary>
        readonly bool m_tmpUpload;

        /// <summary>
        /// Local copy route. A negative return value makes StartJob release the lock and report
        /// failure to its caller.
        /// </summary>
        protected abstract int DoLocalCopy();
        /// <summary>
        /// Copy route used when source and destination share one connection and neither flag forces
        /// the local route. Negative return values are treated as in DoLocalCopy.
        /// </summary>
        protected abstract int DoCopy();

        /// <summary>
        /// Exposed through NewItems. The list object itself is returned, so anything a caller adds
        /// to it is stored here.
        /// </summary>
        List<string> m_newItems = new List<string>();
        /// <summary>
        /// Exposed through TmpItems. As with NewItems, callers receive the live dictionary rather
        /// than a snapshot.
        /// </summary>
        Dictionary<string, string> m_tmpItems = new Dictionary<string, string>();
        DateTime m_startTmpUpload = DateTime.Now;

        public CopyBgProgress(IProgressParentWindow pwin, SystemItems.BaseItem destination, SystemConnection from, IEnumerable<U> copyItems, bool forceLocal = false, bool tmpUpload = false) : base(pwin)
        {
            // When AsFolderItem returns an item, that item replaces the given destination; when it
            // returns null, the destination is kept as passed in, which may itself be null.
            m_destination = SystemItems.FolderLinkItem.AsFolderItem(destination) ?? destination;
            m_copyItems = copyItems;
            m_sourceConnection = from;
            m_forceLocal = forceLocal;
            m_tmpUpload = tmpUpload;
        }

        protected bool TmpUpload
        {
            get
            {
                return m_tmpUpload;
            }
        }

        /// <summary>
        /// Returns the same list instance on every call, so callers share and can modify this
        /// object's list.
        /// </summary>
        public List<string> NewItems
        {
            get
            {
                return m_newItems;
            }
        }

        public Dictionary<string, string> TmpItems
        {
            get
            {
                return m_tmpItems;
            }
        }

        /// <summary>
        /// Safe to call repeatedly: the lock is set to null after disposal, so a second call does
        /// nothing. Exceptions from Dispose are swallowed so that the cleanup paths in the job
        /// callbacks and catch blocks cannot throw.
        /// </summary>
        void ReleaseLock()
        {
            try
            {
                if (m_lock != null)
                {
                    m_lock.Dispose();
                    m_lock = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// Entry point of the job. comm tells the caller which object carries progress
        /// communication for the job. On any path that returns -1 through an exception, comm may
        /// already have been set before the failure.
        /// </summary>
        protected override int StartJob(out IBgProgressCommunication comm)
        {
            comm = null;

            try
            {
                // The lock is taken before the copy starts, so a destination that cannot be locked
                // fails the start. The exception then reaches the catch blocks below.
                if (m_destination != null)
                {
                    m_lock = m_destination.Connection.AcquireLock(m_destination.Id, true);
                }

                int ret = 0;
                // The local route is chosen when any one of three conditions holds: TmpUpload is
                // set, the source connection is a different object from the destination connection
                // (a reference comparison), or forceLocal is set. Only when all three are false
                // does the server route run.
                if (TmpUpload || m_sourceConnection != m_destination.Connection || m_forceLocal)
                {
                    // On the local route this object serves as the communication channel, so
                    // notifications, cancel and resume calls reach m_bgJob through the members at
                    // the end of this class.
                    comm = this;
                    ret = DoLocalCopy();
                }
                else
                {
                    // On the server route the destination connection itself serves as the channel,
                    // and the members of this class that use m_bgJob are not involved.
                    comm = m_destination.Connection;
                    ret = DoCopy();
                }
                // A negative result means the job did not start, so no finish or cancel callback
                // will come to free the lock. Zero or positive results keep the lock held until
                // one of the job callbacks releases it.
                if (ret < 0)
                    ReleaseLock();
                return ret;
            }
            catch (DMSSessionLostException)
            {
                // A lost session returns -1 with the lock released but shows no error dialog.
                // Every other exception type shows one.
                ReleaseLock();
                return -1;
            }
            catch (Exception ex)
            {
                ReleaseLock();
                // Unwrap is used so that the dialog shows the message of the underlying exception
                // rather than that of a wrapper.
                Message.Error(ParentWindow, 44, ex, null, tr._("Error processing background operation:\n{0}", ex.Unwrap().Message));
                return -1;
            }
        }

        /// <summary>
        /// Normal end of the job. The only work done here is releasing the destination lock.
        /// </summary>
        protected override void JobFinished(Dictionary<string, string> args)
        {
            ReleaseLock();
        }

        /// <summary>
        /// Called when the background job pauses and needs a decision. Returning true with ret set
        /// sends the reply back to the job. Returning false with ret null means no reply was
        /// produced, either because the arguments were invalid (an error is shown) or because the
        /// dialog was closed without a choice.
        /// </summary>
        protected override bool JobHalt(Dictionary<string, string> args, DMSException rex, out Dictionary<string, string> ret)
        {
            // Each argument is flattened into one string so that the error dialogs can list every
            // value received when validation fails.
            List<string> strArgs = new List<string>();
            foreach (KeyValuePair<string, string> arg in args)
                strArgs.Add(arg.Key + "]=\"" + arg.Value + "\"");

            ret = null;
            // A halt without an "action" key cannot be routed, so it is reported as an error and
            // no reply is produced.
            if (!args.ContainsKey("action"))
            {
                Message.Error(ParentWindow, 45, null, strArgs, tr._("Error processing background operation"));
                return false;
            }

            // Whitelist of every action this class can answer. Any other action is reported as an
            // error before any routing happens.
            if (args["action"] != "conName" &&
                args["action"] != "conVersion" &&
                args["action"] != "select" &&
                args["action"] != "conDest" &&
                args["action"] != "conData" &&
                args["action"] != "conMeta" &&
                args["action"] != "conFolder" &&
                args["action"] != "conSource" &&
                args["action"] != "conMove" &&
                args["action"] != "conLink" &&
                args["action"] != "conTmpCopy")
            {
                Message.Error(ParentWindow, 76, null, strArgs, tr._("Error processing background operation"));
                return false;
            }

            // conVersion, select and conDest share one generic dialog that offers only two
            // choices: skip or cancel.
            if (args["action"] == "conVersion" || args["action"] == "select" || args["action"] == "conDest")
                return JobHaltDialog(args, out ret);

            if (args["action"] == "conName")
                return JobHaltConName(args, out ret);

            if (args["action"] == "conTmpCopy")
                return  JobHaltConTmpCopy(args, out ret);

            // conData, conMeta and conLink all describe an item that was only partly copied, so
            // they share the handler that shows the error text.
            if (args["action"] == "conData" || args["action"] == "conMeta" || args["action"] == "conLink")
                return JobHaltConMeta(args, rex, out ret);

            if (args["action"] == "conFolder")
                return JobHaltConFolder(args, rex, out ret);

            if (args["action"] == "conSource")
                return JobHaltConSource(args, rex, out ret);

            if (args["action"] == "conMove")
                return JobHaltConMove(args, rex, out ret);

            return false;
        }

        /// <summary>
        /// Handles conVersion, select and conDest. The reply is abort when the user picks Cancel
        /// (Action3) and skip for any other choice. For example, choosing Skip with the checkbox
        /// ticked gives action=skip and apply_to_all=1.
        /// </summary>
        bool JobHaltDialog(Dictionary<string, string> args, out Dictionary<string, string> ret)
        {
            List<string> strArgs = new List<string>();
            foreach (KeyValuePair<string, string> arg in args)
                strArgs.Add(arg.Key + "]=\"" + arg.Value + "\"");

            ret = null;
            // conVersion and select need orgPath, srcName and path. orgPath is only checked here;
            // srcName and path are used in the dialog text.
            if (args["action"] == "conVersion" || args["action"] == "select")
            {
                if (!args.ContainsKey("orgPath") || !args.ContainsKey("srcName") || !args.ContainsKey("path"))
                {
                    Message.Error(ParentWindow, 77, null, strArgs, tr._("Error processing background operation\nOne or more parameters are missing"));
                    return false;
                }
            }

            // conDest needs a different pair of keys, dstName and dstPath, because its dialog
            // names only the destination path.
            if (args["action"] == "conDest")
            {
                if (!args.ContainsKey("dstName") || !args.ContainsKey("dstPath"))
                {
                    Message.Error(ParentWindow, 78, null, strArgs, tr._("Error processing background operation\nOne or more parameters are missing"));
                    return false;
                }
            }
            
            // Both variables are written inside the show delegate and read after it has run, so
            // the code below relies on the dialog having closed before ParentWindow.Invoke or
            // show() returns.
            SimpleTaskResult result = SimpleTaskResult.None;
            bool apply = false;

            // The delegate builds and shows the dialog. It may run on another thread through
            // ParentWindow.Invoke, so its results are passed out through the captured locals
            // rather than through return values.
            Action show = delegate ()
            {
                SimpleTaskDialogModel dlgModel = new SimpleTaskDialogModel(tr._("There occurred a problem while processing the background operation")) { CheckBoxText = tr._("Use my decision for other items (do not ask again)"), CheckBoxVisible = true };

                if (args["action"] == "conDest")
                {
                    dlgModel.AddControl(new SimpleTaskLabel() { Text = tr._("Could not place file \"{0}\"", args["dstPath"]), Description = tr._("Please choose one of the following options.") });
                    dlgModel.AddControl(new SimpleTaskButton() { Text = tr._("Skip"), Description = tr._("Continue without placing this file"), Result = SimpleTaskResult.Action4 });
                    dlgModel.AddControl(new SimpleTaskButton() { Text = tr._("Cancel operation"), Description = tr._("Stop the operation, the file will not be placed"), Result = SimpleTaskResult.Action3 });
                }
                else if (args["action"] == "conVersion")
                {
                    // For a version failure, srcName and path are joined with PathCombine. The
                    // select branch below joins them with PathFileCombine instead.
                    dlgModel.AddControl(new SimpleTaskLabel() { Text = tr._("Version resolution failed for file \"{0}\"", Helper.PathCombine(args["srcName"], args["path"])), Description = tr._("Please choose one of the following options.") });
                    dlgModel.AddControl(new SimpleTaskButton() { Text = tr._("Skip"), Description = tr._("Continue without this file"), Result = SimpleTaskResult.Action4 });
                    dlgModel.AddControl(new SimpleTaskButton() { Text = tr._("Cancel operation"), Description = tr._("Stop the operation, the file will not be copied"), Result = SimpleTaskResult.Action3 });
                }
                else
                {
                    dlgModel.AddControl(new SimpleTaskLabel() { Text = tr._("Select path for upload of \"{0}\"", Helper.PathFileCombine(args["srcName"], args["path"])), Description = tr._("Please choose one of the following options.") });
                    dlgModel.AddControl(new SimpleTaskButton() { Text = tr._("Skip"), Description = tr._("Continue without uploading this file"), Result = SimpleTaskResult.Action4 });
                    dlgModel.AddControl(new SimpleTaskButton() { Text = tr._("Cancel operation"), Description = tr._("Cancel upload of the file"), Result = SimpleTaskResult.Action3 });
                }

                SimpleTaskDialog dialog = new SimpleTaskDialog() { DataContext = dlgModel };
                ParentWindow.HostDialog(dialog);

                result = dlgModel.Result;
                apply = dlgModel.CheckBoxChecked;
            };

            // Dialogs are created on the window's thread. When the halt arrives on another thread,
            // the delegate is marshalled there through Invoke; otherwise it runs directly.
            if (ParentWindow.InvokeRequired)
                ParentWindow.Invoke(show);
            else
                show();

            // None means the dialog closed without any button chosen. ret stays null and the halt
            // is left unanswered.
            if (result == SimpleTaskResult.None)
                return false;

            // The reply dictionary always carries "action". It carries "apply_to_all" only when
            // the checkbox was ticked.
            ret = new Dictionary<string, string>();
            if (result == SimpleTaskResult.Action3)
                ret["action"] = "abort";
            else
                ret["action"] = "skip";

            if (apply)
                ret["apply_to_all"] = "1";

            return true;
        }

        /// <summary>
        /// Builds the info shown on a dialog button. When srcItem is null, the info is built from
        /// the raw halt arguments instead, and in that case the caller must supply a "path" key.
        /// </summary>
        protected SimpleTaskButtonInfos GenHTML(SystemItems.BaseItem srcItem, Dictionary<string, string> args, string name)
        {
            if (srcItem != null)
            {
                // An explicit name wins. The "name" argument is used only when no name was passed,
                // for example when a Replace button passes null.
                if (string.IsNullOrEmpty(name) && args.ContainsKey("name"))
                    name = args["name"];

                return Helper.GenButtonInfos(srcItem, name);

            }
            else
            {
                // Fallback for items that have no source item on the source connection: an
                // UploadFile is assembled from the path, size, modification time and name found in
                // the arguments.
                UploadFile item = new UploadFile();
                item.FullPath = args["path"];
                // If size is present but unparsable, TryParse writes 0, so a value such as "12a"
                // ends up as Size 0.
                if (args.ContainsKey("size"))
                    long.TryParse(args["size"], out item.Size);

                if (args.ContainsKey("modified"))
                {
                    // An unparsable modification time leaves Modified at whatever UploadFile
                    // starts with; only a successful parse overwrites it.
                    DateTime dt = new DateTime();
                    if (DateTime.TryParse(args["modified"], out dt))
                        item.Modified = dt;
                }

                if (args.ContainsKey("name"))
                    item.FileName = args["name"];

                return Helper.GenUploadHtml(item, name);
            }
        }

        /// <summary>
        /// Handles name conflicts at the destination. The reply maps Action3 to changeName, Action1
        /// to replace, and any other non-None result to skip, with apply_to_all added when the
        /// checkbox is ticked.
        /// </summary>
        bool JobHaltConName(Dictionary<string, string> args, out Dictionary<string, string> ret)
        {
            List<string> strArgs = new List<string>();
            foreach (KeyValuePair<string, string> arg in args)
                strArgs.Add(arg.Key + "]=\"" + arg.Value + "\"");

            ret = null;
            // Requires newPath and newName, plus at least one of src or path. For example,
            // arguments holding newPath, path and newName pass, while newPath and src without
            // newName fail.
            if (!args.ContainsKey("newPath") || (!args.ContainsKey("src") && !args.ContainsKey("path") || !args.ContainsKey("newName")))
            {
                Message.Error(ParentWindow, 76, null, strArgs, tr._("Error processing background operation\nOne or more parameters are missing"));
                return false;
            }

            // The conflicting item already present at the destination is looked up on the
            // destination connection, not the source connection.
            SystemItems.BaseItem destItem = m_destination.Connection.GetItem(args["newPath"]);
            SystemItems.BaseItem srcItem = null;
            // Without "src", srcItem stays null and the dialog buttons fall back to the path-based
            // info that GenHTML builds from the arguments.
            if (args.ContainsKey("src"))
            {
                srcItem = m_sourceConnection.GetItem(args["src"]);

                // A "version" argument redirects the source to one specific version. This is only
                // valid when the item is a file and the version is not zero.
                if (args.ContainsKey("version"))
                {
                    CKVersion version = new CKVersion(args["version"]);
                    if (!(srcItem is SystemItems.FileItem) || version.IsZero)
                    {
                        Message.Error(ParentWindow, 46, null, strArgs, tr._("Error processing background operation"));
                        return false;
                    }

                    // The matching version replaces the file item. If no entry from GetVersions
                    // has an equal Version, srcItem stays null and the error below is shown.
                    SystemItems.BaseItem fileItem = srcItem;
                    srcItem = null;
                    foreach (var v in m_sourceConnection.GetVersions(fileItem))
                    {
                        if (v.Version == version)
                        {
                            srcItem = v;
                            break;
                        }
                    }
                }

                // This check runs only on the src path. On the path-only route, destItem is not
                // tested here.
                if (srcItem == null || destItem == null)
                {
                    Message.Error(ParentWindow, 47, null, strArgs, tr._("Error processing background operation"));
                    return false;
                }

                // Both items are prepared before the delegate runs, so that the dialog and the
                // button infos built inside it have their data available.
                Helper.EnsureHasData(srcItem);
                Helper.EnsureHasData(destItem);
            }

            SimpleTaskResult result = SimpleTaskResult.None;
            bool apply = false;

            Action show = delegate ()
            {
                SimpleTaskDialogModel dlgModel;
                string title = string.Empty;

                // The type of srcItem picks both the dialog heading and the noun used in the
                // button texts; a null srcItem falls through to "file".
                if (srcItem is SystemItems.FolderItem)
                {
                    dlgModel = new SimpleTaskDialogModel(tr._("The folder could not be copied"));
                    title = tr._("folder");
                }
                else if (srcItem is SystemItems.VersionItem)
                {
                    dlgModel = new SimpleTaskDialogModel(tr._("The version could not be copied"));
                    title = tr._("version");
                }
                else
                {
                    dlgModel = new SimpleTaskDialogModel(tr._("The file could not be copied"));
                    title = tr._("file");
                }

                // When the destination is a folder, a merge option is offered in place of a
                // replace option.
                if (destItem is SystemItems.FolderItem)
                {
                    dlgModel.AddControl(new SimpleTaskLabel() { Text = tr._("There is already a folder named \"{0}\" at the destination.", destItem.Name), Description = tr._("Please choose one of the following options.") });

                    // Merge is offered only when the job marked the target with "existing" and the
                    // source and destination are different items, compared by reference.
                    if (args.ContainsKey("existing") && srcItem != destItem)
                        dlgModel.AddControl(new SimpleTaskInfoButton() { Text = tr._("Merge with existing folder"), Description = tr._("Copy the contents into the existing folder"), Infos = Helper.GenButtonInfos(destItem, null), Result = SimpleTaskResult.Action1 });

                    dlgModel.AddControl(new SimpleTaskInfoButton() { Text = tr._("Do not copy"), Description = tr._("Keep the existing folder and skip the {0}", title), Infos = Helper.GenButtonInfos(destItem, null), Result = SimpleTaskResult.Action4 });
                    dlgModel.AddControl(new SimpleTaskInfoButton() { Text = tr._("Save with another name"), Description = tr._("Save the {0} as \"{1}\"", title, args["newName"]), Infos = GenHTML(srcItem, args, args["newName"]), Result = SimpleTaskResult.Action3 });
                }
                else
                {
                    dlgModel.AddControl(new SimpleTaskLabel() { Text = tr._("Could not copy because there is already an item with the same name."), Description = tr._("Please choose one of the following options.") });

                    // Replace needs one extra condition: no checkout may be recorded for the
                    // destination item.
                    if (args.ContainsKey("existing") && srcItem != destItem && CheckoutManager.FindCheckout(destItem) == null)
                        dlgModel.AddControl(new SimpleTaskInfoButton() { Text = tr._("Replace existing file"), Description = tr._("Replace the existing item with the copied one"), Infos = GenHTML(srcItem, args, null), Result = SimpleTaskResult.Action1 });

                    dlgModel.AddControl(new SimpleTaskInfoButton() { Text = tr._("Do not copy"), Description = tr._("Keep the existing item and skip the {0}", title), Infos = Helper.GenButtonInfos(destItem, null), Result = SimpleTaskResult.Action4 });
                    dlgModel.AddControl(new SimpleTaskInfoButton() { Text = tr._("Save with another name"), Description = tr._("Save the {0} as \"{1}\"", title, args["newName"]), Infos = GenHTML(srcItem, args, args["newName"]), Result = SimpleTaskResult.Action3 });
                }

                // The checkbox is set after the controls are added. Ticking it puts apply_to_all
                // into the reply.
                dlgModel.CheckBoxText = tr._("Use my decision for other items (do not ask again)");
                dlgModel.CheckBoxVisible = true;

                SimpleTaskDialog dialog = new SimpleTaskDialog() { DataContext = dlgModel };
                ParentWindow.HostDialog(dialog);

                result = dlgModel.Result;
                apply = dlgModel.CheckBoxChecked;
            };

            // Same thread marshalling as in JobHaltDialog: the captured result and apply values
            // are read only after this call returns.
            if (ParentWindow.InvokeRequired)
                ParentWindow.Invoke(show);
            else
                show();

            if (result == SimpleTaskResult.None)
                return false;

            // Unlike JobHaltConFolder, here Action3 maps to changeName and Action1 to replace, so
            // the meaning of a button's Result value depends on the handler.
            ret = new Dictionary<string, string>();
            if (result == SimpleTaskResult.Action3)
                ret["action"] = "changeName";
            else if (result == SimpleTaskResult.Action1)
                ret["action"] = "replace";
            else
                ret["action"] = "skip";

            if (apply)
                ret["apply_to_all"] = "1";

            return true;
        }

        /// <summary>
        /// Name-conflict handler for the conTmpCopy action. It is more tolerant than JobHaltConName
        /// because the destination item is optional, and it uses the same reply mapping (Action3 to
        /// changeName, Action1 to replace, otherwise skip).
        /// </summary>
        bool JobHaltConTmpCopy(Dictionary<string, string> args, out Dictionary<string, string> ret)
        {
            List<string> strArgs = new List<string>();
            foreach (var arg in args)
                strArgs.Add(arg.Key + "]=\"" + arg.Value + "\"");

            ret = null;
            // Requires newName plus at least one of src or path. newPath is not required here.
            if (!args.ContainsKey("src") && !args.ContainsKey("path") || !args.ContainsKey("newName"))
            {
                Message.Error(ParentWindow, 76, null, strArgs, tr._("Error processing background operation\nOne or more parameters are missing"));
                return false;
            }

            SystemItems.BaseItem srcItem = null;
            SystemItems.BaseItem dstItem = null;
            // dstItem stays null when there is no newPath or the lookup finds nothing. The merge
            // and replace options below then do not appear.
            if (args.ContainsKey("newPath"))
                dstItem = m_destination.Connection.GetItem(args["newPath"]);

            if (dstItem != null)
                Helper.EnsureHasData(dstItem);

            if (args.ContainsKey("src"))
            {
                srcItem = m_sourceConnection.GetItem(args["src"]);

                if (args.ContainsKey("version"))
                {
                    CKVersion version = new CKVersion(args["version"]);
                    if (!(srcItem is SystemItems.FileItem) || version.IsZero)
                    {
                        Message.Error(ParentWindow, 46, null, strArgs, tr._("Error processing background operation"));
                        return false;
                    }

                    SystemItems.BaseItem fileItem = srcItem;
                    srcItem = null;
                    foreach (var v in m_sourceConnection.GetVersions(fileItem))
                    {
                        if (v.Version == version)
                        {
                            srcItem = v;
                            break;
                        }
                    }
                }

                if (srcItem == null)
                {
                    Message.Error(ParentWindow, 47, null, strArgs, tr._("Error processing background operation"));
                    return false;
                }

                Helper.EnsureHasData(srcItem);
            }

            SimpleTaskResult result = SimpleTaskResult.None;
            bool apply = false;

            Action show = delegate ()
            {
                SimpleTaskDialogModel dlgModel;
                string type;
                string title = string.Empty;
                // A "type" argument of "folder" selects the folder wording even when no source
                // item could be resolved.
                args.TryGetValue("type", out type);

                string name;
                // Display name fallback order: the "name" argument, then the source item's name,
                // then the raw path. The path key is read only if both earlier sources are
                // missing.
                if (!args.TryGetValue("name", out name))
                    name = srcItem?.Name ?? args["path"];

                if (srcItem is SystemItems.FolderItem || type == "folder")
                {
                    dlgModel = new SimpleTaskDialogModel(tr._("The folder could not be copied"));
                    title = tr._("folder");

                    dlgModel.AddControl(new SimpleTaskLabel() { Text = tr._("The folder \"{0}\" could not be copied because an item with the same name already exists.", name), Description = tr._("Please choose one of the following options.") });

                    if (args.ContainsKey("existing") && dstItem != null && srcItem != dstItem)
                        dlgModel.AddControl(new SimpleTaskInfoButton() { Text = tr._("Merge with existing folder"), Description = tr._("Copy the contents into the existing folder \"{0}\"", dstItem.Name), Infos = Helper.GenButtonInfos(dstItem, null), Result = SimpleTaskResult.Action1 });
                }
                else
                {
                    dlgModel = new SimpleTaskDialogModel(tr._("The file could not be copied"));
                    title = tr._("file");

                    dlgModel.AddControl(new SimpleTaskLabel() { Text = tr._("The file \"{0}\" could not be copied because an item with the same name already exists.", name), Description = tr._("Please choose one of the following options.") });

                    // Replace requires all of the following: the "existing" flag, a resolved
                    // destination, a source that is a different item, and no checkout on the
                    // destination.
                    if (args.ContainsKey("existing") && dstItem != null && srcItem != dstItem && CheckoutManager.FindCheckout(dstItem) == null)
                        dlgModel.AddControl(new SimpleTaskInfoButton() { Text = tr._("Replace existing file"), Description = tr._("Replace the existing file \"{0}\"", dstItem.Name), Infos = GenHTML(srcItem, args, null), Result = SimpleTaskResult.Action1 });
                }

                // Both of these buttons appear for files and for folders. Skip carries no info
                // panel because the destination may be unknown.
                dlgModel.AddControl(new SimpleTaskInfoButton() { Text = tr._("Do not copy"), Description = tr._("Skip the {0}", title), Result = SimpleTaskResult.Action4 });
                dlgModel.AddControl(new SimpleTaskInfoButton() { Text = tr._("Save with another name"), Description = tr._("Copy the {0} as \"{1}\"", title, args["newName"]), Infos = GenHTML(srcItem, args, args["newName"]), Result = SimpleTaskResult.Action3 });

                dlgModel.CheckBoxText = tr._("Use my decision for other items (do not ask again)");
                dlgModel.CheckBoxVisible = true;

                SimpleTaskDialog dialog = new SimpleTaskDialog() { DataContext = dlgModel };
                ParentWindow.HostDialog(dialog);

                result = dlgModel.Result;
                apply = dlgModel.CheckBoxChecked;
            };

            if (ParentWindow.InvokeRequired)
                ParentWindow.Invoke(show);
            else
                show();

            // The same None check and reply mapping as JobHaltConName, because the button Result
            // values are the same.
            if (result == SimpleTaskResult.None)
                return false;

            ret = new Dictionary<string, string>();
            if (result == SimpleTaskResult.Action3)
                ret["action"] = "changeName";
            else if (result == SimpleTaskResult.Action1)
                ret["action"] = "replace";
            else
                ret["action"] = "skip";

            if (apply)
                ret["apply_to_all"] = "1";
            return true;
        }

        /// <summary>
        /// Handles items that were copied only in part (conData, conMeta, conLink). The user can
        /// skip the item or abort the whole job; Action3 maps to abort and any other choice to
        /// skip.
        /// </summary>
        bool JobHaltConMeta(Dictionary<string, string> args, DMSException rex, out Dictionary<string, string> ret)
        {
            List<string> strArgs = new List<string>();
            foreach (KeyValuePair<string, string> arg in args)
                strArgs.Add(arg.Key + "]=\"" + arg.Value + "\"");

            ret = null;
            // Requires errText and newName, plus at least one of src or path. errText is only
            // checked; the dialog takes its text from rex or errInfo.
            if (!args.ContainsKey("errText") || (!args.ContainsKey("src") && !args.ContainsKey("path") || !args.ContainsKey("newName")))
            {
                Message.Error(ParentWindow, 81, null, strArgs, tr._("Error processing background operation\nOne or more parameters are missing"));
                return false;
            }

            SystemItems.BaseItem srcItem = null;
            if (args.ContainsKey("src"))
            {
                srcItem = m_sourceConnection.GetItem(args["src"]);

                if (args.ContainsKey("version"))
                {
                    CKVersion version = new CKVersion(args["version"]);
                    if (!(srcItem is SystemItems.FileItem) || version.IsZero)
                    {
                        Message.Error(ParentWindow, 46, null, strArgs, tr._("Error processing background operation"));
                        return false;
                    }

                    SystemItems.BaseItem fileItem = srcItem;
                    srcItem = null;
                    foreach (var v in m_sourceConnection.GetVersions(fileItem))
                    {
                        if (v.Version == version)
                        {
                            srcItem = v;
                            break;
                        }
                    }
                }

                if (srcItem == null)
                {
                    Message.Error(ParentWindow, 82, null, strArgs, tr._("Error processing background operation"));
                    return false;
                }

                Helper.EnsureHasData(srcItem);
            }
                       
            SimpleTaskResult result = SimpleTaskResult.None;
            bool apply = false;

            Action show = delegate ()
            {
                SimpleTaskDialogModel dlgModel = null;

                string title = string.Empty;

                // The first type test that matches decides the wording, and a null source falls
                // through to "file".
                if (srcItem is SystemItems.FolderItem)
                {
                    dlgModel = new SimpleTaskDialogModel(tr._("The folder could not be copied"));
                    title = tr._("folder");
                }
                else if (srcItem is SystemItems.VersionItem)
                {
                    dlgModel = new SimpleTaskDialogModel(tr._("The version could not be copied"));
                    title = tr._("version");
                }
                else if (srcItem is SystemItems.FileLinkItem)
                {
                    dlgModel = new SimpleTaskDialogModel(tr._("The file link could not be copied"));
                    title = tr._("file link");
                }
                else if (srcItem is SystemItems.FolderLinkItem)
                {
                    dlgModel = new SimpleTaskDialogModel(tr._("The folder link could not be copied"));
                    title = tr._("folder link");
                }
                else
                {
                    dlgModel = new SimpleTaskDialogModel(tr._("The file could not be copied"));
                    title = tr._("file");
                }

                // The summary prefers the exception message over the errInfo argument. For
                // example, a rex message of "Access denied" produces "Access denied Please choose
                // one of the following options.".
                string errorSummary = null;
                if (rex != null)
                    errorSummary = rex.Message;
                else if (args.ContainsKey("errInfo"))
                    errorSummary = args["errInfo"];

                // When neither source gave any text, only the instruction sentence is shown, with
                // no leading space.
                if (string.IsNullOrEmpty(errorSummary))
                    errorSummary = tr._("Please choose one of the following options.");
                else
                    errorSummary += " " + tr._("Please choose one of the following options.");
                
                dlgModel.AddControl(new SimpleTaskLabel() { Text = tr._("The {0} could not be copied completely", title), Description = errorSummary});
                // The Skip button shows the source info, or the argument-based info when the
                // source was given only as a path.
                dlgModel.AddControl(new SimpleTaskInfoButton() { Text = tr._("Skip"), Description = tr._("Continue without the {0}", title), Infos = GenHTML(srcItem, args, null), Result = SimpleTaskResult.Action4 });
                dlgModel.AddControl(new SimpleTaskButton() { Text = tr._("Cancel operation"), Description = tr._("Cancel operation and do not copy any further items"), Result = SimpleTaskResult.Action3 });

                dlgModel.CheckBoxText = tr._("Use this decision for all further items");
                dlgModel.CheckBoxVisible = true;

                SimpleTaskDialog dialog = new SimpleTaskDialog() { DataContext = dlgModel };
                ParentWindow.HostDialog(dialog);

                result = dlgModel.Result;
                apply = dlgModel.CheckBoxChecked;
            };

            if (ParentWindow.InvokeRequired)
                ParentWindow.Invoke(show);
            else
                show();

            if (result == SimpleTaskResult.None)
                return false;

            ret = new Dictionary<string, string>();
            if (result == SimpleTaskResult.Action3)
                ret["action"] = "abort";
            else
                ret["action"] = "skip";

            if (apply)
                ret["apply_to_all"] = "1";

            return true;
        }

        /// <summary>
        /// Handles an item that could not be placed in the destination folder. It has no "apply to
        /// all" checkbox, so every halt of this kind asks again.
        /// </summary>
        bool JobHaltConFolder(Dictionary<string, string> args, DMSException rex, out Dictionary<string, string> ret)
        {
            List<string> strArgs = new List<string>();
            foreach (KeyValuePair<string, string> arg in args)
                strArgs.Add(arg.Key + "]=\"" + arg.Value + "\"");

            ret = null;
            // Requires dest and newName, plus at least one of src or path.
            if (!args.ContainsKey("dest") || (!args.ContainsKey("src") && !args.ContainsKey("path") || !args.ContainsKey("newName")))
            {
                Message.Error(ParentWindow, 83, null, strArgs, tr._("Error processing background operation\nOne or more parameters are missing"));
                return false;
            }

            SystemItems.BaseItem srcItem = null;
            // The folder named by "dest" is looked up and prepared before the source is checked,
            // and that folder is the one the Skip button describes.
            SystemItems.BaseItem destItem = m_destination.Connection.GetItem(args["dest"]);
            Helper.EnsureHasData(destItem);

            if (args.ContainsKey("src"))
            {
                srcItem = m_sourceConnection.GetItem(args["src"]);

                if (args.ContainsKey("version"))
                {
                    CKVersion version = new CKVersion(args["version"]);
                    if (!(srcItem is SystemItems.FileItem) || version.IsZero)
                    {
                        Message.Error(ParentWindow, 46, null, strArgs, tr._("Error processing background operation"));
                        return false;
                    }

                    SystemItems.BaseItem fileItem = srcItem;
                    srcItem = null;
                    foreach (var v in m_sourceConnection.GetVersions(fileItem))
                    {
                        if (v.Version == version)
                        {
                            srcItem = v;
                            break;
                        }
                    }
                }

                if (srcItem == null || destItem == null)
                {
                    Message.Error(ParentWindow, 84, null, strArgs, tr._("Error processing background operation"));
                    return false;
                }

                Helper.EnsureHasData(srcItem);
            }

            // There is no apply variable here because the checkbox is hidden and the reply never
            // includes apply_to_all.
            SimpleTaskResult result = SimpleTaskResult.None;

            Action show = delegate ()
            {
                SimpleTaskDialogModel dlgModel;

                string title = string.Empty;

                if (srcItem is SystemItems.VersionItem)
                {
                    dlgModel = new SimpleTaskDialogModel(tr._("The version could not be copied"));
                    title = tr._("version");
                }
                else
                {
                    dlgModel = new SimpleTaskDialogModel(tr._("The file could not be copied"));
                    title = tr._("file");
                }

                string errorSummary = null;
                if (rex != null)
                    errorSummary = rex.Message;
                else if (args.ContainsKey("errInfo"))
                    errorSummary = args["errInfo"];

                if (string.IsNullOrEmpty(errorSummary))
                    errorSummary = tr._("Please choose one of the following options.");
                else
                    errorSummary += " " + tr._("Please choose one of the following options.");

                dlgModel.AddControl(new SimpleTaskLabel() { Text = tr._("The item could not be placed in the destination folder"), Description = errorSummary });
                dlgModel.AddControl(new SimpleTaskInfoButton() { Text = tr._("Skip"), Description = tr._("Do not copy the item into this folder"), Infos = Helper.GenButtonInfos(destItem, null), Result = SimpleTaskResult.Action4 });
                // In this handler "Save with another name" uses Action1, not Action3. Action3 is
                // the cancel button, so the reply mapping below differs from the name-conflict
                // handlers.
                dlgModel.AddControl(new SimpleTaskInfoButton() { Text = tr._("Save with another name"), Description = tr._("Save the {0} as \"{1}\"", title, args["newName"]), Infos = GenHTML(srcItem, args, args["newName"]), Result = SimpleTaskResult.Action1 });
                dlgModel.AddControl(new SimpleTaskButton() { Text = tr._("Cancel operation"), Description = tr._("Abort operation"), Result = SimpleTaskResult.Action3 });

                // Hidden on purpose to match the reply, which never sets apply_to_all.
                dlgModel.CheckBoxVisible = false;

                SimpleTaskDialog dialog = new SimpleTaskDialog() { DataContext = dlgModel };
                ParentWindow.HostDialog(dialog);

                result = dlgModel.Result;
            };

            if (ParentWindow.InvokeRequired)
                ParentWindow.Invoke(show);
            else
                show();

            if (result == SimpleTaskResult.None)
                return false;

            // Action3 maps to abort and Action1 to changeName. Any other non-None result, in
            // practice Skip, maps to skip.
            ret = new Dictionary<string, string>();
            if (result == SimpleTaskResult.Action3)
                ret["action"] = "abort";
            else if (result == SimpleTaskResult.Action1)
                ret["action"] = "changeName";
            else
                ret["action"] = "skip";

            return true;
        }

        /// <summary>
        /// Handles a source item that could not be found. The only choice offered is Skip, so every
        /// answered dialog produces a skip reply.
        /// </summary>
        bool JobHaltConSource(Dictionary<string, string> args, DMSException rex, out Dictionary<string, string> ret)
        {
            List<string> strArgs = new List<string>();
            foreach (KeyValuePair<string, string> arg in args)
                strArgs.Add(arg.Key + "]=\"" + arg.Value + "\"");

            ret = null;
            // Only "src" is required, because this dialog never uses the path-based fallback.
            if (!args.ContainsKey("src"))
            {
                Message.Error(ParentWindow, 81, null, strArgs, tr._("Error processing background operation\nOne or more parameters are missing"));
                return false;
            }

            SystemItems.BaseItem srcItem = null;
            // A src value that cannot be resolved is reported as an error, and no dialog is shown.
            srcItem = m_sourceConnection.GetItem(args["src"]);

            if (srcItem == null)
            {
                Message.Error(ParentWindow, 82, null, strArgs, tr._("Error processing background operation"));
                return false;
            }

            Helper.EnsureHasData(srcItem);

            SimpleTaskResult result = SimpleTaskResult.None;
            bool apply = false;

            Action show = delegate ()
            {
                // The checkbox lets a single Skip answer apply to every later item with a missing
                // source.
                SimpleTaskDialogModel dlgModel = new SimpleTaskDialogModel(tr._("There occurred a problem while copying the item")) { CheckBoxText = tr._("Use this decision for all further items"), CheckBoxVisible = true };

                dlgModel.AddControl(new SimpleTaskLabel() { Text = tr._("The source item could not be found"), Description = tr._("Please choose one of the following options.") });
                dlgModel.AddControl(new SimpleTaskInfoButton() { Text = tr._("Skip"), Description = tr._("Do not copy this item"), Infos = GenHTML(srcItem, args, null), Result = SimpleTaskResult.Action4 });

                SimpleTaskDialog dialog = new SimpleTaskDialog() { DataContext = dlgModel };
                ParentWindow.HostDialog(dialog);

                result = dlgModel.Result;
                apply = dlgModel.CheckBoxChecked;
            };

            if (ParentWindow.InvokeRequired)
                ParentWindow.Invoke(show);
            else
                show();

            if (result == SimpleTaskResult.None)
                return false;

            // Skip is the only button, so any result other than None becomes skip here.
            ret = new Dictionary<string, string>();
            ret["action"] = "skip";

            if (apply)
                ret["apply_to_all"] = "1";

            return true;
        }

        /// <summary>
        /// Handles a link that could not be copied. When the link resolves to a file, the user may
        /// copy that file instead; otherwise only Skip is offered.
        /// </summary>
        bool JobHaltConMove(Dictionary<string, string> args, DMSException rex, out Dictionary<string, string> ret)
        {
            List<string> strArgs = new List<string>();
            foreach (KeyValuePair<string, string> arg in args)
                strArgs.Add(arg.Key + "]=\"" + arg.Value + "\"");

            ret = null;
            if (!args.ContainsKey("src"))
            {
                Message.Error(ParentWindow, 81, null, strArgs, tr._("Error processing background operation\nOne or more parameters are missing"));
                return false;
            }

            SystemItems.BaseItem srcItem = null;
            SystemItems.BaseItem srcFileItem = null;
            srcItem = m_sourceConnection.GetItem(args["src"]);

            if (srcItem == null)
            {
                Message.Error(ParentWindow, 82, null, strArgs, tr._("Error processing background operation"));
                return false;
            }

            // srcFileItem is whatever AsFileItem returns for the source. When it is null, the
            // "Copy linked file" option is not offered.
            srcFileItem = SystemItems.FileLinkItem.AsFileItem(srcItem);
            Helper.EnsureHasData(srcItem);

            SimpleTaskResult result = SimpleTaskResult.None;
            bool apply = false;

            Action show = delegate ()
            {
                SimpleTaskDialogModel dlgModel = new SimpleTaskDialogModel(tr._("There occurred a problem while copying the item")) { CheckBoxText = tr._("Use this decision for all further items"), CheckBoxVisible = true };

                dlgModel.AddControl(new SimpleTaskLabel() { Text = tr._("The link could not be copied"), Description = tr._("Please choose one of the following options.") });

                // The info panel shows the linked file, not the link itself, so the user sees what
                // would actually be copied.
                if (srcFileItem != null)
                    dlgModel.AddControl(new SimpleTaskInfoButton() { Text = tr._("Copy linked file"), Description = tr._("Copy the file the link points to instead of the link"), Infos = GenHTML(srcFileItem, args, null), Result = SimpleTaskResult.Action1 });

                dlgModel.AddControl(new SimpleTaskInfoButton() { Text = tr._("Skip"), Description = tr._("Do not copy this item"), Infos = GenHTML(srcItem, args, null), Result = SimpleTaskResult.Action4 });

                SimpleTaskDialog dialog = new SimpleTaskDialog() { DataContext = dlgModel };
                ParentWindow.HostDialog(dialog);

                result = dlgModel.Result;
                apply = dlgModel.CheckBoxChecked;
            };

            if (ParentWindow.InvokeRequired)
                ParentWindow.Invoke(show);
            else
                show();

            if (result == SimpleTaskResult.None)
                return false;

            ret = new Dictionary<string, string>();
            // Every result other than Action4 becomes copyFileTmp, including Action1 from the
            // "Copy linked file" button.
            if (result == SimpleTaskResult.Action4)
                ret["action"] = "skip";
            else
                ret["action"] = "copyFileTmp";

            if (apply)
                ret["apply_to_all"] = "1";

            return true;
        }
                
        /// <summary>
        /// Cancelling frees the destination lock; no dialog is shown.
        /// </summary>
        protected override void JobCanceled()
        {
            ReleaseLock();
        }

        /// <summary>
        /// Job-level failure reported by the connection. The lock is released before the message
        /// box opens, so it is not held while the dialog waits.
        /// </summary>
        protected override void JobError(DMSException rex)
        {
            ReleaseLock();

            Message.Error(ParentWindow, 47, rex, null, tr._("Error processing background operation:\n{0}", rex.Unwrap().Message));
        }

        /// <summary>
        /// Same as JobError but for an exception of any other type. The lock is released first here
        /// as well.
        /// </summary>
        protected override void JobException(Exception ex)
        {
            ReleaseLock();

            Message.Error(ParentWindow, 48, ex, null, tr._("Error processing background operation:\n{0}", ex.Unwrap().Message));
        }

        /// <summary>
        /// Supplies progress text for an action. copyFile gives a fixed heading plus the source
        /// path, copyFileTmp gives a count and size line plus a source-to-destination line, and any
        /// other action gives null.
        /// </summary>
        protected override string[] GetProgressLines(string action, Dictionary<string, string> args)
        {
            if (action == "copyFile")
                return new string[] { tr._("Copy files..."), "   " + m_sourceConnection.Name + args["srcPath"] };

            if (action == "copyFileTmp")
            {
                string[] values;
                // The two branches differ in their first line: OS major version 6 or higher shows
                // remaining counts and size, while lower versions show the raw start_time
                // argument.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    values = new string[2];
                    // files and folders are parsed separately and added together. A missing or
                    // invalid value adds nothing, so files "3" and folders "2" give 5, while files
                    // "3" with no folders key gives 3.
                    int filesLeft = 0;
                    ulong bytesLeft;

                    try
                    {
                        filesLeft += int.Parse(args["files"]);
                    }
                    catch{}

                    try
                    {
                        filesLeft += int.Parse(args["folders"]);
                    }
                    catch { }

                    // A missing or unparsable byte count becomes 0, and the size suffix is then
                    // left out of the line.
                    try
                    {
                        bytesLeft = ulong.Parse(args["remaining_bytes"]);
                    }
                    catch
                    {
                        bytesLeft = 0;
                    }

                    // If either line cannot be built, for example because srcName is missing, the
                    // exception is swallowed and that entry of the array stays null.
                    try
                    {
                        values[0] = tr.P_("~{0} item to process", "~{0} items to process", filesLeft, filesLeft);
                        if(bytesLeft > 0)
                            values[0] += " (" + UtilityFunctions.FormatSize(bytesLeft) + ")";
                        values[1] = tr._("copy \"{0}\" to \"{1}\"…", "   " + m_sourceConnection?.Name + args["srcName"] + args["srcPath"], "   " + m_destination.Connection?.Name + args["dstPath"] + args["srcPath"]);
                    }
                    catch { }
                    // Always returns two entries for this branch, though one or both may be null
                    // after a swallowed exception.
                    return values;
                }
                else
                {
                    // On the older-OS branch the first line is the start_time value exactly as
                    // received, with no formatting or counting.
                    values = new string[2];

                    try
                    {
                        values[0] = args["start_time"];

                        values[1] = tr._("copy \"{0}\" to \"{1}\"…", "   " + m_sourceConnection.Name + args["srcName"] + args["srcPath"], "   " + m_destination.Connection.Name + args["dstPath"] + args["srcPath"]);
                    }
                    catch { }

                    return values;
                }
            }
            // Actions other than copyFile and copyFileTmp produce no progress text.
            return null;
        }

        /// <summary>
        /// Answers only for the job stored in m_bgJob. Any other id returns null rather than
        /// throwing.
        /// </summary>
        public MelnoTec.DMS.Connection.Types.Notification[] GetJobNotifications(int id)
        {
            if (id == m_bgJob.Id)
                return m_bgJob.GetNotifications().ToArray();

            return null;
        }

        /// <summary>
        /// Cancellation only sets a flag on the job, and ids other than m_bgJob.Id are ignored.
        /// </summary>
        public void CancelBackgroundJob(int id)
        {
            if (id == m_bgJob.Id)
                m_bgJob.Cancel = true;
        }

        /// <summary>
        /// Passes the user's reply, such as the dictionaries built by the JobHalt handlers, on to
        /// the matching job. Other ids are ignored.
        /// </summary>
        public void ResumeBackgroundJob(int id, Dictionary<string, string> args)
        {
            if (id == m_bgJob.Id)
                m_bgJob.Resume(args);
        }
    }
}
