/*
 * Builds the properties tab for one or more file-system objects. The constructor stores the array
 * and calls ReloadData, which runs UpdateData to fill the displayed fields from each object's
 * FileInfo and then raises a change for FileName. With exactly one object, its name is editable
 * and its icon, id and save right are taken over; with several, the name becomes a count label and
 * the tab is read-only. UpdateData also decides whether group links can be edited and creates a
 * FileGroupEditModel for that case. CheckData validates the name, and CommitData writes the name
 * and group data back to the objects before deferring to the base class.
 */
using System;
using System.Linq;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Common;
using TorroNix.PropertiesManagement.Models.ObjectModels;

namespace TorroNix.PropertiesManagement.Models.TabModels
{
    internal class MultiFilesPropertiesTabModel : MultiPropertiesTabModel, IFileGroupEditParentModel
    {
        /// <summary>
        /// Objects shown in the tab; never null after construction, since a null argument becomes
        /// an empty array.
        /// </summary>
        IFileSystemPropertyObjectModel[] m_Files;
        /// <summary>
        /// Name captured at the end of UpdateData; HasChanges compares the current FileName against
        /// it.
        /// </summary>
        string m_InitialFileName;

        internal MultiFilesPropertiesTabModel(IParentWindow parentWindow, IFileSystemPropertyObjectModel[] fileObjs)
            : base(parentWindow)
        {
            m_Files = fileObjs ?? Array.Empty<IFileSystemPropertyObjectModel>();
            ReloadData();
        }

        /// <summary>
        /// Only a single object has an editable name, so with several objects validation passes
        /// without checking the generated label, such as "3x Files".
        /// </summary>
        internal override bool CheckData()
        {
            return !HasOneElement || MelnoTec.Common.UtilityFunctions.ValidFileSystemName(FileName);
        }

        /// <summary>
        /// The name goes back only for a single object. Group data is copied to every object only
        /// when link editing is on, the group model exists and is writable, and either there is one
        /// object or the group model has ChangeEnabled set; base.CommitData runs in every case.
        /// </summary>
        internal override bool CommitData()
        {
            if (HasOneElement)
            {
                m_Files[0].FileName = FileName;
            }
            if (EditFileLinks && FileGroupEditModel != null && !FileGroupEditModel.ReadOnly)
            {
                if (m_Files.Length == 1 || FileGroupEditModel.ChangeEnabled)
                {
                    foreach (var file in m_Files)
                    {
                        file.FileInfo.GroupData = FileGroupEditModel.Data;
                    }
                }
            }
            return base.CommitData();
        }

        /// <summary>
        /// Raises a FileName change after UpdateData, whether or not the setter already raised one.
        /// </summary>
        internal override void ReloadData()
        {
            UpdateData();
            RaisePropertiesChanged(nameof(FileName));
        }

        /// <summary>
        /// A null group model counts as unchanged, because the null-conditional yields null, which
        /// is not equal to true.
        /// </summary>
        internal override bool HasChanges
        {
            get { return m_InitialFileName != FileName || FileGroupEditModel?.HasChanges == true; }
        }

        public string FileName
        {
            get { return GetValue<string>(); }
            // The extra notification is raised only when SetValue returns true.
            set { if (SetValue(value)) { RaisePropertiesChanged(nameof(FileName)); } }
        }

        public string State
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string Size
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public bool HasExpirationDate
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public string ExpirationDate
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ExpirationDuration
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public bool HasArchivationDate
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public string Archived
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ArchivedBy
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ArchivedOnBehalfOf
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

		public bool HasAdditionalInformations
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        public string AdditionalInformations
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Set by UpdateData; true only with the EditGroups permission and at least one unarchived
        /// object. CommitData checks it before writing group data.
        /// </summary>
        public bool EditFileLinks
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }

        /// <summary>
        /// Replaced by a new instance on each UpdateData call in the editable case, otherwise set
        /// to null.
        /// </summary>
        public FileGroupEditModel FileGroupEditModel
        {
            get { return GetValue<FileGroupEditModel>(); }
            set { SetValue(value); }
        }

