// Properties dialog jobs reachable without WPF: a version asked for by its id, as EditPropertiesModel asks the DMS replacement;
// the folder content line of a multi-folder selection. (EditPropertiesModel, SystemConnection, VersionPropertiesObjectModel,
// the field picker and the editor templates hold WPF types and don't load under Mono.)
using System.IO;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using TorroNix.PropertiesManagement.Models.ObjectModels;
using TorroNix.PropertiesManagement.Models.TabModels;
using TorroNix.SystemItems;
using Xunit;

namespace TorroNix.Tests
{
	public class PropertiesSlipsTests
	{
		// The file's last version as EditPropertiesModel keys it (file id, IdSeparator, MaxVersion) and asks the DMS
		// replacement for it by that id (SystemConnection.GetVersions hands it on); the answer's Id is matched with MainId.
		[Fact]
		public void VersionAskedForById_ComesBackWithItsData()
		{
			using (new TempDataRoot())
			{
				var c = new ServerConnection("srv", "http://propsrv/", "TorroNix");
				Assert.True(new LoginHelper(c, LoginHandling.GetSimpleLoginHandler(null, c, "admin", "Secret1")).PerformLogin(false, true));
				string id = c.CreateFile(DummyProgressStatus.Instance, "0", "a.txt", new MemoryStream(new byte[] { 1 }), null);
				c.CreateVersion(new VersionInfo { Id = id, Version = "1.0.0", FieldData = new[] { new FieldData { FieldId = "f", Data = "first" } } });
				c.CreateVersion(new VersionInfo { Id = id, Version = "2.0.0", FieldData = new[] { new FieldData { FieldId = "f", Data = "second" } } });

				FileDataInfo fdi = c.GetFiles(new[] { id }, GetFilesFlag.None).Single();
				VersionInfo version = c.GetVersions(new[] { fdi.Id + VersionGroupItem.IdSeparator + fdi.MaxVersion }, true).Single();
				Assert.Equal(id, version.Id);
				Assert.Equal("2.0.0", version.Version);
				Assert.Equal("second", version.FieldData.Single().Data);
			}
		}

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
