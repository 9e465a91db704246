/*
 * Edit model for a field group, where the only editable value is the name and there is no
 * configuration model. SaveChanges renames the group entry on the server inside a progress job,
 * holding the connection lock for the item id. It then reloads the name from the item.
 */
using System;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Mvvm;

namespace TorroNix.FieldManagement.Models
{
    internal class FieldGroupEditModel : ViewModelBase, IEditObject
    {
        private IParentWindow m_ParentWindow;
        private FieldGroupItem m_Item;

        internal FieldGroupEditModel(IParentWindow parentWindow, FieldGroupItem fgi)
        {
            m_ParentWindow = parentWindow;
            m_Item = fgi;
            // Field groups are always editable here.
            IsReadOnly = false;
            RevertChanges();
        }

        public bool IsValid => Helper.ValidFieldName(Name);

        public bool HasChanges => Name != m_Item.Name;

        public void RevertChanges()
        {
            Name = m_Item.Name;
            RaisePropertiesChanged();
        }

        public bool SaveChanges()
        {
            try
            {
                // Nothing is changed locally before the rename, so a failure needs no rollback.
                ProgressWrapper.RunJob(m_ParentWindow, MelnoTec.Common.tr._("Save field group"), progressParent =>
                {
                    using (m_Item.Connection.AcquireLock(m_Item.Id))
                    {
                        m_Item.Connection.RenameEntry(m_Item, Name);
                    }
                }, ProgressWindow.Options.HalfModal);

                // Reads the name back from the item, so HasChanges becomes false if the rename
                // updated the item's name.
                RevertChanges();
                return true;
            }
            catch (Exception ex)
            {
                // A lost session, direct or wrapped in a ContainerException, counts as success and
                // shows no message.
                if (ex is DMSSessionLostException || (ex is ContainerException && ex.InnerException is DMSSessionLostException))
                {
                    return true;
                }
                Message.Error(m_ParentWindow, 101, ex, null, MelnoTec.Common.tr._("There was an error saving changes: {0}", ex.Unwrap().Message));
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

        public string FieldType => MelnoTec.Common.tr._("Field group");

        /// <summary>
        /// Always null, since a field group has no type configuration to edit.
        /// </summary>
        public IConfigModel ConfigModel => null;
    }
}
