/*
 * Edit model for a single field item. It copies the item's name, and a configuration model built
 * from the server field, into editable state, then reports validity and pending changes and writes
 * them back on save. If the server field is not loaded yet, it waits once for the field's
 * ValuesChanged event and then rebuilds that state. SaveChanges updates the server field in place
 * and sends it through a progress job under a per-item lock; if the job throws, it restores the
 * old name and configuration. A lost session counts as a successful save.
 */
using System;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Mvvm;

namespace TorroNix.FieldManagement.Models
{
    internal class FieldEditModel : ViewModelBase, IEditObject
    {
        private IParentWindow m_ParentWindow;
        private FieldItem m_Item;

        internal FieldEditModel(IParentWindow parentWindow, FieldItem fgi)
        {
            m_ParentWindow = parentWindow;
            m_Item = fgi;
            // Without a server field, the handler reloads once the values arrive and then detaches
            // itself.
            if (m_Item.Field.ServerField == null)
            {
                m_Item.Field.ValuesChanged += Field_ValuesChanged;
            }
            // Set before RevertChanges, which passes IsReadOnly to the configuration model it
            // creates.
            IsReadOnly = m_Item?.Field?.ServerField?.ConfigReadOnly == true;
            RevertChanges();
        }

        private void Field_ValuesChanged(object sender, EventArgs e)
        {
            m_Item.Field.ValuesChanged -= Field_ValuesChanged;
            RevertChanges();
        }

        public bool IsValid
        {
            get
            {
                bool ret = Helper.ValidFieldName(Name);
                if (ConfigModel != null)
                {
                    ret &= ConfigModel.IsValid;
                }
                return ret;
            }
        }

        /// <summary>
        /// A changed name is enough. Otherwise the configuration model decides, and with no model
        /// there are no changes.
        /// </summary>
        public bool HasChanges => Name != m_Item.Name ? true : (ConfigModel?.HasChanges ?? false);

        public void RevertChanges()
        {
            Name = m_Item.Name;
            var f = m_Item?.Field?.ServerField;
            // A new model replaces any edited one, so unsaved configuration edits are dropped;
            // with no server field, type and configuration are passed as null.
            ConfigModel = FieldManagementModel.CreateConfigModel(m_ParentWindow, IsReadOnly, f?.Type, f?.Config);
            // Raises change notifications for all properties so bound controls pick up the reset
            // values.
            RaisePropertiesChanged();
        }

        public bool SaveChanges()
        {
            // A read-only item reports success without writing anything.
            if (m_Item.ReadOnly)
            {
                return true;
            }
            try
            {
                // The edits are written into the server field object before the save job runs, and
                // the previous values are put back if the save fails.
                if (m_Item?.Field?.ServerField != null)
                {
                    var oldName = m_Item.Field.ServerField.Name;
                    var oldConfig = m_Item.Field.ServerField.Config;
                    m_Item.Field.ServerField.Name = Name;
                    if (ConfigModel != null)
                    {
                        m_Item.Field.ServerField.Config = ConfigModel.GetConfig();
                    }
                    try
                    {
                        ProgressWrapper.RunJob(m_ParentWindow, MelnoTec.Common.tr._("Save field"), progressParent =>
                        {
                            {
                                // The connection lock on the item id is held only for the update
                                // call.
                                using (m_Item.Connection.AcquireLock(m_Item.Id))
                                {
                                    m_Item.Connection.UpdateFieldData(m_Item.Field.ServerField);
                                }
                            }
                        }, ProgressWindow.Options.HalfModal);
                    }
                    catch
                    {
                        m_Item.Field.ServerField.Name = oldName;
                        m_Item.Field.ServerField.Config = oldConfig;
                        throw;
                    }
                }

                // Rebuilds the edit state from the updated server field. It also runs when there
                // was no server field and nothing was sent.
                RevertChanges();
                return true;
            }
            catch (Exception ex)
            {
                // A session loss, direct or wrapped in a ContainerException, returns true with no
                // message. Other errors are shown with the unwrapped exception's message and
                // return false.
                if (ex is DMSSessionLostException || (ex is ContainerException && ex.InnerException is DMSSessionLostException))
                {
                    return true;
                }
                Message.Error(m_ParentWindow, 50, ex, null, MelnoTec.Common.tr._("There was an error saving changes: {0}", ex.Unwrap().Message));
                return false;
            }
        }

        public string Name
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public bool IsReadOnly
        {
            get { return GetValue<bool>(); }
            set { SetValue(value); }
        }


        public string Header => m_Item.Name ?? String.Empty;

        public string IconName => m_Item.DisplayIconName;

        /// <summary>
        /// Falls back to the translated word for field when the item has no type text.
        /// </summary>
        public string FieldType => String.IsNullOrEmpty(m_Item.FieldType) ? MelnoTec.Common.tr._("Field") : m_Item.FieldType;

        public IConfigModel ConfigModel
        {
            get { return GetValue<IConfigModel>(); }
            set { SetValue(value); }
        }
    }
}
