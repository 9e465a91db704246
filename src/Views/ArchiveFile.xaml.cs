/*
 * Runs a modal dialog that archives one or more files and gives each file an expiration date. The
 * constructor sorts the files by name and fills parallel arrays indexed like `infos`: a base date,
 * an expiration date and a version date for each file. It also loads the selectable timespans from
 * the connection configuration. UI events recompute `expirationDates`, either from a timespan
 * added to each base date (`UpdateTimespans`) or from one fixed date (`UpdateArchiveDate`), and
 * `IsValid` gates the Yes button. `ValidateAndShow` checks preconditions before showing the
 * window. While the window is open, session-lost and lock notifications can close it with a false
 * result, and `Window_Closing` removes those handlers and sets `isClosed`.
 */
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.SME.GUI.Progress;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TorroNix.Views
{
    internal partial class ArchiveFile : ThemedWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// True only when every expiration date is at or after midnight tomorrow, so a date of
        /// today or earlier fails. A null array is invalid and an empty one is valid.
        /// </summary>
        public bool IsValid
        {
            get
            {
                var now = DateTime.Today.AddDays(1);

                if (expirationDates?.Any(a => a < now) ?? true) return false;
                return true;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Callers pass an empty name, which WPF bindings treat as "every property changed", so
        /// `IsValid` is re-read.
        /// </summary>
        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Only the first result is kept, and setting `DialogResult` closes the modal window. A
        /// late lock message after Yes or No therefore cannot overwrite an earlier result.
        /// </summary>
        private void SetDialogResult(bool res)
        {
            if (base.DialogResult == null) base.DialogResult = res;
        }

        private SystemConnection connection;
        private readonly IParentWindow _parentWindow;
        /// <summary>
        /// The four arrays below have one entry per file in the sorted order of `infos`, and index
        /// i in each refers to `infos[i]`.
        /// </summary>
        private FileDataInfo[] infos;
        private DateTime[] expirationDates;
        private DateTime[] versionDates;
        /// <summary>
        /// Base date for each file that timespans are added to: the end of today, or the end of the
        /// version's creation day when keep-date is checked.
        /// </summary>
        private DateTime[] dates;
        private string archiveDateInvalidErrorMsg;
        /// <summary>
        /// Maps each combobox text to its timespan; a null value marks the user-defined entry that
        /// reads the spin editors instead.
        /// </summary>
        private readonly Dictionary<string, ArchiveTimespan> archiveTimespans = new Dictionary<string, ArchiveTimespan>();
        private readonly string timeSpanSeparateToSaveTo = tr._("SME_ArchiveWhyListableExpTimeSubtitle");
        private readonly string timeSpanSeparateToAllSelected = tr._("SME_ArchiveWhyListableExpTimeSeparate");
        /// <summary>
        /// Set while closing so that messages already queued on the dispatcher do not show after
        /// the window is gone.
        /// </summary>
        private bool isClosed;

        public ArchiveFile(SystemConnection connection, FileDataInfo[] info, bool keepDate = false)
        {
            InitializeComponent();

            _parentWindow = new WpfParentWindow(this);
            this.connection = connection;
            // Sorted case-insensitively by name, and every later per-file array and lookup follows
            // this order.
            infos = info.OrderBy(a => a.Name, StringComparer.InvariantCultureIgnoreCase).ToArray();

            // Today plus one day minus one second gives 23:59:59 today for every file.
            dates = Enumerable.Repeat(DateTime.Today.AddDays(1).AddSeconds(-1), info.Length).ToArray();
            // Starts at today, which `IsValid` rejects until a timespan or date produces a later
            // value.
            expirationDates = Enumerable.Repeat(DateTime.Today, info.Length).ToArray();
            versionDates = Enumerable.Repeat(DateTime.Today, info.Length).ToArray();

            nameLabel.Text = string.Join(", ", infos.Select(a => a.Name));

            dateiLabel.Content = tr.P_("SME_ArchiveTextBlockFinalQuestion", "SME_ArchiveTextBlockFinalQuestions", infos.Length);
            archiveDateInvalidErrorMsg = tr.P_("SME_ArchiveWarningDateBoxOrAddMaxTimeHasToBeATl", "SME_ArchiveWarningDateBoxOrAddMaxTimeHasToBeAtl", infos.Length);

            if (keepDate)
            {
                // Requests the newest version of each file by its id joined with the separator and
                // `MaxVersion`, and keeps the creation times by position so that index i lines up
                // with `infos[i]`.
                versionDates = connection.GetVersions(infos.Select(a => a.Id + SystemItems.VersionGroupItem.IdSeparator + a.MaxVersion).ToArray(), false)
                    .Select(a => a.Created).ToArray();
            }
            else
            {
                // Without keep-date the checkbox is hidden, so the base dates stay at the end of
                // today.
                checkKeepDate.Visibility = System.Windows.Visibility.Collapsed;
                checkKeepDateLabel.Visibility = System.Windows.Visibility.Collapsed;
            }
            
            // Zeitspannen laden
            var conf = connection.Configuration;
            if (conf.ArchiveTimespans != null)
            {
                foreach (var time in conf.ArchiveTimespans)
                {
                    // Names are dictionary keys, so two configured timespans with the same name
                    // make `Add` throw.
                    archiveTimespans.Add(time.Name, time);
                    comboBoxTimeSpan.Items.Add(time.Name);
                }
            }
            if (Helper.HasPermission(conf, "DisableArchiveTimeSpanLimit"))
            {
                // The null value is the marker that `UpdateTimespanCombobox` and `UpdateTimespans`
                // use for free entry in years, months and days.
                archiveTimespans.Add(tr._("SME_ArchiveWhyListableExpTimeDifferent"), null);
                comboBoxTimeSpan.Items.Add(tr._("SME_ArchiveWhyListableExpTimeDifferent"));
                groupBoxCustom.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                groupBoxCustom.Visibility = System.Windows.Visibility.Collapsed;
                enableCustomTimespanButton.Visibility = System.Windows.Visibility.Collapsed;
                enableCustomDateButton.Visibility = System.Windows.Visibility.Collapsed;
                customDateBox.Visibility = System.Windows.Visibility.Collapsed;
            }
            // With no entries, nothing is selected and `expirationDates` stays at today, so Yes
            // reports an error.
            if (archiveTimespans.Count > 0)
            {
                comboBoxTimeSpan.SelectedIndex = 0;
                groupBoxCustom.IsEnabled = false;
                UpdateTimespanCombobox();
            }

            RaisePropertyChanged("");
        }

        private IParentWindow GetParentWindow() => _parentWindow;

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            if (!IsValid)
            {
                Message.ErrorBox(GetParentWindow(), tr._("SME_ArchiveErrorInvalid"));
                return;
            }

            // Read once before the job, so every file in the loop is archived with the same
            // keep-date flag.
            var keepDateOnChange = checkKeepDate.IsChecked.GetValueOrDefault();
            Action<IProgressParentWindow> doSomethingWithProgress = a =>
            {
                // The object returned here is disposed after the whole loop, including when an
                // archive call throws.
                using (connection.RequestDelayedUpdates())
                {
                    // Percentage per file, for example 4 files give 25, so the status shows 0, 25,
                    // 50 and 75 before each file and then 100 at the end.
                    var progres = 100d / infos.Length;
                    for (var i = 0; i < infos.Length; i++)
                    {
                        a.Progress.Status(progres * i,
                            tr._("SME_ArchiveFileOnProcessLongText", infos[i].Name), false);
                        // `expirationDates[i]` belongs to `infos[i]` because both arrays share the
                        // sorted order.
                        connection.ArchiveFile(infos[i].Id, expirationDates[i], keepDateOnChange, FileSystemEditOptions.None);
                    }
                }

                a.Progress.Status(100, tr._("SME_ArchiveTextBlockFinishText"), true);
            };

            try
            {
                ProgressWrapper.RunJob(GetParentWindow(), tr._("SME_ArchiveTextBlockProgressText"), doSomethingWithProgress, ProgressWindow.Options.NoWindowBorder);
            }
            catch (Exception ex) when (ex is DMSSessionLostException || ex is ContainerException && ex.InnerException is DMSSessionLostException)
            {
                // Will try to close itself
                return;
            }
            catch (Exception ex)
            {
                // Other failures are shown, the dialog stays open and no result is set, so the
                // user can retry or cancel.
                Message.Error(GetParentWindow(), Message.Icon.StopSign, ex, null,
                    tr._("SME_ArchiveTextBoxInvalidText", ex.Unwrap().Message));
                return;
            }

            // Reached only when the job finished without an exception.
            SetDialogResult(true);
        }

        /// <summary>
        /// Shows the dialog only if its preconditions hold. Without the permission, at least one
        /// configured timespan is required, and every file must be on its last version; otherwise
        /// it returns false without showing anything.
        /// </summary>
        public bool? ValidateAndShow(IParentWindow parentWnd)
        {
            var parent = parentWnd;

            var conf = connection.Configuration;
            if (!Helper.HasPermission(conf, "DisableArchiveTimeSpanLimit"))
            {
                if (conf.ArchiveTimespans == null || conf.ArchiveTimespans.Length == 0)
                {
                    Message.ErrorBox(parent, tr._("SME_ArchiveErrorStandardTimeSpanCannotBeChanged"));
                    return false;
                }
            }

            foreach (var info in infos)
            {
                if (!info.OnLastVersion)
                {
                    Message.ErrorBox(parent, tr._("SME_ArchiveErrorNotCurrentVersion Argument0", info.Name));
                    return false;
                }
            }

            if (parent != null)
            {
                // When the dialog closes, the parent window is brought back to the foreground.
                Closing += delegate
                {
                    Win32.SetForegroundWindow(parent.Handle);
                };
            }

            // A given parent hosts the dialog; without a parent it is shown modally on its own.
            return parent?.HostDialog(this) ?? this.ShowDialog(IntPtr.Zero);
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            SetDialogResult(false);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Both handlers are removed again in `Window_Closing`, which ties the subscriptions to
            // the window's lifetime.
            connection.SessionLost += OnConnectionOnSessionLost;
            connection.ItemNotifications += OnConnectionOnItemNotifications;
        }

        private void OnConnectionOnItemNotifications(object sender, DMSItemNotificationEventArgs e)
        {
            // Only lock notifications are passed on; all other notification types are ignored.
            CheckIfLocked(e.Notifications.Where(a => a.Type == DMSItemNotification.NotificationType.Locked));
        }

        private void OnConnectionOnSessionLost(object sender, SessionLostEventArgs e)
        {
            // The event can arrive on another thread, and `DialogResult` must be set on the
            // window's dispatcher thread, so the handler re-queues itself there.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new EventHandler<SessionLostEventArgs>(OnConnectionOnSessionLost), sender, e);
                return;
            }

            // The handler unsubscribes first and then sets the result directly, so it bypasses the
            // first-result-wins guard in `SetDialogResult`.
            connection.SessionLost -= OnConnectionOnSessionLost;
            // AbortThisOperation
            base.DialogResult = false;
        }

        /// <summary>
        /// Keeps only notifications for files in this dialog and fetches their current entries. At
        /// the first of those files whose lock is absent or lacks the `WebAppOpenedByLocal` flag,
        /// it stops listening and queues an error message that closes the dialog.
        /// </summary>
        private void CheckIfLocked(IEnumerable<DMSItemNotification> item)
        {
            if (item == null || !item.Any()) return;
            FileSystemEntry[] f;
            string[] check;

            try
            {
                // Keeps the ids of notified items that belong to this dialog, and returns early
                // when none match.
                check = item.Select(a => a.ItemId).Where(k => this.infos.Any(a => a.Id == k)).ToArray();
                if (check == null || !check.Any())
                {
                    return;
                }

                f = connection.GetEntries(check).ToArray();
            }
            catch (Exception ex)
            {
                // This is just a try to help user, if there is any error it can still continue the previous path
                Logging.WriteException(ex);
                // Errors are logged, and when running off the UI thread a generic error that
                // closes the dialog is queued.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(CompletedPathProgress));
                }
                return;
            }

            var affectFile = false;

            foreach (var loadingF in infos)
            {
                var e = f.FirstOrDefault(a => a.Id == loadingF.Id);
                if (e != null)
                {
                    try
                    {
                        // A missing lock, or a lock without the `WebAppOpenedByLocal` bit, is
                        // treated as the file being taken elsewhere.
                        if (e.Lock == null || (e.Lock.Flags & DMSFileFolderLockFlags.WebAppOpenedByLocal) == 0)
                        {
                            affectFile = true;
                            // Unsubscribing here stops further notifications from queuing more
                            // messages for the same dialog.
                            connection.ItemNotifications -= OnConnectionOnItemNotifications;

                            if (!Dispatcher.CheckAccess())
                            {
                                Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    // Checked again when the queued action runs, because the
                                    // window may have closed after the action was queued.
                                    if (!isClosed)
                                    {
                                        Message.ErrorBox(GetParentWindow(),
                                            tr._("SME_ArchiveFileNotActiveWasLocked Argument0", loadingF.Name));
                                        SetDialogResult(false);
                                    }
                                }));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception while reading the lock is handled like a foreign lock, but
                        // with a different message text.
                        affectFile = true;
                        connection.ItemNotifications -= OnConnectionOnItemNotifications;

                        if (!Dispatcher.CheckAccess())
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (!isClosed)
                                {
                                    Message.ErrorBox(GetParentWindow(),
                                        tr._("SME_ArchiveFileNotActiveWhyNotLocked Argument0", loadingF.Name));
                                    SetDialogResult(false);
                                }
                            }));
                        }
                    }
                    // Stops at the first affected file, or when the window has closed, so at most
                    // one message is queued per call.
                    if (isClosed | affectFile) break;
                }
            }
        }

        /// <summary>
        /// Fallback used when the lock check itself failed: shows a generic error and closes with
        /// false.
        /// </summary>
        private void CompletedPathProgress()
        {
            Message.ErrorBox(GetParentWindow(), tr._("SME_ArchiveFileNotActiveUnknownException"));
            SetDialogResult(false);
        }


        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            connection.ItemNotifications -= OnConnectionOnItemNotifications;
            connection.SessionLost -= OnConnectionOnSessionLost;
            // Set after unsubscribing; actions already queued read this flag and skip their
            // message.
            isClosed = true;
        }

        private void ComboBoxTimeSpan_DropDownClosed(object sender, EventArgs e)
        {
            UpdateTimespanCombobox();
        }

        /// <summary>
        /// Runs only for enabled editors. `UpdateTimespanCombobox` disables the group before it
        /// resets the values to 0, so those resets do not trigger a recalculation here.
        /// </summary>
        private void TimeSpan_OnEditValueChanged(object sender, EditValueChangedEventArgs e)
        {
            var editor = sender as SpinEdit;
            if (editor?.IsEnabled ?? false)
            {
                UpdateTimespans();
            }
            RaisePropertyChanged("");
        }

        private void UpdateTimespanCombobox()
        {
            // Returns without recalculating while the combobox is disabled.
            if (!comboBoxTimeSpan.IsEnabled)
            {
                return;
            }

            try
            {
                var selectedTimeSpan = comboBoxTimeSpan.Text;
                // This early return still runs the `finally` block, so an unknown text leads
                // `UpdateTimespans` to set every date to now, which is invalid.
                if (!archiveTimespans.ContainsKey(selectedTimeSpan)) return;

                if (archiveTimespans.ContainsKey(selectedTimeSpan) && archiveTimespans[selectedTimeSpan] == null)
                {
                    // The group is enabled before the values are set, so the spin editors' change
                    // events fire and recompute with the ten-year default.
                    this.groupBoxCustom.IsEnabled = true;
                    this.upDownYears.Value = 10;
                    this.upDownMonths.Value = 0;
                    this.upDownDays.Value = 0;
                }
                else
                {
                    this.groupBoxCustom.IsEnabled = false;
                    this.upDownYears.EditValue = 0;
                    this.upDownMonths.EditValue = 0;
                    this.upDownDays.EditValue = 0;
                }
            }
            finally
            {
                UpdateTimespans();
                RaisePropertyChanged("");
            }
        }

        private void UpdateTimespans()
        {
            // Picks the source of the expiration dates: an unknown or empty selection gives now
            // (invalid), a preset adds its years, months and days to each base date, and the
            // custom entry adds the spin editor values, with null read as 0.
            string selectedTimeSpan = comboBoxTimeSpan.Text;
            if (string.IsNullOrWhiteSpace(selectedTimeSpan) || !archiveTimespans.ContainsKey(selectedTimeSpan))
            {
                this.expirationDates = Enumerable.Repeat(DateTime.Now, infos.Length).ToArray();
            }
            else if (archiveTimespans.ContainsKey(selectedTimeSpan) && archiveTimespans[selectedTimeSpan] != null)
            {
                var time = archiveTimespans[selectedTimeSpan];
                for (var index = 0; index < infos.Length; index++)
                {
                    // This local variable shadows the field of the same name and holds the base
                    // date of file `index`.
                    var dates = this.dates[index];
                    this.expirationDates[index] = CalcTimeSpan(dates, time.Years, time.Months, time.Days);
                }
            }
            else
            {
                var years = Convert.ToInt32(this.upDownYears.EditValue ?? 0);
                var months = Convert.ToInt32(this.upDownMonths.EditValue ?? 0);
                var days = Convert.ToInt32(this.upDownDays.EditValue ?? 0);
                for (var index = 0; index < infos.Length; index++)
                {
                    var dates = this.dates[index];
                    this.expirationDates[index] = CalcTimeSpan(dates, years, months, days);
                }
            }

            UpdateExpirationDateLabel();
        }

        /// <summary>
        /// The date text and the error are refreshed only while the custom-timespan toggle is
        /// checked; otherwise only the caption prefix is shown.
        /// </summary>
        private void UpdateExpirationDateLabel()
        {
            var displayText = string.Empty;

            if (enableCustomTimespanButton.IsChecked.GetValueOrDefault())
            {
                // When the files end up with different dates, for example because keep-date gives
                // each file its own base date, one combined text replaces the single date.
                displayText = this.expirationDates.Distinct().Count() > 1
                    ? timeSpanSeparateToAllSelected
                    : expirationDates[0].ToShortDateString();

                if (!IsValid)
                {
                    spanExpirationDateErrorDisplay.Text = archiveDateInvalidErrorMsg;
                }
                else
                {
                    spanExpirationDateErrorDisplay.Text = string.Empty;
                }

            }

            expirationDateDisplay.Content = this.timeSpanSeparateToSaveTo + @": " + displayText;
            RaisePropertyChanged("");
        }

        private void customArchiveDate_OnEditValueChanged(object sender, EditValueChangedEventArgs e)
        {
            // Only edits made while the control is enabled recompute the date.
            var ctrl = sender as DateEdit;
            if (ctrl != null && ctrl.IsEnabled)
            {
                UpdateArchiveDate();
            }
        }

        private void CustomArchiveDate_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter moves focus to the next control and is marked handled, so the keystroke is
                // not routed further.
                this.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                e.Handled = true;
            }
        }

        /// <summary>
        /// Remembers the date while the custom-date toggle is off, so switching it back on can
        /// restore it.
        /// </summary>
        private DateTime? lastSelectedDate;

        private void UpdateArchiveDate()
        {

            // Toggle off: remember any date the editor holds, clear the editor and return.
            // `expirationDates` is left untouched and no change notification is raised.
            if (!enableCustomDateButton.IsChecked.GetValueOrDefault())
            {
                if (customArchiveDate.EditValue != null)
                {
                    if (customArchiveDate.EditValue is DateTime)
                    {
                        var date = (DateTime)customArchiveDate.EditValue;
                        lastSelectedDate = date;
                    }
                }
                customArchiveDate.Clear();
                return;
            }
            else
            {
                var valid = false;
                var selectedDate = DateTime.Today;
                // Toggle on: a remembered date is used only if it is after today and is then
                // forgotten; otherwise the editor's date is used, and otherwise today, which is
                // invalid.
                if (lastSelectedDate.HasValue && lastSelectedDate.Value > DateTime.Today)
                {
                    valid = true;
                    selectedDate = lastSelectedDate.Value;
                    customArchiveDate.EditValue = this.lastSelectedDate;
                    lastSelectedDate = null;
                }
                else if (customArchiveDate.EditValue != null)
                {
                    if (customArchiveDate.EditValue is DateTime)
                    {
                        var date = (DateTime)customArchiveDate.EditValue;
                        valid = true;
                        selectedDate = date;
                    }
                }

                // The single chosen date, at midnight, is applied to every file.
                this.expirationDates = Enumerable.Repeat(selectedDate.Date, infos.Length).ToArray();

                // The error appears only when a date was actually chosen, so the today fallback
                // shows no message.
                if (!IsValid & valid)
                {
                    dateExpirationDateErrorDisplay.Text = archiveDateInvalidErrorMsg;
                }
                else
                {
                    dateExpirationDateErrorDisplay.Text = string.Empty;
                }

            }
            RaisePropertyChanged("");
        }

        private void PropertyValueChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // `UpdateArchiveDate` runs second, so while the custom-date toggle is on its fixed
            // date overwrites the timespan result.
            UpdateTimespans();
            UpdateArchiveDate();
        }

        /// <summary>
        /// Adds days, then months, then years, and returns midnight. For example, from the 30th of
        /// a month with 1 day and 1 month: the 31st, then `AddMonths` clamps to the last day of the
        /// next month if that month is shorter.
        /// </summary>
        private DateTime CalcTimeSpan(DateTime date, int years, int months, int days)
        {
            var now = date.AddDays(days);
            now = now.AddMonths(months);
            now = now.AddYears(years);
            return now.Date;
        }

        private void enableKeepDate_Changed(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox c)
            {
                if (c.IsChecked.GetValueOrDefault())
                {
                    for (var i = 0; i < infos.Length; i++)
                    {
                        // Each base date becomes 23:59:59 on the day its newest version was
                        // created; files without keep-date data keep today from the constructor.
                        this.dates[i] = this.versionDates[i].Date.AddDays(1).AddSeconds(-1);
                    }
                }
                else
                {
                    for (var i = 0; i < infos.Length; i++)
                    {
                        this.dates[i] = DateTime.Today.AddDays(1).AddSeconds(-1);
                    }
                }

                // Recalculates only while the custom-timespan toggle is checked; otherwise the new
                // base dates take effect on the next recalculation.
                if (enableCustomTimespanButton.IsChecked.GetValueOrDefault()) UpdateTimespans();
                RaisePropertyChanged("");
            }
        }

        private void Label_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is Label l)
            {

                // Clicking a label acts on its control; these cases match the label names in the
                // XAML, and any other name does nothing.
                switch (l.Name)
                {
                    case "checkKeepDateLabel":
                        // The keep-date label toggles the checkbox only while the label itself is
                        // enabled.
                        if (l.IsEnabled)
                        {
                            checkKeepDate.IsChecked = (!checkKeepDate.IsChecked);
                        }
                        break;
                    case "customTimespanLabel":
                        enableCustomTimespanButton.IsChecked = (true);
                        break;
                    case "customDateLabel":
                        enableCustomDateButton.IsChecked = (true);
                        break;
                }
            }
        }
    }
}
