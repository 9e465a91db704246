/*
 * Keeps one locked item tied to a local file: it registers itself with the parent connection,
 * stores the file path and last update time in an ini section named by the checkout id, and
 * watches the file for writes. Watcher events, the retry timer and process exit all lead into
 * FindFile, which runs on CheckoutManager.Dispatcher. FindFile finds a write time later than the
 * last one seen, waits until the file can be opened for shared reading, and passes the open stream
 * to CheckoutManager.CheckoutUpdated. Stop releases the lock through the connection, or hands off
 * to the checkout group, then unregisters, deletes the ini section and disposes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Timers;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix
{
    internal class Checkout : IDisposable
    {
        /// <summary>
        /// Watches only the single local file; it is rebuilt whenever the path changes and is
        /// detached in Dispose.
        /// </summary>
        private FileSystemWatcher fileMonitoring;
        /// <summary>
        /// One-shot 500 ms retry timer, created lazily by FindFile when the file cannot be opened
        /// yet; its Enabled flag is what WaitsForFileRelease reports.
        /// </summary>
        private Timer lockTimer;
        private bool disposedValue;
        private CheckoutConnection parent;
        private string id;
        private string groupId;
        private SystemItems.BaseItem item;
        private string localFile;
        /// <summary>
        /// Stored in the ini as "modificationtime" and compared with the file's current write time
        /// to compute HasChanges.
        /// </summary>
        private DateTime lastUpdate;
        /// <summary>
        /// Latest write time FindFile has already handled; write times at or before it are treated
        /// as no change.
        /// </summary>
        private DateTime lastModificationTime;
        /// <summary>
        /// Write time when the checkout object was set up; a file that is not newer than this
        /// counts as never edited when deciding whether to stop.
        /// </summary>
        private DateTime initialModificationTime;
        private bool fromThisSession;
        private bool stopIfFileNotChanged;
        private bool stopAfterUpdate;
        private bool ignoreOnDisconnect;
        private bool blockUpdateNotifications;
        private bool hasChanges;
        private Process process;
        
        /// <summary>
        /// Restores a checkout from its ini section. When a stored "modificationtime" exists it is
        /// used as the handled write time instead of the file's own, so edits made since then are
        /// picked up by the queued FindFile.
        /// </summary>
        public Checkout(CheckoutConnection parent, string id, SystemItems.FileSystemEntryItem item)
        {
            this.id = id;
            this.parent = parent;
            this.item = item;
            this.groupId = item.LockInfo.LockGroup;

            IniConfig ini = new IniConfig(parent.ConfigFileName);
            if (ini.Sections.HasSection(id))
            {
                IniConfig.ConfigSection section = ini.Sections[id];
                if (section.HasValue("path") && !String.IsNullOrEmpty(section["path"].Value))
                {
                    try
                    {
                        // GetFullPath throws on an invalid path; the catch below logs it and
                        // leaves the checkout without a watcher.
                        localFile = Path.GetFullPath(section["path"].Value);
                        if (section.HasValue("modificationtime") && !String.IsNullOrEmpty(section["modificationtime"].Value))
                        {
                            LastModificationTime = DateTime.FromFileTime(section["modificationtime"].GetValue<long>());
                        }
                        else if (!String.IsNullOrEmpty(localFile) && File.Exists(LocalFile))
                        {
                            LastModificationTime = File.GetLastWriteTime(LocalFile);
                        }
                        // Stop adds the file to TempFiles, so a restored checkout takes it back
                        // out of that set.
                        CheckoutManager.TempFiles.Remove(localFile);
                        InitialModificationTime = LastModificationTime;
                        CreateFileAccessMonitoring(String.IsNullOrEmpty(localFile));
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteError("Failed to load checkout section from ini.", ex);
                    }
                }
                // Sets the field directly, so the setter's ini write and CheckoutChanged event are
                // skipped.
                if (section.HasValue("modificationtime") && !String.IsNullOrEmpty(section["modificationtime"].Value))
                {
                    lastUpdate = DateTime.FromFileTime(section["modificationtime"].GetValue<long>());
                }
                // Queued instead of called, so the file check runs on the dispatcher after the
                // constructor has registered this checkout.
                CheckoutManager.Dispatcher.BeginInvoke(new Action(FindFile), new object[0]);
            }
            // Keyed by the item id, not by the checkout id; grouped checkouts are kept out of
            // CheckoutItems.
            Parent.Checkouts.Add(item.Id, this);
            if (String.IsNullOrEmpty(GroupId))
            {
                Parent.CheckoutItems.Add(Item);
            }
        }
        
        /// <summary>
        /// Creates a checkout started in this session. If the file exists, LastUpdate is set equal
        /// to its write time, so HasChanges starts false, and the path is written to the ini.
        /// </summary>
        public Checkout(CheckoutConnection parent, string id, SystemItems.BaseItem item, string filename, string groupId)
        {
            this.id = id;
            this.parent = parent;
            this.item = item;
            this.fromThisSession = true;
            this.groupId = groupId;
            this.localFile = filename;

            if (!String.IsNullOrEmpty(localFile))
            {
                if (File.Exists(LocalFile))
                {
                    LastModificationTime = File.GetLastWriteTime(LocalFile);
                    WriteIniValue("path", localFile);
                    LastUpdate = LastModificationTime;
                }
                CheckoutManager.TempFiles.Remove(LocalFile);
            }

            // Stays at default(DateTime) when there is no file yet, so any file that appears later
            // counts as newer.
            InitialModificationTime = LastModificationTime;

            CreateFileAccessMonitoring(String.IsNullOrEmpty(localFile));

            Parent.Checkouts.Add(item.Id, this);
            if (String.IsNullOrEmpty(GroupId))
            {
                Parent.CheckoutItems.Add(Item);
            }
            // The value is discarded, so only what the getter does on access matters here.
            _ = Parent.Connection.CheckoutsRootItem;
        }
        
        public event EventHandler CheckoutChanged;
        public event EventHandler CheckoutStopped;

        public string GroupId
        {
            get { return groupId; }
        }

        public SystemItems.BaseItem Item
        {
            get { return item; }
            set { item = value; }
        }

        /// <summary>
        /// Changing the path resets the handled write time to the new file's current write time.
        /// FindFile therefore reacts only to writes made after the switch. The setter also rebuilds
        /// the watcher, saves the path and recomputes HasChanges.
        /// </summary>
        public string LocalFile
        {
            get { return localFile; }
            set
            {
                if (localFile != value)
                {
                    localFile = value;
                    LastModificationTime = default(DateTime);
                    if (!String.IsNullOrEmpty(localFile))
                    {
                        try
                        {
                            if (File.Exists(LocalFile))
                            {
                                LastModificationTime = File.GetLastWriteTime(LocalFile);
                            }
                        }
                        catch { }
                    }
                    CreateFileAccessMonitoring(String.IsNullOrEmpty(localFile));
                    WriteIniValue("path", localFile);
                    UpdateHasChanges();
                }
            }
        }

        /// <summary>
        /// Stored as a FILETIME string via ToFileTime, which the restoring constructor reads back
        /// with FromFileTime.
        /// </summary>
        public DateTime LastUpdate
        {
            get { return lastUpdate; }
            set
            {
                if (lastUpdate != value)
                {
                    lastUpdate = value;
                    WriteIniValue("modificationtime", lastUpdate.ToFileTime().ToString());
                    UpdateHasChanges();
                    CheckoutChanged.Raise(this);
                }
            }
        }

        public DateTime LastModificationTime
        {
            get { return lastModificationTime; }
            set
            {
                if (lastModificationTime != value)
                {
                    lastModificationTime = value;
                }
            }
        }

        public DateTime InitialModificationTime
        {
            get { return initialModificationTime; }
            set
            {
                if (initialModificationTime != value)
                {
                    initialModificationTime = value;
                }
            }
        }

        public bool FromThisSession
        {
            get { return fromThisSession; }
            set { fromThisSession = value; }
        }

        public bool StopIfFileNotChanged
        {
            get { return stopIfFileNotChanged; }
            set { stopIfFileNotChanged = value; }
        }

        public bool StopAfterUpdate
        {
            get { return stopAfterUpdate; }
            set { stopAfterUpdate = value; }
        }

        public bool IgnoreOnDisconnect
        {
            get { return ignoreOnDisconnect; }
            set { ignoreOnDisconnect = value; }
        }

        /// <summary>
        /// Rereads the ini file from disk on every access.
        /// </summary>
        public bool IsInConfig
        {
            get
            {
                IniConfig config = new IniConfig(Parent.ConfigFileName);
                return config.Sections.HasSection(Id);
            }
        }

        /// <summary>
        /// True only while a retry after a failed open is pending.
        /// </summary>
        public bool WaitsForFileRelease
        {
            get
            {
                if ((lockTimer == null) || (!lockTimer.Enabled))
                    return false;
                return true;
            }
        }

        public bool BlockUpdateNotifications
        {
            get { return blockUpdateNotifications; }
            set { blockUpdateNotifications = value; }
        }

        /// <summary>
        /// The "State" property notification goes only to FileItem items, and only when the value
        /// actually flips.
        /// </summary>
        public bool HasChanges
        {
            get { return hasChanges; }
            set
            {
                if (hasChanges != value)
                {
                    hasChanges = value;
                    (Item as SystemItems.FileItem)?.OnPropertiesChanged(new string[] { "State" });
                }
            }
        }

        public string Id
        {
            get { return id; }
        }

        /// <summary>
        /// Action items carry their own parent id; other items use their Parent object, and an item
        /// with neither gives null.
        /// </summary>
        public string ParentId
        {
            get
            {
                if (Item is SystemItems.IActionItem)
                {
                    return ((SystemItems.IActionItem)Item).ParentId;
                }
                else if (Item.Parent != null)
                {
                    return Item.Parent.Id;
                }
                return null;
            }
        }

        public CheckoutConnection Parent
        {
            get { return parent; }
        }

        /// <summary>
        /// Items that cannot be locked can always be stopped; lockable ones can be stopped only
        /// when the lock is their own.
        /// </summary>
        public bool CanStop
        {
            get { return !(Item is SystemItems.ILockableItem) || ((SystemItems.ILockableItem)Item).OwnLock; }
        }

        public bool Disposed
        {
            get { return disposedValue; }
        }

        /// <summary>
        /// Moves the Exited handler from the old process to the new one. Exited is raised only if
        /// the assigned process has EnableRaisingEvents set, which this class does not do itself.
        /// </summary>
        public Process Process
        {
            get { return process; }
            set
            {
                if (process != null)
                {
                    process.Exited -= new EventHandler(OnProcessExited);
                }
                process = value;
                if (process != null)
                {
                    process.Exited += new EventHandler(OnProcessExited);
                }
            }
        }

        /// <summary>
        /// Uses exact equality, so any difference counts as a change. For example, LastUpdate 10:00
        /// and a write time of 10:05 give true, and a missing file or an empty path gives false.
        /// </summary>
        private void UpdateHasChanges()
        {
            if (String.IsNullOrEmpty(LocalFile))
            {
                HasChanges = false;
                return;
            }
            if (!File.Exists(LocalFile))
            {
                HasChanges = false;
                return;
            }
            HasChanges = LastUpdate != File.GetLastWriteTime(LocalFile);
        }

        /// <summary>
        /// Runs synchronously on the dispatcher. The old watcher is always removed first, so a
        /// disabled call, a missing directory or an unusable path (such as an empty one) leaves no
        /// watcher at all.
        /// </summary>
        private void CreateFileAccessMonitoring(bool disable)
        {
            if (CheckoutManager.Dispatcher.InvokeRequired)
            {
                CheckoutManager.Dispatcher.Invoke(new Action<bool>(CreateFileAccessMonitoring), new object[] { disable });
                return;
            }

            if (fileMonitoring != null)
            {
                fileMonitoring.Created -= new FileSystemEventHandler(OnFileChanged);
                fileMonitoring.Changed -= new FileSystemEventHandler(OnFileChanged);
                fileMonitoring.Deleted -= new FileSystemEventHandler(OnFileChanged);
                fileMonitoring.Renamed -= new RenamedEventHandler(OnFileRenamed);
                fileMonitoring.Dispose();
                fileMonitoring = null;
            }

            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(LocalFile)))
                    return;
            }
            catch (Exception)
            {
                return;
            }

            if (!disable)
            {
                try
                {
                    // The file name is used as the filter, so events fire only for that exact name
                    // in that directory.
                    fileMonitoring = new FileSystemWatcher(Path.GetDirectoryName(LocalFile), Path.GetFileName(LocalFile));
                    fileMonitoring.Created += OnFileChanged;
                    fileMonitoring.Changed += OnFileChanged;
                    fileMonitoring.Deleted += OnFileChanged;
                    fileMonitoring.Renamed += new RenamedEventHandler(OnFileRenamed);
                    fileMonitoring.EnableRaisingEvents = true;
                }
                catch (Exception ex)
                {
                    // The error is reported and the checkout stays without a watcher.
                    Message.Error(CheckoutManager.ParentWindow, 52, ex, null, tr._("Failed to access file '{0}'.", ex.Unwrap().Message));
                }
            }
        }

        /// <summary>
        /// Called on a watcher thread. The 200 ms pause gives the writing program time to finish
        /// before FindFile moves the check to the dispatcher.
        /// </summary>
        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            if (Disposed)
                return;
            System.Threading.Thread.Sleep(200);
            FindFile();
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            if (Disposed)
                return;
            // Deletions are ignored; the next FindFile handles a missing file by resetting the
            // handled write time.
            if (e.ChangeType == WatcherChangeTypes.Changed || e.ChangeType == WatcherChangeTypes.Created)
            {
                System.Threading.Thread.Sleep(200);
                FindFile();
            }
        }

        /// <summary>
        /// Decides whether the local file holds new content and, if so, hands it on. A write time
        /// that is not newer may instead stop the checkout. A file that cannot be read yet
        /// schedules a retry.
        /// </summary>
        private void FindFile()
        {
            if (Disposed)
                return;
            if (CheckoutManager.Dispatcher.InvokeRequired)
            {
                CheckoutManager.Dispatcher.BeginInvoke(new Action(FindFile), new object[0]);
                return;
            }

            // The handled write time is not advanced while blocked, so a later FindFile still sees
            // the pending edit.
            if (BlockUpdateNotifications)
                return;

            try
            {
                if (!File.Exists(LocalFile))
                {
                    // Resetting to default makes a recreated file count as new, whatever its
                    // timestamp.
                    LastModificationTime = default(DateTime);
                    return;
                }
            }
            catch
            {
                return;
            }

            FileInfo info = null;
            try
            {
                info = new FileInfo(LocalFile);
            }
            catch (Exception ex)
            {
                Message.Error(CheckoutManager.ParentWindow, 53, ex, null, tr._(@"Error reading file '{0}': {1}", Path.GetFileName(LocalFile), ex.Unwrap().Message));
                return;
            }

            // Example: handled time 10:00 and file time 10:00 mean nothing new. If a stop flag is
            // set and the file is also not newer than the initial time, the checkout is stopped.
            if (info.LastWriteTime <= LastModificationTime)
            {
                if (StopAfterUpdate || StopIfFileNotChanged)
                {
                    if (info.LastWriteTime <= InitialModificationTime)
                    {
                        Stop(CheckoutManager.ParentWindow);
                    }
                }
                return;
            }

            FileStream stream = null;
            try
            {
                // The file is only opened while the application is active; otherwise stream stays
                // null and the retry path below is taken.
                if (Helper.ApplicationIsActivated())
                {
                    // FileShare.Read fails while another process still holds write access, which
                    // is how a file still in use is detected.
                    stream = new FileStream(LocalFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
            }
            catch { }

            // The change is announced now, but the handled write time is left alone. The timer
            // tick (AutoReset off, one tick each time it is armed) therefore re-enters FindFile
            // and tries again after 500 ms.
            if (stream == null)
            {
                CheckoutChanged.Raise(this);
                UpdateHasChanges();
                if (lockTimer == null)
                {
                    lockTimer = new Timer();
                    lockTimer.Interval = 500;
                    lockTimer.Elapsed += new ElapsedEventHandler(OnLockTimerElapsed);
                    lockTimer.AutoReset = false;
                    lockTimer.Enabled = true;
                    return;
                }
                lockTimer.Enabled = true;
                return;
            }

            // The write time is read again after opening, because the file may have changed
            // between the first check and the open.
            try
            {
                info = new FileInfo(LocalFile);
            }
            catch (Exception ex)
            {
                Message.Error(CheckoutManager.ParentWindow, 74, ex, null, tr._(@"Error reading file '{0}': {1}", Path.GetFileName(LocalFile), ex.Unwrap().Message));
                return;
            }

            if (info.LastWriteTime <= LastModificationTime)
            {
                stream.Close();
                if (StopAfterUpdate || StopIfFileNotChanged)
                {
                    if (info.LastWriteTime <= InitialModificationTime)
                    {
                        Stop(CheckoutManager.ParentWindow);
                    }
                }
                return;
            }
            // Advanced before the hand-off, so a FindFile triggered during CheckoutUpdated sees
            // this write as already handled.
            LastModificationTime = info.LastWriteTime;
            CheckoutChanged.Raise(this);
            UpdateHasChanges();
            // The stream is passed by reference; whatever is still non-null afterwards is closed
            // here.
            CheckoutManager.CheckoutUpdated(this, ref stream);
            if (stream != null)
            {
                stream.Close();
            }
        }

        /// <summary>
        /// Loads, edits and saves the whole ini file on each call, creating the section for this id
        /// when needed.
        /// </summary>
        private void WriteIniValue(string key, string value)
        {
            IniConfig config = new IniConfig(Parent.ConfigFileName);
            IniConfig.ConfigSection section;
            if (config.Sections.HasSection(Id))
            {
                section = config.Sections[Id];
            }
            else
            {
                section = new IniConfig.ConfigSection(Id);
                config.Sections.Add(Id, section);
            }
            section[key].Value = value;
            config.Save();
        }

        /// <summary>
        /// Grouped checkouts are stopped through their group. If releasing the lock fails, the
        /// error is shown and the checkout stays registered and undisposed. The Disposed check
        /// makes repeated calls do nothing.
        /// </summary>
        public void Stop(IParentWindow pwin, bool ignoreErrors = false)
        {
            if (Disposed)
                return;
            if (!String.IsNullOrEmpty(groupId) && Parent.CheckoutGroups.ContainsKey(groupId))
            {
                Parent.CheckoutGroups[groupId].Stop(pwin, ignoreErrors);
                return;
            }
            // Locking on Parent keeps the lock release and the removal from both collections
            // together.
            lock (Parent)
            {
                try
                {
                    Parent.Connection.ReleasePermanentLock(null, new string[] { Id }, ignoreErrors);
                }
                catch (Exception ex)
                {
                    Message.Error(pwin, 54, ex, null, tr._("Failed to stop checkout for '{0}': {1}", Item.Name, ex.Unwrap().Message));
                    return;
                }
                Parent.Checkouts.Remove(Id);
                Parent.CheckoutItems.Remove(Item);
            }
            IniConfig config = new IniConfig(Parent.ConfigFileName);
            if (config.Sections.HasSection(Id))
            {
                config.Sections.Remove(Id);
                config.Save();
            }
            if (!String.IsNullOrEmpty(LocalFile) && File.Exists(LocalFile))
            {
                // The file is left on disk but listed in TempFiles; restoring a checkout for it
                // takes it off that list again.
                CheckoutManager.TempFiles.Add(LocalFile);
            }
            CheckoutStopped.Raise(this);
            // Disposed after the event, so handlers can still read Item, which Dispose sets to
            // null.
            Dispose();
        }

        /// <summary>
        /// Raises CheckoutStopped only; it releases no lock, unregisters nothing and does not
        /// dispose.
        /// </summary>
        public void OnCheckoutStopped()
        {
            CheckoutStopped.Raise(this);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Handlers are detached before the watcher's disposal is queued to the thread pool, so no
        /// further events reach this object and the caller does not wait for the watcher to shut
        /// down.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (fileMonitoring != null)
                {
                    var watcher = fileMonitoring;
                    watcher.Created -= new FileSystemEventHandler(OnFileChanged);
                    watcher.Changed -= new FileSystemEventHandler(OnFileChanged);
                    watcher.Deleted -= new FileSystemEventHandler(OnFileChanged);
                    watcher.Renamed -= new RenamedEventHandler(OnFileRenamed);
                    System.Threading.ThreadPool.QueueUserWorkItem(_ => watcher.Dispose());
                    fileMonitoring = null;
                }
                if (lockTimer != null)
                {
                    lockTimer.Dispose();
                    lockTimer = null;
                }
                if (process != null)
                {
                    process.Exited -= new EventHandler(OnProcessExited);
                }

                // FindFile, Stop and the watcher handlers check this flag and return early once it
                // is set.
                disposedValue = true;
                item = null;
            }
        }

        /// <summary>
        /// Runs FindFile first so a final save is handled. It then stops only if
        /// StopIfFileNotChanged is set, the file is unchanged since the start, no retry is pending
        /// and the process ran at least 10 seconds. For example, a process that exits after 4
        /// seconds leaves the checkout open.
        /// </summary>
        private void OnProcessExited(object sender, EventArgs e)
        {
            if (CheckoutManager.Dispatcher.InvokeRequired)
            {
                CheckoutManager.Dispatcher.BeginInvoke(new EventHandler(OnProcessExited), new object[] { sender, e });
                return;
            }

            FindFile();

            if (!StopIfFileNotChanged || InitialModificationTime != LastModificationTime || WaitsForFileRelease)
                return;

            if ((process.ExitTime - process.StartTime).TotalSeconds < 10)
                return;

            Stop(CheckoutManager.ParentWindow);
        }

        /// <summary>
        /// Fires on a thread-pool thread; FindFile moves itself onto the dispatcher.
        /// </summary>
        private void OnLockTimerElapsed(object sender, ElapsedEventArgs e)
        {
            FindFile();
        }
    }
}
