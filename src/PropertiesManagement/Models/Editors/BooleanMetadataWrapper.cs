/*
 * Presents a stored "true"/"false" field value as a two-entry pick list of yes/no texts, each with
 * an icon. The constructor builds the list and takes each entry's icon from the field's XML
 * selection configuration, falling back to built-in images. LoadFieldData and RawData map stored
 * values to texts, and GetAsServerData maps them back. Field initializers run before the base
 * constructor, so the text and value fields are already set when the base constructor's
 * AddFileData triggers LoadFieldData; no reload is needed here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using TorroNix.FieldManagement.Models;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Editors;

namespace TorroNix.PropertiesManagement.Models.Editors
{
    internal class BooleanMetadataWrapper : MetadataWrapper
    {
        #region Initialization

        private readonly string m_yesIcon = "pack://application:,,,/Common.resources;component/Images//Editors/CheckEditDataImage.png";
        private readonly string m_noIcon = "pack://application:,,,/Common.resources;component/Images//Editors/CheckEditDataErrorImage.png";
        private readonly string m_yesText = $"{tr._("Ja")}";
        private readonly string m_yesValue = "true";
        private readonly string m_noText = $"{tr._("Nein")}";
        private readonly string m_noValue = "false";

        internal BooleanMetadataWrapper(string fileId, MetaField field, string data, bool isReadOnly) : base(fileId, field, data, isReadOnly)
        {
            // The yes text is added first, so it is the first entry of the list.
            AvailableItems = new List<string>();
            AvailableItems.Add(m_yesText);
            AvailableItems.Add(m_noText);

            // Icons are keyed by display text, not by stored value. A null entry means no icon is
            // configured yet and is replaced further down.
            AssignedIcons = new Dictionary<string, string>();
            AssignedIcons.Add(m_yesText, null);
            AssignedIcons.Add(m_noText, null);
            ShowIcons = true;

            AllowCustomItem = false;

            // If deserialization fails, for example because Config is missing or is not a
            // SelectionConfiguration document, the error is logged. selectionConfig then stays
            // null and only the built-in icons are used.
            SelectionConfiguration selectionConfig = null;
            try
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(SelectionConfiguration));
                selectionConfig = (SelectionConfiguration)xmlSerializer.Deserialize(new StringReader(Field.Config));
            }
            catch (Exception e)
            {
                Logging.WriteException(e);
            }

            if (selectionConfig != null)
            {
                // Images are matched to Values by index. A value with no image at the same index
                // is ignored, and so is any value other than "true" or "false". If "true" appears
                // twice, the later image wins.
                for (int i = 0; i < selectionConfig.Values.Length; i++)
                {
                    string value = selectionConfig.Values[i];
                    if (selectionConfig.Images != null && selectionConfig.Images.Length > i)
                    {
                        var image = selectionConfig.Images[i];
                        if (value.Equals(m_yesValue))
                        {
                            AssignedIcons[m_yesText] = selectionConfig.Images[i];
                        }
                        else if (value.Equals(m_noValue))
                        {
                            AssignedIcons[m_noText] = selectionConfig.Images[i];
                        }
                    }
                }
            }

            // An empty or whitespace image path counts as not configured. For example, Values
            // ["true","false"] with Images ["a.png",""] gives "a.png" for yes and the built-in
            // m_noIcon for no.
            if (string.IsNullOrWhiteSpace(AssignedIcons[m_yesText]))
            {
                AssignedIcons[m_yesText] = m_yesIcon;
            }

            if (string.IsNullOrWhiteSpace(AssignedIcons[m_noText]))
            {
                AssignedIcons[m_noText] = m_noIcon;
            }
        }

        #endregion Initialization

        #region Properties

        public bool ShowIcons { get; private set; }
        public bool AllowCustomItem { get; private set; }
        public Dictionary<string, string> AssignedIcons { get; private set; }
        public List<string> AvailableItems { get; private set; }

        #endregion Properties

        #region Commands

        [Command]
        public void Clear()
        {
            // Clearing goes through the DisplayData setter, so CheckEditState can switch on
            // multi-edit when the cleared value is a change and several files share this editor.
            DisplayData = null;
        }

        #endregion Commands

        #region Functions

        public override string RawData
        {
            get
            {
                // Only the exact lowercase strings map to texts. "1" or "True" fall through to the
                // base, which shows the raw value or the mixed-values text.
                if (!string.IsNullOrWhiteSpace(FieldData))
                {
                    if (FieldData.Equals(m_yesValue))
                    {
                        return m_yesText;
                    }
                    if (FieldData.Equals(m_noValue))
                    {
                        return m_noText;
                    }
                }

                return base.RawData;
            }
        }

        #endregion Functions

        #region Data Operations

        protected override void LoadFieldData()
        {
            // Reset first, so a value that loads cleanly after an invalid one is no longer
            // flagged.
            HasInvalidFieldData = false;

            if (!string.IsNullOrWhiteSpace(FieldData))
            {
                if (FieldData.Equals(m_yesValue))
                {
                    DisplayData = m_yesText;
                }
                else if (FieldData.Equals(m_noValue))
                {
                    DisplayData = m_noText;
                }
                else
                {
                    // After loading data from archive it can set a meta data value to 1 instead of true/false
                    DisplayData = null;
                    HasInvalidFieldData = true;
                }
            }
            else
            {
                // An empty stored value is a valid "no selection", not invalid data.
                DisplayData = null;
            }

            // Baseline for HasChanges: a field loaded as "1" shows null, so picking either entry
            // counts as a change.
            InitialDisplayData = DisplayData;
        }

        protected override string GetAsServerData()
        {
            // A null or blank display means no selection and is stored as null. Any other text
            // that matches neither entry sets HasErrors, which shows the error text and makes the
            // editor read-only through MandatedReadOnly.
            if (!string.IsNullOrWhiteSpace(DisplayData))
            {
                if (DisplayData.Equals(m_yesText))
                {
                    return m_yesValue;
                }
                if (DisplayData.Equals(m_noText))
                {
                    return m_noValue;
                }

                HasErrors = true;
            }

            return null;
        }

        #endregion Data Operations

        #region Open / Close Operations

        [Command]
        public void PopupOpening(OpenPopupEventArgs args)
        {
            // IsReadOnly also covers errors and files added as read-only, so the list cannot be
            // opened in those states either.
            args.Cancel = IsReadOnly;
        }

        #endregion Open / Close Operations
    }
}
