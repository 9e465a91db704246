/*
 * Pair of Office and Outlook strings with a null-aware static equality: two nulls are equal, one
 * null is unequal, otherwise both strings must compare equal with string.Compare.
 */
namespace TorroNix.Config
{
    public class OfficeConfiguration
    {
        public OfficeConfiguration()
        {
        }

        public string Office { get; set; }
        public string Outlook { get; set; }

        public static bool Equals(OfficeConfiguration a, OfficeConfiguration b)
        {
            if (a == null && b == null) return true;
            if (a == null || b == null) return false;
            return string.Compare(a.Office, b.Office) == 0 && string.Compare(a.Outlook, b.Outlook) == 0;
        }
    }
}
