/*
 * Holds one metadata field of a folder together with a FieldFlags bit set and a default value. The
 * Optional and Continue properties do not store anything of their own: both read and write bits of
 * the same Flags value.
 */
using MelnoTec.DMS.Connection.Types;

using System;

namespace TorroNix
{
    /// <summary>
    /// Modulfrafe, welche die Information aus den Metadaten des Ordners haelt.
    /// </summary>
    class MetadataFolderField
    {
        public MetadataFolderField(MetadataField field, FieldFlags flags, string defaultValue)
        {
            this.MetadataField = field;
            this.Flags = flags;
            this.DefaultValue = defaultValue;
        }

        public MetadataField MetadataField { get; private set; }

        /// <summary>
        /// Feld soll Angezeigt aber nicht gestespeichert werden.
        /// </summary>
        public bool Optional
        {
            // True exactly when the Optional bit is set. The setter ORs the bit in or masks it out
            // and leaves every other bit in Flags untouched.
            get { return this.Flags.HasFlag(FieldFlags.Optional); }
            set
            {
                if (value)
                {
                    this.Flags |= FieldFlags.Optional;
                }
                else
                {
                    this.Flags &= ~FieldFlags.Optional;
                }
            }
        }

        /// <summary>
        /// Metadaten sollen fortgschriebvn werden.
        /// </summary>
        public bool Continue
        {
            // Continue is the inverse of the NoContinue bit. When Flags lacks NoContinue, for
            // example with no flags set, Continue reads true; setting it to false turns NoContinue
            // on.
            get { return !this.Flags.HasFlag(FieldFlags.NoContinue); }
            set
            {
                if (value)
                {
                    this.Flags &= ~FieldFlags.NoContinue;
                }
                else
                {
                    this.Flags |= FieldFlags.NoContinue;
                }
            }
        }

        private FieldFlags m_flags;
        public FieldFlags Flags
        {
            get { return m_flags; }
            set { m_flags = value; }
        }

        public string DefaultValue { get; set; }
    }
}
