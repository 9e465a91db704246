using System;
using System.Threading.Tasks;
using System.Linq;
using System.ServiceModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.Models;

using MelnoTec.SME.GUI.Progress;

using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using TorroNix.SystemItems;

namespace TorroNix
{
    /// <summary>
    /// Contains the change folder metadata process logic as background job. 
    /// </summary>
    internal class ChangeFolderMetadataBgProgress : BgProgressBase, IBgProgressCommunication
    {
        #region Fields
        private FolderInfo[] m_folderInfo;
        private BackgroundJob m_job;
        private SystemConnection m_con;
        private bool m_cancel;
        #endregion

        #region Constructor
        /// <summary>
        /// The folder array is walked twice by the job, once to count and once to change, so it
        /// must not change while the job runs.
        /// </summary>
        public ChangeFolderMetadataBgProgress(IProgressParentWindow pwin, FolderInfo[] fi, SystemConnection connection)
            : base(pwin)
        {
            m_folderInfo = fi;
            m_con = connection;

            // Set only by a resume dialog closed without a decision; the caller reads it through
            // Canceled after the job ends.
            m_cancel = false;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Indicates if the whole process was canceled.
        /// </summary>
        public bool Canceled
        {
            get { return m_cancel; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Starts the background job.
        /// </summary>
        /// <param name="comm">Receives the communication object.</param>
        protected override int StartJob(out IBgProgressCommunication comm)
        {
            // assume the job failed in the first place
            comm = null;
            // The session-lost case returns -1 silently, while every other failure is reported to
            // the user before returning -1.
            try
            {
                // initialize the communication
                comm = this;

                // execute the recursive change and return the job ID
                return DoChangeMetadataRecursive();
            }
            catch (DMSSessionLostException)
            {
                return -1;
            }
            catch (Exception ex)
            {
                // notify the user about the failure
                Message.Error(ParentWindow, 44, ex, null, tr._("Change Metadata failed.\n\nThe Change Metadata Operation encountered an error (\"{0}\") and could not be completed.", ex.Unwrap().Message));
                // the job failed without having any work done
                return -1;
            }
        }

        /// <summary>
        /// Finalizes the work after success.
        /// </summary>
        /// <param name="args">The parameters to the resume command.</param>
        protected override void JobFinished(Dictionary<string, string> args)
        {
            // nop
        }

        /// <summary>
        /// Called when the job has halted.
        /// </summary>
        /// <param name="args">The parameters from the job.</param>
        /// <param name="ret">The return arguments to the job after acting on the conflict(s).</param>
        protected override bool JobHalt(Dictionary<string, string> args, DMSException res, out Dictionary<string, string> ret)
        {
            // show the appropriate dialog
            List<string> pargs = new List<string>();
            // The flattened "key=value;" list is only handed to the error messages, so the user
            // sees what the job sent.
            foreach (KeyValuePair<string, string> p in args)
            {
                pargs.Add(p.Key + "=" + p.Value + ";");
            }
            // initialize result
            ret = null;

            // determine the dialog to show
            if (!args.ContainsKey("sF35q39JC29XL3jX"))
            {
                // the argument list is incorrect
                Message.Error(ParentWindow, 45, null, pargs, tr._("Unknown Resume Parameters"));
                // Without the action key neither handler can be picked; returning false leaves ret
                // null.
                return false;
            }

            // a folder that could not be updated
            if (args["sF35q39JC29XL3jX"] == "q5hpM3fHn0L8p5aV" || args["sF35q39JC29XL3jX"] == "Zx3cK0nTf9Qb2sL1")
            {
                // Both the plain and the virtual update failure share one handler, which tells
                // them apart by this same value.
                return JobHaltNormalChangeMetadata(args, out ret);
            }
            // a folder whose metadata needs to be replaced
            else if (args["sF35q39JC29XL3jX"] == "Zp4tB3mBc4LpU05n")
            {
                // The job sends this action from ChangeProvideReq, and the answer must be a delete
                // or skip value, not retry.
                return JobHaltNormalFolderDelete(args, out ret);
            }
            else
            {
                // the resume action is unknown, this should not happen
                Message.Error(ParentWindow, 76, null, pargs, tr._("Unknown Resume Parameters"));
                // the handling failed
                return false;
            }
        }

        /// <summary>
        /// Called when the job has halted and neeeds user interaction for changing a normal folder.
        /// </summary>
        /// <param name="args">The parameters from the job.</param>
        /// <param name="ret">The return arguments to the job after acting on the conflict(s).</param>
        private bool JobHaltNormalFolderDelete(Dictionary<string, string> args, out Dictionary<string, string> ret)
        {
            // show the appropriate dialog
            List<string> pargs = new List<string>();
            foreach (KeyValuePair<string, string> p in args)
            {
                pargs.Add(p.Key + "=" + p.Value + ";");
            }
            // initialize result
            ret = null;
            // check for the ID of the path and the name
            if (!args.ContainsKey("wj8V1np1QBvDN5sd"))
            {
                // the argument list is incorrect
                Message.Error(ParentWindow, 77, null, pargs, tr._("Incomplete Resume Parameters"));
                // the handling failed
                return false;
            }

            // None stays the result if the dialog closes without a button, which the switch below
            // turns into a cancel.
            SimpleTaskResult result = SimpleTaskResult.None;
            bool applyToAll = false;
            // The dialog is built in a delegate so it can be marshalled to the UI thread; result
            // and applyToAll are captured and read after it returns.
            Action showDialog = delegate()
                {
                    SimpleTaskDialogModel md = new SimpleTaskDialogModel(tr._("Change Metadata Failed"));
                    md.CheckBoxText = tr._("&Retry/Skip all conflicting folders");
                    md.CheckBoxVisible = true;

                    // The path is optional; when present a slash is appended so that path plus
                    // name reads as a full path, e.g. "a/b" and "c" give "a/b/c".
                    string path = string.Empty;
                    if (args.ContainsKey("DW82K5p4q3xl8PYV"))
                    {
                        path = args["DW82K5p4q3xl8PYV"];
                        if (!path.EndsWith("/"))
                        {
                            path += "/";
                        }
                    }

                    md.AddControl(new SimpleTaskLabel()
                    {
                        Text = tr._("The folder \"{0}\" contains items that are not accessible.\n\nDo you want to delete the folder and skip all conflicting files?", path + args["wj8V1np1QBvDN5sd"]),
                        Description = tr._("Metadata values will not be changed on this item!")
                    });
                    md.AddControl(new SimpleTaskButton()
                    {
                        Text = tr._("Delete Folder and Skip Missing Files"),
                        Description = tr._("If requested, this setting will be applied to all subsequent conflicting cases."),
                        Result = SimpleTaskResult.DeleteFolder
                    });
                    md.AddControl(new SimpleTaskButton()
                    {
                        Text = tr._("Skip Folder"),
                        Description = tr._("Keep the current folder and its contained files."),
                        Result = SimpleTaskResult.Skip
                    });

                    // show the resume dialog
                    SimpleTaskDialog diag = new SimpleTaskDialog()
                    {
                        DataContext = md
                    };

                    this.ParentWindow.HostDialog(diag);

                    // let the job continue with the next file item
                    result = md.Result;
                    applyToAll = md.CheckBoxChecked;
                };

            // The halt arrives from the background job, so the dialog must be shown on the UI
            // thread that owns the parent window.
            if (ParentWindow.InvokeRequired)
                ParentWindow.Invoke(showDialog);
            else
                showDialog();

            // analyze the result
            Dictionary<string, string> isargs;

            switch (result)
            {
                case SimpleTaskResult.None:
                    {
                        // the dialog was closed without a decision, cancel the job
                        this.m_cancel = true;
                    }
                    return false;

                // This value is the only one ChangeProvideReq maps to Delete; any other answer
                // from this dialog is read as skip.
                case SimpleTaskResult.DeleteFolder:
                    {
                        // prepare the return info
                        isargs = new Dictionary<string, string>();
                        isargs["VGKxR5frC08Qmh2S"] = "r5sN4vbCoLoVgN9u";
                    }
                    break;

                case SimpleTaskResult.Skip:
                // Any unexpected result falls back to skip, so the job always gets a value it
                // accepts.
                default:
                    {
                        // prepare the return info
                        isargs = new Dictionary<string, string>();
                        isargs["VGKxR5frC08Qmh2S"] = "9xCn4Z8rSi22F4qQ";
                    }
                    break;
            }

            // must have the same argument name as used in the Resume parameters
            if (applyToAll)
            {
                // The job only checks that this key exists, so its value does not matter.
                isargs["zhc7v6jABXYd6qDT"] = "true";
            }

            // prepare the result
            ret = isargs;

            // the handling succeeded
            return true;
        }

        /// <summary>
        /// Called when the job has halted and neeeds user interaction for changing a normal folder.
        /// </summary>
        /// <param name="args">The parameters from the job.</param>
        /// <param name="ret">The return arguments to the job after acting on the conflict(s).</param>
        private bool JobHaltNormalChangeMetadata(Dictionary<string, string> args, out Dictionary<string, string> ret)
        {
            // The virtual-folder action only changes the message text; the buttons and answers
            // stay the same.
            bool virt = (args["sF35q39JC29XL3jX"] == "Zx3cK0nTf9Qb2sL1");
            // show the appropriate dialog
            List<string> pargs = new List<string>();
            foreach (KeyValuePair<string, string> p in args)
            {
                pargs.Add(p.Key + "=" + p.Value + ";");
            }
            // initialize result
            ret = null;
            // check for the ID of the path and the name
            if (!args.ContainsKey("wj8V1np1QBvDN5sd"))
            {
                // the argument list is incorrect
                Message.Error(ParentWindow, 77, null, pargs, tr._("Incomplete Resume Parameters"));
                // the handling failed
                return false;
            }

            SimpleTaskResult result = SimpleTaskResult.None;
            bool applyToAll = false;
            Action showDialog = delegate()
                {
                    SimpleTaskDialogModel md = new SimpleTaskDialogModel(tr._("Change Metadata Failed"));
                    md.CheckBoxText = tr._("&Retry/Skip all conflicting folders");
                    md.CheckBoxVisible = true;

                    string path = string.Empty;
                    if (args.ContainsKey("DW82K5p4q3xl8PYV"))
                    {
                        path = args["DW82K5p4q3xl8PYV"];
                        if (!path.EndsWith("/"))
                        {
                            path += "/";
                        }
                    }
                    // The job puts the exception message here; it is shown above the fixed
                    // warning, or the warning alone if there is no message.
                    string desc = string.Empty;
                    if (args.ContainsKey("B1f8L40amI7HEAcm"))
                    {
                        desc = args["B1f8L40amI7HEAcm"];
                    }
                    if (string.IsNullOrEmpty(desc))
                    {
                        desc = tr._("Metadata values will not be changed on this item!");
                    }
                    else
                    {
                        desc = desc + "\n\n" + tr._("Metadata values will not be changed on this item!");
                    }

                    string message;
                    if (virt)
                    {
                        message = tr._("The virtual folder \"{0}\" cannot be updated.\n\nDo you want to skip change metadata and continue with the next item?", path + args["wj8V1np1QBvDN5sd"]);
                    }
                    else
                    {
                        message = tr._("The folder \"{0}\" cannot be updated.\n\nDo you want to skip change metadata and continue with the next item?", path + args["wj8V1np1QBvDN5sd"]);
                    }

                    md.AddControl(new SimpleTaskLabel()
                    {
                        Text = message,
                        Description = desc
                    }
                    );
                    md.AddControl(new SimpleTaskButton()
                    {
                        Text = tr._("Retry"),
                        Description = tr._("Try to change the metadata on this item again."),
                        Result = SimpleTaskResult.Retry
                    }
                    );
                    md.AddControl(new SimpleTaskButton()
                    {
                        Text = tr._("Skip Folder"),
                        Description = tr._("Skip change metadata on this item."),
                        Result = SimpleTaskResult.Skip
                    }
                    );

                    // show the resume dialog
                    SimpleTaskDialog diag = new SimpleTaskDialog()
                    {
                        DataContext = md
                    };

                    this.ParentWindow.HostDialog(diag);

                    // let the job continue with the next file item
                    result = md.Result;
                    applyToAll = md.CheckBoxChecked;
                };

            if (ParentWindow.InvokeRequired)
                ParentWindow.Invoke(showDialog);
            else
                showDialog();

            // analyze the result
            Dictionary<string, string> isargs;

            switch (result)
            {
                case SimpleTaskResult.None:
                    {
                        // the dialog was closed without a decision, cancel the job
                        this.m_cancel = true;
                    }
                    return false;

                // Retry makes the job run the failed folder again; only skip and retry are
                // accepted by ChangeMetadataRetry, anything else makes it throw.
                case SimpleTaskResult.Retry:
                    {
                        // prepare the return info
                        isargs = new Dictionary<string, string>();
                        isargs["VGKxR5frC08Qmh2S"] = "CBtD8E8Dd8S8inqM";
                    }
                    break;

                case SimpleTaskResult.Skip:
                default:
                    {
                        // prepare the return info
                        isargs = new Dictionary<string, string>();
                        isargs["VGKxR5frC08Qmh2S"] = "9xCn4Z8rSi22F4qQ";
                    }
                    break;
            }

            // must have the same argument name as used in the Resume parameters
            if (applyToAll)
            {
                // With skip, this flag makes the job stop handling further folders; with retry it
                // has no effect there.
                isargs["zhc7v6jABXYd6qDT"] = "true";
            }

            // prepare the result
            ret = isargs;

            // the handling succeeded
            return true;
        }

        /// <summary>
        /// Called when the job was canceled.
        /// </summary>
        protected override void JobCanceled()
        {
            // nop
        }

        /// <summary>
        /// Called in case of server-side errors on DMSSessionLost.
        /// </summary>
        protected override void JobError(DMSException rex)
        {
            Message.Error(ParentWindow, 47, rex, null, tr._("Change Metadata failed.\n\nThe Change Metadata Operation encountered an error (\"{0}\") and could not be completed.", rex.Unwrap().Message));
        }

        /// <summary>
        /// Called in case client-side exceptions occurs.
        /// </summary>
        /// <param name="ex">The exception that has occurred.</param>
        protected override void JobException(Exception ex)
        {
            // notify the user about the failure
            Message.Error(ParentWindow, 48, ex, null, tr._("Change Metadata failed.\n\nThe Change Metadata Operation encountered an error (\"{0}\") and could not be completed.", ex.Unwrap().Message));
        }

        /// <summary>
        /// Returns the strings for the progress window depending on the action.
        /// </summary>
        /// <param name="action">The activity that is ongoing.</param>
        /// <param name="args">The more detailed parameters.</param>
        protected override string[] GetProgressLines(string action, Dictionary<string, string> args)
        {
            if (action == "N8i7HJyP3725t1pR")
            {
                // update file count only
                return new string[] { tr._("Updating folders...") };
            }
            if (action == "q3c9BMwxa7VVo9bA")
            {
                // could contain a verbose folder count too
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    string[] value = new string[2];
                    int numfiles = 0, numfolders = 0;
                    // Missing or malformed counts leave zero instead of failing the progress
                    // update.
                    try
                    {
                        numfiles += int.Parse(args["eQ03MZD5p4tO2p9n"]);
                    }
                    catch
                    {
                        // ignored
                    }
                    try
                    {
                        numfolders += int.Parse(args["es1yEgg3kI9a3i8d"]);
                    }
                    catch
                    {
                        // ignored
                    }
                    try
                    {
                        // normal string creation
                        value[0] = tr._("{0} folders processed ({1} folders in queue)...", numfolders, numfiles);
                    }
                    catch
                    {
                        // ignored
                    }
                    string path = string.Empty;
                    if (args.ContainsKey("voi7VMIsl2CYa81j"))
                    {
                        path = args["voi7VMIsl2CYa81j"];
                    }
                    value[1] = path;
                    return value;
                }
                else
                {
                    // could not contain a verbose folder count anymore
                    string[] value = new string[1];
                    // Without the path key the single line stays null.
                    try
                    {
                        // normal string creation
                        value[0] = args["voi7VMIsl2CYa81j"];
                    }
                    catch
                    {
                        // ignored
                    }
                    return value;
                }
            }
            // Unknown actions return null, leaving the progress window lines as they are.
            return null;
        }

        /// <summary>
        /// Starts the metadata change as background job.
        /// </summary>
        /// <returns>The job ID.</returns>
        public int DoChangeMetadataRecursive()
        {
            // The worker runs on the job's thread and talks to the UI only through notifications
            // and halts.
            Func<BackgroundJob, Dictionary<string, string>> worker = new Func<BackgroundJob, Dictionary<string, string>>(DoRecursiveRemove);

            m_job = new BackgroundJob();
            m_job.Start("OhTXwUMHgXMgbIH0", worker, m_job);

            return m_job.Id;
        }

        /// <summary>
        /// Returns the notifications of the background job with the <paramref name="id"/> given.
        /// </summary>
        /// <param name="id">The ID of the background job.</param>
        /// <returns>The notifications the background job has. Null if the <paramref name="id"/> is not known.</returns>
        public Notification[] GetJobNotifications(int id)
        {
            // Only the one job this instance started is served; other IDs get null.
            if (id == m_job.Id)
                return m_job.GetNotifications().ToArray();

            return null;
        }

        /// <summary>
        /// Cancels the background job with the <paramref name="id"/> given.
        /// </summary>
        /// <param name="id">The ID of the background job.</param>
        public void CancelBackgroundJob(int id)
        {
            if (id == m_job.Id)
                m_job.Cancel = true;
        }

        /// <summary>
        /// Resumes the background job with the <paramref name="id"/> given.
        /// </summary>
        /// <param name="id">The ID of the background job.</param>
        /// <param name="args">The more detailed parameters.</param>
        public void ResumeBackgroundJob(int id, Dictionary<string, string> args)
        {
            if (id == m_job.Id)
                m_job.Resume(args);
        }

        /// <summary>
        /// This method contains the actual business logic but is executed as background job.
        /// </summary>
        /// <param name="job">The background job associated with this work.</param>
        private Dictionary<string, string> DoRecursiveRemove(BackgroundJob job)
        {
            // A single counter is reused for all start folders, so its NumFolders adds up over all
            // of them and becomes the total for the change pass.
            CountFilesRecursive ls = new CountFilesRecursive();
            ls.Job = job;

            foreach (FolderInfo fi in m_folderInfo)
            {
                string fid = fi.Id;
                FileSystemEntry fse = m_con.GetEntries(fid).FirstOrDefault();
                // A start folder without entries ends the whole job with a null result, before any
                // change is made.
                if (fse == null)
                    // usually the last message needed
                    return null;

                ls.Parent = m_con.GetItem(fse.Id);

                // start the counting
                ls.Run();

                // hand on cancellation
                if (job.Cancel)
                    return null;
            }

            ChangeFolderMetadataRecursive ch = new ChangeFolderMetadataRecursive();
            ch.Job = job;
            ch.NumFolders = 0;
            // NumFolders starts at zero so the progress runs from 0 to the counted total.
            ch.TotalFolders = ls.NumFolders;

            foreach (FolderInfo fi in m_folderInfo)
            {

                string fid = fi.Id;
                BaseItem i = m_con.GetItem(fid);
                // Folder info is loaded only when missing, so the change pass has its data before
                // starting.
                if (i is FolderItem)
                {
                    FolderItem fl = i as FolderItem;
                    if (!fl.HasInfo)
                    {
                        fl.UpdateInfo(false);
                    }
                }
                if (i is PACItem || i is ServerItem)
                {
                    i.Update(); // this will also sync the credentials from the cache
                }
                // Each start folder is both the template and the root, so the root itself is never
                // changed; EnterContainer skips it by ID.
                ch.ParentInfo = fi;
                ch.Parent = i;
                ch.Connection = m_con;

                // start the recursion
                ch.Run();
            }

            // hand on cancellation
            if (job.Cancel)
                return null;

            // finished job
            return new Dictionary<string, string>();
        }
        #endregion
    }
}
