// Tests of the plug-in jobs (MEF loading) and the tlinks test support (empty connection lists on fresh settings, child process with its own command line and plugins folder, the probe plug-in).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using Xunit;

namespace TorroNix.Tests
{
	/// <summary>
	/// Shared setup for the link and plug-in tests: fresh settings with no connections, and a child
	/// process with its own executable folder and command line, whose results come back as text
	/// lines.
	/// </summary>
	internal static class TLinksEnv
	{
		public static string NewDir()
		{
			// Each call gives a new temporary folder that nothing here deletes.
			string d = Path.Combine(Path.GetTempPath(), "tlinks-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(d);
			return d;
		}

		/// <summary>Fresh user settings (temporary ini) and DMS data root; the connection lists read anew (empty).</summary>
		public static void NoConnections()
		{
			string dir = NewDir();
			// The policy points the user ini at a temporary file, so the connection lists come
			// from it and not from the user's real settings.
			Helper.SetPolicy(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["UserIniName"] = Path.Combine(dir, "User.settings.ini") });
			// The data root and the ini must both be set before InitConnections reads the lists.
			DMSConnection.DataRoot = Path.Combine(dir, "dms");
			// Reset first drops any lists already loaded; InitConnections then reads the empty
			// ones.
			ConnectionManager.ResetConnections();
			ConnectionManager.InitConnections();
		}

		/// <summary>
		/// Runs the test assembly's <paramref name="entry"/> class (its static Run(string[])) in a new process (a small launcher built
		/// here) whose command line is <paramref name="args"/> and whose executable lies in <paramref name="exeDir"/>; returns its
		/// "key=value" lines.
		/// </summary>
		public static Dictionary<string, string> RunChild(string mode, string exeDir, string args, string entry = nameof(TLinksChild))
		{
			string exe = Path.Combine(exeDir, "tlinkschild.exe");
			var cp = new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = exe };
			// The launcher reads the test assembly path from TLINKS_TESTS, resolves missing
			// assemblies from that assembly's folder (trying .dll, then .exe) and calls the entry
			// class's Run with its own arguments, so the running executable lies in exeDir while
			// the code comes from the test folder.
			var cr = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(cp,
				"using System; using System.IO; using System.Reflection; class P { static void Main(string[] a) { string t = Environment.GetEnvironmentVariable(\"TLINKS_TESTS\"), d = Path.GetDirectoryName(t);" +
				" AppDomain.CurrentDomain.AssemblyResolve += (s, e) => { foreach (var x in new[] { \".dll\", \".exe\" }) { var f = Path.Combine(d, new AssemblyName(e.Name).Name + x); if (File.Exists(f)) return Assembly.LoadFrom(f); } return null; };" +
				" Assembly.LoadFrom(t).GetType(\"TorroNix.Tests." + entry + "\").GetMethod(\"Run\").Invoke(null, new object[] { a }); } }");
			// Any compile error fails the test, with all errors listed.
			Assert.False(cr.Errors.HasErrors, string.Join("; ", cr.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
			bool mono = Type.GetType("Mono.Runtime") != null;
			// Under Mono the launcher runs through mono, with its quoted path ahead of the
			// arguments.
			var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + args)
			{
				UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = exeDir,
			};
			// The file itself, not the runner's shadow copy: TorroNix.exe lies beside it.
			psi.EnvironmentVariables["TLINKS_TESTS"] = new Uri(typeof(TLinksEnv).Assembly.CodeBase).LocalPath;
			// TLINKS_MODE decides what the child reports: "plugins" runs Plugins, and anything
			// else runs Switches.
			psi.EnvironmentVariables["TLINKS_MODE"] = mode;
			using (var p = Process.Start(psi))
			{
				// Standard error is read in the background while standard output is read to its
				// end, so a full pipe cannot stall the child.
				var err = p.StandardError.ReadToEndAsync();
				string outp = p.StandardOutput.ReadToEnd();
				// After 90 seconds the child is killed, and the output so far goes into the
				// TimeoutException.
				if (!p.WaitForExit(90000)) { p.Kill(); throw new TimeoutException(outp); }
				var d = new Dictionary<string, string>();
				// Only lines holding '=' count; the key ends at the first '=', so a value may
				// contain more, and a repeated key keeps its last value. Example: "a=b=c" gives
				// key a with value "b=c".
				foreach (var l in outp.Split('\n').Select(a => a.TrimEnd('\r')).Where(a => a.Contains('=')))
					d[l.Substring(0, l.IndexOf('='))] = l.Substring(l.IndexOf('=') + 1);
				// An "error" line fails the test, with its text followed by standard error.
				Assert.False(d.ContainsKey("error"), d.TryGetValue("error", out var e) ? e + err.Result : null);
				return d;
			}
		}
	}

