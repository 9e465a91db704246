/*
 * Names one column and whether it sorts descending; ascending by default.
 */
namespace MelnoTec.DMS
{
    public class SearchOrderColumn
    {
        public SearchOrderColumn()
        {
        }

        public string ColumnName { get; set; }
        public bool Descending { get; set; } = false;
    }
}
