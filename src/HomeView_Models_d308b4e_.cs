using System . Collections . Generic ;
using System . Collections . ObjectModel ;
using MelnoTec . DMS . ClientPlugin . API ;
using System . Runtime . CompilerServices ;
using System . Collections ;
using System . Windows . Media ;
using MelnoTec . SME . GUI . Progress ;
using System . Collections . Specialized ;
using System ;
using System . ComponentModel ;
using System . Globalization ;
using System . Linq ;
using System . Runtime . Serialization ;
using System . Threading . Tasks ;
using System . Windows . Data ;
using MelnoTec . Common . WPF ;
namespace TorroNix . HomeView . Models { enum HomeViewNotificationType { Info , Warning , Error } interface IHomeViewContent { HomeViewModel Parent { get ; } string Name { get ; } string BackgroundImage { get ; } Color ? HighlightColor { get ; } IList MenuItems { get ; } ObservableCollection < object > ToolItems { get ; } IMenuItemModel SelectedMenuItem { get ; set ; } string Notification { get ; } HomeViewNotificationType NotificationType { get ; } } interface IMenuItemModel { IMenuItem Item { get ; } } interface ITabModel { string Title { get ; } string Id { get ; } string Type { get ; } bool IsFixed { get ; } Task < bool > Close ( ) ; string IconName { get ; } bool CanBeFavorite { get ; } bool IsFavorite { get ; set ; } bool HasHighlight { get ; } Color HighlightColor { get ; } void SaveFocus ( ) ; void RestoreFocus ( ) ; void OnWindowManagerClosing ( ) ; void OnActivated ( ) ; } }
