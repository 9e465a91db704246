/*
 * Keeps one server connection's view of permanent locks ("checkouts") in step with a per-user INI
 * file and the tree collections the UI shows. Reload asks the server for locked files and folders,
 * sorts them into locks held by this machine and by others, drops INI sections that no longer have
 * a lock, and rebuilds Checkout and CheckoutGroup objects, reusing the old ones by id. Reuse
 * matters because Reload clears and refills the dictionaries and collections on every call, and
 * only the objects it did not reuse are disposed at the end. CreateCheckout and
 * CreateGroupCheckout acquire new locks and build the objects that register the checkout.
 */
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI;
using MelnoTec.SME.GUI.Cache;
using TorroNix.SystemItems;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MelnoTec.DMS;
using MelnoTec.DMS.ClientPlugin.API;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using DevExpress.Xpf.Printing.Native;
using DevExpress.XtraReports.Native.WizardV2;

namespace TorroNix
{
    internal class CheckoutConnection : IDisposable
    {
        private SystemConnection m_connection;
        /// <summary>
        /// Keyed by item id; a group's main file is stored under the group id, since
        /// CreateGroupCheckout uses the item id as both.
        /// </summary>
        private Dictionary<string, Checkout> m_checkouts = new Dictionary<string, Checkout>();
        private readonly ObservableCollection<BaseItem> m_remotecheckouts = new ObservableCollection<BaseItem>();
        private readonly ObservableCollection<BaseItem> m_checkoutitems = new ObservableCollection<BaseItem>();

        /// <summary>
        /// Public field holding the same dictionary that CheckoutGroups returns.
        /// </summary>
        public Dictionary<string, CheckoutGroup> m_groups = new Dictionary<string, CheckoutGroup>();



