/*
 * Builds the read-only "General" tab for one or more property object models. Folder groups are
 * replaced by the folders they hold, and the resulting items yield a single name, path and type,
 * or a count and "Unknown" when they differ.
 */
using System;
using static MelnoTec.Common.tr;
using System.Linq;
using TorroNix.PropertiesManagement.Models.ObjectModels;
using MelnoTec.Common;
using MelnoTec.Common.GUI;
using MelnoTec.DMS.Connection;

namespace TorroNix.PropertiesManagement.Models.TabModels
{
    internal class GenericPropertiesTabModel : PropertiesTabModelBase
    {
        private static class Constants
        {
            /// <summary>
            /// Shown as the path when the shared path is null or empty.
            /// </summary>
            public const string ROOT_NAME = DMSConnection.MAX_STRING_SEPERATOR;
        }
        internal GenericPropertiesTabModel(PropertiesObjectModelBase[] objMods)
        {
            // An empty array is rejected the same way as null.
            if (objMods?.Any() != true)
            {
                throw new ArgumentNullException();
            }

            Name = _("General");
            IsReadOnly = true;
            // Group objects are expanded into their folders; Union drops duplicates, so passing
            // one file plus a group of three folders gives four elements.
            var folGroups = objMods.OfType<FolderGroupPropertiesObjectModel>();
            var searchedItemsInGroups = folGroups.SelectMany(a => a.Folders.Select(b => b as PropertiesObjectModelBase));
            var arrProps = objMods.Where(a => !folGroups.Contains(a)).Union(searchedItemsInGroups).ToArray();
            // Several items show "{0} elements" with the count; a single item shows its own name.
            ElementName = arrProps.Length > 1 ? _("{0} elements", arrProps.Length) : arrProps.First().Name;
            ElementPath = arrProps.AllEqual(a => a.Path) ? (string.IsNullOrEmpty(arrProps.First().Path) ? Constants.ROOT_NAME : arrProps.First().Path) : _("Unknown");
            ElementType = arrProps.AllEqual(a => a.Type) ? arrProps.First().Type : _("Unknown");
        }

        public string ElementName
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue(value);
            }
        }

        public string ElementPath
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue(value);
            }
        }

        public string ElementType
        {
            get
            {
                return GetValue<string>();
            }
            set
            {
                SetValue(value);
            }
        }
    }
}
