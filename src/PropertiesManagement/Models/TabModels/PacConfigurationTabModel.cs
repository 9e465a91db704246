/*
 * Loads a PAC archive's description, archive timespans, default version increment and number of
 * displayed version fields into bindable properties, and writes them back when committed.
 * ReloadData reads from m_pac.PACFile and records a snapshot of the initial values, which
 * HasChanges compares against. CommitData writes to m_pac.Configuration, not to PACFile. CheckData
 * validates the timespan rows, reports the first problem in ArchiveTimeSpansErrorText and selects
 * the failing row. The add and remove commands edit ArchiveTimeSpans and keep
 * SelectedArchiveTimeSpans pointing at a sensible row.
 */
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.PAC;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace TorroNix.PropertiesManagement.Models.TabModels
{
    internal class PacConfigurationTabModel : PropertiesTabModelBase
    {
        private ObjectModels.PacPropertiesObjectModel m_pac;
        private IParentWindow m_ParentWindow;

        /// <summary>
        /// Set by RemoveTimeSpan and cleared by ReloadData; a removed row cannot report its own
        /// HasChanges, so this flag is the only trace of a removal.
        /// </summary>
        private bool m_TimeSpanRemoved = false;

        // Initial values for comparison
        private string m_InitialDescription;
        /// <summary>
        /// Snapshot taken in ReloadData; HasChanges compares the live properties against these
        /// values.
        /// </summary>
        private UInt32 m_InitialVersionIncMajor;
        private UInt32 m_InitialVersionIncMinor;
        private UInt32 m_InitialVersionIncPatch;
        private UInt32 m_InitialVersionIncBuild;
        private int m_InitialDisplayedVersionFields;

        public PacConfigurationTabModel(IParentWindow parentWindow, ObjectModels.PacPropertiesObjectModel pacPOM)
        {
            m_ParentWindow = parentWindow;
            m_pac = pacPOM;
            Name = tr._("Configuration");

            // Both collections must exist before ReloadData, which clears them and fills
            // ArchiveTimeSpans.
            SelectedArchiveTimeSpans = new ObservableCollection<ArchiveTimeSpan>();
            ArchiveTimeSpans = new ObservableCollection<ArchiveTimeSpan>();
            ReloadData();
        }

        /// <summary>
        /// True as soon as any one group differs from its snapshot: the description, any row's own
        /// HasChanges or a removal, or any version setting.
        /// </summary>
        internal override bool HasChanges
        {
            get
            {
                // Check if description has changed
                if (Description != m_InitialDescription)
                    return true;

                // Check if archive timespans have changed
                if (ArchiveTimeSpans.Any(a => a.HasChanges) || m_TimeSpanRemoved)
                    return true;

                // Check if version increment settings have changed
                if (m_InitialVersionIncMajor != VersionIncMajor ||
                    m_InitialVersionIncMinor != VersionIncMinor ||
                    m_InitialVersionIncPatch != VersionIncPatch ||
                    m_InitialVersionIncBuild != VersionIncBuild ||
                    m_InitialDisplayedVersionFields != DisplayedVersionFields)
                    return true;

                return false;
            }
        }

        internal override bool CommitData()
        {
            // A read-only archive is reported as committed without writing anything and without
            // calling the base CommitData.
            if (IsReadOnly)
                return true;

            // When CanSave is false nothing is written, but the base CommitData still runs.
            if (m_pac.CanSave)
            {
                m_pac.Configuration.Description = Description;

                // Set displayed version fields configuration
                m_pac.Configuration.DisplayedVersionFields = DisplayedVersionFields;

                // Create version object from current checkbox states
                var version = new CKVersion();
                // Only as many parts as are displayed get copied; the rest keep whatever the new
                // CKVersion holds. Example: DisplayedVersionFields 2 with increments 0, 1, 5, 7
                // copies Major 0 and Minor 1 and formats three parts.
                version.Major = VersionIncMajor;
                // Reads the value assigned just above, so it equals DisplayedVersionFields.
                if (m_pac.Configuration.DisplayedVersionFields > 1)
                    version.Minor = VersionIncMinor;
                if (m_pac.Configuration.DisplayedVersionFields > 2)
                    version.Patch = VersionIncPatch;
                if (m_pac.Configuration.DisplayedVersionFields > 3)
                    version.Build = VersionIncBuild;

                // Store as 3-part version format, or 4-part where the archive shows the Build
                // field, so its increment reaches the stored string
                m_pac.Configuration.DefaultVersionIncrement = version.ToString(m_pac.Configuration.DisplayedVersionFields > 3 ? 4 : 3);

                // Rows are stored in their current list order; removed rows are simply absent from
                // the array.
                m_pac.Configuration.ArchiveTimespans = ArchiveTimeSpans.Select(a => a.TimeSpan).ToArray();
            }

            return base.CommitData();
        }

        internal override bool CheckData()
        {
            // Names are compared lower-cased with the invariant culture, so "Daily" and "daily"
            // give one distinct value for two rows and fail. Two empty or null names also collide.
            // This check selects no row.
            if (ArchiveTimeSpans.Select(a => a.Name?.ToLowerInvariant()).Distinct().Count() != ArchiveTimeSpans.Count())
            {
                ArchiveTimeSpansErrorText = tr._("Each archive timespans name can only be used once per PAC configuration");
                return false;
            }
            // Rows are checked in list order and the first failing rule returns; the finally block
            // still runs on that return and selects the row.
            foreach (var timespan in ArchiveTimeSpans)
            {
                bool valid = false;
                try
                {
                    if (string.IsNullOrEmpty(timespan.Name))
                    {
                        ArchiveTimeSpansErrorText = tr._("Archive timespans have to have a unique name in the PAC configuration");
                        return false;
                    }
                    if (timespan.Years < 0)
                    {
                        ArchiveTimeSpansErrorText = tr._("Years can't be negative in archive timespans in the PAC configuration");
                        return false;
                    }
                    // Months may be 0 to 12 and days 0 to 365, both inclusive; years only have a
                    // lower bound.
                    if (timespan.Months < 0 || timespan.Months > 12)
                    {
                        ArchiveTimeSpansErrorText = tr._("Months have to be between 0 and 12 in archive timespans in the PAC configuration");
                        return false;
                    }
                    if (timespan.Days < 0 || timespan.Days > 365)
                    {
                        ArchiveTimeSpansErrorText = tr._("Days have to be between 0 and 365 in archive timespans in the PAC configuration");
                        return false;
                    }
                    // A row of 0 years, 0 months and 0 days passes every range check above, so it
                    // is rejected here.
                    if (timespan.Years == 0 && timespan.Months == 0 && timespan.Days == 0)
                    {
                        ArchiveTimeSpansErrorText = tr._("At least one value has to set to more than zero in archive timespans in the PAC configuration");
                        return false;
                    }
                    valid = true;
                }
                finally
                {
                    // Only the row that failed becomes the selection; passing rows leave the
                    // user's selection as it is.
                    if (!valid)
                    {
                        SelectedArchiveTimeSpans.Clear();
                        SelectedArchiveTimeSpans.Add(timespan);
                    }
                }
            }
            // Reached only when every row passed, so a previous error message is cleared.
            ArchiveTimeSpansErrorText = string.Empty;
            return true;
        }

        internal override void ReloadData()
        {
            // The selection is cleared before the rows so it never holds a row that is no longer
            // listed.
            SelectedArchiveTimeSpans.Clear();
            ArchiveTimeSpans.Clear();
            m_TimeSpanRemoved = false;

            // Only an existing archive can be read-only; a new one is always editable.
            IsReadOnly = !m_pac.IsNew && m_pac.PACFile != null && m_pac.PACFile.ReadOnly;
            Description = m_pac.PACFile.Description;
            m_InitialDescription = Description; // Store initial value
            if (m_pac.PACFile.ArchiveTimespans != null)
            {
                foreach (var timespan in m_pac.PACFile.ArchiveTimespans)
                {
                    // Existing rows receive the list and the index the row will take, while
                    // AddTimespan passes -1 instead.
                    ArchiveTimeSpans.Add(new ArchiveTimeSpan(ArchiveTimeSpans, timespan.Clone(), ArchiveTimeSpans.Count));
                }
            }

            // Convert version string to checkbox values
            CKVersion version;
            var versionString = m_pac.PACFile.DefaultVersionIncrement;
            // The stored increment string is parsed once and split into the four checkbox values
            // below.
            version = new CKVersion(versionString);

            VersionIncMajor = version.Major;
            m_InitialVersionIncMajor = VersionIncMajor; // Store initial value
            VersionIncMinor = version.Minor;
            m_InitialVersionIncMinor = VersionIncMinor; // Store initial value
            VersionIncPatch = version.Patch;
            m_InitialVersionIncPatch = VersionIncPatch; // Store initial value
            VersionIncBuild = version.Build;
            m_InitialVersionIncBuild = VersionIncBuild; // Store initial value

            // Load DisplayedVersionFields
            DisplayedVersionFields = m_pac.PACFile.DisplayedVersionFields;
            // Assigning DisplayedVersionFields above also updates ShowMinor, ShowPatch and
            // ShowBuild.
            m_InitialDisplayedVersionFields = DisplayedVersionFields; // Store initial value

            // Only allow changing DisplayedVersionFields if it's createNew
            DisplayedVersionFieldsReadOnly = IsReadOnly || !m_pac.IsNew;

            // Runs validation at once so the error text and the selection of a failing row are
            // shown right after loading.
            CheckData();
        }

        public bool IsNew
        {
            get { return m_pac.IsNew; }
        }

        public string Description
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public ObservableCollection<ArchiveTimeSpan> ArchiveTimeSpans
        {
            get { return GetValue<ObservableCollection<ArchiveTimeSpan>>(); }
            set { SetValue(value); }
        }

        public ObservableCollection<ArchiveTimeSpan> SelectedArchiveTimeSpans
        {
            get { return GetValue<ObservableCollection<ArchiveTimeSpan>>(); }
            set { SetValue(value); }
        }

        public string ArchiveTimeSpansErrorText
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public UInt32 VersionIncMajor
        {
            get { return GetValue<UInt32>(); }
            set { SetValue(value); }
        }

        public UInt32 VersionIncMinor
        {
            get { return GetValue<UInt32>(); }
            set { SetValue(value); }
        }

        public UInt32 VersionIncPatch
        {
            get { return GetValue<UInt32>(); }
            set { SetValue(value); }
        }

        public UInt32 VersionIncBuild
        {
            get { return GetValue<UInt32>(); }
            set { SetValue(value); }
        }

        // Numeric version option properties
        public int DisplayedVersionFields
        {
            get { return GetValue<int>(); }
            set
            {
                // The Show flags are updated only when SetValue reports a change. Example: value 3
                // gives ShowMinor true, ShowPatch true and ShowBuild false.
                if (SetValue(value))
                {
                    ShowMinor = value > 1;
                    ShowPatch = value > 2;
                    ShowBuild = value > 3;
                }
            }
        }

        public bool DisplayedVersionFieldsReadOnly
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool ShowMinor
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool ShowPatch
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public bool ShowBuild
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        [DevExpress.Mvvm.DataAnnotations.Command]
        public void AddTimespan()
        {
            // A new row starts as one year under a default name, which passes CheckData as long as
            // the name is unique.
            var pacTimespan = new MelnoTec.DMS.PAC.PacArchiveTimespan();
            pacTimespan.Name = tr._("Archive period");
            pacTimespan.Years = 1;
            pacTimespan.Months = 0;
            pacTimespan.Days = 0;
            // Handle with unique name
            int n = 0;
            lock (ArchiveTimeSpans)
            {
                var currentArchiveTimeSpansList = ArchiveTimeSpans.Select(a => a.TimeSpan).ToArray();
                // The name is compared case-insensitively with the current culture, while
                // CheckData lower-cases with the invariant culture. Example: with "Archive period"
                // and "Archive period 1" present, n ends at 2.
                while (currentArchiveTimeSpansList.Any(a => pacTimespan.Name.Equals(a.Name, StringComparison.CurrentCultureIgnoreCase)))
                {
                    n++;
                    pacTimespan.Name = tr._("Archive period {0}", n);
                }

                // The new row becomes the only selected row, so it can be edited or removed at
                // once.
                var archiveTimeSpan = new ArchiveTimeSpan(ArchiveTimeSpans, pacTimespan, -1);
                ArchiveTimeSpans.Add(archiveTimeSpan);
                SelectedArchiveTimeSpans.Clear();
                SelectedArchiveTimeSpans.Add(archiveTimeSpan);
            }
        }

        public bool CanAddTimespan()
        {
            return !IsReadOnly;
        }

        [DevExpress.Mvvm.DataAnnotations.Command]
        public void RemoveTimeSpan()
        {
            // After the loop this holds the index of the last removed item, taken before it was
            // removed.
            int removedAt = 0;
            // The selection is copied first because it is cleared before the rows are removed.
            var archiveTimeSpans = SelectedArchiveTimeSpans.ToArray();
            SelectedArchiveTimeSpans.Clear();
            foreach (var item in archiveTimeSpans)
            {
                removedAt = ArchiveTimeSpans.IndexOf(item);
                ArchiveTimeSpans.Remove(item);
                m_TimeSpanRemoved = true;
            }
            try
            {
                // Select a line again
                if (ArchiveTimeSpans.Count > 0)
                {
                    // Example: rows A B C D with B then D selected. B is at 1, leaving A C D; D is
                    // at 2, leaving A C. 2 is clamped to 1, so C is selected.
                    if (removedAt >= ArchiveTimeSpans.Count) removedAt = ArchiveTimeSpans.Count - 1;
                    // IndexOf returns -1 for an item no longer in the list; this clamps it to the
                    // first row.
                    if (removedAt < 0) removedAt = 0;
                    SelectedArchiveTimeSpans.Add(ArchiveTimeSpans[removedAt]);
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        public bool CanRemoveTimeSpan()
        {
            // Needs an editable archive and at least one selected row.
            return !IsReadOnly && SelectedArchiveTimeSpans.Count > 0;
        }
    }
}