	/// <summary>Entry of the child process started by <see cref="TLinksEnv.RunChild"/>; writes "key=value" lines.</summary>
	public static class TLinksChild
	{
		/// <summary>
		/// Each pair is written as one line with newlines in the value escaped; a null value prints
		/// as nothing after '=' and reads back as an empty string.
		/// </summary>
		public static void Run(string[] args)
		{
			try
			{
				foreach (var kv in Environment.GetEnvironmentVariable("TLINKS_MODE") == "plugins" ? Plugins() : Switches())
					Console.WriteLine(kv.Key + "=" + kv.Value?.Replace("\n", "\\n"));
			}
			catch (Exception ex)
			{
				// Any exception becomes one "error" line, with newlines turned to spaces, which
				// the parent turns into a failure.
				Console.WriteLine("error=" + ex.ToString().Replace("\n", " "));
			}
			Console.Out.Flush();
			// Output is flushed first; Exit then ends the process with 0 even if plug-in threads
			// still run, because failures travel in the error line, not in the exit code.
			Environment.Exit(0);
		}

		// The switches as Program.Main and SendLink read them.
		private static IEnumerable<KeyValuePair<string, string>> Switches()
		{
			// Each key reports one CommandLineHelper call on this process's own command line,
			// which the parent set through RunChild's args.
			var r = new Dictionary<string, string>
			{
				["wrappedLink"] = CommandLineHelper.GetWrappedValue("link"),
				["hasWrappedLink"] = CommandLineHelper.HasWrappedValue("link").ToString(),
				["wrappedMissing"] = CommandLineHelper.GetWrappedValue("file"),
				["pmaOrNotify"] = CommandLineHelper.AnyDefined("pma", "notify").ToString(),
				["sme"] = CommandLineHelper.IsDefined("sme").ToString(),
				["dmsuri"] = CommandLineHelper.GetValue("dmsuri"),
				["missingValue"] = CommandLineHelper.GetValue("verify"),
				["noneDefined"] = CommandLineHelper.NotDefined().ToString(),
			};
			return r;
		}

		// A plugins folder beside the executable holds the probe plug-in, as the program's own folder would. ConnectionPlugins is typed
		// with MEF's Lazy<,>, which this project does not reference, so it is read through reflection.
		private static IEnumerable<KeyValuePair<string, string>> Plugins()
		{
			var pm = Singleton<PluginManager, PluginManager>.Instance;
			// Lists each plug-in as Name:Status, joined by commas.
			var r = new Dictionary<string, string> { ["listed"] = string.Join(",", pm.AllPlugins.Select(a => a.Metadata.Name + ":" + a.Status)) };
			var lazies = ((System.Collections.IEnumerable)typeof(PluginManager).GetProperty("ConnectionPlugins").GetValue(pm)).Cast<object>().ToList();
			r["plugins"] = lazies.Count.ToString();
			// Reading Value of the first Lazy creates the plug-in through its importing
			// constructor; an empty list throws here, and Run reports that as an error line.
			var plugin = (IConnectionPlugin)lazies.First().GetType().GetProperty("Value").GetValue(lazies.First());
			// The probe copies the configuration and adds the connection URI under "uri", so
			// addonConfig becomes the greeting, '@' and the URI passed here.
			var addon = plugin.Createinstance("https://tlinks.local/", "id-1", new Dictionary<string, string> { ["greeting"] = "hello" });
			var conf = addon.GetConfiguration().Result;
			r["addonConfig"] = conf["greeting"] + "@" + conf["uri"];
			// Single also checks that the add-in offers exactly one link handler.
			r["handler"] = addon.LinkHandler.Single().CanProcessLink("tlinksprobe").ToString();
			// The plug-in's own code calls the host it received.
			r["fromPlugin"] = (string)plugin.GetType().GetMethod("AskHost").Invoke(plugin, null);
			// The child's own config path, for comparison with what the plug-in got from the host.
			r["configPath"] = Helper.ConfigPath;
			return r;
		}
	}

