/*
 * Edits the server's DMS versioning and archiving parameters: how many version fields are shown, a
 * default version increment split into four parts, and a list of archive timespans. The item
 * itself is the view's DataContext. Scalar values live in the ModelValuesItem store through
 * GetValue and SetValue, while timespans live in an observable collection. LoadConfigValues copies
 * everything from the connection's configuration and then takes a snapshot; it also runs on each
 * ServerConfigurationChanged event, marshalled to the edit control's dispatcher. HasChanged
 * compares against that snapshot, which is refreshed after loading and after a successful
 * ModifyDmsParameters call, and a named server lock gates IsEditable.
 */
using TorroNix.Config.Views;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

namespace TorroNix.Config
{
    class ServerDmsParameterSettingsItem : ModelValuesItem
    {
        #region instance fields

        private SystemConnection m_connection;
        private Control m_editControl;
        /// <summary>
        /// Snapshot of the last loaded or saved state used by HasChanged; the increment is kept in
        /// string form, and the timespans are deep copies so grid edits do not alter them.
        /// </summary>
        private int m_lastNumVersionFields;
        private string m_lastDefaultVersionIncrease;
        private ArchiveTimespan[] m_lastTimespans;

        private EntryLock m_Lock = null;
        #endregion

        public ObservableCollection<ArchiveTimespan> ArchiveTimespans { get; private set; } = new ObservableCollection<ArchiveTimespan>();

        #region ctor
        public ServerDmsParameterSettingsItem(ServerConfigItem parent)
          : base(parent, parent.Id + "-dmsparametersettings", tr._("Archive and Versioning"))
        {
            m_connection = parent.Connection;
            // Registered through WeakEventManager by event name and removed in Dispose(true).
            WeakEventManager<SystemConnection, EventArgs>.AddHandler(m_connection, "ServerConfigurationChanged", LoadConfigValues);

            this.IconName = "view_DetailView_32x32";
            this.LockId = "{82E5DE21-2322-48A0-AFBC-BC33959A390D}";
            LoadConfigValues();
            InitModelValues();
        }
        #endregion

        public IGridExtensionService GridExtensionService => this.GetService<IGridExtensionService>();

