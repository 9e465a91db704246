// Tests of the plug-in jobs (MEF loading, plug-in links, phone lookup through plug-ins, host services) and the tlinks test support (server on a fresh data root, child process with its own command line and plugins folder, the probe plug-in).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using TorroNix.IPC;
using Xunit;

namespace TorroNix.Tests
{
	internal static class TLinksEnv
	{
		public const string ServerUri = "https://tlinks.local";

		public static string NewDir()
		{
			string d = Path.Combine(Path.GetTempPath(), "tlinks-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(d);
			return d;
		}

		/// <summary>Fresh user settings and DMS data root, connection lists read anew; returns the folder.</summary>
		public static string Reset()
		{
			string dir = NewDir();
			Helper.SetPolicy(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["UserIniName"] = Path.Combine(dir, "User.settings.ini") });
			DMSConnection.DataRoot = Path.Combine(dir, "dms");
			ConnectionManager.ResetConnections();
			ConnectionManager.InitConnections();
			return dir;
		}

		/// <summary>A server added through ConnectionManager (as "add server" does) and logged in as its first user.</summary>
		public static SystemConnection Server(Dictionary<string, string> serverConfig = null)
		{
			Reset();
			if (serverConfig != null)
			{
				var admin = new ServerConnection("setup", ServerUri);
				admin.Login(null, "admin", "secret");
				admin.SetConfigurationStrings(serverConfig);
				admin.Disconnect(false);
			}
			var sc = ConnectionManager.AddServer(new ServerConnection("tlinks", ServerUri));
			if (!sc.Connect(null, "admin", "secret"))
				throw new InvalidOperationException("login failed");
			return sc;
		}

		public static string Upload(SystemConnection sc, string name)
			=> sc.UploadNewFile(DummyProgressStatus.Instance, Constants.RootId, new MemoryStream(Encoding.UTF8.GetBytes("x")), name, new FieldData[0]);

		/// <summary>
		/// Runs the test assembly's <see cref="TLinksChild"/> entry in a new process (a small launcher built here) whose
		/// command line is <paramref name="args"/> and whose executable lies in <paramref name="exeDir"/>; returns its "key=value" lines.
		/// </summary>
		public static Dictionary<string, string> RunChild(string mode, string exeDir, string args)
		{
			string bin = Path.GetDirectoryName(typeof(TLinksEnv).Assembly.Location);
			string exe = Path.Combine(exeDir, "tlinkschild.exe");
			var cp = new System.CodeDom.Compiler.CompilerParameters { GenerateExecutable = true, OutputAssembly = exe };
			var cr = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(cp,
				"class P { static void Main(string[] a) { System.Reflection.Assembly.LoadFrom(System.Environment.GetEnvironmentVariable(\"TLINKS_TESTS\"))" +
				".GetType(\"TorroNix.Tests.TLinksChild\").GetMethod(\"Run\").Invoke(null, new object[] { a }); } }");
			Assert.False(cr.Errors.HasErrors, string.Join("; ", cr.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
			bool mono = Type.GetType("Mono.Runtime") != null;
			var psi = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + args)
			{
				UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = exeDir,
			};
			psi.EnvironmentVariables["TLINKS_TESTS"] = typeof(TLinksEnv).Assembly.Location;
			psi.EnvironmentVariables["TLINKS_MODE"] = mode;
			psi.EnvironmentVariables["TLINKS_DIR"] = exeDir;
			psi.EnvironmentVariables["MONO_PATH"] = bin;
			using (var p = Process.Start(psi))
			{
				var err = p.StandardError.ReadToEndAsync();
				string outp = p.StandardOutput.ReadToEnd();
				if (!p.WaitForExit(90000)) { p.Kill(); throw new TimeoutException(outp); }
				var d = new Dictionary<string, string>();
				foreach (var l in outp.Split('\n').Select(a => a.TrimEnd('\r')).Where(a => a.Contains('=')))
					d[l.Substring(0, l.IndexOf('='))] = l.Substring(l.IndexOf('=') + 1);
				Assert.False(d.ContainsKey("error"), d.TryGetValue("error", out var e) ? e + err.Result : null);
				return d;
			}
		}
	}

