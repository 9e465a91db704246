/*
 * Lets a query item read and set the QueryGroupModel it belongs to.
 */
namespace TorroNix.QueryItems
{
    internal interface QuerySon
    {
        QueryGroupModel GetParent();
        void SetParent(QueryGroupModel qgm);
    }
}
