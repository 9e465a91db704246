// Stand-in for MelveVo.Controllertypen.ErrorCategory (error categories of the MelveVo controller library).
namespace MelveVo.Controllertypen
{
	public enum ErrorCategory
	{
		DIRECTORY_CREATE,
		DIRECTORY_RENAME,
		FILE_LOCKED,
		FILE_WRITE
	}
}

// Namespace of the MelveVo library that src/ imports with using but takes no type from (declared empty).
namespace MelveVo.Common.Enums { }
