using System ;
using System . Collections . Generic ;
using System . ComponentModel ;
using System . Runtime . Serialization ;
using System . Threading . Tasks ;
using System . Windows . Data ;
using TorroNix . Collections ;
using TorroNix . FileView ;
using TorroNix . SystemItems ;
using MelnoTec . Common . WPF ;
using MelnoTec . DMS . ClientPlugin . API ;
using MelnoTec . SME . GUI . Progress ;
using DevExpress . Data ;
using DevExpress . Xpf . Grid ;
using DevExpress . Xpf . Grid . Native ;
namespace TorroNix . FileView { interface IFileSystemViewService { void Reload ( ) ; void LoadFailed ( TorroNix . SystemItems . BaseItem item ) ; void ExpandNode ( TorroNix . SystemItems . BaseItem item ) ; bool TryGotoFolder ( TorroNix . SystemItems . BaseItem item ) ; Task < TorroNix . SystemItems . BaseItem > GotoPath ( GotoPath p ) ; } interface IFileViewService { void ClearSelection ( ) ; bool GetSelectedItem ( object sender , bool ignoreNoFocus , out TorroNix . SystemItems . BaseItem folder , out List < TorroNix . SystemItems . BaseItem > files ) ; void RenameSelectedElement ( TorroNix . SystemItems . BaseItem item ) ; void BeginDataUpdate ( ) ; void EndDataUpdate ( ) ; } interface IFolderViewService { void ClearSelection ( ) ; bool GetSelectedItem ( object sender , bool ignoreNoFocus , out TorroNix . SystemItems . BaseItem folder , out List < TorroNix . SystemItems . BaseItem > files ) ; void RenameSelectedElement ( TorroNix . SystemItems . BaseItem item ) ; bool TrySelectItem ( TorroNix . SystemItems . BaseItem item ) ; } public enum PreviewMode { None = 0 , Vertical = 1 , Horizontal = 2 } }
