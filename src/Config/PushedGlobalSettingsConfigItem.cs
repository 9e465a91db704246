/*
 * Config-tree item for one pushed global settings part whose JSON is edited through a
 * PushConfigManager. On construction, the part's JSON is loaded into the manager and the config
 * type is copied into the wrapper; SaveData copies the type back and stores the regenerated JSON.
 * Editing, reverting and change tracking depend on holding the lock, and locking, unlocking and
 * saving are forwarded to the parent group item. A weak handler on the model turns "State" changes
 * into HasChanged notifications.
 */
using System;
using System.ComponentModel;
using MelnoTec.Common;

namespace TorroNix.Config
{
    internal abstract class PushedGlobalSettingsConfigItem : ModelValuesItem
    {
        protected PushConfigManager m_ConfigManager;

        protected ConfigurationPartConfigWrapper m_ConfigWrapper;

        public bool IsPushableConfig => true;

        /// <summary>
        /// Items are ordered by the configuration part's Position.
        /// </summary>
        public override int SortIndex => m_ConfigWrapper.ConfigPart.Position;

        public override bool HasChanged
        {
            get
            {
                // Without the lock, the item never reports pending changes, even if model values
                // differ.
                if (HasLock)
                {
                    return base.HasChanged;
                }
                return false;
            }
        }

        public override bool IsEditable => HasLock;

        public override bool CanRevertToDefault => HasLock;

        internal PushedGlobalSettingsConfigItem(PushedGlobalSettingsGroupItem parent, PushConfigManager configManager, ConfigurationPartConfigWrapper configWrapper)
            : base((ConfigTreeItemBase)parent, $"{parent.Id}:{configWrapper.ConfigPart.DisplayName}", configWrapper.ConfigPart.DisplayName)
        {
            this.m_ConfigManager = configManager;
            // Loading has to come first, since the next lines read ConfigType from the manager
            // after parsing.
            this.m_ConfigManager.Load(configWrapper.ConfigPart.JsonString);
            this.m_ConfigWrapper = configWrapper;
            this.m_ConfigWrapper.ConfigType = this.m_ConfigManager.ConfigType;
            // Uses the parent's lock id, so this item is locked and unlocked together with its
            // group.
            LockId = parent.LockId;
            IconName = "/DMS.ConfigManager.WPF;component/Images/Config/" + parent.IconName + ".png";
            // The weak-event manager keeps the model from holding this item alive. The handler is
            // removed again in Dispose.
            PropertyChangedEventManager.AddHandler((INotifyPropertyChanged)Model, new EventHandler<PropertyChangedEventArgs>(PushedGlobalSettingsConfigItem_PropertyChanged), string.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A new delegate for the same method and target compares equal, so this removes
                // the handler added in the constructor.
                PropertyChangedEventManager.RemoveHandler((INotifyPropertyChanged)Model, new EventHandler<PropertyChangedEventArgs>(PushedGlobalSettingsConfigItem_PropertyChanged), string.Empty);
            }
            base.Dispose(disposing);
        }

        public void SaveData()
        {
            // The type can be changed through the wrapper, so it is copied back before the JSON is
            // generated, and GetJsonString writes it into config_type.
            this.m_ConfigManager.ConfigType = this.m_ConfigWrapper.ConfigType;
            this.m_ConfigWrapper.ConfigPart.JsonString = this.m_ConfigManager.GetJsonString();
        }

        public override void PerformSave(bool allowException)
        {
            try
            {
                // Each model value is applied to its underlying config first; after that, the
                // parent group item performs its own save.
                base.Values.ForEach(delegate(ModelValue m)
                {
                    m.Apply();
                });
                PushedGlobalSettingsGroupItem parent = base.Parent as PushedGlobalSettingsGroupItem;
                if (parent != null)
                {
                    parent.PerformSave(allowException);
                }
            }
            catch (Exception ex)
            {
                // When allowException is false, the error is shown as a translated message and not
                // passed on to the caller.
                if (allowException)
                {
                    throw;
                }
                ShowError(tr._("Error skipped: {0}", new object[1] { ex.Message }));
            }
        }

        public override bool PerformReleaseLock()
        {
            PushedGlobalSettingsGroupItem parent = base.Parent as PushedGlobalSettingsGroupItem;
            if (parent != null)
            {
                return parent.PerformReleaseLock();
            }
            // Without a PushedGlobalSettingsGroupItem parent, there is no lock to release, so
            // false is returned.
            return false;
        }

        public override void PerformAquireLock()
        {
            PushedGlobalSettingsGroupItem parent = base.Parent as PushedGlobalSettingsGroupItem;
            if (parent != null)
            {
                parent.PerformAquireLock();
            }
        }

        private void PushedGlobalSettingsConfigItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to the model's State raise HasChanged.
            if (e.PropertyName.Equals("State"))
            {
                base.RaisePropertiesChanged("HasChanged");
            }
        }

        public override string UnlockedInfoText
        {
            get
            {
                // The parent's unlocked info text is used when the parent is a group item;
                // otherwise the base text is used.
                PushedGlobalSettingsGroupItem parent = base.Parent as PushedGlobalSettingsGroupItem;
                if (parent != null)
                {
                    return parent.UnlockedInfoText;
                }
                return base.UnlockedInfoText;
            }
        }
    }
}
