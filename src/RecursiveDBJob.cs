// Depth-first walk of a DMS container (folder, PAC, server) below Parent, calling the hooks of a recursive job.
using System;
using System.Collections.Generic;
using System.Linq;
using TorroNix.SystemItems;

namespace TorroNix
{
    abstract class RecursiveDBJob : RecursiveJob<BaseItem>
    {
        protected RecursiveDBJob()
        {
            Types = new Type[] { typeof(FolderItem), typeof(FileItem) };
        }

        protected override IEnumerable<BaseItem> Children(BaseItem container)
            => container.Connection.GetItemsNonCached(container, Types, true) ?? Enumerable.Empty<BaseItem>();

        protected override bool IsContainer(BaseItem entry) => entry is FolderItem || entry is PACItem;
    }
}
