// Error texts of the preview link check (PreviewItemBase.SplitLink).
namespace TorroNix.Preview
{
    /// <summary>
    /// Only the third text is a format string; its {0} takes the link that was checked.
    /// </summary>
    internal static class C
    {
        public const string PreviewLinkNotValid = "The preview link is empty.";
        public const string PreviewLinkNotFormattedCorrectly = "The preview link is not a well-formed address.";
        public const string PreviewLinkWellFormedAndclientUriScheme = "The preview link \"{0}\" is not a link of this client.";
    }
}
