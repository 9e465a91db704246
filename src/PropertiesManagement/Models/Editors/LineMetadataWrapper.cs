/*
 * Edits a single-line text field that is limited either by a maximum length or by an input mask
 * from the field configuration, never both. Masked values are converted between stored and
 * displayed form with CurrentCulture. HasMaskErrors and HasUserContent come in through their
 * public setters and feed CheckCurrentData, which drives ShowMaskError, IsInvalid, CanSave and
 * whether anything is stored. The static GetMaxLength lets GetControlWidth size the editor from
 * the field alone.
 */
using System;
using TorroNix.FieldManagement.Models;
using MelnoTec.DMS.Connection.Types;

namespace TorroNix.PropertiesManagement.Models.Editors
{
    internal class LineMetadataWrapper : MetadataWrapper
    {
        #region Initialization

        internal LineMetadataWrapper(string fileId, MetaField field, string data, bool isReadOnly) : base(fileId, field, data, isReadOnly)
        {
            MetaDataLineConfiguration metaDataConfig = new MetaDataLineConfiguration(null, isReadOnly, Field.Config);

            // With a mask, MaxLength is 0, which turns off the length check in CheckCurrentData.
            if (string.IsNullOrEmpty(metaDataConfig.Mask))
            {
                InputMask = null;
                MaxLength = metaDataConfig.Length;
            }
            else
            {
                InputMask = metaDataConfig.Mask;
                MaxLength = 0;
            }

            // A reload is needed because the base constructor loaded the value before InputMask
            // was set, so a masked value went through the plain path.
            LoadFieldData();
            UpdateMaskState();
        }

        public static int GetMaxLength(MetaField field)
        {
            string config = field?.Config;
            int maxLength = 0;

            if (string.IsNullOrWhiteSpace(config))
            {
                return maxLength;
            }

            // Trace: "abc|80" gives 3 from the prefix, then max(3, 80) = 80. "#####|" gives 5,
            // "abc|x" gives 3, and a config with no "|" gives 0.
            int separatorIndex = config.LastIndexOf('|');
            if (separatorIndex >= 0)
            {
                if (separatorIndex > 0)
                {
                    maxLength = config
                        .Substring(0, separatorIndex)
                        .Length;
                }

                if (separatorIndex < config.Length - 1
                    && int.TryParse(config.Substring(separatorIndex + 1), out var configuredLength))
                {
                    maxLength = Math.Max(maxLength, configuredLength);
                }
            }

            return maxLength;
        }

        #endregion Initialization

        #region Properties

        public string InputMask { get; private set; }

        public int MaxLength { get; private set; }

        public bool IsMaskedLine
        {
            get
            {
                return !string.IsNullOrWhiteSpace(InputMask);
            }
        }

        public bool HasMaskErrors
        {
            get
            {
                return GetValue<bool>(nameof(HasMaskErrors));
            }
            set
            {
                // Each change of this flag, or of HasUserContent, reruns the check and refreshes
                // ShowMaskError.
                SetValue(value, OnHasMaskErrorsChanged, nameof(HasMaskErrors));
            }
        }

        public bool HasUserContent
        {
            get
            {
                return GetValue<bool>(nameof(HasUserContent));
            }
            set
            {
                SetValue(value, OnHasUserContentChanged, nameof(HasUserContent));
            }
        }

        private void OnHasMaskErrorsChanged()
        {
            UpdateMaskState();
        }

        private void OnHasUserContentChanged()
        {
            UpdateMaskState();
        }

        private void UpdateMaskState()
        {
            CheckCurrentData();
            RaisePropertyChanged(nameof(ShowMaskError));
        }

        public bool ShowMaskError
        {
            get
            {
                // Only editable masked lines show the mask error. Length overruns set
                // HasInvalidFieldData but are not shown through this property.
                return IsMaskedLine && !IsReadOnly && HasInvalidFieldData;
            }
        }

        public override bool IsInvalid
        {
            get
            {
                // The check runs again on every read, so the answer reflects the current text.
                CheckCurrentData();
                return HasInvalidFieldData;
            }
        }

        public override bool CanSave
        {
            get
            {
                CheckCurrentData();

                // Only masked lines are blocked here. A plain line over MaxLength still goes to
                // the base check.
                if (IsMaskedLine && HasInvalidFieldData)
                {
                    return false;
                }

                return base.CanSave;
            }
        }

        protected override bool HasDataInternal
        {
            get
            {
                // For editable masked lines the mask placeholders make DisplayData non-empty, so
                // actual content is tracked by HasUserContent; a read-only one has no text box to
                // tell it, and counts its value as the other lines do.
                if (IsMaskedLine && !IsReadOnly)
                {
                    return HasUserContent;
                }

                return base.HasDataInternal;
            }
        }

        #endregion Properties

        #region Data Operations

        protected override void CheckCurrentData()
        {
            if (MaxLength > 0)
            {
                // A null DisplayData compares as false, so an empty line is valid. With MaxLength
                // 10, 12 characters are invalid.
                HasInvalidFieldData = DisplayData?.Length > MaxLength;
            }
            else if (IsMaskedLine)
            {
                // An untouched masked field is never invalid, even if the empty mask reports
                // errors. Lines with neither a length nor a mask keep their previous flag.
                HasInvalidFieldData = HasMaskErrors && HasUserContent;
            }

            RaisePropertyChanged(nameof(MaxLength));
        }

        protected override void LoadFieldData()
        {
            if (IsMaskedLine)
            {
                // CheckCurrentData is not called here; the constructor runs UpdateMaskState right
                // after loading.
                DisplayData = LocalizedMaskedStringConverter.ConvertFromDb(FieldData, InputMask, CurrentCulture);
                InitialDisplayData = DisplayData;
            }
            else
            {
                base.LoadFieldData();
            }
        }

        protected override string GetAsServerData()
        {
            if (IsMaskedLine)
            {
                // Text that holds only mask placeholders is stored as null rather than converted.
                if (!HasUserContent)
                {
                    return null;
                }

                return LocalizedMaskedStringConverter.ConvertToDb(DisplayData, InputMask, CurrentCulture);
            }

            return DisplayData;
        }

        #endregion Data Operations
    }
}
