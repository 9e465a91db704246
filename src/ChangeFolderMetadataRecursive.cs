using System;
using System.Collections.Generic;
using System.Linq;

using MelnoTec.Common;
using MelnoTec.SME.GUI.Progress;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using TorroNix.SystemItems;

namespace TorroNix
{
    /// <summary>
    /// Recursive change of folder metadata.
    /// </summary>
    internal class ChangeFolderMetadataRecursive : RecursiveDBJob
    {
        // The definition of the conflict values being ignored flags
        public enum ConflictAction
        {
            /// <summary>
            /// Numeric values are not sent to the dialog; only the string answers cross the halt.
            /// </summary>
            Skip = 0,
            Retry = 1,
            NotSet = 2
        }
        // The definition of the delete flags
        public enum DeleteAction
        {
            Skip = 0,
            Delete = 1,
            NotSet = 2
        }

        // The stored resume action for folder deletion
        private DeleteAction m_resumeFolderDelete = DeleteAction.NotSet;

        // The start folder to begin the recursion from
        private FolderInfo m_parentInfo;
        private bool m_cancel;
        private SystemConnection m_con;

        // Storage for some statistics
        private int m_numFolders;
        private int m_totalFolders;

        // Some helper variables that could get shorter...
        public Dictionary<string, Credential[]> m_credCache = new Dictionary<string, Credential[]>();

        #region Constructor
        public ChangeFolderMetadataRecursive()
        {
            // Only folder items are yielded by the base iteration.
            Types = new Type[] { typeof(FolderItem) };
        }
        #endregion

        #region Properties
        public FolderInfo ParentInfo
        {
            set
            {
                m_parentInfo = value;
            }
            get
            {
                return m_parentInfo;
            }
        }

        /// <summary>
        /// A copy is made so the template array is not shared with each changed folder.
        /// </summary>
        private void GetProviderFieldsFromFolderInfo(out FolderField[] pub)
        {
            pub = new FolderField[m_parentInfo.Fields.Length];
            m_parentInfo.Fields.CopyTo(pub, 0);
        }

        private string GetFilenameRegExFromFolderInfo()
        {
            return FolderInfoExtension.GetFilenameRegex(m_parentInfo);
        }

        /// <summary>
        /// Gets the <see cref="SystemConnection"/> to be used on recursion start.
        /// </summary>
        public SystemConnection Connection
        {
            get { return m_con; }
            set { m_con = value; }
        }

        /// <summary>
        /// Gets the cached credentials by item ID.
        /// </summary>
        public Dictionary<string, Credential[]> CredentialCache
        {
            get { return m_credCache; }
        }
        #endregion

        #region Methods
        #region Supporting methods
        /// <summary>
        /// Gets the cached <see cref="Credential"/> array for a <see cref="BaseItem"/>.
        /// </summary>
        /// <param name="item">The <see cref="BaseItem"/> object to read the information for.</param>
        /// <returns>The cached information or null if not found.</returns>
        private Credential[] GetCachedCredentials(BaseItem item)
        {
            // Credentials are fetched once per item ID and then reused, even if the cached value
            // is null.
            if (!m_credCache.ContainsKey(item.Id))
                m_credCache[item.Id] = item.Connection.GetCredentials(item.Id);

            return m_credCache[item.Id];
        }

        /// <summary>
        /// Gets the display path of a folder.
        /// </summary>
        /// <param name="fi">The <see cref="FolderInfo"/> object to read the path for.</param>
        /// <returns>The path ending with a slash, the folder name if there is no path, or an empty string.</returns>
        private string GetFolderPath(FolderInfo fi)
        {
            // Example: Path "x/y" gives "x/y/"; a null Path gives just the Name; a null folder
            // gives an empty string.
            string val = string.Empty;
            if (fi != null)
            {
                if (fi.Path != null)
                {
                    val = fi.Path;
                    if (!val.EndsWith("/"))
                        val += "/";
                }
                else
                {
                    val += fi.Name;
                }
            }
            return val;
        }
        #endregion

