namespace TorroNix.Config
{
    /// <summary>
    /// Wertklasse für einfache Config-Items
    /// </summary>
    class SimpleValueConfigValue<T> : EditableConfigValue<T>
    {
        private bool m_readOnly;

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="parent">Parent der Wertklasse</param>
        /// <param name="name">Klarer Name</param>
        /// <param name="readOnly">Gibt an, ob der Wert nicht geändert werden darf</param>
        /// <param name="value">Der Wert der geladen wird.</param>
        /// <param name="defaultValue">Default-Wert, falls er mal benötigt wird.</param>
        /// <param name="valConv">Konverter für den Wert</param>
        public SimpleValueConfigValue(ConfigGroup parent, string name, bool readOnly, T value, T defaultValue = default(T), IConfigValueConverter<T> valConv = null)
            : base(parent, name, defaultValue, valConv)
        {
            m_readOnly = readOnly;
            // Throws if no converter was set; assumes the base supplies one when valConv is null.
            m_value = m_valConv.Clone(value);//Man will nicht den Änderungen der gegebenen Instanz unterworfen sein
        }

        /// <summary>
        /// Nothing is read from storage; the value exists only in memory.
        /// </summary>
        internal override void LoadValue()
        {
            // Dieser ValueHolder ist nicht persistent.  
            // Der Wert wird über den Konstruktor uebergeben
        }

        internal override void SaveValue(T value)
        {
            // Dieser ValueHolder ist nicht persistent.  
            // Der Wert wird über den Konstruktor uebergeben
        }

        /// <summary>
        /// Value and default are set to separate clones of the same input so that, afterwards, the
        /// value equals the default and the default indicator must be re-evaluated.
        /// </summary>
        internal void UpdateValueAndDefaultValue(T newValue)
        {
            m_value = m_valConv.Clone(newValue);
            m_defValue = m_valConv.Clone(newValue);
            RaisePropertyChanged(nameof(DefaultVisible));
        }

        /// <summary>
        /// True while the value differs from the default, so the reset-to-default mark is shown.
        /// </summary>
        public bool DefaultVisible => !Equal(Value, DefaultValue);

        public override bool CanModify
        {
            get
            {
                // The read-only flag overrides whatever the base permits.
                if (m_readOnly)
                    return false;

                return base.CanModify;
            }
        }
    }
}
