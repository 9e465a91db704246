/*
 * Binds one plugin configuration item to the editable config-value model, reading from and writing
 * to the item's Value property. Any exception during load or save is logged and swallowed, so a
 * failure leaves the current value as it was.
 */
using System;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.Config
{
    internal class PluginConfigItemConfigValue<T> : EditableConfigValue<T>
    {
        private IPluginConfigItem m_item;

        public IPluginConfigItem Item => m_item;

        // The plugin item's current value is the starting (and default) value.
        public PluginConfigItemConfigValue(ConfigGroup parent, IPluginConfigItem item, IConfigValueConverter<T> valConv)
            : base(parent, nameof(IPluginConfigItem.Value), item?.Value is T value ? value : default(T), valConv)
        {
            m_item = item;
        }

        internal override void LoadValue()
        {
            try
            {
                if (m_item != null)
                {
                    // The cast throws if the item now holds a non-T value; the catch below logs
                    // this and keeps the old Value.
                    Value = m_valConv.Clone((T)m_item.Value);
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }

        internal override void SaveValue(T value)
        {
            try
            {
                if (m_item != null)
                {
                    // The value is cloned through the converter before it is stored, so the item
                    // does not share a reference with the editor's value.
                    m_item.Value = m_valConv.Clone(value);
                }
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
            }
        }
    }
}
