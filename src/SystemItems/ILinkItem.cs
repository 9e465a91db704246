/*
 * A link item names its source by id, and SourceRemoved is called when that source goes away.
 */
namespace TorroNix.SystemItems
{
    internal interface ILinkItem
    {
        string SourceId { get; }

        void SourceRemoved();
    }
}
