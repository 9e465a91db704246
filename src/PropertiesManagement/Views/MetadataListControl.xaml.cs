/*
 * Code-behind for the metadata list view, exposing an ItemMargin dependency property that the XAML
 * can bind to space the listed items.
 */
namespace TorroNix.PropertiesManagement.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using TorroNix.PropertiesManagement.Models.Editors;

    /// <summary>
    /// Interaction logic for MetadataListControl.xaml
    /// </summary>
    public partial class MetadataListControl : UserControl
    {
        /// <summary>
        /// Thickness takes left, top, right, bottom, so this is 12 units below each item and none
        /// elsewhere.
        /// </summary>
        private static readonly Thickness DefaultItemMargin = new Thickness(0, 0, 0, 12);

        /// <summary>
        /// The default sits in the property metadata, so ItemMargin reads 0,0,0,12 until a caller
        /// sets it.
        /// </summary>
        public static readonly DependencyProperty ItemMarginProperty = DependencyProperty.Register("ItemMargin", typeof(Thickness), typeof(MetadataListControl), new PropertyMetadata(DefaultItemMargin));

        public MetadataListControl()
        {
            this.InitializeComponent();
        }

        public Thickness ItemMargin
        {
            get { return (Thickness)this.GetValue(ItemMarginProperty); }
            set { this.SetValue(ItemMarginProperty, value); }
        }
    }
}
