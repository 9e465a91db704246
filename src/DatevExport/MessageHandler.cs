/*
 * Serves as the view model of the export progress window and as the IMessageHandler that receives
 * status updates. Status text, colors, progress and protocol entries are posted to the helper
 * service's UI dispatcher with BeginInvoke, so callers on other threads return at once.
 * ShowMessage instead blocks with Invoke until the message box closes. EntryList collects the
 * protocol entries that the clipboard command copies as tab-separated lines, and Close is only
 * enabled after the caller sets IsFinished.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using MelnoTec.Common;
using MelnoTec.Common.Base.CSV;
using MelnoTec.DATEVconnect;
using MelnoTec.DATEVconnect.TypeWrapper;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.SME.GUI;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Type = MelnoTec.DATEVconnect.TypeWrapper.Type;

namespace TorroNix.DatevExport
{
#pragma warning disable CS0618
    class MessageHandler : ViewModelBase, IMessageHandler
    {
        /// <summary>
        /// The list is only changed on the dispatcher thread through AddProtocolEntries.
        /// </summary>
        public ObservableCollection<ProtocolEntryWrapper> EntryList { get; } = new ObservableCollection<ProtocolEntryWrapper>();

        public MessageHandler()
        {}

        public double BigFontSize
        {
            get { return 16; }
        }
        
        public string StatusFontColor
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

        public string Text
        {
            get => "DATEV Export";
            set { SetValue(value); }
        }

        public bool IsFinished { get; set; }

        public ISMEHelperService HelperService
        {
            get { return GetService<ISMEHelperService>(); }
        }

        public void SetMessage(string s, Type type = Type.Information)
        {
            // BeginInvoke queues the update, so updates are applied in call order but only after
            // this method has returned.
            HelperService.ThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
            {
                this.ProgressMessage = s;
                switch (type)
                {
                    case Type.Error:
                    case Type.Warning:
                        // Warnings use the same red as errors.
                        this.StatusFontColor = "Red";
                        break;
                    case Type.Success:
                        this.StatusFontColor = "Green";
                        break;
                    default:
                        this.StatusFontColor = "Black";
                        break;
                }
            });
        }

        public void AddProtocolEntries(params ProtocolEntryWrapper[] entries)
        {
            if (entries == null)
            {
                return;
            }
            // The array is captured and read only when the dispatcher runs the delegate.
            HelperService.ThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
            {
                foreach (ProtocolEntryWrapper entry in entries)
                {
                    EntryList.Add(entry);
                }
            });
        }

        public void ShowMessage(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return;
            }

            // When called from another thread, the method runs itself again on the UI thread and
            // blocks until the message box is dismissed.
            if (HelperService?.ThreadDispatcher.CheckAccess() == false)
            {
                HelperService.ThreadDispatcher.Invoke((Action)delegate
                {
                    ShowMessage(s);
                });
            }
            else
            {
                HelperService.ShowMessage(s, tr._("DX_034_1055_INFO"), MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }

        public bool CanCopyToClipboard()
        {
            return EntryList.Any();
        }

        [Command]
        public void CopyToClipboard()
        {
            // The caption comes first, followed by one line per entry with five tab-separated
            // fields, each escaped by CSVHelper for the tab separator.
            string clipboardString = tr._("DX_034_1063_DATEV_EXPORT_CSV_FILE_CAPTION");
            foreach (var v in EntryList)
            {
                List<string> listEntries = new List<string>();
                listEntries.Add(CSVHelper.GetCSVString(v.Type.ToString(), '\t'));
                // The format is fixed as day.month.year with 24-hour time, regardless of the
                // current culture.
                listEntries.Add(CSVHelper.GetCSVString(v.Time.ToString("dd.MM.yyyy HH:mm:ss"), '\t'));
                listEntries.Add(CSVHelper.GetCSVString(v.FileName, '\t'));
                listEntries.Add(CSVHelper.GetCSVString(v.Text, '\t'));
                listEntries.Add(CSVHelper.GetCSVString(v.Context, '\t'));
                clipboardString += string.Join("\t", listEntries) + Environment.NewLine;
            }
            Clipboard.SetText(clipboardString);
        }

        public bool CanClose()
        {
            // Close stays disabled until the caller sets IsFinished.
            return IsFinished;
        }

        [Command]
        public void Close()
        {
            HelperService.CloseWindow();
        }

        public void SetProgress(double progressFactor, int currentExportNumber, int maxExports)
        {
            HelperService.ThreadDispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)delegate
            {
                // Each export gets an equal share of 100. For example, with maxExports 4,
                // currentExportNumber 1 and progressFactor 0.5, the value is 25*1 + 25*0.5 = 37.5.
                ProgressValue = (100.0 / maxExports) * currentExportNumber + (100.0 / maxExports) * progressFactor;
            });
        }

        public double ProgressValue
        {
            get { return GetValue<double>(); }
            set { SetValue(value); }
        }

        public string ProgressMessage
        {
            get { return GetValue<string>(); }
            set { SetValue(value); }
        }

    }
}
