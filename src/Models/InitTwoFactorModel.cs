/*
 * Dialog model for setting up app-based two-factor authentication. It shows a key with instruction
 * text and takes the code the user types; closing sets Result to whether the user confirmed. It
 * can also build a report with URL, key, server and user name, choosing an English or German
 * layout from the current UI culture. The report can be exported to a PDF picked in a save dialog
 * or sent to the printer, and failures are logged and shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using MelnoTec.Common;
using MelnoTec.Common.WPF;
using TorroNix.Reports;
using DevExpress.XtraReports.UI;
using DevExpress.Xpf.Printing;
using DevExpress.DataAccess.Json;
using Newtonsoft.Json;
using System.Windows.Input;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

namespace TorroNix.Models
{
    internal class InitTwoFactorModel : DevExpress.Mvvm.ViewModelBase
    {
        public InitTwoFactorModel()
        {

        }

        public IHelperService HelperService => this.GetService<IHelperService>();

        /// <summary>
        /// InitSecondStep is computed from Key, so its change is raised too, to refresh the
        /// instruction text.
        /// </summary>
        public string Key { get => GetValue<string>(); set { if (SetValue(value)) { RaisePropertyChanged(nameof(InitSecondStep)); } } }

        public string InitSecondStep { 
            get => tr._("Please type in {0}, to set up App based two-factor authentication", Key);
        }

        public string Url { get => GetValue<string>(); set => SetValue(value); }

        public string Code { get => GetValue<string>(); set => SetValue(value); }

        public string Server { get => GetValue<string>(); set => SetValue(value); }

        public string UserName { get => GetValue<string>(); set => SetValue(value); }

        public string UserDisplayName { get => GetValue<string>(); set => SetValue(value); }

        public bool Result { get; private set; } = false;

        [Command]
        public void Close()
        {
            Result = true;
            HelperService?.CloseWindow();
        }

        public bool CanClose()
        {
            // Confirming requires a non-empty code; Cancel is always available.
            return !string.IsNullOrEmpty(Code);
        }

        [Command]
        public void Cancel()
        {
            Result = false;
            HelperService?.CloseWindow();
        }

        public bool CanCancel()
        {
            return true;
        }

        [Command]
        public void PdfReport()
        {
            // The server name is passed through SaveUserFilename to build a suggested file name,
            // and ".pdf" is appended.
            var fileName = UtilityFunctions.SaveUserFilename("2FA_APP_" + Server) + ".pdf";

            var save = new Microsoft.Win32.SaveFileDialog();
            save.Filter = tr._("PDF documents") + " (.pdf)|*.pdf";
            save.AddExtension = true;
            save.CheckPathExists = true;
            save.DefaultExt = ".pdf";
            save.OverwritePrompt = true;
            save.FileName = fileName;
            save.Title = tr._("Save PDF");
            // ShowDialog returns a nullable bool; only true, not false or null, means the user
            // picked a file.
            if (save.ShowDialog() == true)
            {
                try
                {
                    var report = GetReport();
                    var exportOptions = new DevExpress.XtraPrinting.PdfExportOptions();
                    report.ExportToPdf(save.FileName, exportOptions);
                }
                catch (Exception ex)
                {
                    Logging.WriteException(ex);
                    HelperService.ShowMessage(tr._("Failed to export to pdf (Error: {0}).", ex.Message), tr._("Export"), MessageButton.OK, MessageIcon.Error);
                }
            }
        }

        [Command]
        public void PrintReport()
        {
            try
            {
                var report = GetReport();
                var exportOptions = new DevExpress.XtraPrinting.PdfExportOptions();
                // Printing goes through PrintHelper; the PDF options created above are not used on
                // this path.
                PrintHelper.Print(report);
            }
            catch (Exception ex)
            {
                Logging.WriteException(ex);
                HelperService.ShowMessage(tr._("Failed to print (Error: {0}).", ex.Message), tr._("Export"), MessageButton.OK, MessageIcon.Error);
            }

        }

        private XtraReport GetReport()
        {
            XtraReport report = null;
            // Only an English UI gets the English layout; every other language gets the German
            // one.
            if (string.Equals(TranslationManager.CurrentCulture.TwoLetterISOLanguageName, "en"))
                report = new en_2fa();
            else
                report = new de_2fa();
            report.DisplayName = "2FA APP " + $"Server: {Server}";
            var reportParameters = new Dictionary<string, string>();
            reportParameters["Url"] = Url;
            reportParameters["Key"] = Key;
            // A null Server becomes an empty string, while Url and Key are passed as they are.
            reportParameters["Server"] = Server ?? string.Empty;
            // The shown name prefers the display name and adds the login in brackets when both
            // differ, for example "Admin" and "adm" give "Admin (adm)". With neither set, a
            // placeholder is shown.
            if (string.IsNullOrEmpty(UserDisplayName))
            {
                if (string.IsNullOrEmpty(UserName))
                    reportParameters["UserName"] = tr._("<not known>");
                else
                    reportParameters["UserName"] = UserName;
            }
            else
            {
                if (string.IsNullOrEmpty(UserName) || UserName == UserDisplayName)
                    reportParameters["UserName"] = UserDisplayName;
                else
                    reportParameters["UserName"] = UserDisplayName + " (" + UserName + ")";
            }
            var dataSource = new JsonDataSource();
            // The data source is a JSON array holding one object, so the report binds to a single
            // record with these four fields.
            dataSource.JsonSource = new CustomJsonSource(JsonConvert.SerializeObject(new object[] { reportParameters }));
            report.DataSource = dataSource;
            return report;
        }
    }
}
