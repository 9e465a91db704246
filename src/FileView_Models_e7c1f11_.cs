using System ;
using System . Collections . Generic ;
using System . ComponentModel ;
using System . Linq ;
using System . Runtime . Serialization ;
using System . Threading . Tasks ;
using TorroNix . Collections ;
using TorroNix . SystemItems ;
using MelnoTec . DMS ;
using MelnoTec . DMS . ClientPlugin . API ;
using MelnoTec . SME . GUI . Progress ;
namespace TorroNix . FileView . Models { public enum ColumnType { Default , Size , Name , Date , State , PDF , Image , ColumnSettings } interface IFSModel : INotifyPropertyChanged { IParentWindow Window { get ; } TorroNix . SystemItems . BaseItem RootItem { get ; } Task < TorroNix . Collections . IBaseItemCollection > GetChildren ( TorroNix . SystemItems . BaseItem parent ) ; bool HasChildren ( TorroNix . SystemItems . BaseItem item ) ; bool IsItemVisible ( TorroNix . SystemItems . BaseItem parent , TorroNix . SystemItems . BaseItem item ) ; } interface IFileViewParent { IParentWindow Window { get ; } IExtProgressStatus Progress { get ; } IList < string > AutoselectNodes { get ; } void MainWindowActivate ( ) ; Task < TorroNix . SystemItems . BaseItem > GotoPath ( GotoPath p ) ; bool ConfigurableColumns { get ; } Task < System . Tuple < FileViewCustomColumn [ ] , ColumnStates > > GetCurrentColumnState ( TorroNix . SystemItems . BaseItem item , FileViewSystemTreeColumn treeColumn , bool reset ) ; void SaveColumns ( TorroNix . SystemItems . BaseItem item , FileViewSystemTreeColumn treeColumn , bool ? minorChanges ) ; void UpdateAllowedActions ( ViewActions actions , TorroNix . AllowedActionFlags flags ) ; void MoveForward ( ) ; bool CanMoveForward ( ) ; void MoveBackward ( ) ; bool CanMoveBackward ( ) ; } }
