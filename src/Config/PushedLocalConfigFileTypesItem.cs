/*
 * Backs an editor for the list of file extensions held in the PreferOpen setting of a pushed local
 * configuration. The constructor wraps PreferOpen in a ModelValue and builds add, edit and remove
 * commands. These commands are enabled only while PreferOpen.ConfigValue.CanModify holds, and edit
 * and remove also depend on how many entries SelectedItems holds. Add and edit open an
 * EditFileType dialog through the model's helper service, and all three change PreferOpen.Value in
 * place.
 */
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.Mapping;
using TorroNix.Config.Views;
using DevExpress.Mvvm;
using System.Collections.Generic;
using System.Linq;

namespace TorroNix.Config
{
    class PushedLocalConfigFileTypesItem : PushedGlobalSettingsConfigItem
    {
        /// <summary>
        /// Entries chosen in the view; the edit and remove commands read it, so their CanExecute
        /// results depend on its count.
        /// </summary>
        public List<string> SelectedItems { get; } = new List<string>();

        internal PushedLocalConfigFileTypesItem(PushedGlobalSettingsGroupItem parent, ConfigurationPartConfigWrapper configWrapper)
            : base(parent, new PushedLocalConfigFileTypesConfigManager(), configWrapper)
        {
            var fileTypesConfig = m_ConfigManager as PushedLocalConfigFileTypesConfigManager;
            PreferOpen = new ModelValue<System.Collections.ObjectModel.ObservableCollection<string>>(fileTypesConfig.General.PreferOpen);

            AddEntryCommand = new DelegateCommand(PerformAddEntry, () => this.PreferOpen.ConfigValue.CanModify);
            // Edit needs exactly one selected entry, which PerformEditEntry relies on when it
            // takes First().
            EditEntryCommand = new DelegateCommand(PerformEditEntry, () => this.PreferOpen.ConfigValue.CanModify && this.SelectedItems.Count == 1);
            RemoveEntryCommand = new DelegateCommand(PerformRemoveEntry, () => this.PreferOpen.ConfigValue.CanModify && this.SelectedItems.Count > 0);

            InitModelValues();
        }

        public ModelValue<System.Collections.ObjectModel.ObservableCollection<string>> PreferOpen { get; private set; }

        public DelegateCommand AddEntryCommand { get; }

        public DelegateCommand EditEntryCommand { get; }

        public DelegateCommand RemoveEntryCommand { get; }

        public override System.Windows.FrameworkElement EditControl => new TorroNix.Config.Views.FileTypesConfig() { DataContext = this };

        private void PerformAddEntry()
        {
            var view = new TorroNix.Config.Views.EditFileType();
            view.ForbiddenExtensions = this.PreferOpen.Value;
            // HostDialog returns a nullable bool; a null result counts as cancelled, so nothing is
            // added.
            if (this.Model.HelperService.HostDialog(view).GetValueOrDefault())
            {
                this.PreferOpen.Value.Add(view.GetExtension());
            }
        }

        private void PerformEditEntry()
        {
            var oldValue = this.SelectedItems.First();
            var view = new TorroNix.Config.Views.EditFileType();
            // The entry being edited is left out of the forbidden list so the dialog accepts it
            // unchanged.
            view.ForbiddenExtensions = this.PreferOpen.Value.Where(a => a != oldValue);
            view.Extension = oldValue;
            // An unchanged extension skips the write; otherwise the new value replaces the old one
            // at the same index, keeping the list order.
            if (this.Model.HelperService.HostDialog(view).GetValueOrDefault() && view.Extension != oldValue)
            {
                int index = this.PreferOpen.Value.IndexOf(oldValue);
                this.PreferOpen.Value[index] = view.GetExtension();
            }
        }

        private void PerformRemoveEntry()
        {
            // Iterates a copy, so the loop is unaffected if SelectedItems changes while entries
            // are removed.
            foreach (var x in this.SelectedItems.ToArray())
            {
                this.PreferOpen.Value.Remove(x);
            }
        }
    }
}