		/// <summary>
		/// Kept across reloads: UpdateData assigns it only while it is still null, from the first
		/// object's parent folder.
		/// </summary>
		public GotoPath LastRootPath { get; set; }

        /// <summary>
        /// Fills every displayed property from m_Files. HasOneElement must be set before the name
        /// branch, and m_InitialFileName is taken right after FileName, so later edits show up in
        /// HasChanges.
        /// </summary>
        private void UpdateData()
        {
            Name = CreateTabName();
            HasOneElement = m_Files.Count() == 1;
            if (HasOneElement)
            {
                var f = m_Files.First();
                ItemImage = f.FileIcon;
                FileName = f.FileName;
                GUID = f.Id;
                IsReadOnly = !f.CanSaveChanges;
            }
            else
            {
                // Three plain files, for example, give "3x " followed by the plural label from
                // CreateTabName.
                FileName = String.Format("{0}x {1}", m_Files.Length, CreateTabName());
                IsReadOnly = true;
            }
            m_InitialFileName = FileName;

            // Shows who holds the checkout when a lock exists without the ConfigMode flag,
            // otherwise the state and version; the "(multiple)" text is passed to AllOrDefault as
            // its alternative value.
            State = m_Files.AllOrDefault(tr._("(multiple)"),
                    a => a.FileInfo.Lock != null && (a.FileInfo.Lock.Flags & GroupFlags.ConfigMode) == 0 ? 
                    tr._("Checked out by {0}", a.FileInfo.Lock.LockedBy) :
                    String.Format("{0}: {1}", Helper.GetFileStateString(a.FileInfo), Helper.GetVersionString(a.FileInfo, a.Connection))
                );

            ItemType = m_Files.AllOrDefault(tr._("(multiple)"), a => a.FileType);

            Path = m_Files.AllOrDefault(tr._("?"), a => a.FileInfo.Path);
            // A null path becomes empty text.
            if (String.IsNullOrEmpty(Path))
            {
                Path = "";
            }

            var us = m_Files.Sum(a => a.FileInfo.Size);
            // The byte count uses the N0 format, so 1536 bytes appear as "(1,536 bytes)" with the
            // current culture's digit grouping, after the FormatSize text.
            Size = String.Format("{0} ({1:N0} bytes)", UtilityFunctions.FormatSize((ulong)us), us);

            // The on-behalf-of texts are reset first because only some branches assign them and
            // the same model can be reloaded.
            ImportedOnBehalfOf = string.Empty;
            // The import date is shown only when every object has one.
            if (m_Files.All(a => a.FileInfo.Imported != null))
            {
                HasImportDate = true;
                Imported = CommonDate(m_Files, a => a.FileInfo.Imported.Value);
                if (Helper.AllEqual(m_Files, a => a.FileInfo.ImportedBy))
                {
                    ImportedBy = m_Files.First().FileInfo.ImportedBy;
                    if (m_Files.Any(a => !string.IsNullOrWhiteSpace(a.FileInfo.ImportedOnBehalfOf)))
                        ImportedOnBehalfOf = tr._("Imported {0} by", ( m_Files.AllOrDefault(tr._("? "), a => a.FileInfo.ImportedOnBehalfOf) ?? string.Empty));
                }
                else
                {
                    ImportedBy = tr._("(multiple)");
                }
            }
            else
            {
                HasImportDate = false;
            }
            Created = CommonDate(m_Files, a => a.FileInfo.Created);
            CreatedOnBehalfOf = string.Empty;
            // A null FileInfo or a null creator on any object falls back to "(multiple)", even
            // when there is only one object.
            if (m_Files.All(a => a.FileInfo != null && a.FileInfo.CreatedBy != null))
            {
                if (Helper.AllEqual(m_Files, a => a.FileInfo.CreatedBy))
                {
                    CreatedBy = m_Files.First().FileInfo.CreatedBy;
                    if (String.IsNullOrEmpty(CreatedBy))
                    {
                        CreatedBy = tr._("(unknown)");
                    }
                    if (m_Files.Any(a => !string.IsNullOrWhiteSpace(a.FileInfo.CreatedOnBehalfOf)))
                        CreatedOnBehalfOf = tr._("Created {0} by", ( m_Files.AllOrDefault(tr._("? "), a => a.FileInfo.CreatedOnBehalfOf ?? string.Empty) ));
                }
                else
                {
                    CreatedBy = tr._("(multiple)");
                }
            }
            else
            {
                CreatedBy = tr._("(multiple)");
            }

            ModifiedOnBehalfOf = string.Empty;
            // Unlike the import date, a modification date is shown if any object has one. Objects
            // without one supply their creation date and creator instead, so the date and person
            // comparisons still cover every object.
            if (m_Files.Any(a => a.FileInfo.Modified != null))
            {
                HasModificationDate = true;
                Modified = CommonDate(m_Files, a => a.FileInfo.Modified == null ? a.FileInfo.Created : a.FileInfo.Modified.Value);
                if (Helper.AllEqual(m_Files, a => a.FileInfo.Modified == null ? a.FileInfo.CreatedBy : a.FileInfo.ModifiedBy))
                {
                    // First with a predicate finds a match here, because the Any check above
                    // guarantees at least one modified object.
                    ModifiedBy = m_Files.First(a => a.FileInfo.Modified != null).FileInfo.ModifiedBy;
                    if (String.IsNullOrEmpty(ModifiedBy))
                    {
                        ModifiedBy = tr._("(unknown)");
                    }
                    if (m_Files.Any(a => !string.IsNullOrWhiteSpace(a.FileInfo.Modified != null? 
                        a.FileInfo.ModifiedOnBehalfOf : 
                        a.FileInfo.CreatedOnBehalfOf)))

                        ModifiedOnBehalfOf = tr._("Modified {0} by",
                            ( m_Files.AllOrDefault(tr._("? "), a => (a.FileInfo.Modified != null?
                                a.FileInfo.ModifiedOnBehalfOf : 
                                a.FileInfo.CreatedOnBehalfOf)??string.Empty)));
                }
                else
                {
                    ModifiedBy = tr._("(multiple)");
                }
            }
            else
            {
                HasModificationDate = false;
            }

            // Both dates are required on every object because the retention period is measured
            // from archiving to expiry.
            if (m_Files.All(a => a.FileInfo.ExpirationDate != null && a.FileInfo.Archived != null))
            {
                HasExpirationDate = true;
                ExpirationDate = m_Files.AllOrDefault(tr._("?"), a => a.FileInfo.ExpirationDate.Value.ToLongDateString());

                // Minimum and maximum retention across the objects; calcTime prints one value when
                // both round to the same number in the chosen unit, otherwise a range.
                var destroyMinDaysNumber = m_Files.Min(a => (a.FileInfo.ExpirationDate.Value - a.FileInfo.Archived.Value).TotalDays);
                var destroyMaxDaysNumber = m_Files.Max(a => (a.FileInfo.ExpirationDate.Value - a.FileInfo.Archived.Value).TotalDays);
                var destroyMinTime = calcTime(destroyMinDaysNumber, destroyMaxDaysNumber);

                // Remaining time is measured against the local clock. If even the latest expiry
                // has passed, the text is "expired"; if only the earliest has passed, the text is
                // "expires soon" with the latest remaining time passed along; otherwise the whole
                // remaining range is shown.
                var remainingMinDaysNumber = m_Files.Min(a => (a.FileInfo.ExpirationDate.Value - DateTime.Now).TotalDays);
                var remainingMaxDaysNumber = m_Files.Max(a => (a.FileInfo.ExpirationDate.Value - DateTime.Now).TotalDays);
                string remaining = null;
                if (remainingMinDaysNumber <= 0)
                {
                    if (remainingMaxDaysNumber <= 0)
                        remaining = tr._("expired");
                    else
                        remaining = tr._("expires soon", calcTime(remainingMaxDaysNumber));
                }
                else
                    remaining = tr._("remaining {0}", calcTime(remainingMinDaysNumber, remainingMaxDaysNumber));

                ExpirationDuration = tr._("{0} (validity: {1})", destroyMinTime, remaining);
            }
            else
            {
                HasExpirationDate = false;
            }

            ArchivedOnBehalfOf = string.Empty;
            if (m_Files.All(a => a.FileInfo.Archived != null))
            {
                HasArchivationDate = true;
                Archived = CommonDate(m_Files, a => a.FileInfo.Archived.Value);

                ArchivedBy = m_Files.AllOrDefault(tr._("(multiple)"), a => a.FileInfo.ArchivedBy);
                if (Helper.AllEqual(m_Files, a => a.FileInfo.ArchivedBy))
                {
                    ArchivedBy = m_Files.First().FileInfo.ArchivedBy;
                    if (m_Files.Any(a => !string.IsNullOrWhiteSpace(a.FileInfo.ArchivedOnBehalfOf)))
                        ArchivedOnBehalfOf = tr._("Archived {0} by", (m_Files.AllOrDefault(tr._("? "), a => a.FileInfo.ArchivedOnBehalfOf ?? string.Empty) ));
                }
                else
                {
                    ArchivedBy = tr._("(multiple)");
                }
            }
            else
            {
                HasArchivationDate = false;
            }

            // Additional information is shown only for a single object with non-empty text.
            if (HasOneElement && !String.IsNullOrEmpty(m_Files.First().FileInfo.AdditionalInformation))
            {
                HasAdditionalInformations = true;
                AdditionalInformations = m_Files.First().FileInfo.AdditionalInformation;
            }
            else
            {
                HasAdditionalInformations = false;
            }

			// The length check keeps the index on the first object valid; the permission is read
			// from that object's connection configuration only.
			if (m_Files.Length > 0 && Helper.HasPermission(m_Files[0].Connection.Configuration, "EditGroups"))
			{
                // Group editing is offered while at least one object is unarchived. The group
                // model is read-only if any object cannot save info, is archived or has a
                // checkout.
                if (!m_Files.All(a => a.FileInfo.Archived.HasValue))
                {
                    EditFileLinks = true;
                    FileGroupEditModel = new FileGroupEditModel(this) { ConfigMode = true, HasMultiValues = m_Files.Length > 1, ReadOnly = !m_Files.All(a => a.CanSaveInfo && !a.FileInfo.Archived.HasValue && CheckoutManager.FindCheckout(a.Connection, a.Id) == null), RootItemIds = m_Files.Select(a => a.FileInfo.Id).ToArray(), Connection = m_Files[0].Connection };
                    if (LastRootPath == null)
                    {
                        if (m_Files[0].Connection.GetItem(m_Files[0].ParentFolder.Id) is TorroNix.SystemItems.IActionItem f)
                            LastRootPath = f.GotoPath;
                    }
                    // With several objects, each group-data key is compared with the first
                    // object's. If all match, the model loads the first object's data; otherwise
                    // it is marked as holding multiple values and initialized without a source
                    // object.
                    if (m_Files.Length > 1)
                    {
                        var k = GroupDataExt.GetKey(m_Files[0].FileInfo.GroupData);
                        FileGroupEditModel.EqualMultiValues = m_Files.Skip(1).All(a => k == GroupDataExt.GetKey(a.FileInfo.GroupData));
                        if (FileGroupEditModel.EqualMultiValues)
                            FileGroupEditModel.InitGroupData(m_Files[0]);
                        else
                        {
                            FileGroupEditModel.MultiValues = true;
                            FileGroupEditModel.InitGroupData(null);
                        }
                    }
                    else
                    {
                        FileGroupEditModel.InitGroupData(m_Files[0]);
                        FileGroupEditModel.EqualMultiValues = true;
                    }
                    // Returning here skips the reset below, which turns link editing off and drops
                    // the group model.
                    return;
                }
			}
            EditFileLinks = false;
            FileGroupEditModel = null;
        }

