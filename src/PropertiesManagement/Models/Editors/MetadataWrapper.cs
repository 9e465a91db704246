/*
 * Base view model for one metadata field's editor, which can be shared by several files. Create
 * picks a subclass by field type. Subclasses override LoadFieldData to turn stored FieldData into
 * DisplayData and GetAsServerData to turn it back; SaveChanges writes the result into FieldData
 * when CanSave allows. AddFileData and ClearFileData keep per-file values in MultiData; differing
 * values set MixedData, which empties and locks the editor behind a static text until multi-edit
 * is switched on. Property-change callbacks chain much of this: DisplayData runs CheckEditState,
 * and MultiEditActive runs ToggleMultiEdit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using TorroNix.FieldManagement.Models;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

namespace TorroNix.PropertiesManagement.Models.Editors
{
    public class MetadataWrapper : ViewModelBase
    {
        /// <summary>
        /// Width given to compact editors by GetControlWidth.
        /// </summary>
        private static readonly double m_smallEditorSize = 400;
        /// <summary>
        /// Per-file read-only flags from AddFileData. Any true entry makes the whole editor
        /// read-only through MandatedReadOnly.
        /// </summary>
        protected Dictionary<string, bool> m_fixedReadOnly;

        #region Initialization

        protected MetadataWrapper(string fileId, MetaField field, string data, bool isReadOnly)
        {
            Field = field;
            AdditionalText = null;
            IsReadOnly = isReadOnly;
            MultiEditActive = false;

            // The culture is set before any data loads, because loading a masked line reads
            // CurrentCulture.
            UpdateLanguage();
            tr.LanguageChanged += LanguageChanged;
            UpdateAdditionalText();

            // Registers the first file, which goes through LoadData and the virtual LoadFieldData
            // before the subclass constructor body has run. Subclasses that set state in their own
            // constructor reload afterwards.
            AddFileData(fileId, data, isReadOnly);

            FieldHeight = GetControlHeight(Field);
            FieldWidth = GetControlWidth(Field);
            MaxLabelWidth = double.PositiveInfinity; // no label column restriction for normal editors
            WideDisplayMode = false;
            LabelColor = string.Empty;
        }

        /// <summary>
        /// Unknown types get this base class, which shows FieldData as plain text.
        /// </summary>
        public static MetadataWrapper Create(string fileId, MetaField field, string data, bool isReadOnly)
        {
            switch (field.Type)
            {
                case "date":
                    {
                        return new DateTimeMetadataWrapper(fileId, field, data, isReadOnly, false);
                    }

                case "datetime":
                    {
                        return new DateTimeMetadataWrapper(fileId, field, data, isReadOnly, true);
                    }

                case "line":
                    {
                        return new LineMetadataWrapper(fileId, field, data, isReadOnly);
                    }

                case "text":
                    {
                        return new TextMetadataWrapper(fileId, field, data, isReadOnly);
                    }

                case "selection":
                    {
                        return new SelectionMetadataWrapper(fileId, field, data, isReadOnly);
                    }

                case "multiselection":
                    {
                        return new MultiSelectionMetadataWrapper(fileId, field, data, isReadOnly);
                    }

                case "table":
                    {
                        return new TableMetadataWrapper(fileId, field, data, isReadOnly);
                    }

                case "boolean":
                    {
                        return new BooleanMetadataWrapper(fileId, field, data, isReadOnly);
                    }

                default:
                    {
                        return new MetadataWrapper(fileId, field, data, isReadOnly);
                    }
            }
        }

        /// <summary>
        /// In WPF a NaN height means automatic sizing. Text and table fields get 150,
        /// multiselection gets 80, and unknown types get 0.
        /// </summary>
        public static double GetControlHeight(MetaField field)
        {
            switch (field.Type)
            {
                case "date":
                {
                    return double.NaN;
                }

                case "datetime":
                {
                    return double.NaN;
                }
                            
                case "line":
                {
                    return double.NaN;
                }

                case "text":
                {
                    return 150;
                }

                case "selection":
                {
                    return double.NaN;
                }

                case "multiselection":
                {
                    return 80;
                }

                case "table":
                {
                    return 150;
                }

                case "boolean":
                {
                    return double.NaN;
                }

                default:
                {
                    return 0;
                }
            }
        }

        public static double GetControlWidth(MetaField field)
        {
            switch (field.Type)
            {
                case "date":
                    {
                        return m_smallEditorSize;
                    }

                case "datetime":
                    {
                        return m_smallEditorSize;
                    }

                case "selection":
                    {
                        return m_smallEditorSize;
                    }

                case "text":
                    {
                        return double.PositiveInfinity;
                    }

                // For example, config "abc|40" gives 40 and a 400-wide editor, while "abc|80"
                // gives full width.
                case "line":
                {
                    return LineMetadataWrapper.GetMaxLength(field) <= 50
                        ? m_smallEditorSize
                        : double.PositiveInfinity;
                }

                case "multiselection":
                    {
                        return double.PositiveInfinity;
                    }

                case "boolean":
                    {
                        return m_smallEditorSize;
                    }

                default:
                    {
                        return double.PositiveInfinity;
                    }
            }
        }

        protected virtual void LoadFieldData()
        {
            DisplayData = FieldData;
            InitialDisplayData = DisplayData;
            CheckCurrentData();
        }

        /// <summary>
        /// Resets the change baselines so HasChanges is false right after a save.
        /// </summary>
        protected virtual void UpdateOnSave()
        {
            // clear track for changes
            InitialData = FieldData;
            InitialDisplayData = DisplayData;
            CheckCurrentData();
        }

        #endregion Initialization

        #region Load & Save

        /// <summary>
        /// InitialData and FieldData are set before LoadFieldData, which reads FieldData.
        /// </summary>
        public void LoadData(string data)
        {
            InitialData = data;
            FieldData = data;
        
            LoadFieldData();
        }

        protected virtual void CheckCurrentData()
        { }

        /// <summary>
        /// Does nothing when there is no change, when errors exist, or when the editor is
        /// read-only.
        /// </summary>
        public void SaveChanges()
        {
            if (!CanSave)
            {
                return;
            }

            UpdateFieldData();
            UpdateOnSave();
        }

        #endregion Load & Save

        #region Language Settings

        protected virtual void UpdateLanguage()
        {
            CurrentCulture = TranslationManager.CurrentCulture;
        }

        private void LanguageChanged(object sender, EventArgs e)
        {
            UpdateLanguage();
        }

        #endregion Language Settings

        #region Properties

        public virtual bool HasChanges
        {
            get
            {
                // Read-only editors never report changes, including mixed ones.
                if (IsReadOnly)
                {
                    return false;
                }
                else if (MixedData)
                {
                    // The mixed display is cleared to null, so any text typed counts as a change.
                    return !string.IsNullOrEmpty(DisplayData);
                }
                else
                {
                    // Null and whitespace baselines both count as empty. Baseline null with
                    // display " " is no change, but baseline "a" with display " " is a change.
                    if (string.IsNullOrWhiteSpace(InitialDisplayData))
                    {
                        return !string.IsNullOrWhiteSpace(DisplayData);
                    }
                    else
                    {
                        return !InitialDisplayData.Equals(DisplayData);
                    }
                }
            }
        }

        public bool HasData
        {
            get
            {
                // Mixed values behind a read-only editor count as no data.
                if (MixedData && IsReadOnly)
                {
                    return false;
                }

                return HasDataInternal;
            }
        }

        protected virtual bool HasDataInternal
        {
            get
            {
                return !string.IsNullOrWhiteSpace(DisplayData);
            }
        }

        public virtual bool CanSave
        {
            get
            {
                return HasChanges && !HasErrors && !IsReadOnly;
            }
        }

        public virtual string AdditionalText { get; private set; }

        public virtual string DefaultValue { get; private set; }

        public MetaField Field { get; private set; }

        public string Id
        {
            get { return Field?.Id; }
        }

        public string Name
        {
            get { return Field?.Name; }
        }

        public string Type
        {
            get { return Field?.Type; }
        }

        public string FullName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(AdditionalText))
                {
                    // For example, Name "Amount" with additional text "X" gives "Amount (X)".
                    return $"{Name} ({AdditionalText})";
                }

                return Name;
            }
        }

        public CultureInfo CurrentCulture
        {
            get { return GetValue<CultureInfo>(nameof(CurrentCulture)); }
            set { SetValue(value, nameof(CurrentCulture)); }
        }

        public bool HasErrors
        {
            get
            {
                return GetValue<bool>(nameof(HasErrors));
            }
            set
            {
                // Setting this runs ShowErrorDisplay, which shows the error text when errors are
                // turned on.
                SetValue(value, ShowErrorDisplay, nameof(HasErrors));
            }
        }

        public bool MixedData
        {
            get
            {
                return GetValue<bool>(nameof(MixedData));
            }
            set
            {
                // Turning this on clears the editor and shows the mixed-values text.
                SetValue(value, ShowMixedDataDisplay, nameof(MixedData));
            }
        }
        
        public bool WideDisplayMode
        {
            get { return GetValue<bool>(nameof(WideDisplayMode)); }
            set { SetValue(value, nameof(WideDisplayMode)); }
        }

        public string LabelColor
        {
            get { return GetValue<string>(nameof(LabelColor)); }
            set { SetValue(value, nameof(LabelColor)); }
        }

        public double MaxLabelWidth
        {
            get { return GetValue<double>(nameof(MaxLabelWidth)); }
            set { SetValue(value, nameof(MaxLabelWidth)); }
        }

        public double FieldHeight
        {
            get { return GetValue<double>(nameof(FieldHeight)); }
            protected set { SetValue(value, nameof(FieldHeight)); }
        }

        public double FieldWidth
        {
            get { return GetValue<double>(nameof(FieldWidth)); }
            protected set { SetValue(value, nameof(FieldWidth)); }
        }
        
        /// <summary>
        /// Unchanged, valid data passes through exactly as stored, so merely loading a value never
        /// reformats it. Changed or invalid data goes through the subclass conversion instead.
        /// </summary>
        public string GetCurrentData()
        {
            if (HasChanges || HasInvalidFieldData )
            { 
                return GetAsServerData();
            }
            else
            {
                return FieldData;
            }
        }

        public virtual string DisplayData
        {
            get
            {
                return GetValue<string>(nameof(DisplayData));
            }
            set
            {
                // Every edit runs CheckEditState, which can switch on multi-edit.
                SetValue(value, CheckEditState, nameof(DisplayData));
            }
        }

        public string FieldData
        {
            get
            {
                return GetValue<string>(nameof(FieldData));
            }
            set
            {
                SetValue(value, nameof(FieldData));
            }
        }

        public virtual bool ShowRawFieldData
        {
            get { return GetValue<bool>(nameof(ShowRawFieldData)); }
            set { SetValue(value, nameof(ShowRawFieldData)); }
        }

        public virtual string RawData
        {
            // Mixed values show the mixed-values text: some wrappers (date, multi-selection) keep
            // one file's FieldData then.
            get { return MixedData ? MixedDataText : FieldData; }
        }

        public virtual bool HasInvalidFieldData { get; protected set; }

        protected string InitialData { get; set; }

        protected string InitialDisplayData { get; set; }

        #endregion Properties

        #region Sub-states

        #region Read-Only

        public bool IsReadOnly
        {
            get
            {
                // The stored flag is OR-ed with MandatedReadOnly, so setting IsReadOnly to false
                // does not unlock an editor that has errors or a read-only file.
                return GetValue<bool>(nameof(IsReadOnly)) || MandatedReadOnly;
            }
            set
            {
                SetValue(value, UpdateAdditionalText, nameof(IsReadOnly));
            }
        }

        #endregion Read-Only

        #region Optional

        public bool IsOptional
        {
            get
            {
                return GetValue<bool>(nameof(IsOptional));
            }
            set
            {
                SetValue(value, UpdateAdditionalText, nameof(IsOptional));
            }
        }

        #endregion Optional

        #region Deleted

        public bool IsDeleted
        {
            get
            {
                return GetValue<bool>(nameof(IsDeleted));
            }
            set
            {
                SetValue(value, UpdateAdditionalText, nameof(IsDeleted));
            }
        }

        #endregion Deleted

        #region Archive Mode

        public bool ArchiveMode
        {
            get
            {
                return GetValue<bool>(nameof(ArchiveMode));
            }
            set
            {
                SetValue(value, UpdateAdditionalText, nameof(ArchiveMode));
            }
        }

        #endregion Archive Mode

        #region Continue

        public bool Continue
        {
            get { return GetValue<bool>(nameof(Continue)); }
            set { SetValue(value, nameof(Continue)); }
        }

        #endregion Continue

        #region Invalid

        public virtual bool IsInvalid
        {
            get
            {
                return false;
            }
        }

        #endregion Invalid

        #region Validation

        protected bool MandatedReadOnly
        {
            get
            {
                if (!HasErrors)
                {
                    // For example, file A added as editable and file B added as read-only make the
                    // editor read-only for both.
                    return
                        m_fixedReadOnly?.Any(kvp => kvp.Value) ??
                        false;
                }

                // Errors always force read-only.
                return true;
            }
        }

        #endregion Validation

        #endregion Sub-states

        #region Data Operations

        protected virtual string GetAsServerData()
        {
            return DisplayData;
        }

        private void UpdateFieldData()
        {
            // While errors exist, FieldData is left as it is.
            if (!HasErrors)
            {
                FieldData = GetAsServerData();
            }
        }

        protected virtual void SetFieldDataToNull()
        {
            // Clears the shown value and, unless errors exist, writes the resulting server value
            // into FieldData.
            DisplayData = null;
            UpdateFieldData();
        }

        protected virtual void RestoreFieldData()
        {
            // Takes the first value the dictionary enumerates, or null when no file is left, and
            // reloads the display from it.
            FieldData = MultiData?.Any() == true ? MultiData.First().Value : null;

            LoadFieldData();
        }

        #endregion Data Operations

        #region MultiEdit

        public bool ShowMultiEditOption
        {
            get
            {
                // Needs more than one file. Files is null before any file is added, which makes
                // this false.
                return !MandatedReadOnly &&
                    Files?.Length > 1;
            }
        }

        public bool MultiEditActive
        {
            get { return GetValue<bool>(nameof(MultiEditActive)); }
            set { SetValue(value, ToggleMultiEdit, nameof(MultiEditActive)); }
        }

        public bool ShowStaticTextDisplay
        {
            get { return GetValue<bool>(nameof(ShowStaticTextDisplay)); }
            set { SetValue(value, nameof(ShowStaticTextDisplay)); }
        }

        public string StaticText
        {
            get { return GetValue<string>(nameof(StaticText)); }
            set { SetValue(value, nameof(StaticText)); }
        }

        public void AddFileData(string fileId, string data, bool isReadOnly = false)
        {
            if (m_fixedReadOnly == null)
            {
                m_fixedReadOnly = new Dictionary<string, bool>();
            }

            // A repeated fileId overwrites its read-only flag.
            m_fixedReadOnly[fileId] = isReadOnly;

            if (MultiData == null)
            {
                MultiData = new Dictionary<string, string>();
            }

            // For a known file, only the stored value is replaced and the display is not reloaded.
            // Only the first file added to an empty map loads its value.
            if (MultiData.ContainsKey(fileId))
            {
                MultiData[fileId] = data;
            }
            else if (MultiData.Count == 0)
            {
                MultiData.Add(fileId, data);
                LoadData(data);
            }
            else
            {
                MultiData.Add(fileId, data);
            }

            // Compared against FieldData, which holds the first file's value: "x" and "x" is not
            // mixed, while "x" and "y" is.
            MixedData = MultiData?.Count > 1 && MultiData.Values.Any(md => !string.Equals(md, FieldData));
            // This only ever turns read-only on; it is undone through ToggleMultiEdit or when
            // removing some of the files ends the mixed values.
            IsReadOnly = GetValue<bool>(nameof(IsReadOnly)) || MixedData;

            // Clears again here, which also covers the case where MixedData was already true
            // before this call.
            if (MixedData)
            {
                SetFieldDataToNull();
            }

            // Both properties derive from state changed above, so bindings are told to refresh.
            RaisePropertiesChanged(nameof(IsReadOnly), nameof(ShowMultiEditOption));
        }

        public void ClearFileData(string fileId = null)
        {
            if (MultiData == null)
            {
                return;
            }

            // A null or blank id removes every file. An unknown id returns without changing
            // anything.
            if (string.IsNullOrWhiteSpace(fileId))
            {
                m_fixedReadOnly.Clear();
                MultiData.Clear();
            }
            else
            {
                if (!MultiData.ContainsKey(fileId))
                {
                    return;
                }

                MultiData.Remove(fileId);
                if (m_fixedReadOnly.ContainsKey(fileId))
                {
                    m_fixedReadOnly.Remove(fileId);
                }
            }

            // While mixed, FieldData had been cleared, so the remaining values are compared with
            // the first of them instead.
            bool wasMixed = MixedData;
            MixedData = MultiData?.Count > 1 && MultiData.Values.Any(md => !string.Equals(md, wasMixed ? MultiData.Values.First() : FieldData));
            // If the editor was mixed and files remain, the stored flag is cleared; it is set
            // again if the remaining values still differ. For example, with A "x" and B "y",
            // removing B leaves one file, which is not mixed and not locked by the mix.
            IsReadOnly = (GetValue<bool>(nameof(IsReadOnly)) && !(wasMixed && MultiData.Count > 0)) || MixedData;

            // With no files left, the editor is emptied and reloaded from FieldData.
            if (MultiData.Count == 0)
            {
                SetFieldDataToNull();
                LoadFieldData();
            }
            else if (!MixedData && FieldData == null)
            {
                RestoreFieldData();
            }

            RaisePropertiesChanged(nameof(IsReadOnly), nameof(ShowMultiEditOption));
        }

        public string[] Files
        {
            get
            {
                return MultiData?.Keys.ToArray();
            }
        }

        public ReadOnlyDictionary<string, string> FilesWithData
        {
            get
            {
                // Wraps the live map rather than copying it, and gives an empty map when no file
                // has been added.
                return new ReadOnlyDictionary<string, string>
                (
                    MultiData ?? new Dictionary<string, string>()
                );
            }
        }

        protected void CheckEditState()
        {
            if (HasChanges)
            {
                // Only applies with several files; editing a single file leaves multi-edit off.
                if (MultiData?.Count > 1)
                {
                    MultiEditActive = true;
                }
            }
        }

        private void ToggleMultiEdit()
        {
            // Does nothing when errors exist, when any file is read-only, or when there are fewer
            // than two files.
            if (MandatedReadOnly ||
                !(MultiData?.Count > 1))
            {
                return;
            }

            if (MultiEditActive)
            {
                // Switching on with mixed values unlocks an empty editor so one new value can be
                // entered.
                if (MixedData)
                {
                    ShowStaticTextDisplay = false;
                    IsReadOnly = false;
                    SetFieldDataToNull();
                }
            }
            else
            {
                // Switching off with mixed values locks and empties the editor again. Without
                // mixed values, the first file's value is restored and the edit is dropped.
                if (MixedData)
                {
                    ShowStaticTextDisplay = true;
                    IsReadOnly = true;
                    SetFieldDataToNull();
                }
                else
                {
                    RestoreFieldData();
                }
            }
        }

        /// <summary>
        /// Maps each file id to its stored value. It is filled only by AddFileData.
        /// </summary>
        protected Dictionary<string, string> MultiData
        {
            get
            {
                return GetValue<Dictionary<string, string>>(nameof(MultiData));
            }
            set
            {
                SetValue(value, nameof(MultiData));
            }
        }

        #endregion MultiEdit

        #region AdditionalText Operations

        private void UpdateAdditionalText()
        {
            // Precedence is the configured read-only flag first, then deleted, then optional.
            if (Field?.ReadOnly == true)
            {
                AdditionalText = $"{tr._("Gesperrt Konfiguration")}";
            }
            else if (IsDeleted)
            {
                AdditionalText = $"{tr._("Gelöscht")}";
            }
            else if (IsOptional)
            {
                AdditionalText = $"{tr._("Optional")}";
            }
            else
            {
                AdditionalText = null;
            }
        }

        #endregion AdditionalText Operations

        #region Error Operations

        protected virtual void ShowErrorDisplay()
        {
            // Raises IsReadOnly because MandatedReadOnly now returns true. Turning errors off does
            // not hide the static text here.
            if (HasErrors)
            {
                StaticText = ErrorText;
                ShowStaticTextDisplay = true;
                RaisePropertyChanged(nameof(IsReadOnly));
            }
        }

        protected virtual void ShowMixedDataDisplay()
        {
            if (MixedData)
            {
                StaticText = MixedDataText;
                ShowStaticTextDisplay = true;
                SetFieldDataToNull();
            }
            else if (!HasErrors)
            {
                ShowStaticTextDisplay = false;
            }
        }

        protected virtual string ErrorText
        {
            get { return $"{tr._("Aktion nicht möglich")}"; }
        }

        protected virtual string MixedDataText
        {
            // Wraps the text in angle brackets, so a text T becomes "<T>".
            get { return $"<" + $"{tr._("Mehrere Werte")}" + ">"; }
        }

        #endregion Error Operations
    }
}
