// Test of the plug-in API: a plug-in built here and loaded by the PluginManager (in a child process with its own plugins folder) receives the host and calls it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using Xunit;

namespace TorroNix.Tests
{
	/// <summary>Entry of the child process: loads the plugins folder beside its executable and lets the plug-in call the host.</summary>
	public static class PluginApiChild
	{
		public static void Run(string[] args)
		{
			try
			{
				// ConnectionPlugins is typed with MEF's Lazy<,>, so the plug-in is taken through reflection.
				var lazies = ((System.Collections.IEnumerable)typeof(PluginManager).GetProperty("ConnectionPlugins").GetValue(Singleton<PluginManager, PluginManager>.Instance)).Cast<object>().ToList();
				object plugin = lazies.Single().GetType().GetProperty("Value").GetValue(lazies.Single());
				Console.WriteLine("fromPlugin=" + plugin.GetType().GetMethod("AskHost").Invoke(plugin, null));
				Console.WriteLine("configPath=" + Helper.ConfigPath);
			}
			catch (Exception ex)
			{
				Console.WriteLine("error=" + ex.ToString().Replace("\n", " "));
			}
			Console.Out.Flush();
			Environment.Exit(0);
		}
	}

	public class PluginApiTests
	{
		private const string Source = @"using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using MelnoTec.DMS.ClientPlugin.API;
[MetadataAttribute, AttributeUsage(AttributeTargets.Class)]
public sealed class HostMetaAttribute : Attribute
{
	public string Name { get { return ""HostProbe""; } }
	public string DisplayName { get { return ""host probe""; } }
	public string Version { get { return ""1.0""; } }
	public string AssemblyPath { get { return typeof(HostMetaAttribute).Assembly.Location; } }
	public string PluginAPIVersion { get { var a = (System.Reflection.AssemblyFileVersionAttribute[])typeof(IDMSPluginMetadata).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false); return a.Length > 0 ? a[0].Version : null; } }
}
[Export(typeof(IConnectionPlugin)), Export(typeof(IDMSPlugin)), HostMeta]
public sealed class HostProbe : IConnectionPlugin, IDMSPlugin
{
	private readonly IMelveVo m_host;
	private readonly IConnectionLink m_link;
	[ImportingConstructor]
	public HostProbe(IMelveVo host, IConnectionLink link) { m_host = host; m_link = link; }
	public string AskHost() { return m_host.GetConfigPath() + ""|"" + ReferenceEquals(m_host, m_link); }
	public Task<ObservableCollection<IConfigItem>> ConfigItems { get { return Task.FromResult(new ObservableCollection<IConfigItem>()); } }
	public IConnectionAddon Createinstance(string connectionUri, string id, Dictionary<string, string> configuration) { return null; }
	public void Dispose() { }
}
";

		[Fact]
		public void PluginReceivesHostAndCallsItThroughIMelveVo()
		{
			string dir = TLinksEnv.NewDir(), pdir = Path.Combine(dir, "plugins", "HostProbe");
			Directory.CreateDirectory(pdir);
			string fx = Path.GetDirectoryName(typeof(object).Assembly.Location);
			var refs = new[] { "System.dll", "System.Core.dll", "System.ComponentModel.Composition.dll", "WindowsBase.dll" }.Select(a => Path.Combine(fx, a));
			var cr = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(new System.CodeDom.Compiler.CompilerParameters(refs.Concat(new[] { typeof(IMelveVo).Assembly.Location }).ToArray(), Path.Combine(pdir, "HostProbe.Plugin.dll")), Source);
			Assert.False(cr.Errors.HasErrors, string.Join("; ", cr.Errors.Cast<System.CodeDom.Compiler.CompilerError>()));

			// Run beside the plugins folder, as the program's executable loads its plugins.
			var r = TLinksEnv.RunChild("pluginapi", dir, "", nameof(PluginApiChild));
			Assert.Equal(r["configPath"] + "|True", r["fromPlugin"]);
		}
	}
}
