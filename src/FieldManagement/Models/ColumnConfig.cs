/*
 * Holds only a column name.
 */
namespace TorroNix.FieldManagement.Models
{
    public class ColumnConfig
    {
        public string Name
        {
            get;
            set;
        }
    }
}
