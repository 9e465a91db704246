// Keys of the file system view's layout values stored in a UIState (IntParameters).
namespace TorroNix.FileView.Models
{
    internal static class UIStateKeys
    {
        public const string TreeContentFactor = "tree_content_factor";
        public const string TreeWidth = "tree_width";
        public const string PreviewMode = "preview_mode";
        public const string ContentPreviewHeight = "content_preview_height";
        public const string ContentPreviewWidth = "content_preview_width";
    }
}
