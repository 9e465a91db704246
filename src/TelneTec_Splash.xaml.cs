/*
 * Code-behind for a splash window that only loads its XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorroNix
{
    public partial class TelneTecSplash : Window
    {
        public TelneTecSplash()
        {
            InitializeComponent();
        }
    }
}