        public CheckoutConnection(SystemConnection connection)
        {
            m_connection = connection;
            // The constructor loads state at once, so the connection must be usable when this
            // object is built.
            Reload();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Iterates a snapshot of the dictionary, then clears it.
                foreach (var checkout in m_checkouts.ToArray())
                    checkout.Value.Dispose();
                m_checkouts.Clear();
            }
        }
        public void Reload()
        {
            try
            {
                // Copies are taken before clearing so that existing objects can be reused and the
                // rest disposed once loading ends.
                var old_checkouts = m_checkouts.ToDictionary(a => a.Key, a => a.Value);
                var old_groups = m_groups.ToDictionary(a => a.Key, a => a.Value);


                m_groups.Clear();
                m_checkouts.Clear();

                RemoteCheckouts.Clear();
                CheckoutItems.Clear();

                // When the server returns null, the collections stay empty and LoadFailed is left
                // as it was.
                var locked_items = Connection.GetLockedItems(typeof(FileItem), typeof(FolderItem));
                if (locked_items != null)
                {
                    IniConfig config = new IniConfig(ConfigFileName);
                    Dictionary<string, FileSystemEntryItem> checkouts = new Dictionary<string, FileSystemEntryItem>();
                    Dictionary<string, IniConfig.ConfigSection> configsections = new Dictionary<string, IniConfig.ConfigSection>();

                    // Bit flags per id: 1 means this machine holds the lock, 2 means the INI file
                    // has a section, so 3 means both.
                    Dictionary<string, int> found_tests = new Dictionary<string, int>(); // 1 : in item, 2: in config


                    foreach (var item in locked_items)
                    {
                        if (item.LockInfo != null && item.PermanentLock)
                        {
                            // Compares the lock id with this machine's id, ignoring case; only
                            // permanent locks are considered, and locks owned elsewhere are only
                            // listed as remote.
                            if (!Properties.Settings.Default.MachineId.Equals(item.LockInfo.LockId, StringComparison.InvariantCultureIgnoreCase))
                                RemoteCheckouts.Add(item);
                            else
                            {
                                // A duplicate id throws here, and the catch block then clears
                                // everything and sets LoadFailed.
                                checkouts.Add(item.Id, item);

                                found_tests.Add(item.Id, 1);
                            }
                        }
                    }

                    foreach (var configitem in config.Sections)
                    {
                        configsections.Add(configitem.Name, configitem);

                        if (found_tests.ContainsKey(configitem.Name))
                            found_tests[configitem.Name] |= 2;
                        else
                            found_tests[configitem.Name] = 2;
                    }

                    List<string> missingFiles = new List<string>();
                    foreach (var pair in found_tests)
                    {
                        // Exactly 2 is an INI section with no matching local lock; its section is
                        // removed, and if its path still exists on disk that file is collected for
                        // the warning.
                        if (pair.Value == 2)
                        {
                            var cs = config.Sections[pair.Key];
                            config.Sections.Remove(pair.Key);

                            if (cs.HasValue("path") && !string.IsNullOrEmpty(cs["path"].Value))
                            {
                                if (File.Exists(cs["path"].Value))
                                {
                                    missingFiles.Add(cs["path"].Value);
                                }
                            }
                        }
                    }

                    // Saves the INI file even when no section was removed.
                    config.Save();

                    if (missingFiles.Count == 1)
                        Message.Warning(Singleton<WindowManager, WindowManager>.Instance.GetAppWindow(), tr._("Die Datei {0} überschreiben Sie mit einem Check-In", Helper.DetectSpecialPath(missingFiles[0])));
                    else if (missingFiles.Count > 1)
                    {
                        string message = tr._("Diese Dateien überschreiben Sie mit einem Check-In");
                        // Lists at most five paths; with 8 files, the first 5 are shown, followed
                        // by a line with "...".
                        int displaycount = Math.Min(5, missingFiles.Count);
                        message += Environment.NewLine;
                        message += string.Join(Environment.NewLine, missingFiles.Take(displaycount).Select(p => Helper.DetectSpecialPath(p)));
                        if (missingFiles.Count > displaycount)
                            message += Environment.NewLine + "...";
                        Message.Warning(Singleton<WindowManager, WindowManager>.Instance.GetAppWindow(), message);
                    }


                    foreach (var pair in found_tests)
                    {
                        // Values 1 and 3 both mean this machine holds the lock, so the item is
                        // always in the checkouts dictionary here.
                        if (pair.Value != 2)
                        {
                            var item = checkouts[pair.Key];
                            // A lock group is handled once: the first item with that group either
                            // reuses the old group or creates one, and the CheckoutGroup
                            // constructor adds itself to CheckoutGroups and CheckoutItems.
                            if (!string.IsNullOrEmpty(item.LockInfo.LockGroup) && !CheckoutGroups.ContainsKey(item.LockInfo.LockGroup))
                            {
                                if (old_groups.ContainsKey(item.LockInfo.LockGroup))
                                {
                                    var old_group = old_groups[item.LockInfo.LockGroup];
                                    // Removing the group from old_groups keeps it from being
                                    // disposed after the loop.
                                    old_groups.Remove(item.LockInfo.LockGroup);

                                    // Reuse old group

                                    CheckoutGroups.Add(old_group.Id, old_group);
                                    // The old group's tree item has to be added back because
                                    // CheckoutItems was cleared above.
                                    CheckoutItems.Add(old_group.TreeItem);
                                }
                                else
                                    new CheckoutGroup(this, item.LockInfo.LockGroup);
                            }


                            if (old_checkouts.ContainsKey(item.Id))
                            {
                                // Reuse old checkout!!
                                var old_checkout = old_checkouts[item.Id];
                                old_checkouts.Remove(item.Id);
                                // The reused checkout gets the freshly loaded server item.
                                old_checkout.Item = item;
                                Checkouts.Add(old_checkout.Id, old_checkout);
                                // Only checkouts without a group go into the top-level list.
                                if (string.IsNullOrEmpty(old_checkout.GroupId))
                                    CheckoutItems.Add(old_checkout.Item);
                            }
                            else
                                new Checkout(this, pair.Key, item);
                        }
                    }
                }

                // Whatever is still in the old snapshots was not found again and is disposed.
                foreach (var pair in old_checkouts.ToArray())
                {
                    pair.Value.Dispose();
                }
                foreach (var pair in old_groups.ToArray())
                {
                    pair.Value.Dispose();
                }

                if (locked_items != null)
                    Connection.CheckoutsRootItem.LoadFailed = false;
                Connection.CheckoutsRootItem.OnStructureChanged();
                Connection.CheckoutsRootItem.RemoteCheckoutsRootItem.OnStructureChanged();
            }
            catch (Exception ex)
            {
                // Clearing is itself guarded so that a second failure cannot stop the LoadFailed
                // flag from being set and the error from being logged.
                try
                {
                    // Clear all
                    CheckoutGroups.Clear();
                    Checkouts.Clear();
                    CheckoutItems.Clear();
                    RemoteCheckouts.Clear();
                }
                catch { }


                Connection.CheckoutsRootItem.LoadFailed = true;

                Logging.WriteException(ex);

            }
        }

        public SystemConnection Connection
        {
            get { return m_connection; }
        }
        public Dictionary<string, Checkout> Checkouts
        {
            get { return m_checkouts; }
        }

        public ObservableCollection<BaseItem> RemoteCheckouts
        {
            get { return m_remotecheckouts; }
        }
        public ObservableCollection<BaseItem> CheckoutItems
        {
            get { return m_checkoutitems; }
        }