	/// <summary>Entry of the child process started by <see cref="TLinksEnv.RunChild"/>; writes "key=value" lines.</summary>
	public static class TLinksChild
	{
		public static void Run(string[] args)
		{
			try
			{
				foreach (var kv in Environment.GetEnvironmentVariable("TLINKS_MODE") == "plugins" ? Plugins() : Switches())
					Console.WriteLine(kv.Key + "=" + kv.Value?.Replace("\n", "\\n"));
			}
			catch (Exception ex)
			{
				Console.WriteLine("error=" + ex.ToString().Replace("\n", " "));
			}
			Console.Out.Flush();
			Environment.Exit(0);
		}

		// The switches as Program.Main and SendLink read them.
		private static IEnumerable<KeyValuePair<string, string>> Switches()
		{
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

		// A plugins folder beside the executable holds the probe plug-in, as the program's own folder would.
		private static IEnumerable<KeyValuePair<string, string>> Plugins()
		{
			var r = new Dictionary<string, string>();
			var sc = TLinksEnv.Server(new Dictionary<string, string> { ["plugin:" + ProbePlugin.PluginName + ":greeting"] = "hello" });
			r["loaded"] = sc.PluginLoadingTask.Wait(30000) ? sc.PluginLoadingTask.Result.ToString() : "timeout";
			// ConnectionPlugins is typed with MEF's Lazy<,>, which this project does not reference.
			r["plugins"] = ((System.Collections.IEnumerable)typeof(PluginManager).GetProperty("ConnectionPlugins").GetValue(Singleton<PluginManager, PluginManager>.Instance)).Cast<object>().Count().ToString();
			r["listed"] = string.Join(",", Singleton<PluginManager, PluginManager>.Instance.AllPlugins.Select(a => a.Metadata.Name + ":" + a.Status));
			var addon = sc.GetAddonByName(ProbePlugin.PluginName);
			var conf0 = addon?.Addon.GetConfiguration().Result;
			r["addonConfig"] = conf0?["greeting"];
			r["addonUri"] = conf0?["uri"];
			r["pluginHandler"] = sc.FindLinkHandler("tlinksprobe", null)?.GetType().Name;
			// A plug-in link as GeneratePluginLink writes its query: URL-safe base64 of "<plugin>/<query>".
			var conf = sc.FindLinkHandler(".conf", null);
			string q = UtilityFunctions.Base64ToUrlBase64(Convert.ToBase64String(Encoding.UTF8.GetBytes(ProbePlugin.PluginName + "/open?x=1")));
			conf.ProcessLink(q, LinkOpenType.Show, null, LinkFlags.None);
			r["confHandler"] = conf.GetType().Name;
			r["processed"] = AppDomain.CurrentDomain.GetData(ProbePlugin.LastLinkKey) as string;
			var phone = MainService.LookupPhoneNumber(new[] { TLinksEnv.ServerUri, "https://unknown.local" }, "0221 4711");
			r["phoneType"] = phone.Type.ToString();
			r["phoneServers"] = string.Join(",", phone.Results.Select(a => a.ConnectionUri));
			r["phoneResults"] = string.Join(",", phone.Results.SelectMany(a => a.Results).Select(a => a.ResultGroup + "/" + a.DisplayText + "/" + string.Join("+", a.Actions.Select(b => b.DisplayName + ":" + b.ActionLink + ":" + b.IsDefault))));
			return r;
		}
	}

	/// <summary>Source of the probe connection plug-in, built here and loaded by the PluginManager from the plugins folder in the child process.</summary>
	internal static class ProbePlugin
	{
		public const string PluginName = "TLinksProbe", LastLinkKey = "tlinks.lastLink";

		public static void Build(string file)
		{
			var cp = new System.CodeDom.Compiler.CompilerParameters(new[] { typeof(IConnectionPlugin).Assembly.Location, "System.dll", "System.Core.dll", "System.ComponentModel.Composition.dll", "System.Windows.Forms.dll", "WindowsBase.dll" }, file);
			var cr = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(cp, Source);
			Assert.False(cr.Errors.HasErrors, string.Join("; ", cr.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));
		}

