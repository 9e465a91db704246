using System;
using System.Windows;
using System.Windows.Controls;
using MelnoTec.Common.WPF;
using TorroNix.Notifications;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Core.Native;
using DevExpress.Xpf.Core.Serialization;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Collections;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Editors;
using DevExpress.Xpf.Grid;

namespace TorroNix
{
    /// <summary>
    /// Interaktionslogik für ShowNotificationsWindow.xaml
    /// </summary>
    internal partial class ShowNotificationsWindow : ThemedWindow
    {
        public ShowNotificationsWindow()
        {
            InitializeComponent();

            // It's possible that we don't have a WPFContext at this point
            // This is our current way of getting the screen height. This won't work if the notification window is the first window that gets loaded,
            // in those cases we can't get the current screen height and the MaxHeight property gets remain uncapped.
            WPFExtensions.GetWindowSize( this, this, out double height, out double width );
            // Limits the first layout to 30% of the screen height; a height of 0 from
            // GetWindowSize gives a cap of 0.
            this.MaxHeight = height * 0.3;
        }

        protected override void OnContentRendered( EventArgs e )
        {
            // After the first render the cap is lifted and sizing switches to manual, so the user
            // can resize the window freely.
            this.SizeToContent = SizeToContent.Manual;
            this.MaxHeight = double.PositiveInfinity;
        }

        private void notificationWindow_Closed( object sender, EventArgs e )
        {
            ( DataContext as ShowNotificationsModel )?.StopTimer();
        }

        /// <summary>
        /// The window can only be closed; maximize, minimize and restore are hidden. The casts
        /// throw if a button part is not found.
        /// </summary>
        private void notificationWindow_Loaded( object sender, RoutedEventArgs e )
        {
            ( (Button)LayoutHelper.FindElementByName( this, DXWindow.ButtonParts.PART_Maximize.ToString() ) ).Visibility = Visibility.Collapsed;
            ( (Button)LayoutHelper.FindElementByName( this, DXWindow.ButtonParts.PART_Minimize.ToString() ) ).Visibility = Visibility.Collapsed;
            ( (Button)LayoutHelper.FindElementByName( this, DXWindow.ButtonParts.PART_Restore.ToString() ) ).Visibility = Visibility.Collapsed;
        }
    }
}