        /// <summary>
        /// Performs recursive change metadata and file checks.
        /// </summary>
        /// <param name="i">Located folder item.</param>
        /// <param name="numFolders">Receives the number of subfolders in the folder handled.</param>
        /// <returns>Returns true if the metadata of the folder was changed.</returns>
        private bool DoChangeMetadataOnItem(BaseItem i, out int numFolders)
        {
            // The loop repeats only when the user chose retry; a success returns from inside the
            // lock.
            bool again = false;
            numFolders = 0;
            do
            {
                string message = string.Empty;
                try
                {
                    // The lock is held while reading and modifying the folder so it cannot change
                    // in between.
                    using (i.Connection.AcquireLock(i.Id, false))
                    {
                        FolderInfo sfi = m_con.GetFolder(i.Id);
                        // The subfolder count is set before the change, so EnterContainer gets it
                        // even when the change fails.
                        numFolders = sfi.NumFolders;
                        // update the statistics
                        ReportFolder(GetFolderPath(sfi));
                        FolderField[] ffields;
                        GetProviderFieldsFromFolderInfo(out ffields);
                        string filenameRegex = GetFilenameRegExFromFolderInfo();
                        return ProvideRequireChangeSetMetadata(sfi, filenameRegex, ffields);
                    }
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                    message = ex.Message;
                }
                // A cancel from an earlier "apply to all" skip stops further dialogs and skips the
                // folder.
                if (m_cancel)
                    return false;
                // see if we need to change metadata
                if (!string.IsNullOrEmpty(message))
                {
                    // request change metadata operation
                    again = ChangeMetadataRetry(i, message);
                }
            }
            while (again);

            // skip change metadata because of conflict
            return false;
        }

