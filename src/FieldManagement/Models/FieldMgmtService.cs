/*
 * Passes item-selection requests on to the FieldManagement view that the service is attached to.
 * The service keeps no state of its own and reaches the view only through AssociatedObject.
 */
using TorroNix.FieldManagement.Views;
using DevExpress.Mvvm.UI;

namespace TorroNix.FieldManagement.Models
{
    /// <summary>
    /// Service provider for the field management view
    /// </summary>
    internal class FieldMgmtService : ServiceBase, IFieldMgmtService
    {
        #region Constructor

        public FieldMgmtService()
        {

        }

        #endregion

        #region Private Properties

        private TorroNix.FieldManagement.Views.FieldManagement FieldMgmt
        {
            get
            {
                return AssociatedObject as TorroNix.FieldManagement.Views.FieldManagement;
            }
        }

        #endregion

        #region IFieldMgmtService

        public void TrySelectItem(SystemItems.BaseItem parent, string id)
        {
            // The null-conditional call does nothing while no FieldManagement view is attached, or
            // when the associated object is of another type.
            FieldMgmt?.TrySelectItem(parent, id);
        }

        #endregion
    }
}
