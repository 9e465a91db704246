// Tests of the start arguments the program writes for itself (setup relaunch, protocol handlers, .dmslink files, notification and
// phone links, desktop shortcuts, the tray's autostart entry), read in a child process as Program.Main and SendLink read them.
// (Program, MainActions and WindowManager hold WPF types and don't load under Mono.)
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace TorroNix.Tests
{
	public class StartJobsTests
	{
		[Theory]
		[InlineData("setup", "setup", "True")]
		[InlineData("\"DMSPAConnects://tlinks.local/https/dms/42\"", "link", "https://tlinks.local/https/dms/42")]
		[InlineData("\"DMSPAConnect://c1/melvevo?id=7\"", "link", "http://c1/melvevo?id=7")]
		[InlineData("--open \"start.dmslink\"", "link", "http://c1/melvevo?id=8")]
		[InlineData("-connection \"http://c1/melvevo?id=9\"", "link", "http://c1/melvevo?id=9")]
		[InlineData("dms://http://c1/melvevo?id=10", "link", "http://c1/melvevo?id=10")]
		[InlineData("--url=https://tlinks.local/dms", "startUri", "https://tlinks.local/dms")]
		[InlineData("--clientid=c0ffee", "startUri", "cloud://c0ffee")]
		[InlineData("-background", "tray", "True")]
		public void ArgumentFormReachesItsHandling(string args, string key, string expected)
		{
			string dir = TLinksEnv.NewDir();
			// A .dmslink file holds the link (MelveVo.Link association: --open "%1").
			File.WriteAllText(Path.Combine(dir, "start.dmslink"), "http://c1/melvevo?id=8\r\n");
			Assert.Equal(expected, TLinksEnv.RunChild("start", dir, args, nameof(StartJobsChild))[key]);
		}
	}

	/// <summary>Entry of the child process of <see cref="StartJobsTests"/>: the start decisions of Program.Main, RunDMSApp and SendLink.</summary>
	public static class StartJobsChild
	{
		public static void Run(string[] args)
		{
			try
			{
				Console.WriteLine("setup=" + CommandLineHelper.AnyDefined("setup", "unsetup"));
				Console.WriteLine("link=" + CommandLineHelper.GetWrappedValue("link"));
				Console.WriteLine("startUri=" + CommandLineHelper.StartUri());
				Console.WriteLine("tray=" + CommandLineHelper.AnyDefined("pma", "notify", "background"));
			}
			catch (Exception ex)
			{
				Console.WriteLine("error=" + ex.ToString().Replace("\n", " "));
			}
			Console.Out.Flush();
			Environment.Exit(0);
		}
	}
}