		private const string Source = @"using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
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
	public IEnumerable<IPhoneLookupResult> LookupPhoneNumber(string phoneNumber)
	{ return phoneNumber == ""0221 4711"" ? new IPhoneLookupResult[] { new PhoneResult() } : null; }
	public IEnumerable<IPluginConfigItem> LoadPluginConfigurationItems() { return null; }
	public void SavePluginConfigurationItems(IEnumerable<IPluginConfigItem> items) { }
	public void ProcessLink(string query, LinkOpenType type, IParentWindow pwin) { AppDomain.CurrentDomain.SetData(""tlinks.lastLink"", query + ""|"" + type); }
	public IAppWindow RestoreWindow(IAppParentWindow parent, string restoreId, string restoreParameters) { return null; }
	public bool CanProcessLink(string handleName) { return handleName == ""tlinksprobe""; }
	public void ProcessLink(string query, LinkOpenType type, IParentWindow pwin, LinkFlags flags) { AppDomain.CurrentDomain.SetData(""tlinks.lastLink"", query); }
	public void Dispose() { }
	sealed class PhoneResult : IPhoneLookupResult
	{
		public string ResultGroup { get { return ""Contacts""; } }
		public string DisplayText { get { return ""Papier GmbH""; } }
		public IEnumerable<IActionLink> Actions { get { return new IActionLink[] { new PhoneAction() }; } }
	}
	sealed class PhoneAction : IActionLink
	{
		public string DisplayName { get { return ""Open""; } }
		public string Link { get { return ""melvevo://contact/1""; } }
		public bool IsDefault { get { return true; } }
	}
}
";
	}

	public class PluginJobsTests
	{
		private static readonly Lazy<Dictionary<string, string>> s_plugins = new Lazy<Dictionary<string, string>>(() =>
		{
			string dir = TLinksEnv.NewDir();
			string pdir = Path.Combine(dir, "plugins", ProbePlugin.PluginName);
			Directory.CreateDirectory(pdir);
			ProbePlugin.Build(Path.Combine(pdir, ProbePlugin.PluginName + ".Plugin.dll"));
			return TLinksEnv.RunChild("plugins", dir, "");
		});

		[Fact]
		public void PluginManagerLoadsPluginFromPluginsFolderForConfiguredConnection()
		{
			var r = s_plugins.Value;
			Assert.Equal("True", r["loaded"]);
			Assert.Equal("1", r["plugins"]);
			Assert.Equal(ProbePlugin.PluginName + ":Compatible", r["listed"]);
			Assert.Equal("hello", r["addonConfig"]);
			Assert.Equal(new Uri(TLinksEnv.ServerUri).ToString(), r["addonUri"]);
			Assert.Equal("ProbeAddon", r["pluginHandler"]);
		}

		[Fact]
		public void PluginLinkIsDecodedAndHandedToItsPlugin()
		{
			var r = s_plugins.Value;
			Assert.Equal(nameof(PluginLinkHandler), r["confHandler"]);
			Assert.Equal("open?x=1|Show", r["processed"]);
		}

		[Fact]
		public void PhoneNumberLookupAsksPluginsOfConnectedServersOnly()
		{
			var r = s_plugins.Value;
			Assert.Equal("Ok", r["phoneType"]);
			Assert.Equal(TLinksEnv.ServerUri, r["phoneServers"]);
			Assert.Equal("Contacts/Papier GmbH/Open:melvevo://contact/1:True", r["phoneResults"]);
		}

		[Fact]
		public void GeneratedActionLinkNamesTheConnectionAndCarriesTheData()
		{
			var sc = TLinksEnv.Server();
			byte[] data = Encoding.UTF8.GetBytes("{\"Action\":\"x\"}");
			string link = PluginBridge.Instance.GenerateActionLink(sc.Id, data, "Probe");
			ActionLink.SplitLink(link, out Uri host, out string owner, out byte[] back);
			Assert.Equal("Probe", owner);
			Assert.Equal(data, back);
			Assert.Same(sc, ConnectionManager.ConnectionForUri(host, out _));
			Assert.Throws<ArgumentException>(() => PluginBridge.Instance.GenerateActionLink(Guid.NewGuid().ToString(), data, "Probe"));
		}
	}
}
