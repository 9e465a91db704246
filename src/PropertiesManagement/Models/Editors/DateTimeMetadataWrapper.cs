/*
 * Edits a date or date-and-time field through a nullable SelectedDate, whose setter keeps
 * DisplayData in step. Stored values use a fixed invariant year-first format, which LoadFieldData
 * parses and GetAsServerData writes. The display text uses the day-first pattern that is also
 * exposed as InputMask.
 */
using System;
using System.Globalization;
using MelnoTec.DMS.Connection.Types;
using DevExpress.Mvvm.DataAnnotations;

namespace TorroNix.PropertiesManagement.Models.Editors
{
    internal class DateTimeMetadataWrapper : MetadataWrapper
    {
        #region Initialization

        internal DateTimeMetadataWrapper(string fileId, MetaField field, string data, bool isReadOnly, bool includeTimeOfDay) : base(fileId, field, data, isReadOnly)
        {
            IncludeTimeOfDay = includeTimeOfDay;
            // Uses the same pattern that UpdateDisplayData uses for the display text.
            InputMask = includeTimeOfDay ? "dd.MM.yyyy HH:mm:ss" : "dd.MM.yyyy";

            // A reload is needed: the base constructor already ran LoadFieldData before
            // IncludeTimeOfDay was set. A datetime value was therefore parsed with the date-only
            // format and marked invalid.
            LoadFieldData();
        }

        #endregion Initialization

        #region Properties

        public bool IncludeTimeOfDay { get; private set; }
        public string InputMask { get; private set; }

        public DateTime? SelectedDate
        {
            get
            {
                return GetValue<DateTime?>(nameof(SelectedDate));
            }
            set
            {
                SetValue(value, UpdateDisplayData, nameof(SelectedDate));
            }
        }

        #endregion Properties

        #region Data Operations

        protected override string GetAsServerData()
        {
            if (SelectedDate.HasValue)
            {
                // The invariant culture is used, matching LoadFieldData. For example, 5 March 2024
                // 14:07:09 becomes "2024-03-05 14:07:09", or "2024-03-05" for date-only fields.
                return IncludeTimeOfDay ?
                    SelectedDate.Value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) :
                    SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            return null;
        }

        private void UpdateDisplayData()
        {
            if (SelectedDate.HasValue)
            {
                // No culture is passed, so the current thread culture formats this text, unlike
                // the stored form.
                DisplayData = IncludeTimeOfDay ?
                    SelectedDate.Value.ToString("dd.MM.yyyy HH:mm:ss") :
                    SelectedDate.Value.ToString("dd.MM.yyyy");
            }
            else
            {
                DisplayData = null;
            }
        }

        #endregion Data Operations

        #region Commands

        [Command]
        public void Clear()
        {
            // Only SelectedDate is cleared. FieldData keeps its value until SaveChanges writes the
            // null that GetAsServerData then returns.
            SetFieldDataToNull();
        }

        [Command]
        public void SetValueOnSelection()
        {
            // Fills an empty, editable field with the current moment when it is selected. For a
            // date-only field the time part is dropped on save.
            if (!SelectedDate.HasValue && !IsReadOnly)
            {
                SelectedDate = DateTime.Now;
            }
        }

        #endregion Commands

        #region Functions

        protected override void LoadFieldData()
        {
            HasInvalidFieldData = false;

            DateTime result;

            if (string.IsNullOrWhiteSpace(FieldData))
            {
                SelectedDate = null;
            }
            else if (DateTime.TryParseExact(FieldData, IncludeTimeOfDay ?
                                                            "yyyy-MM-dd HH:mm:ss" :
                                                            "yyyy-MM-dd",
                                                            CultureInfo.InvariantCulture,
                                                            DateTimeStyles.None,
                                                            out result))
            {
                SelectedDate = result;
            }
            else
            {
                // Unparseable text leaves the editor empty and flagged. GetCurrentData then
                // returns GetAsServerData instead of the bad stored text.
                SelectedDate = null;
                HasInvalidFieldData = true;
            }

            // The SelectedDate setter has already refreshed DisplayData, so the baseline matches
            // what is shown.
            InitialDisplayData = DisplayData;
        }

        protected override void SetFieldDataToNull()
        {
            SelectedDate = null;
        }

        #endregion Functions
    }
}
