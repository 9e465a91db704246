/*
 * Declares an empty internal class in the views namespace with no members.
 */
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Grid;

namespace TorroNix.FileView.Views
{
    internal class FSNodeImageSelector
    {
    }
}
