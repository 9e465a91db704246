/*
 * Config tree item for the list of file extensions in General.PreferOpen, wrapped around the
 * shared ConfigManager value. Three commands add, edit and remove entries, with add and edit going
 * through an EditFileType dialog hosted by the model's helper service. Every command needs the
 * config value to be modifiable. Editing also needs exactly one selected entry, and removing at
 * least one.
 */
using TorroNix.Config.Views;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace TorroNix.Config
{
    internal class LocalConfigFiletypesItem : ModelValuesItem
    {
        public ModelValue<System.Collections.ObjectModel.ObservableCollection<string>> PreferOpen { get; } 
            = new ModelValue<System.Collections.ObjectModel.ObservableCollection<string>>(Singleton<ConfigManager, ConfigManager>.Instance.General.PreferOpen);

        public LocalConfigFiletypesItem(ConfigTreeItemBase parent) : base(parent, "PreferOpen", tr._("Configure files to open locally"))
        {
            IconName = "Documents.ExcludeGroup_16x16";
            AddEntryCommand = new DelegateCommand(PerformAddEntry, () => PreferOpen.ConfigValue.CanModify);
            EditEntryCommand = new DelegateCommand(PerformEditEntry, () => PreferOpen.ConfigValue.CanModify && SelectedItems.Count == 1);
            RemoveEntryCommand = new DelegateCommand(PerformRemoveEntry, () => PreferOpen.ConfigValue.CanModify && SelectedItems.Count > 0);
            InitModelValues();
        }

        

        public DelegateCommand AddEntryCommand { get; }

        public DelegateCommand EditEntryCommand { get; }
        public DelegateCommand RemoveEntryCommand { get; }

        public List<String> SelectedItems { get; } = new List<string>();

        public override FrameworkElement EditControl => new FileTypesConfig() { DataContext = this };
        
        public override int SortIndex => 120;

        private void PerformAddEntry()
        {
            EditFileType win = new EditFileType();
            // Adding passes the whole current list as ForbiddenExtensions. Editing passes the list
            // without the entry being edited.
            win.ForbiddenExtensions = PreferOpen.Value;
            if (Model.HelperService.HostDialog(win) == true)
            {
                PreferOpen.Value.Add(win.GetExtension());
            }
        }

        private void PerformEditEntry()
        {
            String entry = SelectedItems.First();
            EditFileType win = new EditFileType();
            win.ForbiddenExtensions = PreferOpen.Value.Where(extension => extension != entry);
            win.Extension = entry;
            // The entry is replaced at the same index only when the dialog is confirmed and the
            // text changed. The value stored is win.GetExtension(), not win.Extension.
            if (Model.HelperService.HostDialog(win) == true && win.Extension != entry)
            {
                int index = PreferOpen.Value.IndexOf(entry);
                PreferOpen.Value[index] = win.GetExtension();
            }
        }

        private void PerformRemoveEntry()
        {
            // Iterates a copy of SelectedItems, so a selection that changes while entries are
            // removed cannot break the loop.
            foreach (String entry in SelectedItems.ToArray())
            {
                PreferOpen.Value.Remove(entry);
            }
        }
    }
}
