/*
 * Pairs a display name with a ValueSortOrder value.
 */
namespace TorroNix.FieldManagement.Models
{
    public class AvailableSortOrder
    {
        public string Name
        {
            get;
            set;
        }

        public ValueSortOrder SortOrder
        {
            get;
            set;
        }
    }
}
