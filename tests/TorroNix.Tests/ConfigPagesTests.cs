// Tests of the configuration pages, about and log-file jobs that run without a window: the 2FA sheet's resources, the documentation resource, the log-file selection.
using System;
using System.IO;
using System.Linq;
using TorroNix.Models;
using TorroNix.Reports;
using Xunit;

namespace TorroNix.Tests
{
	public class ConfigPagesTests
	{
		[Fact]
		public void TwoFactorSheetsBuildFromTheirResources()
		{
			// InitTwoFactorModel.GetReport builds one of the two; both read the en_2fa resources
			using (var en = new en_2fa())
			using (var de = new de_2fa())
			{
				Assert.NotNull(en);
				Assert.NotNull(de);
			}
		}

		[Fact]
		public void DocumentationResourceIsFoundUnderTheNameExtractDocumentationReads()
		{
			Assert.NotNull(Helper.GetResourceFileAsByteArray("Doc.DMS-Manager-Doc_Help.DMS-Manager-Doku.chm", null));
		}

		[Fact]
		public void LogFilesAreMarkedAndUnmarkedForSending()
		{
			string dir = Path.Combine(Path.GetTempPath(), "tcfg-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "Log_20240101.log"), "a");
			File.WriteAllText(Path.Combine(dir, "Log_20240102.log"), "b");
			var model = new SendLogfilesModel(null, dir);

			model.SelectAll();
			Assert.True(model.AvailableLogs.All(l => l.MarkedForExport));
			Assert.True(model.CanSendLogFiles());
			Assert.False(model.CanSelectAll());

			model.DeselectAll();
			Assert.True(model.AvailableLogs.All(l => !l.MarkedForExport));
			Assert.False(model.CanSendLogFiles());
		}
	}
}
