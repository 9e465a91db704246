/*
 * Phone settings group whose seven values come from the supplied IniConfig and can be replaced by
 * values from a separate ini file next to the executable. ReadOverrideIniFile runs first in the
 * constructor, so the override fields are filled before the value objects exist. Each value then
 * gets two delegates, one reporting whether the override section exists and one returning the
 * matching override field. The delegates read the fields each time they are called, but the
 * override file itself is read only once, at construction.
 */
using System.IO;
using MelnoTec.Common;

namespace TorroNix.Config
{
    internal class PhoneConfigGroup : ConfigGroup
    {
        /// <summary>
        /// True when the override file has the section; it answers every HasGlobalValue delegate,
        /// so a key missing from a present section still counts as overridden, with a null or false
        /// value.
        /// </summary>
        private bool m_tapiSectionAvailable;
        private bool m_overrideConfigActive;
        private string m_overrideLine;
        private string m_overrideExtPrefix;
        private string m_overrideCountryCode;
        private string m_overrideAreaCode;
        private string m_overrideIntPhonePrefix;
        private bool m_overrideShowNotifications;

        private readonly IniConfigValue<bool> m_enabled;
        private readonly IniConfigValue<string> m_line;
        private readonly IniConfigValue<string> m_extPrefix;
        private readonly IniConfigValue<string> m_countryCode;
        private readonly IniConfigValue<string> m_areaCode;
        private readonly IniConfigValue<string> m_intPhonePrefix;
        private readonly IniConfigValue<bool> m_showNotifications;

        public PhoneConfigGroup( IGroupParent parent, string name, IniConfig config )
            : base( parent, name )
        {
            ReadOverrideIniFile();

            m_enabled = new IniConfigValue<bool>( this, at.Get( "-1783950002" ), config, at.Get( "-1783946625" ), at.Get( "-1783949988" ), true );

            m_line = new IniConfigValue<string>( this, at.Get( "-1783949911" ), config, at.Get( "-1783946625" ), at.Get( "-1783949902" ) );

            m_extPrefix = new IniConfigValue<string>( this, at.Get( "-1783949950" ), config, at.Get( "-1783946625" ), at.Get( "-1783949923" ) );

            m_countryCode = new IniConfigValue<string>( this, at.Get( "-1783949848" ), config, at.Get( "-1783946625" ), at.Get( "-1783949883" ), at.Get( "-1783949870" ) );

            m_areaCode = new IniConfigValue<string>( this, at.Get( "-1783950811" ), config, at.Get( "-1783946625" ), at.Get( "-1783950795" ) );

            m_intPhonePrefix = new IniConfigValue<string>( this, at.Get( "-1783950847" ), config, at.Get( "-1783946625" ), at.Get( "-1783950832" ) );

            m_showNotifications = new IniConfigValue<bool>( this, at.Get( "-1783946664" ), config, at.Get( "-1783946625" ), at.Get( "-1783950742" ), false );


            // Each pair of delegates captures fields of this instance and reads them each time it
            // is invoked.
            Enabled.HasGlobalValue = () => m_tapiSectionAvailable;
            Enabled.GetGlobalValue = () => m_overrideConfigActive;

            Line.HasGlobalValue = () => m_tapiSectionAvailable;
            Line.GetGlobalValue = () => m_overrideLine;

            ExtPrefix.HasGlobalValue = () => m_tapiSectionAvailable;
            ExtPrefix.GetGlobalValue = () => m_overrideExtPrefix;

            CountryCode.HasGlobalValue = () => m_tapiSectionAvailable;
            CountryCode.GetGlobalValue = () => m_overrideCountryCode;

            AreaCode.HasGlobalValue = () => m_tapiSectionAvailable;
            AreaCode.GetGlobalValue = () => m_overrideAreaCode;

            IntPhonePrefix.HasGlobalValue = () => m_tapiSectionAvailable;
            IntPhonePrefix.GetGlobalValue = () => m_overrideIntPhonePrefix;

            ShowNotifications.HasGlobalValue = () => m_tapiSectionAvailable;
            ShowNotifications.GetGlobalValue = () => m_overrideShowNotifications;
        }



        public IniConfigValue<bool> Enabled => m_enabled;

        public IniConfigValue<string> Line => m_line;

        public IniConfigValue<string> ExtPrefix => m_extPrefix;

        public IniConfigValue<string> CountryCode => m_countryCode;

        public IniConfigValue<string> AreaCode => m_areaCode;

        public IniConfigValue<string> IntPhonePrefix => m_intPhonePrefix;

        public IniConfigValue<bool> ShowNotifications => m_showNotifications;

        private void ReadOverrideIniFile()
        {
            // The path is the executable's folder, a separator, the executable's name without
            // extension, and a suffix; for C:\App\Client.exe it starts with C:\App\Client.
            IniConfig overrideIni = new IniConfig( Path.GetDirectoryName( System.Windows.Forms.Application.ExecutablePath ) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension( System.Windows.Forms.Application.ExecutablePath ) + at.Get( "-1783931929" ) );
            if( overrideIni.Sections.HasSection( at.Get( "-1783950775" ) ) )
            {
                m_tapiSectionAvailable = true;
                var section = overrideIni.Sections[at.Get( "-1783950775" )];
                // Keys absent from the section leave their fields at null for text or false for
                // switches.
                if( section.HasValue( at.Get( "-1783950755" ) ) )
                {
                    // The stored text goes through UtilityFunctions.ToBool to become a switch
                    // value.
                    m_overrideConfigActive = UtilityFunctions.ToBool( section[at.Get( "-1783950755" )].Value );
                }

                if( section.HasValue( at.Get( "-1783950685" ) ) )
                {
                    m_overrideLine = section[at.Get( "-1783950685" )].Value;
                }

                if( section.HasValue( at.Get( "-1783950672" ) ) )
                {
                    m_overrideExtPrefix = section[at.Get( "-1783950672" )].Value;
                }

                if( section.HasValue( at.Get( "-1783950708" ) ) )
                {
                    m_overrideCountryCode = section[at.Get( "-1783950708" )].Value;
                }

                if( section.HasValue( at.Get( "-1783950690" ) ) )
                {
                    m_overrideAreaCode = section[at.Get( "-1783950690" )].Value;
                }

                if( section.HasValue( at.Get( "-1783950609" ) ) )
                {
                    m_overrideIntPhonePrefix = section[at.Get( "-1783950609" )].Value;
                }

                if( section.HasValue( at.Get( "-1783946573" ) ) )
                {
                    m_overrideShowNotifications = UtilityFunctions.ToBool( section[at.Get( "-1783946573" )].Value );
                }
            }
            else
            {
                // Without the section, no value reports an override.
                m_tapiSectionAvailable = false;
            }
        }
    }
}
