using System . Collections . Generic ;
using System . Reflection ;
using System . Windows ;
using System . Windows . Controls ;
using System . Windows . Data ;
using System . Windows . Documents ;
using System . Windows . Input ;
using System . Windows . Media ;
using System . Windows . Media . Animation ;
using System . Windows . Media . Imaging ;
using System . Windows . Navigation ;
using System . Windows . Shapes ;
namespace TorroNix . FieldManagement . Models { interface IConfigModel { bool IsReadOnly { get ; } bool IsValid { get ; } bool HasChanges { get ; } string GetConfig ( ) ; int DefaultHeight { get ; } } interface IEditObject { string Header { get ; } string IconName { get ; } string Name { get ; } string FieldType { get ; } bool IsReadOnly { get ; } bool IsValid { get ; } bool HasChanges { get ; } bool SaveChanges ( ) ; void RevertChanges ( ) ; IConfigModel ConfigModel { get ; } } interface IFieldMgmtService { void TrySelectItem ( TorroNix . SystemItems . BaseItem parent , string id ) ; } public enum DisplayMode { TextOnly , ImageOnly , ImageAndText , None = TextOnly } public enum ValueSortOrder { Custom , Alphanumeric , Natural , None = Custom } }
