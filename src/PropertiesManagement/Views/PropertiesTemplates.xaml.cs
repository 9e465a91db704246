/*
 * Code-behind for the properties resource dictionary; its one handler lets a click on an element
 * toggle the CheckEdit held in that element's Tag.
 */
using MelnoTec.Common.WPF.WPFRessource;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Editors.Settings;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TorroNix.PropertiesManagement.Views
{
    /// <summary>
    /// Interaction logic for PropertiesTemplates.xaml
    /// </summary>
    public partial class PropertiesTemplates : ResourceDictionary
    {
        public PropertiesTemplates()
        {
            this.InitializeComponent();
        }

        private void ToggleTaggedCheckEdit_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CheckEdit checkEdit = (sender as FrameworkElement)?.Tag as CheckEdit;
            // An element with no CheckEdit in its Tag, or with a disabled one, ignores the click.
            if (checkEdit != null && checkEdit.IsEnabled)
            {
                // An indeterminate (null) state counts as unchecked, so a click makes it checked.
                checkEdit.IsChecked = !checkEdit.IsChecked.GetValueOrDefault(false);
            }
        }
    }
}