	/// <summary>Source of the probe connection plug-in, built here and loaded by the PluginManager from the plugins folder in the child process.</summary>
	internal static class ProbePlugin
	{
		/// <summary>
		/// Serves as the plug-in's folder name, as its file name and as the metadata Name that the
		/// listing shows.
		/// </summary>
		public const string PluginName = "TLinksProbe";

		public static void Build(string file)
		{
			// Framework references are taken from the folder of the assembly that holds object.
			string fx = Path.GetDirectoryName(typeof(object).Assembly.Location);
			var refs = new[] { "System.dll", "System.Core.dll", "System.ComponentModel.Composition.dll", "System.Windows.Forms.dll", "WindowsBase.dll" }.Select(a => Path.Combine(fx, a));
			// The plug-in API assembly is referenced where this process loaded it from; the output
			// goes to file.
			var cp = new System.CodeDom.Compiler.CompilerParameters(refs.Concat(new[] { typeof(IConnectionPlugin).Assembly.Location }).ToArray(), file);
			var cr = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(cp, Source);
			Assert.False(cr.Errors.HasErrors, string.Join("; ", cr.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
		}

		/// <summary>
		/// The probe reports as PluginAPIVersion the file version of the API assembly it was built
		/// against, which the test expects the host to list as Compatible. It exports itself as
		/// both plug-in interfaces and takes the host and the connection link in its importing
		/// constructor; AskHost returns the config path, '|' and whether both are one object. Its
		/// add-in acts as its own link handler for "tlinksprobe" and returns the configuration it
		/// got.
		/// </summary>
		private const string Source = @"using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using MelnoTec.DMS.ClientPlugin.API;
[MetadataAttribute, AttributeUsage(AttributeTargets.Class)]
public sealed class ProbeMetaAttribute : Attribute
{
	public string Name { get { return ""TLinksProbe""; } }
	public string DisplayName { get { return ""tlinks probe""; } }
	public string Version { get { return ""1.0""; } }
	public string AssemblyPath { get { return typeof(ProbeMetaAttribute).Assembly.Location; } }
	public string PluginAPIVersion { get { var a = (System.Reflection.AssemblyFileVersionAttribute[])typeof(IDMSPluginMetadata).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false); return a.Length > 0 ? a[0].Version : null; } }
}
[Export(typeof(IConnectionPlugin)), Export(typeof(IDMSPlugin)), ProbeMeta]
public sealed class ProbePlugin : IConnectionPlugin, IDMSPlugin
{
	private readonly IMelveVo m_host;
	private readonly IConnectionLink m_link;
	[ImportingConstructor]
	public ProbePlugin(IMelveVo host, IConnectionLink link) { m_host = host; m_link = link; }
	public string AskHost() { return m_host.GetConfigPath() + ""|"" + ReferenceEquals(m_host, m_link); }
	public Task<ObservableCollection<IConfigItem>> ConfigItems { get { return Task.FromResult(new ObservableCollection<IConfigItem>()); } }
	public IConnectionAddon Createinstance(string connectionUri, string id, Dictionary<string, string> configuration)
	{ var c = new Dictionary<string, string>(configuration); c[""uri""] = connectionUri; return new ProbeAddon { Configuration = c }; }
	public void Dispose() { }
}
public sealed class ProbeAddon : IConnectionAddon, ILinkHandler
{
	public Dictionary<string, string> Configuration;
	public IEnumerable<ILinkHandler> LinkHandler { get { return new ILinkHandler[] { this }; } }
	public IEnumerable<ISystemItem> RootItems { get { return null; } }
	public Task<ObservableCollection<IConfigItem>> ConfigItems { get { return Task.FromResult(new ObservableCollection<IConfigItem>()); } }
	public Task<ObservableCollection<IMenuItem>> MenuItems { get { return Task.FromResult(new ObservableCollection<IMenuItem>()); } }
	public Task<bool> HasDatev { get { return Task.FromResult(false); } }
	public bool Disconnecting() { return true; }
	public void GetActions(IActionContext context, out IEnumerable<IAction> actions, out IEnumerable<IToolbarAction> toolbarActions) { actions = null; toolbarActions = null; }
	public Task<IDictionary<string, string>> GetConfiguration() { return Task.FromResult<IDictionary<string, string>>(Configuration); }
	public Task<IEnumerable<IPluginStatusItem>> GetPluginStatusItems() { return Task.FromResult(Enumerable.Empty<IPluginStatusItem>()); }
	public IEnumerable<IConnectionNotification> GetNotifications(ref object context, ref bool hasChanged) { return null; }
	public IEnumerable<IPhoneLookupResult> LookupPhoneNumber(string phoneNumber) { return null; }
	public IEnumerable<IPluginConfigItem> LoadPluginConfigurationItems() { return null; }
	public void SavePluginConfigurationItems(IEnumerable<IPluginConfigItem> items) { }
	public void ProcessLink(string query, LinkOpenType type, IParentWindow pwin) { }
	public IAppWindow RestoreWindow(IAppParentWindow parent, string restoreId, string restoreParameters) { return null; }
	public bool CanProcessLink(string handleName) { return handleName == ""tlinksprobe""; }
	public void ProcessLink(string query, LinkOpenType type, IParentWindow pwin, LinkFlags flags) { }
	public void Dispose() { }
}
";
	}

