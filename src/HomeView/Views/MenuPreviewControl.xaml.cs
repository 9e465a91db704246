/*
 * Turns the control's data context into a preview model. When the context implements IMenuModel,
 * it is wrapped in a new PluginMenuModel and stored in a dependency property; any other context
 * clears that property.
 */
using TorroNix.HomeView.Models;
using MelnoTec.DMS.ClientPlugin.API;
using System.Windows;
using System.Windows.Controls;

namespace TorroNix.HomeView.Views
{
    /// <summary>
    /// Interaction logic for MenuPreviewControl.xaml
    /// </summary>
    public partial class MenuPreviewControl : UserControl
    {
        internal MenuPreviewControl()
        {
            InitializeComponent();
            // Hooking this here means each later data-context change rebuilds the wrapper.
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// <see cref="InnerModel"/>
        /// </summary>
        public static readonly DependencyProperty InnerModelProperty =
            DependencyProperty.Register(nameof(InnerModel), typeof(PluginMenuModel), typeof(MenuPreviewControl));

        /// <summary>
        /// Inner Model for preview of menu
        /// </summary>
        private PluginMenuModel InnerModel
        {
            get => (PluginMenuModel)GetValue(InnerModelProperty);
            set => SetValue(InnerModelProperty, value);
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is IMenuModel menuModel)
            {
                InnerModel = new PluginMenuModel(menuModel);
                return;
            }

            // A null or non-menu context clears the preview, so a wrapper built from an earlier
            // context is not kept.
            InnerModel = null;
        }
    }
}
