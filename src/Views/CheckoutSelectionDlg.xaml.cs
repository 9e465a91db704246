/*
 * Lets the user pick, in a checkable list, which checkout entries to accept, closing with
 * DialogResult true on OK or when every listed checkout has stopped. AddCheckouts fills the bound
 * collection, prechecks entries and subscribes to each entry's first checkout's CheckoutStopped
 * event. The handler removes stopped entries on the UI thread, and Window_Closed detaches the
 * handlers again. Mouse, Space and the select and deselect-all handlers only flip Checked flags.
 * Once the native window exists, the dialog switches to software rendering and strips the minimize
 * and maximize buttons and the caption icon.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Input;
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using System.Runtime.InteropServices;
using DevExpress.Xpf.Core;

namespace TorroNix.Views
{
    /// <summary>
    /// Interaction logic for CheckoutSelectionDlg.xaml
    /// </summary>
    public partial class CheckoutSelectionDlg : ThemedWindow
    {
        private readonly IParentWindow _parent;
        private ObservableCollection<CheckoutInfoEntry> _checkouts;

        public CheckoutSelectionDlg()
        {
            // A static lock shared by every instance keeps two dialogs from running
            // InitializeComponent at the same time.
            lock (_lock)
            {
                InitializeComponent();
            }
            // Wrapper passed as owner to message boxes raised from this dialog.
            _parent = new WpfParentWindow(this);

            _checkouts = new ObservableCollection<CheckoutInfoEntry>();
            // Binding against the window itself exposes Checkouts to the XAML list.
            DataContext = this;

            // The handler runs when base.OnSourceInitialized raises this event, after the render
            // mode is set and once a window handle exists for the Win32 calls.
            this.SourceInitialized += CheckoutSelectionDlg_SourceInitialized;
            this.Initialized += delegate (object sender, EventArgs e)
            {
                Logging.WriteDebug("CheckinSelectionDlg: Initialized");
            };
            this.Loaded += delegate (object sender, RoutedEventArgs e)
            {
                Logging.WriteDebug("CheckinSelectionDlg: Loaded");
            };
        }

        private static object _lock = new object();
        #region hide_buttos

        public const int SWP_NOSIZE = 0x0001;
        public const int SWP_NOMOVE = 0x0002;
        public const int SWP_NOZORDER = 0x0004;
        public const int SWP_FRAMECHANGED = 0x0020;
        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        private const int WS_MAXIMIZEBOX = 0x10000;
        private const int WS_MINIMIZEBOX = 0x20000;
        private const int WS_EX_DLGMODALFRAME = 0x0001;
        private const int WM_SETICON = 0x0080;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [DllImport("User32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Works on the native handle, so it must run after the handle exists, as from
        /// SourceInitialized; before that, WindowInteropHelper returns a zero handle.
        /// </summary>
        internal static void HideMinimizeAndMaximizeButtons(Window window)
        {
            // Get this window's HWND
            var hwnd = new WindowInteropHelper(window).Handle;

            // Remove the minimize and maximize buttons
            int windowStyle = GetWindowLong(hwnd, GWL_STYLE);
            // Clearing only these two bits drops the minimize and maximize caption buttons and
            // keeps every other style bit.
            SetWindowLong(hwnd, GWL_STYLE, windowStyle & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX);

            // Change the extended window style to not show a window icon
            int extendedStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            // The modal-frame extended style, together with clearing the small (wParam 0) and big
            // (wParam 1) icons, removes the caption icon.
            SetWindowLong(hwnd, GWL_EXSTYLE, extendedStyle | WS_EX_DLGMODALFRAME);
            SendMessage(hwnd, WM_SETICON, new IntPtr(0), IntPtr.Zero);
            SendMessage(hwnd, WM_SETICON, new IntPtr(1), IntPtr.Zero);

            // Update the window's non-client area to reflect the changes
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
        }

        private IParentWindow GetParent()
        {
            return _parent;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            Logging.WriteDebug("OnSourceInitialized (MainWindow)");
            
            // The HwndSource exists only from this point on; a null result leaves the default
            // render mode.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                // Software rendering is set for this window's target only.
                source.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
            }
            base.OnSourceInitialized(e);
        }

        private void CheckoutSelectionDlg_SourceInitialized(object sender, EventArgs e)
        {
            HideMinimizeAndMaximizeButtons(this);
        }

        public ObservableCollection<CheckoutInfoEntry> Checkouts
        {
            get { return _checkouts; }
            private set
            {
                _checkouts = value;
            }
        }
        #endregion hide buttons
        #region UI control
        /// <summary>
        /// ListBox Event Handling: Check the CheckBox connected with the ListBoxItem
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // If clicked on a selected item, toggle checked state.
            // Else just select item instead of checking the checkbox below.
            ListBoxItem lbi = sender as ListBoxItem;
            if (lbi == null) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (lbi.IsSelected)
            {
                CheckoutInfoEntry entry = lbi.DataContext as CheckoutInfoEntry;
                if (entry != null) entry.Checked = !entry.Checked;
                // Marked handled so that handlers reacting later to the same click see it as
                // consumed.
                e.Handled = true;
            }
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            // if user hits space, toggle checked state.
            ListBoxItem lbi = sender as ListBoxItem;
            if (lbi == null) return;
            // Space toggles regardless of selection, and the event is left unhandled.
            if (e.Key == Key.Space)
            {
                CheckoutInfoEntry entry = lbi.DataContext as CheckoutInfoEntry;
                if (entry != null) entry.Checked = !entry.Checked;
            }
        }

        private void OnSelectAll(object sender, RoutedEventArgs e)
        {
            foreach (CheckoutInfoEntry entry in Checkouts)
            {
                entry.Checked = true;
            }
        }

        private void OnDeselectAll(object sender, RoutedEventArgs e)
        {
            foreach (CheckoutInfoEntry entry in Checkouts)
            {
                entry.Checked = false;
            }
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // Counts entries that are both checked and in a warning state; for example, three
            // checked entries of which two warn give 2, and the question is asked with that count
            // for the plural form.
            int questionableEntries = Checkouts.Count(delegate (CheckoutInfoEntry entry) { return entry.Checked && entry.InWarningState; });
            // Any answer but Yes leaves the dialog open; with no such entries no question is
            // asked.
            if (questionableEntries > 0 && Message.Question(GetParent(), tr.P_("CheckoutSelectionDlg.FilesInDoubt", "CheckoutSelectionDlg.FilesInDoubt0", questionableEntries)) != MessageBoxResult.Yes) return;
            // Setting DialogResult closes the modal dialog.
            DialogResult = true;
        }

        private void CheckinSelectionDlg_CheckoutStopped(object sender, EventArgs e)
        {
            // The event may be raised off the UI thread; the call is posted to the dispatcher and
            // this same method runs again there.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => CheckinSelectionDlg_CheckoutStopped(sender, e)));
            }
            else
            {
                
                // Entries match when their first checkout is the sender; ToArray snapshots the
                // matches so removing them does not change the sequence being enumerated.
                foreach (CheckoutInfoEntry entry in Checkouts.Where(k => k.Checkouts[0] == sender).ToArray())
                    Checkouts.Remove(entry);
                // The dialog closes itself once the list is empty, but only while loaded and
                // before any result was set.
                if (Checkouts.Count == 0 && IsLoaded && !DialogResult.HasValue)
                {
                    DialogResult = true;
                }
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Detaches the handler added in AddCheckouts from the first checkout of each entry
            // still listed.
            foreach (CheckoutInfoEntry entry in Checkouts)
            {
                entry.Checkouts[0].CheckoutStopped -= CheckinSelectionDlg_CheckoutStopped;
            }
        }
        #endregion UI Control
        /// <summary>
        /// Entries are prechecked only when they come from this session and are not in a warning
        /// state. They are appended to the collection the list is bound to.
        /// </summary>
        public void AddCheckouts(IEnumerable<CheckoutInfoEntry> checkouts)
        {
            // Each entry must hold at least one checkout, since Checkouts[0] is read; its
            // CheckoutStopped is subscribed before the entry is added, and adding the same entry
            // twice subscribes twice.
            foreach (CheckoutInfoEntry entry in checkouts)
            {
                entry.Checked = entry.Checkouts[0].FromThisSession && !entry.InWarningState;
                entry.Checkouts[0].CheckoutStopped += CheckinSelectionDlg_CheckoutStopped;
                Checkouts.Add(entry);
            }
        }

    }
}
