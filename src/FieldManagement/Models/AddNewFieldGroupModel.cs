/*
 * Backs a dialog that asks for the name of a new field group, which starts as a translated
 * default. Close records a true Result and Cancel a false one before the helper service closes the
 * window. By the DevExpress POCO command convention, CanClose enables Close only while
 * Helper.ValidFieldName accepts the name.
 */
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

namespace TorroNix.FieldManagement.Models
{
    internal class AddNewFieldGroupModel : ViewModelBase
    {
        private IParentWindow m_ParentWindow;

        internal AddNewFieldGroupModel(IParentWindow parentWindow)
        {
            m_ParentWindow = parentWindow;

            GroupName = MelnoTec.Common.tr._("New field group");
        }

        public IHelperService HelperService => GetService<IHelperService>();

        public string GroupName
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public bool Result { get; set; }

        [Command]
        public void Close()
        {
            Result = true;
            HelperService?.CloseWindow();
        }

        public bool CanClose()
        {
            return Helper.ValidFieldName(GroupName);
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
