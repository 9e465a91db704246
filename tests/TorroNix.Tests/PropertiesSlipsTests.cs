// Properties dialog jobs reachable without WPF: the folder content line of a multi-folder selection. (EditPropertiesModel, SystemConnection, VersionPropertiesObjectModel,
// the field picker and the editor templates hold WPF types and don't load under Mono.)
using MelnoTec.DMS.Connection.Types;
using TorroNix.PropertiesManagement.Models.ObjectModels;
using TorroNix.PropertiesManagement.Models.TabModels;
using Xunit;

namespace TorroNix.Tests
{
	public class PropertiesSlipsTests
	{
		[Fact]
		public void FolderContentLine_CountsFoldersAndFiles()
		{
			var a = new FolderPropertiesObjectModel(parent: null) { FolderInfo = new FolderInfo { Id = "1", NumFolders = 1, NumFiles = 2 } };
			var b = new FolderPropertiesObjectModel(parent: null) { FolderInfo = new FolderInfo { Id = "2", NumFiles = 1 } };
			var tab = new MultiFoldersPropertiesTabModel(null, new FolderGroupPropertiesObjectModel(a, b));
			Assert.Equal("1 Ordner, 3 Dateien", tab.FolderContent);
		}
	}
}
