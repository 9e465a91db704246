// Rules and error paths under the miscellaneous jobs: update information fields, display texts, new names, Office checks, log folder, item collections.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using MelnoTec.DMS.Connection.Types;
using TorroNix.Collections;
using TorroNix.Models;
using TorroNix.Notifications;
using Xunit;

namespace TorroNix.Tests
{
	public class MiscRulesTests
	{
		[Fact]
		public void UpdateInformationNeedsVersionLinkAndInstallerAndPrefersDetailedNames()
		{
			// An empty string parses to an empty dictionary.
			Assert.Empty("".ParseToUpdateInformation());
			// Version and LinkInfo without Installer are not enough.
			Assert.False(new Dictionary<string, string> { ["Version"] = "2.0", ["LinkInfo"] = "x" }.IsValidUpdateInformation());
			// Defaults also apply to a null dictionary and fill every required field.
			Assert.True(((Dictionary<string, string>)null).SetUpdateInformationDefaults().IsValidUpdateInformation());

			// With true, values given per language are read; each "de" value is expected.
			var layered = "{\"Version\":{\"de\":\"2.0\"},\"LinkInfo\":{\"de\":\"https://i\"},\"LinkDetails\":{\"de\":\"https://d\"},\"Installer\":{\"de\":\"s.exe\"}}".ParseToUpdateInformation(true);
			Assert.Equal("2.0", layered.VersionName());
			// LinkName prefers LinkDetails over LinkInfo.
			Assert.Equal("https://d", layered.LinkName());
			layered["TitleVersion"] = "2.0 (Frühjahr)";
			// Once set, TitleVersion wins over Version.
			Assert.Equal("2.0 (Frühjahr)", layered.VersionName());
			Assert.Contains("https://i", layered.InfoMessagePortable());
			// A record without a signature is not valid, and one without installer parameters
			// gives an empty string.
			Assert.False(layered.IsValidSignature());
			Assert.Equal(string.Empty, layered.UpdateInstallerParameters());
		}

		[Theory]
		[InlineData(14 * 24 * 60, true, "2 weeks")]
		[InlineData(29 * 60, true, "1 day")]   // 1 day 5 hours: only the largest unit
		[InlineData(2 * 60, true, "2 hours")]
		[InlineData(1, true, "1 minute")]
		public void TimespanTextShowsTheLargestUnit(int minutes, bool withSeconds, string text)
		{
			// The 29-hour row is built as 1 day 5 hours to show that only the largest unit
			// appears; 14*24*60 minutes gives 2 weeks.
			var span = minutes == 29 * 60 ? new TimeSpan(1, 5, 0, 0) : TimeSpan.FromMinutes(minutes);
			Assert.Equal(text, new TimespanDisplayHelper(span, withSeconds).Text);
		}

		[Fact]
		public void OfficeChecksAcceptOnlyKnownExtensions()
		{
			// Extensions compare without regard to case, and .docx counts as valid where .doc is
			// asked for.
			Assert.True(OfficeHelper.IsExtensionValid(".DOCX", ".doc"));
			Assert.False(OfficeHelper.IsExtensionValid(".docx", ".xlsx"));
			Assert.False(OfficeHelper.CanConvertToPdf(PDFConversionSource.All, ".txt"));
			Assert.False(OfficeHelper.CanConvertToPdf(PDFConversionSource.MainServiceSaveFile, ".pptx")); // PowerPoint only unrestricted
		}

		[Fact]
		public void LogFileListNeedsAnExistingFolder()
		{
			// A folder that does not exist is refused; an empty one gives an empty list.
			Assert.Throws<ArgumentException>(() => new SendLogfilesModel(null, Path.Combine(MiscTestEnv.NewDir(), "missing")));
			Assert.Empty(new SendLogfilesModel(null, MiscTestEnv.NewDir()).AvailableLogs);
		}

		[Fact]
		public void WrappedCollectionHandlerMayUnsubscribeWhileNotified()
		{
			// The item collections hand a source's changes on to their subscribers; one that leaves during the notice must not
			// break it for the others.
			var source = new ObservableCollection<int>();
			INotifyCollectionChanged wrapped = new WrappedItemCollection<int>(source, null);
			int calls = 0;
			NotifyCollectionChangedEventHandler once = null;
			// This handler removes itself during its first notice.
			once = (s, e) => { calls++; wrapped.CollectionChanged -= once; };
			wrapped.CollectionChanged += once;
			wrapped.CollectionChanged += (s, e) => calls++;
			source.Add(1);
			source.Add(2);
			// Three calls: the first Add reaches both handlers, and the second reaches only the
			// one that stayed.
			Assert.Equal(3, calls);
		}
	}
}
