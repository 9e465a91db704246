/*
 * Stands in for a link whose target cannot be used. It keeps only the item's name, captured at
 * construction, and Reload and SaveChanges do nothing. A null item gives a null Name.
 */
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.SME.GUI.Progress;
using System;

namespace TorroNix.PropertiesManagement.Models.ObjectModels
{
    internal class InvalidLinkPropertiesObjectModel : PropertiesObjectModelBase
    {
        private string mName;
        
        public InvalidLinkPropertiesObjectModel(BaseItem item) :
            base(item)
        {
            mName = item?.Name;
        }

        public override void Reload()
        {
        }

        public override void SaveChanges(IProgressParentWindow pgWin)
        {
        }

        public override string Name
        {
            get
            {
                return mName;
            }
        }

        public override string Type
        {
            get
            {
                return "FCKL_DMS_PROPERTIES_CAPTION_INVALID_LINK".tr();
            }
        }
    }
}
