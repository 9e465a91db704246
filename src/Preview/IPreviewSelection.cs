// A selected part of a previewed document, handed on with the preview info (IPreviewInfo.Selection).
namespace TorroNix.Preview
{
    public interface IPreviewSelection
    {
    }
}