        #region IDispose

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                WeakEventManager<SystemConnection, EventArgs>.RemoveHandler(m_connection, "ServerConfigurationChanged", LoadConfigValues);
            }
            base.Dispose(disposing);
        }

        #endregion

        #region ConfigTreeItemBase implementation

        public override int SortIndex
        {
            get { return 30; }
        }

        public override FrameworkElement EditControl
        {
            get
            {
                if (m_editControl == null)
                {
                    m_editControl = new ServerDmsParameterSettings() { DataContext = this };
                }
                else
                {
                    // Each later access reloads from the connection's configuration, overwriting
                    // unsaved edits and resetting the snapshot.
                    LoadConfigValues();
                }

                return m_editControl;
            }
        }

        public int NumVersionFields
        {
            get => GetValue<int>("NumVersionFields");
            set
            {
                // RaisePropertiesChanged without names refreshes every binding, so the Show* flags
                // below follow a change in the field count.
                if (SetValue(value, "NumVersionFields"))
                    RaisePropertiesChanged();
            }

        }

        public uint IncMajor
        {
            get => GetValue<uint>("IncMajor");
            set => SetValue(value, "IncMajor");
        }

        public uint IncMinor
        {
            get => GetValue<uint>("IncMinor");
            set => SetValue(value, "IncMinor");
        }

        public uint IncPatch
        {
            get => GetValue<uint>("IncPatch");
            set => SetValue(value, "IncPatch");
        }

        public uint IncBuild
        {
            get => GetValue<uint>("IncBuild");
            set => SetValue(value, "IncBuild");
        }

        public ArchiveTimespan SelectedTimespan
        {
            get => GetValue<ArchiveTimespan>("SelectedTimespan");
            set => SetValue(value, "SelectedTimespan");
        }

        /// <summary>
        /// For example, NumVersionFields 2 shows only the minor increment besides major, and 4
        /// shows all four.
        /// </summary>
        public bool ShowIncMinor => NumVersionFields > 1;
        public bool ShowIncPatch => NumVersionFields > 2;
        public bool ShowIncBuild => NumVersionFields > 3;

        private CKVersion SelectedVersionIncrement
        {
            get => new CKVersion(IncMajor, IncMinor, IncPatch, IncBuild);
            set
            {
                // A null value sets all four parts from CKVersion.Zero.
                var v = value ?? CKVersion.Zero;
                IncMajor = v.Major;
                IncMinor = v.Minor;
                IncPatch = v.Patch;
                IncBuild = v.Build;
            }
        }

        #region commands 

        [Command]
        public void AddArchiveTimespan()
        {
            // New entries start at one year, become the selection and are opened for editing
            // through the grid service.
            var at = new ArchiveTimespan() { Years = 1 };
            ArchiveTimespans.Add(at);
            SelectedTimespan = at;
            GridExtensionService.EditSelectedRow();
        }

        public bool CanAddArchiveTimespan() => true;

        [Command]
        public void RemoveArchiveTimespan()
        {
            ArchiveTimespan selectAfter = null;
            var idx = ArchiveTimespans.IndexOf(SelectedTimespan);
            // Picks the row to select afterwards: removing the first row selects the next one when
            // there is one, and any other row selects its predecessor. For example, in A,B,C
            // removing A selects B and removing C selects B.
            if (idx == 0)
            {
                if (ArchiveTimespans.Count > 1)
                    selectAfter = ArchiveTimespans[1];
            }
            else
            {
                selectAfter = ArchiveTimespans[idx - 1];
            }
            ArchiveTimespans.Remove(SelectedTimespan);
            if (selectAfter != null)
                SelectedTimespan = selectAfter;
        }

        public bool CanRemoveArchiveTimespan() => SelectedTimespan != null;
        #endregion


        #endregion

        public override bool IsEditable => HasLock;

        public override bool HasChanged
        {
            get
            {
                if (m_lastNumVersionFields != NumVersionFields)
                    return true;
                if (m_lastDefaultVersionIncrease != SelectedVersionIncrement.ToString())
                    return true;
                // A different count means changed; with equal counts each current entry must match
                // some snapshot entry by name and all three parts, so a reordered list counts as
                // unchanged.
                if (m_lastTimespans.Length != ArchiveTimespans.Count())
                    return true;
                foreach (var ts in ArchiveTimespans)
                {
                    if (!(m_lastTimespans?.Any(a => string.Equals(a.Name, ts.Name) && a.Years == ts.Years && a.Months == ts.Months && a.Days == ts.Days) ?? false))
                        return true;
                }

                return false;
            }
        }

        public override void PerformSave(bool allowException)
        {
            // Any timespan with zero years, months and days rejects the whole save before the
            // server is called.
            if (ArchiveTimespans?.Any(a => a.Years == 0 && a.Months == 0 && a.Days == 0) ?? false)
            {
                ShowError(tr._("Archivierungszeiträume dürfen nicht 0 sein!"));
                return;
            }
            try
            {
                m_connection.ModifyDmsParameters(new DmsParameters()
                {
                    DisplayedVersionFields = NumVersionFields,
                    DefaultVersionIncrement = SelectedVersionIncrement,
                    Timespans = ArchiveTimespans.ToArray()
                });
                // The snapshot is refreshed only after the server accepted the parameters, so a
                // failed save leaves HasChanged true.
                SaveDisplayedValues();
            }
            catch (Exception ex)
            {
                if (allowException)
                    throw;
                ShowSaveError(ex.Message);
            }
        }

        public override void PerformAquireLock()
        {
            if (!HasLock)
            {
                try
                {
                    if (m_Lock != null)
                    {
                        PerformReleaseLock();
                    }
                    m_Lock = m_connection.AcquireNamedLock(LockId);
                    base.PerformAquireLock();
                }
                catch (Exception ex)
                {
                    PerformReleaseLock();
                    var dex = ex as DMSException;
                    if (dex != null && dex.Type == MelnoTec.DMS.Connection.Types.RequestResultType.NotAuthorized)
                    {
                        ShowError(tr._("You don't have permission to change the authorization database.\n\n({0})", dex.SubMessage));
                    }
                    else
                    {
                        ShowError(tr._("Client could not lock dms parameters :\n\n{0}", ex.Message));
                    }
                    return;
                }
            }
            else
            {
                // While disconnected nothing is asked or released, and the lock stays recorded as
                // held.
                if (!m_connection.Connected)
                    return;

                if (!Model.AskForSave(this))
                {
                    return;
                }
                if (HasChanged)
                {
                    PerformRollback();
                }
                PerformReleaseLock();
            }

            // IsEditable follows HasLock, so all bindings are refreshed after the lock state may
            // have changed.
            this.RaisePropertiesChanged();
        }
        public override bool PerformReleaseLock()
        {
            try
            {
                if (m_Lock != null)
                {
                    m_Lock.Release();
                    m_Lock = null;
                }
                return base.PerformReleaseLock();
            }
            catch (Exception ex)
            {
                ShowError(tr._("Client could not unlock dms parameters :\n\n{0}", ex.Message));
                return false;
            }
            finally
            {
                // Runs even when the release failed, so bindings always see the current lock
                // state.
                this.RaisePropertiesChanged();
            }
        }

        public override void PerformRollback()
        {
            base.PerformRollback();
            // Reloading from configuration restores both the values and the timespan list and
            // resets the snapshot.
            LoadConfigValues();
        }

        private void LoadConfigValues(object sender, EventArgs args)
        {
            // Events are queued on the edit control's dispatcher; before the control exists they
            // are dropped, and the getter reloads on later accesses instead.
            m_editControl?.Dispatcher.InvokeAsync(() => LoadConfigValues());
        }

        private void LoadConfigValues()
        {
            if (m_connection?.Configuration == null)
                return;

            NumVersionFields = m_connection.Configuration.DisplayedVersionFields;
            var newInc = new CKVersion(0, 1, 0, 0);
            try
            {
                newInc = new CKVersion(m_connection.Configuration.DefaultVersionIncrement);
            }
            catch (Exception ex)
            {
                Logging.WriteError("Error parsing version increment string '" + m_connection.Configuration.DefaultVersionIncrement, ex);
            }
            SelectedVersionIncrement = newInc;

            // The selection is cleared before the list is emptied, so it never refers to a removed
            // row.
            SelectedTimespan = null;
            ArchiveTimespans.Clear();
            if (m_connection.Configuration.ArchiveTimespans?.Any() ?? false)
            {
                foreach (var at in m_connection.Configuration.ArchiveTimespans)
                {
                    // Copies each entry so edits in the grid do not touch the configuration's own
                    // objects.
                    ArchiveTimespans.Add(new ArchiveTimespan() { Name = at.Name, Years = at.Years, Months = at.Months, Days = at.Days });
                }
            }
            // Snapshot is taken right after loading, so HasChanged reports false until the user
            // edits.
            SaveDisplayedValues();
            this.RaisePropertiesChanged();
        }
        private void SaveDisplayedValues()
        {
            m_lastNumVersionFields = NumVersionFields;
            m_lastDefaultVersionIncrease = SelectedVersionIncrement.ToString();
            m_lastTimespans = ArchiveTimespans.Select(at => new ArchiveTimespan() { Name = at.Name, Years = at.Years, Months = at.Months, Days = at.Days }).ToArray();
        }
    }
}
