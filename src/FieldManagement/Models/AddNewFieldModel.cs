/*
 * Backs a dialog for creating a metadata field: the user enters a name and picks a field type, and
 * each type gets its own configuration model. Close packs the name, the selected type and the
 * configuration string into Field and sets Result, and the caller reads both after the window
 * closes. Configuration models are cached per type, so switching between types keeps what was
 * entered for each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

namespace TorroNix.FieldManagement.Models
{
    internal class AddNewFieldModel : ViewModelBase
    {
        private IParentWindow m_ParentWindow;

        /// <summary>
        /// Cache of configuration models keyed by type string, filled by the SelectedElement
        /// setter.
        /// </summary>
        private Dictionary<string, IConfigModel> m_CreatedModels = new Dictionary<string, IConfigModel>();

        internal AddNewFieldModel(IParentWindow parentWindow, SystemConnection conn)
        {
            m_ParentWindow = parentWindow;

            var Types = FieldTypes.Types;
            // When a permission with one of these names is granted, the date-time or boolean type
            // is removed from the choices.
            if (Helper.HasPermission(conn.Configuration, DMSConnection.NO_META_DATA_TYPE_DATETIME) == true)
            {
                Types = Types.Where(a => a.Type != "datetime").ToArray();
            }
            if (Helper.HasPermission(conn.Configuration, DMSConnection.NO_META_DATA_TYPE_YESNO) == true)
            {
                Types = Types.Where(a => a.Type != "boolean").ToArray();
            }
            Elements = Types.Select(a => new ElementType() { Type = a.Type, TypeName = a.TypeName }).ToArray();
            // Assigning the first type runs the setter below, so a configuration model exists
            // before the dialog is shown.
            SelectedElement = Elements.FirstOrDefault().Type;
        }

        public IHelperService HelperService => GetService<IHelperService>();

        public string FieldName
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public IEnumerable<ElementType> Elements
        {
            get;
            private set;
        }

        public string SelectedElement
        {
            get { return GetValue<string>(); }
            set
            {
                SetValue(value);
                // Example: selecting type A, then B, then A again brings back the first model for
                // A with its edits, rather than creating a new one.
                if (m_CreatedModels.ContainsKey(value) == true)
                {
                    ConfigModel = m_CreatedModels[value];
                }
                else
                {
                    ConfigModel = FieldManagementModel.CreateConfigModel(m_ParentWindow, false, value);
                    m_CreatedModels.Add(value, ConfigModel);
                }
            }
        }

        public IConfigModel ConfigModel
        {
            get { return GetValue<IConfigModel>(); }
            set { SetValue(value); }
        }

        public MetaField Field
        {
            get;
            private set;
        }

        public bool Result { get; set; }

        [Command]
        public void Close()
        {
            // A missing configuration model or a null configuration gives an empty string.
            Field = new MetaField() { Name = FieldName, Type = SelectedElement, Config = ConfigModel?.GetConfig() ?? String.Empty };
            Result = true;
            HelperService?.CloseWindow();
        }

        public bool CanClose()
        {
            // The check ConfigModel?.IsValid != false treats a null configuration model as valid
            // and blocks only on an explicit false.
            return Helper.ValidFieldName(FieldName) && !String.IsNullOrEmpty(SelectedElement) && ConfigModel?.IsValid != false;
        }

        [Command]
        public void Cancel()
        {
            Result = false;
            HelperService?.CloseWindow();
        }

        public bool CanCancel()
        {
            return true;
        }
    }
}
