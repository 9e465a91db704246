/*
 * Bar static item that only derives from the toolbar library's BarStaticItem and adds no
 * behaviour.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Printing;

namespace TorroNix.FileView.Views
{
    public class NoPaddingBarStaticItem : BarStaticItem
    {
        public NoPaddingBarStaticItem() : base()
        {
        }
    }
}
