// Service through which SearchViewModel reaches its SearchView (DevExpress MVVM service).
namespace TorroNix.FileView
{
    internal interface ISearchViewService
    {
    }
}