        public Dictionary<string, CheckoutGroup> CheckoutGroups
        {
            get { return m_groups; }
        }

        public string ConfigFileName
        {
            // One INI file per server user, for example ConfigFilePath plus the separator plus
            // "<ServerUserId>.ini".
            get { return MelnoTec.DMS.Globals.ConfigFilePath + Path.DirectorySeparatorChar + Connection.ServerUserId + ".ini"; }
        }

        public Checkout CreateCheckout(IParentWindow pwin, BaseItem item, string localFile)
        {
            try
            {
                // The lock has no group id and is tagged with this machine's id, which is what
                // Reload later compares against.
                Connection.AcquirePermanentLock(null, new[] { item.Id }, Properties.Settings.Default.MachineId);
                return new Checkout(this, item.Id, item, localFile, null);
            }
            catch (Exception ex)
            {
                // Any failure, whether locking or creating the Checkout, shows error 55 and yields
                // null.
                Message.Error(pwin, 55, ex, null, tr._("Die Datei/der Ordner {0} konnte nicht ausgecheckt werden ({1})", item.Name, ex.Unwrap().Message));
                return null;
            }
        }


        public CheckoutGroup CreateGroupCheckout(IParentWindow pwin, IProgressStatus progress, BaseItem item)
        {
            var action = item as IActionItem;
            // Only action items that allow checkout and have file dependencies can be checked out
            // as a group.
            if (action == null || !action.CanCheckout || !action.HasFileDeps(true))
                return null;

            var deps = action.GetDeps(true);
            if (deps == null)
                return null;

            // The working folder is named after the file with its dots replaced, so "plan.v2.dwg"
            // becomes the folder "plan_v2_dwg" under the checkout path.
            var checkoutPath = UtilityFunctions.PathFileCombine(CheckoutManager.CheckoutPath, action.FileName.Replace('.', '_'));
            
            // Checks the groups of every connection, ignoring case, so that two groups never share
            // one working folder.
            if(CheckoutManager.Connections.SelectMany(a=>a.Value.CheckoutGroups.Values).Any(a=>a.LocalPath.Equals(checkoutPath, StringComparison.CurrentCultureIgnoreCase)))
            {
                Message.ErrorBox(pwin, tr._("Das Arbeitsverzeichnis {0} wird bereits verwendet.", checkoutPath));
                return null;
            }

            try
            {
                // The dependencies are extracted before any lock is taken; if extraction fails or
                // returns false, nothing is locked.
                if (!deps.ExtractTo(pwin, progress, checkoutPath, true, false))
                    return null;
            }
            catch (Exception ex)
            {
                Message.Error(pwin, 92, ex, null, tr._("Die Datei/der Ordner {0} konnte nicht ausgecheckt werden ({1})", action.FileName, ex.Unwrap().Message));
                return null;
            }

            // The item id is used as the group id, so the main checkout and the group share the
            // same key.
            var group = item.Id;
            var checkouts = new List<string>();
            checkouts.Add(item.Id);
            // Only fixed subfiles are locked and get their own checkouts; the other dependencies
            // are only extracted.
            checkouts.AddRange(deps.Where(a => a.Data.Flags.HasFlag(SubfileFlags.FixedSubfile)).Select(a => a.Data.SubfileId));

            try
            {
                Connection.AcquirePermanentLock(group, checkouts.ToArray(), Properties.Settings.Default.MachineId);

                // The main file is placed in the working folder under the parent file's name; each
                // fixed subfile follows under its own name.
                var checkout = new Checkout(this, item.Id, item, UtilityFunctions.PathFileCombine(checkoutPath, deps.ParentFile.FileName), group);
                foreach(var dep in deps.Where(a=>a.Data.Flags.HasFlag(SubfileFlags.FixedSubfile)))
                {
                    var subcheckout = new Checkout(this, dep.Data.SubfileId, dep.FileItem, UtilityFunctions.PathFileCombine(checkoutPath, dep.FileName), group);
                }

                // This constructor writes the group's INI section and registers the group in
                // CheckoutGroups and CheckoutItems.
                var cgroup = new CheckoutGroup(this, group, checkoutPath, deps);

                // Removes the folder from Program.TempPaths, where an earlier Stop of a group with
                // the same path may have put it.
                if (Program.TempPaths.Contains(checkoutPath))
                    Program.TempPaths.Remove(checkoutPath);

                return cgroup;
            }
            catch (Exception ex)
            {
                Message.Error(pwin, 93, ex, null, tr._("Die Datei/der Ordner {0} konnte nicht ausgecheckt werden ({1})", item.Name, ex.Unwrap().Message));
                return null;
            }
        }

    }
}
