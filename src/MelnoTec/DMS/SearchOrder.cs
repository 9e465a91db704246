/*
 * Plain settable holder for an array of order columns and a language string.
 */
namespace MelnoTec.DMS
{
    public class SearchOrder
    {
        public SearchOrder()
        {
        }

        public SearchOrderColumn[] Columns { get; set; }

        public string Language { get; set; }
    }
}
