/*
 * Code-behind for the Datev settings control, which loads its XAML in the constructor and opens
 * requested links in an external process.
 */
namespace TorroNix.DatevExport.Config
{
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;

    using MelnoTec.Common;
    using MelnoTec.DMS.ClientPlugin.Base;

    using System.Windows.Navigation;
    using System.Diagnostics;
    using TorroNix.Config;

    public partial class DatevControl : UserControl
    {

        public DatevControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts a process for the link's absolute URI and sets Handled so the RequestNavigate
        /// event stops routing further up the tree.
        /// </summary>
        public void NavigateToLink(object sender, RequestNavigateEventArgs e)
        {
            var url =  new ProcessStartInfo(e.Uri.AbsoluteUri);
            Process.Start(url);
            e.Handled = true;
        }
    }
}
