/*
 * Keeps per-window UI state (search view and column layouts) as JSON strings in an ini file, one
 * file per id, with one shared helper per id. Reads and edits work on an in-memory map of section
 * name to JSON, which is refilled from the file whenever it has been written since this helper
 * last read or saved it. Edits do not write immediately; they restart a 500 ms one-shot timer, and
 * its handler copies the map into the ini sections and saves. A reader-writer lock separates map
 * use (upgradeable read), reloads (write) and saving (read). The InSave flag stops reloads and
 * overlapping saves while a save is running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TorroNix.FileView.Models;
using MelnoTec.Common;
using MelnoTec.DMS;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;

namespace TorroNix
{
    /// <summary>
    /// Construct only through GetState, which ensures each id maps to one instance and therefore
    /// one writer per file.
    /// </summary>
    class UIStateHelper
    {
        /// <summary>
        /// Cache of helpers per id, guarded by sync.
        /// </summary>
        static Dictionary<string, UIStateHelper> dicStates = new Dictionary<string, UIStateHelper>();
        static object sync = new object();

        private IniConfig _iniConfig;
        /// <summary>
        /// Section name to JSON state. A null value marks a section for removal on the next save.
        /// </summary>
        private ConcurrentDictionary<string, string> _sectionHandling;
        /// <summary>
        /// Write time of the file as last read or saved. A newer time on disk triggers a reload.
        /// </summary>
        private DateTime _lastWriteAccess;
        /// <summary>
        /// One-shot debounce timer: each change restarts it, so a burst of edits produces one save
        /// 500 ms after the last edit.
        /// </summary>
        private Timer _delaySaveTimer;
        private ReaderWriterLockSlim _rwLock;
        /// <summary>
        /// 1 while a save is running, 0 otherwise; accessed through Interlocked via InSave.
        /// </summary>
        private int _inSave;

        /// <summary>
        /// Reads sections without calling Load, with repair allowed, then stamps the current time
        /// so an older file is not reloaded straight away.
        /// </summary>
        private UIStateHelper(string id)
        {
            this._rwLock = new ReaderWriterLockSlim();
            this._delaySaveTimer = new Timer(500);
            this._delaySaveTimer.AutoReset = false;
            this._delaySaveTimer.Elapsed += this.DelaySaveTimer_Elapsed;
            this._iniConfig = new IniConfig(Globals.ConfigFilePath + Path.DirectorySeparatorChar + "WindowState-" + id + ".ini");
            this._sectionHandling = new ConcurrentDictionary<string, string>();
            this.RefreshStateFromFile(false, true);
            this._lastWriteAccess = DateTime.Now;
        }

        /// <summary>
        /// Creation happens under the lock, so concurrent calls for the same id get the same
        /// instance.
        /// </summary>
        public static UIStateHelper GetState(string id)
        {
            lock (UIStateHelper.sync)
            {
                if (dicStates.TryGetValue(id, out UIStateHelper result))
                    return result;
                else
                    return dicStates[id] = new UIStateHelper(id);
            }
        }

        private readonly string _sectionPrefixLayouts = "FileViewLayouts-";
        private readonly string _keyName_Legacy = "UIState-Views";
        private readonly string _keyName = "UIState-Views-bin";

        /// <summary>
        /// The file is loaded before the write lock is taken. Callers that hold the upgradeable
        /// read lock can still enter the write lock here.
        /// </summary>
        private void RefreshStateFromFile(bool reload, bool repairAllowed)
        {
            if (reload)
            {
                Logging.WriteDebug("Reloading from file...");
                this._iniConfig.Load();
            }

            this._rwLock.EnterWriteLock();
            try
            {
                this._internalRefreshStateFromFile(repairAllowed);
            }
            finally
            {
                this._rwLock.ExitWriteLock();
            }

        }

        /// <summary>
        /// The bin key wins over the legacy key in a section. With repair allowed, a layout section
        /// that carries the bin key stops the scan and starts the restore, which rebuilds the map.
        /// </summary>
        private void _internalRefreshStateFromFile(bool repairAllowed)
        {
            this._sectionHandling.Clear();
            bool dataCorruption = false;
            foreach (var section in this._iniConfig.Sections)
            {
                if (section.HasValue(this._keyName))
                {
                    if(repairAllowed &&section.Name.StartsWith(this._sectionPrefixLayouts))
                    {
                        dataCorruption = true;
                        break;
                    }
                    else
                        this._sectionHandling[section.Name] = section[this._keyName].Value;
                }
                else if (section.HasValue(this._keyName_Legacy))
                {
                    this._sectionHandling[section.Name] = section[this._keyName_Legacy].Value;
                }
            }

            if(dataCorruption)
            {
                this._internalCorruptedDataRestore();
            }
        }

        /// <summary>
        /// The file is moved to a backup and rewritten without the layout lines; any exception is
        /// logged and the map stays as far as it was read.
        /// </summary>
        private void _internalCorruptedDataRestore()
        {
            try
            {
                Logging.WriteInfo("Restoring from corrupted state file");
                string fileName = this._iniConfig.Filename;

                string backupFile = fileName + ".backup";

                // The backup name grows until it is unused: "x.ini.backup", then
                // "x.ini.backup.backup", and so on.
                while(File.Exists(backupFile))
                    backupFile += ".backup";

                File.Move(fileName, backupFile);

                Logging.WriteInfo("Corrupted file backup moved to " + backupFile);

                Regex regex_NeverMind = new Regex(@"^\]");
                Regex regex_FileViewLayout = new Regex(@"^" + this._sectionPrefixLayouts);

                bool selectForRemove = false;
                // walk through the lines and drop the file view layout sections
                using (StreamReader reader = new StreamReader(backupFile, Encoding.Default))
                {
                    using (StreamWriter writer = new StreamWriter(fileName, false, Encoding.Default))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Dropping starts at a line beginning with the layout prefix and ends
                            // at the next line beginning with "]". That closing line is written
                            // again, because the flag is cleared before the write check.
                            if (selectForRemove)
                            {
                                if (regex_NeverMind.IsMatch(line))
                                {
                                    selectForRemove = false;
                                }
                            }
                            else
                            {
                                if (regex_FileViewLayout.IsMatch(line))
                                {
                                    selectForRemove = true;
                                }
                            }
                            if (!selectForRemove)
                            {
                                writer.WriteLine(line);
                            }
                        }
                    }
                }
                this._iniConfig.Load();

                // Repair is disabled on this pass, so a restored file cannot trigger another
                // restore.
                this._internalRefreshStateFromFile(false);
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        private void _internalReloadStateFileIfNecessary()
        {
            // While a save is running, the file's new timestamp is the helper's own write and is
            // ignored.
            if (this.InSave == false)
            {
                DateTime dtLastWrite = File.GetLastWriteTime(this._iniConfig.Filename);
                if (dtLastWrite > this._lastWriteAccess)
                {
                    this.RefreshStateFromFile(true, true);
                    this._lastWriteAccess = dtLastWrite;
                }
            }
        }

        /// <summary>
        /// A missing source leaves the target as it is, but a save is scheduled in every case.
        /// </summary>
        public void CopyUIState(string from, string to)
        {
            this._rwLock.EnterUpgradeableReadLock();
            try
            {
                this._internalReloadStateFileIfNecessary();

                if (this._sectionHandling.TryGetValue(from, out string state))
                {
                    this._sectionHandling[to] = state;
                }

                this._internalSaveState();
            }
            finally
            {
                this._rwLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Returns null when the entry is missing, empty or cannot be deserialized; the last case
        /// is logged.
        /// </summary>
        public SearchViewState GetSearchState()
        {
            this._rwLock.EnterUpgradeableReadLock();
            try
            {
                this._internalReloadStateFileIfNecessary();

                if (this._sectionHandling.TryGetValue(ClientStrings.UISTATE_Search, out string state))
                {
                    if (!string.IsNullOrEmpty(state))
                    {
                        try
                        {
                            return JsonConvert.DeserializeObject<SearchViewState>(state);
                        }
                        catch (Exception ex)
                        {
                            Logging.WriteException(ex);
                            return null;
                        }
                    }
                }
                return null;
            }
            finally
            {
                this._rwLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Returns null when the section is unknown or its JSON cannot be deserialized.
        /// </summary>
        public ColumnStates GetColumnStates(string sectionName)
        {
            this._rwLock.EnterUpgradeableReadLock();
            try
            {
                this._internalReloadStateFileIfNecessary();

                if (this._sectionHandling.TryGetValue(sectionName, out string state))
                {
                    try
                    {
                        return JsonConvert.DeserializeObject<ColumnStates>(state);
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteException(ex);
                        return null;
                    }
                }

                return null;
            }
            finally
            {
                this._rwLock.ExitUpgradeableReadLock();
            }
        }

        public void RemoveColumnState(string sectionName)
        {
            this._rwLock.EnterUpgradeableReadLock();
            try
            {
                this._internalReloadStateFileIfNecessary();

                if (this._sectionHandling.ContainsKey(sectionName))
                {
                    // Marked null rather than removed so the next save deletes the section from
                    // the file; a save is scheduled here.
                    this._sectionHandling[sectionName] = null;

                    this._internalSaveState();
                }
            }
            finally
            {
                this._rwLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// If serialization fails, the error is logged and nothing is stored or saved.
        /// </summary>
        public void SaveSearchState(SearchViewState svs)
        {
            this._rwLock.EnterUpgradeableReadLock();
            try
            {
                this._internalReloadStateFileIfNecessary();

                string strValue = null;

                try
                {
                    strValue = JsonConvert.SerializeObject(svs);
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                    return;
                }

                this._sectionHandling[ClientStrings.UISTATE_Search] = strValue;

                this._internalSaveState();
            }
            finally
            {
                this._rwLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// A null state is ignored. An unknown section is created only when allowCreateSection is
        /// true; otherwise the JSON goes to the application's default-columns setting instead of
        /// the ini file.
        /// </summary>
        public void SaveColumnState(string sectionName, ColumnStates state, bool allowCreateSection)
        {
            this._rwLock.EnterUpgradeableReadLock();
            try
            {
                this._internalReloadStateFileIfNecessary();

                if (state != null)
                {
                    string strValue = null;

                    try
                    {
                        strValue = JsonConvert.SerializeObject(state);
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteException(ex);
                        return;
                    }

                    if (this._sectionHandling.ContainsKey(sectionName) || allowCreateSection)
                    {
                        this._sectionHandling[sectionName] = strValue;

                        this._internalSaveState();
                    }
                    else
                    {
                        Properties.Settings.Default.DefaultColumns = strValue;
                        Properties.Settings.Default.Save();
                    }
                }
            }
            finally
            {
                this._rwLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Stop then Start resets the 500 ms countdown, even if the timer was already running.
        /// </summary>
        private void _internalSaveState()
        {
            this._delaySaveTimer.Stop();
            this._delaySaveTimer.Start();
        }

        public bool InSave
        {
            // CompareExchange with 1 and 1 writes only 1 over 1, so it acts as an atomic read of
            // the flag.
            get { return Interlocked.CompareExchange(ref this._inSave, 1, 1) == 1; }
            set
            {
                if (value == true)
                    Interlocked.CompareExchange(ref this._inSave, 1, 0);
                else
                    Interlocked.CompareExchange(ref this._inSave, 0, 1);
            }
        }

        /// <summary>
        /// Runs on a timer thread. If a save is already running, it reschedules itself instead of
        /// waiting.
        /// </summary>
        private void DelaySaveTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (this.InSave)
            {
                this._internalSaveState();
                return;
            }

            this.InSave = true;

            this._rwLock.EnterReadLock();
            try
            {
                // Deleted entries remain in the map as null and are removed from the ini again on
                // every later save, but only if the section exists.
                foreach (KeyValuePair<string, string> kvp in this._sectionHandling)
                {
                    if (kvp.Value == null)
                    {
                        //deleted state
                        if (this._iniConfig.Sections.HasSection(kvp.Key))
                        {
                            this._iniConfig.Sections.Remove(kvp.Key);
                        }
                    }
                    else
                    {
                        IniConfig.ConfigSection section;
                        if (this._iniConfig.Sections.HasSection(kvp.Key))
                        {
                            section = this._iniConfig.Sections[kvp.Key];
                        }
                        else
                        {
                            section = new IniConfig.ConfigSection(kvp.Key);
                            this._iniConfig.Sections.Add(kvp.Key, section);
                        }

                        // The search state is written under the legacy key, and all other sections
                        // under the bin key.
                        string keyToUse = kvp.Key == ClientStrings.UISTATE_Search ? this._keyName_Legacy : this._keyName;

                        section[keyToUse].Value = kvp.Value;
                    }
                }

                this._iniConfig.Save();
                // Recording the new timestamp keeps the next read from reloading the file this
                // save just wrote.
                this._lastWriteAccess = File.GetLastWriteTime(this._iniConfig.Filename);
            }
            finally
            {
                this.InSave = false;
                this._rwLock.ExitReadLock();
            }
        }
    }
}
