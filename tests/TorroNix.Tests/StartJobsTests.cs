// Tests of the start arguments the program writes for itself (setup relaunch, protocol handlers, .dmslink files, notification and
// phone links, desktop shortcuts, the tray's autostart entry), read in a child process as Program.Main and SendLink read them.
// (Program, MainActions and WindowManager hold WPF types and don't load under Mono.)
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
			Assert.Equal(expected, RunChild(dir, args)[key]);
		}

		// As TLinksEnv.RunChild, with StartJobsChild as the child's entry.
		private static Dictionary<string, string> RunChild(string exeDir, string args)
		{
			string exe = Path.Combine(exeDir, "startchild.exe");
			var cp = new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = exe };
			var cr = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(cp,
				"using System; using System.IO; using System.Reflection; class P { static void Main(string[] a) { string t = Environment.GetEnvironmentVariable(\"TLINKS_TESTS\"), d = Path.GetDirectoryName(t);" +
				" AppDomain.CurrentDomain.AssemblyResolve += (s, e) => { foreach (var x in new[] { \".dll\", \".exe\" }) { var f = Path.Combine(d, new AssemblyName(e.Name).Name + x); if (File.Exists(f)) return Assembly.LoadFrom(f); } return null; };" +
				" Assembly.LoadFrom(t).GetType(\"TorroNix.Tests.StartJobsChild\").GetMethod(\"Run\").Invoke(null, null); } }");
			Assert.False(cr.Errors.HasErrors, string.Join("; ", cr.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
			bool mono = Type.GetType("Mono.Runtime") != null;
			var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + args)
			{
				UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = exeDir,
			};
			psi.EnvironmentVariables["TLINKS_TESTS"] = new Uri(typeof(StartJobsTests).Assembly.CodeBase).LocalPath;
			using (var p = Process.Start(psi))
			{
				string outp = p.StandardOutput.ReadToEnd();
				if (!p.WaitForExit(90000)) { p.Kill(); throw new TimeoutException(outp); }
				var d = outp.Split('\n').Select(a => a.TrimEnd('\r')).Where(a => a.Contains('=')).ToDictionary(a => a.Substring(0, a.IndexOf('=')), a => a.Substring(a.IndexOf('=') + 1));
				Assert.False(d.ContainsKey("error"), d.TryGetValue("error", out var e) ? e : null);
				return d;
			}
		}
	}

	/// <summary>Entry of the child process of <see cref="StartJobsTests"/>: the start decisions of Program.Main, RunDMSApp and SendLink.</summary>
	public static class StartJobsChild
	{
		public static void Run()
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
