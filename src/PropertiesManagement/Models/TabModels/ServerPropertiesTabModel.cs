/*
 * Builds the read-only rows that describe one server connection on a properties tab. The
 * constructor creates Rows and calls ReloadData. ReloadData clears the rows and adds either cloud
 * tenant details or on-premise version and path details, depending on the connection's
 * IsCloudConnection flag. It then adds a license date and the recognised server information
 * values. Size values are scaled to a shared unit, and values with a current amount and a positive
 * allowed amount become progress rows.
 */
using TorroNix.PropertiesManagement.Models.ObjectModels;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace TorroNix.PropertiesManagement.Models.TabModels
{
    class ServerPropertiesTabModel : PropertiesTabModelBase
    {
        private IParentWindow m_ParentWindow;
        private ServerPropertiesObjectModel m_server;
        /// <summary>
        /// Divisor for each unit step; with five unit names, ConvertSizes divides at most four
        /// times, so anything larger stays in TB.
        /// </summary>
        private const long ByteOverflow = 1024;
        /// <summary>
        /// Order matters: the index of each name equals the number of divisions by 1024 that
        /// ConvertSizes applied.
        /// </summary>
        private string[] sizeUnitNames = new string[] { tr._("Byte"), tr._("KB"), tr._("MB"), tr._("GB"), tr._("TB") };

        public ServerPropertiesTabModel(IParentWindow parentWindow, ServerPropertiesObjectModel serverPOM) : base()
        {
            m_ParentWindow = parentWindow;
            m_server = serverPOM;

            Name = tr._("Server");
            // Rows must exist before ReloadData runs, because ReloadData starts with Rows.Clear().
            Rows = new ObservableCollection<ServerPropertiesTabTextRow>();

            ReloadData();
        }


        #region public override functions

        internal override void ReloadData()
        {
            // Clearing first keeps a repeated reload from appending a second copy of every row.
            Rows.Clear();
            ServerName = m_server.Name;

            if(m_server.Connection.IsCloudConnection)
            {
                SetCloudInformation();
                ImageName = "CloudLarge.png";
            }
            else
            {
                SetServerInformation();
                ImageName = "DatabaseLarge.png";
            }

            FillServerInformation();
        }

        /// <summary>
        /// Always false; the tab only displays values and offers nothing to save.
        /// </summary>
        internal override bool HasChanges
        {
            get { return false; }
        }

        #endregion public override functions

        #region binding

        public String ServerName
        {
            get { return GetValue<String>(); }
            set { SetValue<String>(value); }
        }

        public ObservableCollection<ServerPropertiesTabTextRow> Rows
        {
            get { return GetValue<ObservableCollection<ServerPropertiesTabTextRow>>(); }
            set { SetValue<ObservableCollection<ServerPropertiesTabTextRow>>(value); }
        }

        #endregion



        #region private functions

        private void SetServerInformation()
        {
            string version = string.Empty;

            // The as cast yields null for any other connection type; the version row is then still
            // added, with an empty value.
            ServerConnection serverconn = m_server.Connection.ContentConnection as ServerConnection;
            if (serverconn != null)
            {
                version = serverconn.ServerVersion;
            }
            AddTextRow(tr._("Server version"), version);
            AddTextRow(tr._("Path"), m_server.Connection.Uri);
        }

        private void SetCloudInformation()
        {
            string clientId = string.Empty;
            string clientName = string.Empty;

            CloudConnection cloudConn = m_server.Connection.ContentConnection as CloudConnection;
            if (cloudConn != null)
            {
                clientId = cloudConn.ClientId;
                clientName = cloudConn.ClientName;
            }
            AddTextRow(tr._("Selected Tenant"), clientName);
            AddTextRow(tr._("Tenant ID"), clientId);

        }



        /// <summary>
        /// Unknown names return null so FillServerInformation skips them; only the user space entry
        /// is treated as a byte size.
        /// </summary>
        private string GetServerInformationValueName(string name, out bool isSize)
        {
            isSize = false;
            switch(name) 
            {
                case "ALFRESCO_REPOSITORY_USER_SPACE":
                    isSize = true;
                    return tr._("User space");
                case "ALFRESCO_REPOSITORY_DESCRIPTOR":
                    return tr._("Descriptor");
                case "ALFRESCO_REPOSITORY_ACTIVE_USERS":
                    return tr._("Number of users");
                default:
                    return null;
            }
        }

        /// <summary>
        /// Both values are divided together so they share one unit. For example, 1,572,864 and
        /// 10,485,760 become 1536 and 10240, then 1.5 and 10, and the loop stops because 10 &lt;
        /// 1024, giving index 2 (MB). The loop also stops at the last unit.
        /// </summary>
        private void ConvertSizes(ref double currentSize, ref double allowedSize, out string unit)
        {
            int units;
            for (units = 0; units < sizeUnitNames.Length - 1; units++)
            {
                if(Math.Max(currentSize, allowedSize) < ByteOverflow)
                {
                    break;
                }
                currentSize /= ByteOverflow;
                allowedSize /= ByteOverflow;
            }
            unit = sizeUnitNames[units];
        }

        private string GetText(string currentValue, string allowedValue, bool isSize, out double currentSize, out double allowedSize)
        {         
            string result = null;
            currentSize = 0;
            // A failed parse leaves 0, and parsing uses the current culture; the string checks
            // below still test the raw inputs.
            double.TryParse(currentValue, out currentSize);
            allowedSize = 0;
            double.TryParse(allowedValue, out allowedSize);
            if(isSize)
            {
                string unit = null;
                ConvertSizes(ref currentSize, ref allowedSize, out unit);
                // With no current value only the allowed amount is shown; if both are empty this
                // yields "0.00" with the byte unit.
                if (string.IsNullOrEmpty(currentValue))
                {
                    result = string.Format("{0:N2} {1}", allowedSize, unit);
                }
                else
                {
                    if (string.IsNullOrEmpty(allowedValue))
                    {
                        result = string.Format("{0:N2} {1}", currentSize, unit);
                    }
                    else
                    {
                        // Index 2 is reused so both numbers carry the same unit, e.g. "1.50 MB /
                        // 10.00 MB".
                        result = string.Format("{0:N2} {2} / {1:N2} {2}", currentSize, allowedSize, unit);
                    }
                }
            }
            else
            {
                // Non-size values are shown as the raw strings, unparsed; if both are empty the
                // result is the allowed string itself.
                if (string.IsNullOrEmpty(currentValue))
                {
                    result = allowedValue;
                }
                else
                {
                    if (string.IsNullOrEmpty(allowedValue))
                    {
                        result = currentValue;
                    }
                    else 
                    {
                        result = currentValue + " / " + allowedValue;
                    }
                }
            }
            return result;
        }

        private void FillServerInformation()
        { 

            DateTime dateTime;
            string validUntil;
            // The license row is added only when the configuration dictionary exists, holds the
            // key, and the value parses exactly as yyyy-MM-dd; otherwise it is silently omitted.
            if (
                m_server.Connection?.Configuration?.Configuration != null &&
                m_server.Connection.Configuration.Configuration.TryGetValue("license_valid_until", out validUntil) &&
                DateTime.TryParseExact(validUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime)
                )
            {
                AddTextRow(tr._("License valid until"), dateTime.ToShortDateString());
            }

            if (m_server.ServerInformation != null)
            {
                foreach (ServerInformationValue serverInformation in m_server.ServerInformation)
                {
                    bool isSize;
                    string name = GetServerInformationValueName(serverInformation.Name, out isSize);
                    if (!string.IsNullOrEmpty(name))
                    {
                        double currentNumber, allowedNumber;
                        string text = GetText(serverInformation.CurrentValue, serverInformation.AllowedValue, isSize, out currentNumber, out allowedNumber);
                        // A progress bar needs both strings and an allowed amount above 0, which
                        // also keeps the ratio below from dividing by zero.
                        if (!string.IsNullOrEmpty(serverInformation.CurrentValue) && !string.IsNullOrEmpty(serverInformation.AllowedValue) && allowedNumber > 0)
                        {
                            int min = 0, max = 10000;
                            // The ratio is unchanged by unit scaling, since both numbers were
                            // divided by the same factor. The ratio maps to 0..10000 and is
                            // clamped, so 1.5 of 10 gives 1500 and usage over the limit stops at
                            // 10000. The int cast truncates.
                            AddProgressRow(name, text, min, max, Math.Max(Math.Min((int) (max * currentNumber / allowedNumber), max), min));
                        }
                        else
                        {
                            AddTextRow(name, text);
                        }
                    }
                }
            }

        }

        private void AddTextRow(string label, string text)
        {
            Rows.Add(new ServerPropertiesTabTextRow() { Label = label, Text = text, ShowProgressBar = false});
        }

        private void AddProgressRow(string label, string text, int min, int max, int value)
        {
            Rows.Add(new ServerPropertiesTabTextRow() { Label = label, Text = text, ShowProgressBar = true, MinValue = min, MaxValue = max, CurrentValue = value });
        }

        #endregion
    }


    /// <summary>
    /// One row type serves both text rows and progress rows; MinValue, MaxValue and CurrentValue
    /// are set only when ShowProgressBar is true.
    /// </summary>
    class ServerPropertiesTabTextRow
    {
        public string Label { get; set; }
        public string Text { get; set; }
        public bool ShowProgressBar { get; set; }
        public int MinValue { get; set; }
        public int MaxValue { get; set; }
        public int CurrentValue { get; set; }
    }
}
