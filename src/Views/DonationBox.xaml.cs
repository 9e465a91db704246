/*
 * Shows a donation window with a QR image and a logo loaded from resources. The OK button and a
 * click on the logo both start the given URL through Process.Start, and failures are reported in
 * an error box.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MelnoTec.Common;
using DevExpress.Xpf.Core;

namespace TorroNix.Views
{
    /// <summary>
    /// Interaction logic for Donationbox.xaml
    /// </summary>
    public partial class DonationBox : ThemedWindow
    {
        private readonly string _donationUrl;
        public DonationBox(string donationUrl)
        {
            InitializeComponent();
            // The URL is stored as given and only read when a page is opened.
            _donationUrl = donationUrl;
            QRProcessing();
            LogoProcessing();
        }

        private string getDonationUrl()
        { 
            return _donationUrl;
        }

        private void QRProcessing()
        {
            ContentProcessing(qrbox, "Donation_Blank");
        }

        private void LogoProcessing()
        {
            ContentProcessing(logobox, "Logo_Blank");
        }

        private void ContentProcessing(Image imageHolder, string resource)
        {
            // A resource that cannot be loaded is logged and leaves the image unset instead of
            // stopping the constructor.
            try
            {
                imageHolder.Source = Helper.GetResourceFileAsImageSource(resource);
            }
            catch (System.Exception exc)
            {
                Logging.WriteException(exc);
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            OpenPage();
        }

        private void logobox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            OpenPage();
        }

        private void OpenPage()
        {
            try
            {
                // ProcessStartInfo takes the URL as the file name to start.
                ProcessStartInfo psInfo = new ProcessStartInfo(getDonationUrl());
                Process.Start(psInfo);
            }
            catch (System.Exception ex2)
            {
                Logging.WriteException(ex2);
                // The full exception goes to the log, while the box shows only the unwrapped
                // message.
                Message.ErrorBox(new WpfParentWindow(this), tr._("UnexpectedErrorClient", ex2.Unwrap().Message));
            }
        }
    }
}
