/*
 * Code-behind for the home view control. It swallows right-button presses on the elements wired to
 * it and opens clicked hyperlinks in the system's default handler, off the UI thread.
 */
using System;
using System.Diagnostics;
using System.Dynamic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using TorroNix.HomeView.Models;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using DevExpress.Mvvm;
using DevExpress.Mvvm.Native;
using DevExpress.Utils.Extensions;
using Microsoft.Win32;
using Newtonsoft.Json;
using NGettext;

namespace TorroNix.HomeView
{
    /// <summary>
    /// Interaction logic for HomeView.xaml
    /// </summary>
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            this.InitializeComponent();
        }

        private void Button_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled stops it from bubbling to ancestors, so their right-click
            // handling does not run.
            e.Handled = true;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Process.Start runs on a thread-pool thread so the UI thread does not wait for the
            // launch. Any failure is swallowed, because an unhandled exception there would end the
            // process.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
                }
                catch (Exception)
                {
                }
            });

            // Handled keeps the hyperlink from performing its own navigation.
            e.Handled = true;
        }
    }
}
