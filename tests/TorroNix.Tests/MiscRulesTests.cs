// Rules and error paths under the miscellaneous jobs: update information fields, display texts, new names, download lists, Office checks, log folder.
using System;
using System.Collections.Generic;
using System.IO;
using MelnoTec.DMS.Connection.Types;
using TorroNix.Models;
using TorroNix.Notifications;
using TorroNix.SystemItems;
using Xunit;

namespace TorroNix.Tests
{
	public class MiscRulesTests
	{
		[Fact]
		public void UpdateInformationNeedsVersionLinkAndInstallerAndPrefersDetailedNames()
		{
			Assert.Empty("".ParseToUpdateInformation());
			Assert.False(new Dictionary<string, string> { ["Version"] = "2.0", ["LinkInfo"] = "x" }.IsValidUpdateInformation());
			Assert.True(((Dictionary<string, string>)null).SetUpdateInformationDefaults().IsValidUpdateInformation());

			var layered = "{\"Version\":{\"de\":\"2.0\"},\"LinkInfo\":{\"de\":\"https://i\"},\"LinkDetails\":{\"de\":\"https://d\"},\"Installer\":{\"de\":\"s.exe\"}}".ParseToUpdateInformation(true);
			Assert.Equal("2.0", layered.VersionName());
			Assert.Equal("https://d", layered.LinkName());
			layered["TitleVersion"] = "2.0 (Frühjahr)";
			Assert.Equal("2.0 (Frühjahr)", layered.VersionName());
			Assert.Contains("https://i", layered.InfoMessagePortable());
			Assert.False(layered.IsValidSignature());
			Assert.Equal(string.Empty, layered.UpdateInstallerParameters());
		}

		[Theory]
		[InlineData(14 * 24 * 60, true, "2 weeks")]
		[InlineData(29 * 60, true, "1 day")]   // 1 day 5 hours: only the largest unit
		[InlineData(2 * 60, true, "2 hours")]
		[InlineData(1, true, "1 minute")]
		[InlineData(0, false, "1 minute")]     // without seconds less than a minute shows as one minute
		public void TimespanTextShowsTheLargestUnit(int minutes, bool withSeconds, string text)
		{
			var span = minutes == 29 * 60 ? new TimeSpan(1, 5, 0, 0) : TimeSpan.FromMinutes(minutes);
			Assert.Equal(text, new TimespanDisplayHelper(span, withSeconds).Text);
		}

		[Theory]
		[InlineData("Bericht.docx", true, "", "Bericht (2).docx")]
		[InlineData("Bericht (2).docx", true, "Bericht (3).docx", "Bericht (4).docx")]
		[InlineData("Ordner", false, "ordner (3)|Ordner (2)", "Ordner (4)")]
		[InlineData("Ordner.v1", false, "", "Ordner.v1 (2)")]
		public void NewNameCountsOnPastExistingNames(string name, bool isFile, string existing, string expected)
		{
			var names = new List<string>(existing.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
			Assert.Equal(expected, BgJobs.GenNewName(name, isFile, names));
		}

		[Fact]
		public void DownloadInfoSplitsItemIdFromRelativePath()
		{
			var sc = MiscTestEnv.Connect();
			FileItem file = MiscTestEnv.Upload(sc, "a.txt", "a", null);

			var withPath = new FileSystemActions.FileDownloadInfo(file.Id + @"|Projekte\2024|alt", sc);
			Assert.Equal(file.Id, withPath.Item.Id);
			Assert.Equal(@"Projekte\2024|alt", withPath.Path);
			Assert.Equal(string.Empty, new FileSystemActions.FileDownloadInfo(file.Id, sc).Path);
			Assert.Null(new FileSystemActions.FileDownloadInfo("0|x", sc).Item); // the root folder is no file
		}

		[Fact]
		public void OfficeChecksAcceptOnlyKnownExtensions()
		{
			Assert.True(OfficeHelper.IsExtensionValid(".DOCX", ".doc"));
			Assert.False(OfficeHelper.IsExtensionValid(".docx", ".xlsx"));
			Assert.False(OfficeHelper.CanConvertToPdf(PDFConversionSource.All, ".txt"));
			Assert.False(OfficeHelper.CanConvertToPdf(PDFConversionSource.MainServiceSaveFile, ".pptx")); // PowerPoint only unrestricted
		}

		[Fact]
		public void LogFileListNeedsAnExistingFolder()
		{
			Assert.Throws<ArgumentException>(() => new SendLogfilesModel(null, Path.Combine(MiscTestEnv.NewDir(), "missing")));
			Assert.Empty(new SendLogfilesModel(null, MiscTestEnv.NewDir()).AvailableLogs);
		}
	}
}
