/*
 * Holds a navigation target: a server connection, structure and content paths, and a tree flag.
 */
namespace TorroNix
{
	using System;

	using MelnoTec.DMS.App.Connect;

	class GotoPath
	{
		public SystemConnection Server = null;
		public string[] StructurePath = null;
		public string[] ContentPath = null;
		public Boolean TryKeepTree = false;
	}
}
