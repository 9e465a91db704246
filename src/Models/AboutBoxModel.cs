/*
 * Gathers everything an about dialog shows into bindable string properties. The constructor fills
 * product data, a configuration report and two embedded text resources. The report collects
 * ConfigDataEntry objects for the app id, cloud connections, servers, the Office plugin and loaded
 * plugins, and each entry formats itself through ToString. Each loading step catches and logs its
 * own exceptions, so a failing source leaves only its own properties null or empty while the
 * others still load. Two commands hand the web address and a mailto link to the shell.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Controls;

using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.Common.WPF.Models;

namespace TorroNix.Models
{
    class AboutBoxModel : ViewModelBase
    {
        /// <summary>
        /// The four loaders do not read each other's properties, and each catches its own
        /// exceptions, so none of them stops the constructor.
        /// </summary>
        public AboutBoxModel()
        {
            GetAssemblyData();
            GetConfigData();
            GetEula();
            GetThirdParties();
        }

        #region Properties

        /// <summary>
        /// Values are stored by the ViewModelBase GetValue and SetValue pair, keyed by the calling
        /// property's name, which raises change notification for bindings.
        /// </summary>
        public string Program
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string Version
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string Copyright
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string Author
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string Company
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string WebAddress
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string MailAddress
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string Eula
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ThirdParties
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string ConfigData
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        #endregion

        #region Commands

        /// <summary>
        /// The Command attribute lets the DevExpress MVVM base expose this method as a bindable
        /// command.
        /// </summary>
        [Command]
        public void VisitSite()
        {
            try
            {
                // Process.Start opens the address with the shell's default handler. If WebAddress
                // is null or no handler is registered, the resulting exception is logged instead
                // of reaching the view.
                System.Diagnostics.Process.Start(this.WebAddress);
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        [Command]
        public void WriteMail()
        {
            try
            {
                // The mailto prefix makes the shell open the default mail client. A null
                // MailAddress concatenates to the bare prefix.
                System.Diagnostics.Process.Start("mailto:" + this.MailAddress);
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        #endregion

        #region Methods

        private void GetEula()
        {
            try
            {
                // Reads the embedded resource by its manifest name. On failure, Eula is set to an
                // empty string so the view binds to empty text rather than null.
                this.Eula = Helper.GetContentOfResourceFile("TorroNix.Resources.EULA.txt", true);
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                this.Eula = string.Empty;
            }
        }

        private void GetThirdParties()
        {
            try
            {
                // Same pattern as GetEula, applied to the third-party notice resource.
                this.ThirdParties = Helper.GetContentOfResourceFile("TorroNix.Resources.ThirdParties.txt", true);
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                this.ThirdParties = string.Empty;
            }
        }

        /// <summary>
        /// Assembly-Informationen abrufen
        /// </summary>
        private void GetAssemblyData()
        {
            try
            {
                // All seven assignments share one try block. An exception partway through leaves
                // the later properties at their default null.
                this.Program = GetProgramName();
                this.Version = UtilityFunctions.ApplicationVersion;
                this.Copyright = UtilityFunctions.ApplicationCopyright;
                this.Company = UtilityFunctions.ApplicationCompany;
                this.Author = GetAuthor();
                this.WebAddress = GetWebAddress();
                this.MailAddress = GetMailAddress();
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        private string GetProgramName()
        {
            // Reads the product attribute declared directly on the executing assembly. An assembly
            // without one yields an empty string, otherwise the first attribute's Product is used.
            object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false);

            if (attributes.Length == 0)
            {
                return string.Empty;
            }

            return ((System.Reflection.AssemblyProductAttribute)attributes[0]).Product;
        }

        /// <summary>
        /// Returns a fixed value; nothing here is read from assembly metadata.
        /// </summary>
        private string GetAuthor()
        {
            return "Max Beispiel";
        }

        /// <summary>
        /// Fixed value. VisitSite passes it to the shell.
        /// </summary>
        private string GetWebAddress()
        {
            return "http://www.dms-hersteller.example";
        }

        /// <summary>
        /// Fixed value. WriteMail prefixes it with mailto.
        /// </summary>
        private string GetMailAddress()
        {
            return "support@dms-hersteller.example";
        }

        private void GetConfigData()
        {
            try
            {
                // The order of adding fixes the order of the report: app id, clouds, servers,
                // Office plugin, then plugins.
                var data = new List<ConfigDataEntry>();
                data.Add(GetAppId());
                data.AddRange(GetCloudData());
                data.AddRange(GetServerData());
                data.Add(GetOfficePlugin());
                data.AddRange(GetPluginData());

                var configData = new StringBuilder();

                foreach (var item in data)
                {
                    // Every entry adds a line even when its ToString is empty because its Name is
                    // blank. Multi-line entries already end in a newline, so AppendLine leaves a
                    // blank line after them that separates the blocks.
                    configData.AppendLine(item.ToString());
                }

                // Assigned only after every entry has been built. If any helper throws, ConfigData
                // keeps its previous value, which is null at construction.
                ConfigData = configData.ToString();
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        /// <summary>
        /// App-ID abfragen
        /// </summary>
        private AppIdEntry GetAppId()
        {
            // ToString prints nothing when the app id is blank, so an empty id costs only an empty
            // line in the report.
            return new AppIdEntry() { Name = Helper.AppId };
        }
        /// <summary>
        /// DMS-Cloud-Daten abfragen
        /// </summary>
        private CloudData[] GetCloudData()
        {
            var data = new List<CloudData>();

            var clouds = ConnectionManager.GetCloudConnections();

            foreach (var item in clouds)
            {
                // One entry per cloud connection, copying its name, client id and login state.
                data.Add(new CloudData() { Name = item.Name, ClientId = item.ClientId, Connected = item.Connected });
            }

            return data.ToArray();
        }

        /// <summary>
        /// DMS-Server-Daten abfragen
        /// </summary>
        private ServerData[] GetServerData()
        {
            var data = new List<ServerData>();

            var servers = ConnectionManager.GetServers();

            foreach (var item in servers)
            {
                // One entry per server. Version comes from an as-cast, so it is null when
                // ContentConnection is not a ServerConnection; the version line is then omitted.
                data.Add(new ServerData()
                {
                    Name = item.Name,
                    Url = item.Uri,
                    Connected = item.Connected,
                    Version = (item.ContentConnection as MelnoTec.DMS.Connection.ServerConnection)?.ServerVersion
                });
            }

            return data.ToArray();
        }

        /// <summary>
        /// Plugin-Daten abfragen
        /// </summary>
        private PluginData[] GetPluginData()
        {
            // The executing assembly's location serves as the base that plugin paths are shown
            // relative to.
            Uri executingAssembly = new Uri(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string pluginPath = String.Empty;

            var data = new List<PluginData>();

            var pluginsArray = PluginManager.Instance.AllPlugins;

            foreach (var item in pluginsArray)
            {
                try
                {
                    Uri itemPath = new Uri(item.Metadata.AssemblyPath);
                    // MakeRelativeUri works on URI separators, and these are then swapped for the
                    // platform's separator. Example: base C:\App\Main.exe and plugin
                    // C:\App\Plugins\X.dll give Plugins/X.dll, then Plugins\X.dll.
                    pluginPath = executingAssembly.MakeRelativeUri(itemPath).ToString().Replace('/', Path.DirectorySeparatorChar);
                }
                catch
                {
                    // If the Uri cannot be built or made relative, the raw assembly path is shown
                    // instead. pluginPath is reassigned on every iteration, so no value carries
                    // over between plugins.
                    pluginPath = item.Metadata.AssemblyPath;
                }

                // FullName is filled only when it differs from DisplayName, so the bracketed
                // suffix never repeats the name. A plugin counts as incompatible only when its
                // status carries WrongAPIVersion.
                data.Add(new PluginData()
                {
                    Name = item.Metadata.DisplayName,
                    FullName = (!item.Metadata.Name.Equals(item.Metadata.DisplayName)) ? item.Metadata.Name : string.Empty,
                    Compatible = !item.Status.HasFlag(PluginCompatibilityStatus.WrongAPIVersion),
                    Version = item.Metadata.Version,
                    Path = pluginPath
                });
            }

            return data.ToArray();
        }

        private OfficePluginData GetOfficePlugin()
        {
            var result = new OfficePluginData();

            try
            {
                string path;
                CKVersion version;

                // A false result only marks the plugin as not found. The version and path outputs
                // are still examined afterwards.
                if (!OfficePlugin.FindPlugin(out path, out version))
                {
                    result.PluginNotFound = true;
                }

                // A Zero version is treated like a missing one and not recorded.
                if (version != null && version != CKVersion.Zero)
                {
                    result.Version = version.ToString(1);
                }

                if (!string.IsNullOrWhiteSpace(path))
                {
                    // The path is passed to TruncatePath with 80 as the limit, keeping the report
                    // line short.
                    result.Path = UtilityFunctions.TruncatePath(path, 80);
                }
            }
            catch
            {
                // Any exception marks ErrorsDetected. ToString then reports a problem instead of
                // details, unless PluginNotFound was already set, which it checks first.
                result.ErrorsDetected = true;
            }

            return result;
        }

        #endregion

        #region Private Classes

        public class AppIdEntry : ConfigDataEntry
        {
            public AppIdEntry()
            {
            }

            /// <summary>
            /// Produces one translated line with the id as the format argument, or an empty string
            /// when Name is blank.
            /// </summary>
            public override string ToString()
            {
                if (!string.IsNullOrWhiteSpace(this.Name))
                {
                    return tr._("App-ID: {0}", Name);
                }

                return string.Empty;
            }
        }

        public class CloudData : ConfigDataEntry
        {
            public CloudData() { }

            public string ClientId { get; set; }
            public bool Connected { get; set; }

            /// <summary>
            /// Builds a block of tab-separated lines: the cloud name, the client id if present, and
            /// a login line stating success or failure.
            /// </summary>
            public override string ToString()
            {
                if (string.IsNullOrWhiteSpace(this.Name))
                {
                    return string.Empty;
                }

                StringBuilder sb = new StringBuilder();

                sb.Append(tr._("DMS-Cloud"));
                sb.Append(":\t");
                sb.AppendLine(this.Name);

                if (!string.IsNullOrWhiteSpace(this.ClientId))
                {
                    sb.Append(tr._("Client-ID"));
                    sb.Append(":\t");
                    sb.AppendLine(this.ClientId);
                }

                sb.Append(tr._("Anmeldung"));
                sb.Append(":\t");

                if (this.Connected)
                {
                    sb.AppendLine(tr._("erfolgreich"));
                }
                else
                {
                    sb.AppendLine(tr._("nicht erfolgreich"));
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Basisklasse
        /// </summary>
        public abstract class ConfigDataEntry
        {
            /// <summary>
            /// Name is virtual so that OfficePluginData can pin it to a fixed value.
            /// </summary>
            protected ConfigDataEntry() { }

            public virtual string Name { get; set; }
        }

        public class OfficePluginData : PluginData
        {
            public OfficePluginData()
            {
            }

            /// <summary>
            /// The getter returns a constant and the setter ignores input, so this entry's
            /// blank-name check in ToString never fires.
            /// </summary>
            public override string Name
            {
                get { return "MelveVo Plugin für Microsoft Office"; }
                set { }
            }

            /// <summary>
            /// Wenn technische alle Stricke reißen, dann sind eben alle Plugins kompatibel.
            /// </summary>
            public override bool Compatible
            {
                // Compatible is fixed to true and the setter ignores input, so the base
                // incompatibility line never appears for this entry.
                get { return true; }
                set { }
            }

            public bool PluginNotFound { get; set; }

            public bool ErrorsDetected { get; set; }

            /// <summary>
            /// Precedence: not found, then errors, then the name followed by optional version and
            /// path lines joined with CRLF.
            /// </summary>
            public override string ToString()
            {
                if (string.IsNullOrWhiteSpace(this.Name))
                {
                    return string.Empty;
                }

                if (this.PluginNotFound)
                {
                    return tr._("{0} konnte nicht gefunden werden.", Name);
                }

                if (this.ErrorsDetected)
                {
                    return tr._("Es gab Probleme bei der Ermittlung der Informationen zu {0}.", Name);
                }

                string configData = Name;

                if (!string.IsNullOrWhiteSpace(this.Version))
                {
                    configData += "\r\n" + tr._("Version: {0}", Version);
                }

                if (!string.IsNullOrWhiteSpace(this.Path))
                {
                    configData += "\r\n" + tr._("Pfad: {0}", Path);
                }

                return configData;
            }
        }

        public class PluginData : ConfigDataEntry
        {
            public PluginData() { }

            public string FullName { get; set; }
            public virtual bool Compatible { get; set; }
            public string Version { get; set; }
            public string Path { get; set; }

            /// <summary>
            /// Example: Name "Import", FullName "Vendor.Import", Version "1.2", not compatible, no
            /// path. This gives "Plugin:\tImport [Vendor.Import]", "Version:\t1.2" and the
            /// incompatibility line.
            /// </summary>
            public override string ToString()
            {
                if (string.IsNullOrWhiteSpace(this.Name))
                {
                    return string.Empty;
                }

                StringBuilder sb = new StringBuilder();
                sb.Append(tr._("Plugin"));
                sb.Append(":\t");
                sb.Append(Name);

                if (!string.IsNullOrWhiteSpace(this.FullName))
                {
                    sb.Append(" [" + this.FullName + "]");
                }
                sb.AppendLine();

                if (!string.IsNullOrWhiteSpace(this.Version))
                {
                    sb.Append(tr._("Version"));
                    sb.Append(":\t");
                    sb.AppendLine(this.Version);
                }

                if (!this.Compatible)
                {
                    sb.AppendLine(tr._("Compatible: NEIN!"));
                }

                if (!string.IsNullOrWhiteSpace(this.Path))
                {
                    sb.Append(tr._("Pfad"));
                    sb.Append(":\t");
                    sb.AppendLine(this.Path);
                }

                return sb.ToString();

            }
        }

        public class ServerData : ConfigDataEntry
        {
            public ServerData() { }

            public string Url { get; set; }
            public bool Connected { get; set; }

            public string Version { get; set; }

            /// <summary>
            /// Same layout as CloudData, with a URL line in place of the client id and a version
            /// line appended after the login state.
            /// </summary>
            public override string ToString()
            {
                if (string.IsNullOrWhiteSpace(this.Name))
                {
                    return string.Empty;
                }

                StringBuilder sb = new StringBuilder();

                sb.Append(tr._("DMS-Server"));
                sb.Append(":\t");
                sb.AppendLine(this.Name);

                if (!string.IsNullOrWhiteSpace(this.Url))
                {
                    sb.Append(tr._("URL"));
                    sb.Append(":\t");
                    sb.AppendLine(this.Url);
                }

                sb.Append(tr._("Anmeldung"));
                sb.Append(":\t");

                if (this.Connected)
                {
                    sb.AppendLine(tr._("erfolgreich"));
                }
                else
                {
                    sb.AppendLine(tr._("nicht erfolgreich"));
                }

                if (!string.IsNullOrWhiteSpace(this.Version))
                {
                    sb.Append(tr._("Version"));
                    sb.Append(":\t");
                    sb.AppendLine(this.Version);
                }

                return sb.ToString();
            }
        }

        #endregion
    }
}
