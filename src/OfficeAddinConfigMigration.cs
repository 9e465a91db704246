using MelnoTec.DMS;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelnoTec.Common;
using TorroNix.Config;

namespace TorroNix
{
    // We need to make some migration from the 10.2.1 version of the client since this was written to a file config instead of the registry.
    // To let the Outlook plugin and the DMS-Manager access the latest modified config and would have a reset after the Client update we implement
    // this kind of temporary config file. First we check if the new file already exists, then we leave this process, otherwise we write the new
    // data from the old settings file to the config file which will be used in the future to provide access between the DMS-Manager/Client and
    // Outlook plugin.

    internal static class OfficeAddinConfigMigration
    {
        /// <summary>Ini file of the old (10.2.1) add-in settings, beside the new JSON file.</summary>
        private const string OutlookAddinSettingsFilename = "AddinSettings.ini";
        /// <summary>
        /// Runs once: only when the old settings file exists and the new JSON file does not yet, so
        /// an existing new file is never overwritten.
        /// </summary>
        internal static void DoMigration()
        {
            string old_filePath = Path.Combine( OutlookAddinSettingsCollector.GetSettingsPath(), OutlookAddinSettingsFilename );
            string new_filePath = OutlookAddinSettingsCollector.GetConfFileName();

            if( File.Exists( old_filePath ) && !File.Exists( new_filePath ) )
            {
                try
                {
                    IniConfig config = new IniConfig( old_filePath );
                    config.Load();
                    IniConfig.ConfigSection section = null;
                    if( config.Sections.HasSection( GlobalIDs.DMSManagerConfigSection ) )
                        section = config.Sections[ GlobalIDs.DMSManagerConfigSection ];

                    // Defaults to false when the section or key is missing.
                    bool showAsMsg = false;
                    if( section != null )
                    {
                        if( section.HasValue( IniConfigGlobalDefs.Config_SaveAsMsg ) )
                        {
                            showAsMsg = section[ IniConfigGlobalDefs.Config_SaveAsMsg ].Value.ToBool();
                        }
                    }


                    string data = null;
                    if( section != null )
                    {
                        if( section.HasValue( "outlook_actions" ) )
                        {
                            data = section[ "outlook_actions" ].Value;
                        }
                    }

                    Dictionary<SystemConnection, List<OutlookActionLinkModel>> connectionMapping = new Dictionary<SystemConnection, List<OutlookActionLinkModel>>();
                    List<OutlookActionLinkModel> localActions = new List<OutlookActionLinkModel>();

                    if( !string.IsNullOrEmpty( data ) )
                    {
                        try
                        {
                            // A parse failure is logged and leaves both action lists empty, but
                            // the new file is still written with the remaining settings.
                            var configEntries = JsonConvert.DeserializeObject<List<OutlookActionLinkModel>>(data);
                            foreach( var actionModel in configEntries )
                            {
                                ActionLink.SplitLink( actionModel.ActionLink, out Uri configUri, out string plugInName, out byte[] authData );
                                actionModel.PlugInName = plugInName;
                                actionModel.SaveAsMsg = showAsMsg;

                                // MAPI import and dashboard actions have no server behind them and
                                // are kept as local actions.
                                if( plugInName.Equals(GlobalIDs.PlugIn_MapiImport) || plugInName.Equals( MelnoTec.DMS.Connection.DMSConnection.DASHBOARD ) )
                                {
                                    localActions.Add( actionModel );
                                    continue;
                                }

                                var conn = TorroNix.ConnectionManager.ConnectionForUri( configUri, out string tmpPassword );
                                // Actions whose server is no longer configured are dropped.
                                if( conn != null )
                                {
                                    // Actions are grouped per connection, keeping one list per
                                    // connection.
                                    if( !connectionMapping.TryGetValue( conn, out List<OutlookActionLinkModel> mappingList ) )
                                    {
                                        mappingList = new List<OutlookActionLinkModel>();
                                        connectionMapping.Add( conn, mappingList );
                                    }

                                    mappingList.Add( actionModel );
                                }
                            }
                        }
                        catch( Exception ex )
                        {
                            Logging.WriteException( ex );
                        }
                    }

                    OfficeAddinConfiguration config2 = new OfficeAddinConfiguration();
                    config2.SaveAsMsg = showAsMsg;
                    // The language is set only if translations are loaded; otherwise the default
                    // is kept.
                    if( tr.Instance != null )
                        config2.Language = TranslationManager.CurrentLanguage;
                    config2.LocallyConfiguredOutlookActions = localActions.ToArray();
                    config2.PushedActions = connectionMapping.Select( x => new OfficeAddinServerActionsCollection() { Uri = x.Key.ConnectionUri.ToString(), Name = x.Key.Name, OutlookActions = x.Value.ToArray() } ).ToArray();
                    File.WriteAllText( new_filePath, JsonConvert.SerializeObject( config2, Newtonsoft.Json.Formatting.Indented ) );
                }
                catch( Exception ex )
                {
                    Logging.WriteException( ex );
                }
            }
        }
    }
}
