// Stand-in for MelnoTec.WpfControls.TypeErrorCode (maker's upload control library): error codes a copy/upload job reports (as text in its "Code" parameter).
namespace MelnoTec.WpfControls
{
	public enum TypeErrorCode
	{
		None, DBFileExists, DBFileExistsVersioning, DBFolderExists, AccessDenied, Unknown,
	}
}