	public class PluginJobsTests
	{
		/// <summary>
		/// The Lazy builds the plug-in and runs the child only once for both tests; with Lazy's
		/// default mode, concurrent first reads wait for that one run.
		/// </summary>
		private static readonly Lazy<Dictionary<string, string>> s_plugins = new Lazy<Dictionary<string, string>>(() =>
		{
			string dir = TLinksEnv.NewDir();
			// The plug-in lies under plugins/<name> beside the child's executable, in a file named
			// <name>.Plugin.dll.
			string pdir = Path.Combine(dir, "plugins", ProbePlugin.PluginName);
			Directory.CreateDirectory(pdir);
			ProbePlugin.Build(Path.Combine(pdir, ProbePlugin.PluginName + ".Plugin.dll"));
			// Plugins mode needs no command-line arguments.
			return TLinksEnv.RunChild("plugins", dir, "");
		});

		[Fact]
		public void PluginManagerLoadsCompatiblePluginFromPluginsFolder()
		{
			var r = s_plugins.Value;
			// Exactly one plug-in, the probe, is expected, and its status must be Compatible.
			Assert.Equal(ProbePlugin.PluginName + ":Compatible", r["listed"]);
			Assert.Equal("1", r["plugins"]);
			Assert.Equal("hello@https://tlinks.local/", r["addonConfig"]);
			Assert.Equal("True", r["handler"]);
		}

		[Fact]
		public void PluginReceivesHostAndCallsItThroughIMelveVo()
		{
			var r = s_plugins.Value;
			// The plug-in's call returns the child's config path and True, so the host it received
			// as IMelveVo is the same object as its IConnectionLink.
			Assert.Equal(r["configPath"] + "|True", r["fromPlugin"]);
		}
	}
}
