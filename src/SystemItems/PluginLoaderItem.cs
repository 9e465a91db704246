/*
 * A fixed, childless tree entry with id pluginloader, a puzzle icon and the translated name
 * Services; SetName discards the value, so the name cannot change.
 */
using TorroNix.Collections;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Common;
using System.Threading.Tasks;

namespace TorroNix.SystemItems
{
    internal class PluginLoaderItem : BaseItem
    {
        public PluginLoaderItem(SystemConnection conn)
            : base(conn, "pluginloader")
        {
            IconName = "Puzzle";
        }

        public override string Name
        {
            get
            {
                string value = "Services";

                return tr._(value);
            }
        }

        public override void SetName(IParentWindow pwin, string value)
        {
        }

        protected override uint SortLevel => 0;

        /// <summary>
        /// Returns null rather than a task; HasChildren and VisibleChild report false for every
        /// mode.
        /// </summary>
        public override Task<IBaseItemCollection> GetChildItems(ViewMode mode)
        {
            return null;
        }

        public override bool HasChildren(ViewMode mode)
        {
            return false;
        }

        public override bool VisibleChild(ViewMode mode, BaseItem item)
        {
            return false;
        }
    }
}
