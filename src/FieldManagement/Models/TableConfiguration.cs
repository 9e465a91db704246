/*
 * Serialized form of a table field's configuration: its ordered list of result columns.
 */
namespace TorroNix.FieldManagement.Models
{
    public class TableConfiguration
    {
        public ColumnConfig[] Columns;
    }
}
