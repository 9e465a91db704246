/*
 * Adapts the selection configuration for multi-selection fields. It hides the display-mode choice
 * and collects each new option as plain text in a text-entry dialog instead of the icon-and-name
 * dialog. The entered text is checked against the current option texts before the base class
 * inserts it, with no image.
 */
using TorroNix.Models;
using TorroNix.Views;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;

namespace TorroNix.FieldManagement.Models
{
    /// <summary>
    /// Supports multiple selections, allows user to add custom selections
    /// </summary>
    internal class MetaDataMultiSelectionConfiguration : MetaDataSelectionConfiguration
    {
        //------------------------------------------------------------------------------------------------------------------------

        public MetaDataMultiSelectionConfiguration(IParentWindow parentWindow, bool isReadOnly, string config) : base(parentWindow, isReadOnly, config)
        {
            ShowDisplayMode = false;
        }

        //------------------------------------------------------------------------------------------------------------------------

        protected override void AddItem()
        {
            List<QueryStringValuesProperties> values = new List<QueryStringValuesProperties>();
            // A snapshot of the current option texts is taken when the dialog is built. The
            // dialog's criteria callback receives the entered text together with these existing
            // texts.
            values.Add(new QueryStringValuesProperties()
            {
                ValueName = tr._("New selection"),
                ExistingValues = Values.Select(x => x.Text).ToArray(),
                Criteria = IsValidMultiSelectionValue
            });


            QueryStringDialog dlg = new QueryStringDialog()
            {
                DialogTitle = tr._("Add Selection Option"),
                Values = values.ToArray(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // A null dialog result counts as cancelled, the same as false.
            if (m_ParentWindow.HostDialog(dlg) ?? false)
            {
                // Only the single requested value is read back. It is inserted after the current
                // selection, with an empty image name.
                AddItem(values[0].NewValue);
            }
        }

        //------------------------------------------------------------------------------------------------------------------------

        private bool IsValidMultiSelectionValue(string valueToCheck, IEnumerable<string> existingValues)
        {
            if (string.IsNullOrEmpty(valueToCheck))
            {
                return false;
            }

            // Text containing '|' is rejected.
            if (valueToCheck.Contains("|"))
            {
                return false;
            }

            if (existingValues != null)
            {
                // The duplicate check is exact and case-sensitive, so "Red" and "red" can coexist.
                if (existingValues.Contains(valueToCheck))
                {
                    return false;
                }
            }

            return true;
        }

        //------------------------------------------------------------------------------------------------------------------------
    }
}