        /// <summary>
        /// Returns true when a confirmation is needed: the folder has a filename rule the template
        /// removes, or a local field is missing from the template.
        /// </summary>
        private bool ProvideRequireChange(FolderInfo fi, string regex, FolderField[] localFields, FolderField[] remoteFields)
        {
            // when there are just filename rules/there are no provider metadata, just activate the normal metadata
            if (!string.IsNullOrEmpty(FolderInfoExtension.GetFilenameRegex(fi)) && string.IsNullOrEmpty(regex))
                return true;
            // check for required metadata to be set
            foreach (FolderField l in localFields)
            {
                bool found = false;
                foreach (FolderField r in remoteFields)
                {
                    if (l.FieldId == r.FieldId)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                    return true;
            }
            return false;
        }

        private FolderField[] ProvideRequireChangeSetMetadata(FolderInfo fi, string regex, FolderField[] localFields, FolderField[] remoteFields, out bool hasChanges)
        {
            // Stays true when no confirmation is needed, so the template fields are applied.
            hasChanges = true;
            // show the dialog for required metadata
            if (ProvideRequireChange(fi, regex, localFields, remoteFields))
            {
                hasChanges = ChangeProvideReq(fi);
            }
            // either no confirmation was needed or the user requested the change
            if (hasChanges)
            {
                foreach (FolderField ff in remoteFields)
                {
                    // Template fields are given the target folder's ID before they replace the
                    // folder's own fields.
                    ff.FolderId = fi.Id;
                }
                return remoteFields;
            }
            return localFields;
        }

        private bool ProvideRequireChangeSetMetadata(FolderInfo fi, string regex, FolderField[] publicFields)
        {
            bool changesMade;
            // The fields are assigned before checking changesMade, but the folder is stored only
            // when there are changes.
            fi.Fields = ProvideRequireChangeSetMetadata(fi, regex, fi.Fields, publicFields, out changesMade);
            if (!changesMade)
                return false;
            FolderInfoExtension.SetFilenameRegex(fi, regex);
            m_con.ModifyFolder(fi, MelnoTec.DMS.Connection.Types.FileSystemEditOptions.None);
            return true;
        }

        /// <summary>
        /// Returns true only when the cached credentials include the certificate option.
        /// </summary>
        private bool IsCertificatePAC(BaseItem e)
        {
            if (e == null)
                return false;
            // must have the Certificate option out of the credentials
            Helper.EnsureHasData(e);
            Credential[] creds = GetCachedCredentials(e);
            if (creds == null)
            {
                return false;
            }
            else if (!creds.Contains(Credential.Certificate))
                return false;

            return true;
        }

        private bool ChangeMetadataRetry(BaseItem i, string message)
        {
            // initialize scope-based variables
            ConflictAction action = ConflictAction.NotSet;
            Dictionary<string, string> args = new Dictionary<string, string>();

            // fill the error message if there was one
            if (!string.IsNullOrEmpty(message))
            {
                args["B1f8L40amI7HEAcm"] = message;
                // A message marks the virtual-folder action; without one the plain update-failed
                // action is sent.
                args["sF35q39JC29XL3jX"] = "Zx3cK0nTf9Qb2sL1";
            }
            else
            {
                // remaining argument left: data cannot  be fetched
                args["sF35q39JC29XL3jX"] = "q5hpM3fHn0L8p5aV";
            }

            // the full path
            try
            {
                FolderInfo fifull = m_con.GetFolder(i.Id);
                // The path is optional for the dialog, so a failed lookup is ignored; a folder
                // item's virtual path below overrides it.
                args["DW82K5p4q3xl8PYV"] = fifull.Path;
            }
            catch (Exception)
            {
                // ignore exception
            }
            // the folder name
            args["wj8V1np1QBvDN5sd"] = i.Name;
            // the virtual path
            if (i is FolderItem)
            {
                FolderItem fii = i as FolderItem;
                if (fii.DataInfo != null)
                {
                    args["DW82K5p4q3xl8PYV"] = fii.DataInfo.Path;
                }
            }

            // we need the user to decide what to do (at this point in time) -> meaning a halt
            Job.WaitForResume(args, null);

            // send an abort message back
            if (Job.Cancel)
                return false;

            // unwrap the arguments
            args = Job.Params;

            // Only skip or retry are valid answers here; anything else ends the job with an
            // exception.
            if (!args.ContainsKey("VGKxR5frC08Qmh2S") || (args["VGKxR5frC08Qmh2S"] != "9xCn4Z8rSi22F4qQ" && args["VGKxR5frC08Qmh2S"] != "CBtD8E8Dd8S8inqM"))
            {
                // no valid error action returned
                throw new Exception("no valid error action returned");
            }

            if (args["VGKxR5frC08Qmh2S"] == "9xCn4Z8rSi22F4qQ")
                action = ConflictAction.Skip;
            else if (args["VGKxR5frC08Qmh2S"] == "CBtD8E8Dd8S8inqM")
                action = ConflictAction.Retry;
            else
            {
                // send an abort message back
                action = ConflictAction.Skip;
            }

            // leave if it failed
            bool res = action == ConflictAction.Retry;

            // remember the action if needed
            if (!(action == ConflictAction.Retry) && args.ContainsKey("zhc7v6jABXYd6qDT"))
            {
                // stop processing further items
                m_cancel = true;
            }

            return res;
        }

        private bool ChangeProvideReq(FolderInfo fi)
        {
            // initialize scope-based variables
            DeleteAction action = m_resumeFolderDelete;

            // automatically adjust the delete handling
            if (action == DeleteAction.NotSet)
            {
                // need to trigger the dialog
                Dictionary<string, string> args = new Dictionary<string, string>();
                args["sF35q39JC29XL3jX"] = "Zp4tB3mBc4LpU05n";
                args["wj8V1np1QBvDN5sd"] = fi.Name;
                args["DW82K5p4q3xl8PYV"] = fi.Path;

                // we need the user to decide what to do (at this point in time) -> meaning a halt
                Job.WaitForResume(args, null);

                // send an abort message back
                if (Job.Cancel)
                    return false;

                // unwrap the arguments
                args = Job.Params;

                // Only skip or delete are valid here; retry from the other dialog is refused with
                // an exception.
                if (!args.ContainsKey("VGKxR5frC08Qmh2S") || (args["VGKxR5frC08Qmh2S"] != "9xCn4Z8rSi22F4qQ" && args["VGKxR5frC08Qmh2S"] != "r5sN4vbCoLoVgN9u"))
                {
                    // no valid error action returned
                    throw new Exception("no valid error action returned");
                }

                if (args["VGKxR5frC08Qmh2S"] == "9xCn4Z8rSi22F4qQ")
                    action = DeleteAction.Skip;
                else if (args["VGKxR5frC08Qmh2S"] == "r5sN4vbCoLoVgN9u")
                    action = DeleteAction.Delete;
                else
                {
                    // send an abort message back
                    action = DeleteAction.Skip;
                }

                // remember the action if needed
                if (args.ContainsKey("zhc7v6jABXYd6qDT"))
                {
                    // The choice is stored only when "apply to all" was checked.
                    this.m_resumeFolderDelete = action;
                }
            }

            // leave if it failed
            bool res = action == DeleteAction.Delete;

            return res;
        }

        /// <summary>
        /// Sends a notification about the currently handled folder.
        /// </summary>
        /// <param name="path">The (running, virtual) path the folder has.</param>
        private void ReportFolder(string path)
        {
            string action = "q3c9BMwxa7VVo9bA";
            Dictionary<string, string> args = new Dictionary<string, string>();
            args["voi7VMIsl2CYa81j"] = path;
            // the relevant progress arguments are needed for evaluating the overall progress made
            args["es1yEgg3kI9a3i8d"] = NumFolders.ToString();
            args["eQ03MZD5p4tO2p9n"] = TotalFolders.ToString();
            long num = NumFolders;
            long total = TotalFolders;

            Job.NotifyProgress(num, total, action, args);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the amount of folders done yet.
        /// </summary>
        public int NumFolders
        {
            get { return m_numFolders; }
            set { m_numFolders = value; }
        }
        /// <summary>
        /// Gets the total amour of folders in this operation.
        /// </summary>
        public int TotalFolders
        {
            get { return m_totalFolders; }
            set { m_totalFolders = value; }
        }

        /// <summary>
        /// Allow iteration only if the item at hand
        /// qualifies for iteration.
        /// </summary>
        /// <param name="i">The item under consideration</param>
        /// <returns>true if the iterator may process item <c>i</c>; otherwise false</returns>
        private bool IteratorFilter(BaseItem i)
        {
            // Only folders whose credentials were preloaded by ContainerChildren are iterated.
            return (i is FolderItem) && m_credCache.ContainsKey(i.Id);
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Called to initially start iterating the structure.
        /// </summary>
        /// <returns>false if the initial container is a leaf (an item without children)</returns>
        public override bool BeginIteration()
        {
            // Items that are not folder, PAC or server items are leaves, so no iteration starts
            // and nothing is reported.
            if (!(Parent is FolderItem) && !(Parent is PACItem) && !(Parent is ServerItem))
                return false;

            // start progress
            ReportFolder(string.Empty);

            return base.BeginIteration();
        }

        /// <summary>
        /// Enter the specified container (we support FolderItems only)
        /// </summary>
        /// <param name="entry">folder to enter</param>
        /// <returns>false if you do not want to enter the specified container</returns>
        public override bool EnterContainer(BaseItem entry)
        {
            if (entry == null)
                return false;

            if (!(entry is FolderItem) && !(entry is PACItem) && !(Parent is ServerItem))
                return false;

            // Counted before the change, so the progress includes folders that are skipped or
            // fail.
            NumFolders += 1;

            int numSubFolders = 0;
            bool doIteration = true;
            // The start folder is the template and is not changed; its count is used so it is
            // still iterated when non-empty.
            if (entry.Id != m_parentInfo.Id)
            {
                doIteration = DoChangeMetadataOnItem(entry, out numSubFolders);
            }
            else
                numSubFolders = m_parentInfo.NumFolders;

            // Only folders with subfolders are checked for the certificate option; empty folders
            // go by the change result alone.
            if (doIteration && numSubFolders > 0)
            {
                bool again = true;
                bool res = false;

                // iterate if there are folders within
                do
                {
                    again = false;
                    res = IsCertificatePAC(entry);

                    // non-PAC folders will always be not-required-metadata
                    if (!res && !m_cancel)
                        again = ChangeMetadataRetry(entry, null);
                }
                while (again);

                return res;
            }
            else
                return doIteration;
        }

        /// <summary>
        /// Move from an iteration over a container into the next (may be the parent)
        /// </summary>
        /// <param name="entry">The container we are leaving</param>
        public override void LeaveContainer(BaseItem entry)
        {
        }

        /// <summary>
        /// Obtain the children (entries) of the currently iterated container
        /// </summary>
        /// <param name="entries">The children of the current container</param>
        public override void ContainerChildren(IEnumerable<BaseItem> entries)
        {
            // preload caches
            foreach (BaseItem it in entries.Where(e => IteratorFilter(e)))
            {
                // refresh the cached credentials
                Credential[] cachedc0 = it.Connection.GetCredentials(it.Id);
                // Credentials are always fetched again here, replacing any older cached value.
                m_credCache[it.Id] = cachedc0;
            }
        }
        #endregion
    }
}
