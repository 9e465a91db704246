// Constructor of WindowManager.AppParentWindow: the parent-window adapter of a tab window and its initial tab.
namespace TorroNix
{
   using TorroNix.HomeView.Models;
   using TorroNix.HomeView.Views;
   using TorroNix.Views;

   partial class WindowManager
   {
      private sealed partial class AppParentWindow
      {
         /// <summary>The tab's type is the window type; the tab's id, when set, is the window id.</summary>
         public AppParentWindow(TabWindow window, ITabModel tab) : base(window, tab?.Type)
         {
            tabId = tab?.Id;
         }
      }
   }
}
