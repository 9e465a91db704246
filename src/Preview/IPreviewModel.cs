// Model a preview plug-in preloads for an item; told when the shown item's preview info changes.
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.Preview
{
    public interface IPreviewModel
    {
        void UpdatePreviewInfo(IPreviewInfo info);
    }
}