        /// <summary>
        /// Picks a singular or plural label by count: all plain files, all file links, or otherwise
        /// file groups. An empty array matches the first test, because All is true on empty input.
        /// </summary>
        private string CreateTabName()
        {
            if (m_Files.All(a => a is FilePropertiesObjectModel))
            {
                return MelnoTec.Common.tr.P_("File", "Files", m_Files.Length);
            }
            if (m_Files.All(a => a is FileLinkPropertiesObjectModel))
            {
                return MelnoTec.Common.tr.P_("File link", "File links", m_Files.Length);
            }
            return MelnoTec.Common.tr.P_("File group", "File groups", m_Files.Length);
        }
        /// <summary>
        /// Expresses a day count in one unit, trying years, months, days, hours and minutes in that
        /// order, each rounded to one decimal. Years and months use average calendar lengths; 45
        /// days gives 0.1 years and 1.5 months, so the result is the months text with 1.5.
        /// </summary>
        private string calcTime(double numDays)
        {
            var years = Math.Round(numDays / 365.2425, 1);
            var months = Math.Round(numDays / 30.436875, 1);
            var days = Math.Round(numDays, 1);
            var hours = Math.Round(numDays * 24, 1);
            var minutes = Math.Round(numDays * 24 * 60, 1);

            if (years > 1)
                return tr._("{0} years", years);
            if (years == 1)
                return tr._("1 year");
            if (months > 1)
                return tr._("{0} months", months);
            if (months == 1)
                return tr._("1 month");
            if (days > 1)
                return tr._("{0} days", days);
            if (days == 1)
                return tr._("1 day");
            if (hours > 1)
                return tr._("{0} hours", hours);
            if (hours == 1)
                return tr._("1 hour");
            if (minutes == 1)
                return tr._("1 minute");
            return tr._("{0} minutes", minutes);
        }
        /// <summary>
        /// Chooses the unit from numDays2 and returns a single text only when numDays1 rounds to
        /// the same number in that unit; otherwise each value is formatted separately and the two
        /// are joined as a range. For example, 400 and 420 days both round to 1.1 years and give
        /// "1.1 years", while 10 and 20 days differ at the day level and give "10 days to 20 days".
        /// </summary>
        private string calcTime(double numDays1, double numDays2)
        {
            var years1 = Math.Round(numDays1 / 365.2425, 1);
            var months1 = Math.Round(numDays1 / 30.436875, 1);
            var days1 = Math.Round(numDays1, 1);
            var hours1 = Math.Round(numDays1 * 24, 1);
            var minutes1 = Math.Round(numDays1 * 24 * 60, 1);


            var years2 = Math.Round(numDays2 / 365.2425, 1);
            var months2 = Math.Round(numDays2 / 30.436875, 1);
            var days2 = Math.Round(numDays2, 1);
            var hours2 = Math.Round(numDays2 * 24, 1);
            var minutes2 = Math.Round(numDays2 * 24 * 60, 1);

            if (years2 > 1)
            {
                if (years1 == years2)
                    return tr._("{0} years", years2);
            }
            else if (years2 == 1)
            {
                if (years1 == years2)
                    return tr._("1 year");
            }
            else if (months2 > 1)
            {
                if (months1 == months2)
                    return tr._("{0} months", months2);
            }
            else if (months2 == 1)
            {
                if (months1 == months2)
                    return tr._("1 month");
            }
            else if (days2 > 1)
            {
                if (days1 == days2)
                    return tr._("{0} days", days2);
            }
            else if (days2 == 1)
            {
                if (days1 == days2)
                    return tr._("1 day");
            }
            else if (hours2 > 1)
            {
                if (hours1 == hours2)
                    return tr._("{0} hours", hours2);
            }
            else if (hours2 == 1)
            {
                if (hours1 == hours2)
                    return tr._("1 hour");
            }
            else if (minutes2 == 1)
            {
                if (minutes1 == minutes2)
                    return tr._("1 minute");
            }
            else if (minutes1 == minutes2)
                return tr._("{0} minutes", minutes2);
            return tr._("{0} to {1}", calcTime(numDays1), calcTime(numDays2));
        }
    }
}
