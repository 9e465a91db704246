/*
 * Exposes the configuration items of each add-on attached to one system connection as editable
 * model values, and hands the edited items back to their add-ons. Items are loaded lazily on the
 * first enumeration of GetModelValues and cached per add-on. Each model value wraps the same
 * IPluginConfigItem object that is stored in the cache. Edits are therefore written into the
 * cached items, and Save passes those lists back to their add-ons.
 */
using System;
using System.Collections.Generic;
using MelnoTec.DMS.ClientPlugin.API;

namespace TorroNix.Config
{
    internal class PluginConfigGroup : ConfigGroup
    {
        /// <summary>
        /// Source of the add-on list; the group's display name is also taken from this connection's
        /// Name.
        /// </summary>
        private SystemConnection connection;

        /// <summary>
        /// Null until LoadItems runs; Save depends on it having been filled by an earlier
        /// enumeration of GetModelValues.
        /// </summary>
        private Dictionary<IConnectionAddon, List<IPluginConfigItem>> itemsForAddon;

        public PluginConfigGroup(IGroupParent parent, SystemConnection connection)
            : base(parent, connection.Name)
        {
            this.connection = connection;
        }

        /// <summary>
        /// Being an iterator, nothing runs (not even LoadItems) until the result is enumerated.
        /// Items whose ValueType is neither String nor Boolean produce no model value.
        /// </summary>
        public IEnumerable<ModelValue> GetModelValues()
        {
            LoadItems();
            foreach (KeyValuePair<IConnectionAddon, List<IPluginConfigItem>> item in itemsForAddon)
            {
                foreach (IPluginConfigItem item2 in item.Value)
                {
                    switch (item2.ValueType)
                    {
                        case PluginConfigItemValueType.String:
                            // No converter is passed, so the config value gets a null converter.
                            yield return new ModelValue<string>(new PluginConfigItemConfigValue<string>(this, item2, null));
                            break;
                        case PluginConfigItemValueType.Boolean:
                            yield return new ModelValue<bool>(new PluginConfigItemConfigValue<bool>(this, item2, null));
                            break;
                    }
                }
            }
        }

        private void LoadItems()
        {
            // Loads only once; later calls reuse the cached items, so add-ons attached to the
            // connection afterwards are not picked up.
            if (itemsForAddon == null)
            {
                itemsForAddon = new Dictionary<IConnectionAddon, List<IPluginConfigItem>>();
                foreach (SystemConnection.AddonInfo plugin in connection.Plugins)
                {
                    IConnectionAddon addon = plugin.Addon;
                    // Plugins without an add-on are skipped. Dictionary.Add throws if the same
                    // add-on appears twice.
                    if (addon != null)
                    {
                        itemsForAddon.Add(addon, new List<IPluginConfigItem>(addon.LoadPluginConfigurationItems()));
                    }
                }
            }
        }

        internal virtual void Save()
        {
            foreach (KeyValuePair<IConnectionAddon, List<IPluginConfigItem>> item in itemsForAddon)
            {
                // Add-ons with no items are not asked to save.
                if (item.Value.Count > 0)
                {
                    item.Key.SavePluginConfigurationItems(item.Value);
                }
            }
        }
    }
}
