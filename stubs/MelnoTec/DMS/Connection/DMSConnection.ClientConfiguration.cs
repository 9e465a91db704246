// Stand-in for MelnoTec.DMS.Connection.DMSConnection (DMS server client), part 3: the user's client configuration, composed at log-in from the pushed configuration parts as a server does.
using System.Collections.Generic;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.DMS.DesktopAddin.Actions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TorroNix;
using TorroNix.Config;

namespace MelnoTec.DMS.Connection
{
	public partial class DMSConnection
	{
		/// <summary>Lays the pushed values over the server's own "ClientConfiguration": per group of parts the configuration with the lowest Position whose
		/// CredentialIds name the user, one of its groups or Common; each value {"ClientConfig": text} becomes {"Value": text, "ConfigType": config_type}
		/// under the client's name for it (the language also under "LanguageSettings", where TranslationInstance reads it).</summary>
		private void ComposeClientConfiguration(StoreData d, Dictionary<string, string> configuration)
		{
			var ids = Memberships(d, m_userId);
			ids.Add(CKCredentialIds.Common);
			var configs = d.ConfigParts.Select(p => p.Configs.Where(c => c.CredentialIds.Any(ids.Contains)).OrderBy(c => c.Position).FirstOrDefault())
				.Where(c => !string.IsNullOrEmpty(c?.JsonString)).ToList();
			if (configs.Count == 0) return;
			var result = configuration.TryGetValue("ClientConfiguration", out var own) && !string.IsNullOrEmpty(own) ? JObject.Parse(own) : new JObject();
			var names = ClientNames().ToList();
			foreach (var pushed in configs.Select(c => JObject.Parse(c.JsonString)))
				foreach (var n in names)
				{
					var text = pushed[n.PushedGroup]?[n.PushedValue]?[ClientConfig.Key];
					if (text == null) continue;
					var value = new JObject { [AppConfig.VALUE] = text, [AppConfig.CONFIGTYPE] = pushed[PushConfigManager.ConfigTypeName] };
					if (n.Client == ConfigManager.Instance.General.Languages) value["LanguageSettings"] = text;
					result.Merge(new JObject { [n.ClientGroup] = new JObject { [n.Client.Name] = value } });
				}
			configuration["ClientConfiguration"] = result.ToString(Formatting.None);
		}

		/// <summary>Each value of the pushed pages (group and value name in their JSON) with the client's value that takes it: the pushed managers' groups
		/// and ConfigManager's groups are paired by their property names, and so are the values in them.</summary>
		private static IEnumerable<(string PushedGroup, string PushedValue, string ClientGroup, ConfigValueBase Client)> ClientNames()
		{
			var client = ConfigManager.Instance;
			foreach (var manager in new PushConfigManager[] { new PushedLocalConfigGeneralConfigManager(), new PushedLocalConfigFileTypesConfigManager(), new PushedLocalConfigPhoneConfigManager(), new PushedOfficeAddInConfigManager() })
				foreach (var g in manager.GetType().GetProperties().Where(p => typeof(PushGroup).IsAssignableFrom(p.PropertyType)))
				{
					var pushed = (PushGroup)g.GetValue(manager);
					var group = (ConfigGroup)typeof(ConfigManager).GetProperty(g.Name).GetValue(client);
					foreach (var v in pushed.GetType().GetProperties().Where(p => typeof(PushValue).IsAssignableFrom(p.PropertyType)))
						yield return (pushed.Name, ((PushValue)v.GetValue(pushed)).Name, group.Name, (ConfigValueBase)group.GetType().GetProperty(v.Name).GetValue(group));
				}
		}
	}
}
