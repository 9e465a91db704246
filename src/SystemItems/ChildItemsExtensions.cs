/*
 * Blocking wrappers that run asynchronous child-item queries on the thread pool and wait for them.
 * Each returns an array, or null when the query yields no collection.
 */
namespace TorroNix.SystemItems;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Collections;

static class ChildItemsExtensions
{
    public static IEnumerable<BaseItem> GetItemsNonCached(this SystemConnection conn, BaseItem parent, System.Type[] types, bool ignorePermissionDenied)
    {
        // The collection is disposed after its contents are copied into the array. Waiting on
        // Result blocks the caller, and a failure surfaces as an AggregateException.
        using (var coll = Task.Run(async () => await conn.GetItems(parent, types, ignorePermissionDenied)).Result)
        {
            return coll != null ? coll.ToArray() : null;
        }
    }

    public static BaseItem[] GetChildItemsLegacy(this BaseItem item, ViewMode mode)
    {
        IBaseItemCollection coll;
        // Running through Task.Run and waiting on Result blocks the calling thread until the query
        // completes.
        coll = Task.Run(async () => await item.GetChildItems(mode)).Result;
        if (coll == null)
        {
            return null;
        }
        return coll.ToArray();
    }
}
