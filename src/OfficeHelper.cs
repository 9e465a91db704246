/*
 * Converts Word, Excel and PowerPoint files to PDF through hidden NetOffice automation instances,
 * and opens a Word comparison of two documents for the user. A static table of known types maps
 * file extensions to a registry ProgID, a minimum version, the conversion sources allowed and a
 * conversion delegate. CanConvertToPdf checks that table and caches the version result per entry.
 * ConvertToPdf dispatches to the matching delegate, which writes a GUID-named PDF into the temp
 * folder and returns its path. CompareDocs first scans the running object table so it does not
 * compare documents that are already open, then drives Word to build the comparison.
 */
using MelnoTec.Common;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection;
using NetOffice.ExcelApi.Enums;
using NetOffice.OfficeApi.Enums;
using NetOffice.PowerPointApi.Enums;
using NetOffice.WordApi.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace TorroNix
{
    /// <summary>
    /// All members are static, so the version caches and the known-type table are shared by every
    /// caller for the life of the process.
    /// </summary>
    class OfficeHelper
    {
        /// <summary>
        /// Null until first read; CompareDocCore also overwrites it with the live result of Word's
        /// "Compare" availability check.
        /// </summary>
        private static bool? isCompareSupported = null;
        /// <summary>
        /// Compared against the numeric suffix that GetWordVersion reads from the registered Word
        /// ProgID.
        /// </summary>
        private static int COMPARABLE_MIN_VERSION = 12;

        /// <summary>
        /// Supplies the bind context that GetOpenedDocuments needs to ask each running moniker for
        /// its display name.
        /// </summary>
        [DllImport("ole32.dll")]
        private static extern int CreateBindCtx(uint reserved, out IBindCtx ppbc);

        /// <summary>
        /// Gives access to the COM running object table, where open documents register their
        /// monikers.
        /// </summary>
        [DllImport("ole32.dll")]
        public static extern void GetRunningObjectTable(int reserved,
        out IRunningObjectTable prot);

        /// <summary>
        /// Computed once from the registry on first read, after which the cached value is returned;
        /// a later CompareDocCore call can replace it.
        /// </summary>
        public static bool IsCompareSupported
        {
            get
            {
                if (isCompareSupported == null)
                {
                    var version = GetWordVersion("Word.Application");
                    isCompareSupported = (version >= COMPARABLE_MIN_VERSION);

                    Logging.WriteInfo("IsCompareSupported " + version);
                }
                return isCompareSupported.Value;
            }
        }

        /// <summary>
        /// Reads the default value of the ProgID key under HKEY_CLASSES_ROOT and parses the text
        /// after its last dot, so "Word.Application.16" yields 16; any ProgID works, not only
        /// Word's.
        /// </summary>
        private static int GetWordVersion(string applicationName)
        {
            var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(applicationName, false);
            if (key != null)
            {
                var currVersion = key.GetValue(null);
                if (currVersion != null && currVersion is string)
                {
                    var currVersionString = currVersion as string;
                    var dotPos = currVersionString.LastIndexOf('.');
                    // Rejects values with no dot or a trailing dot; for a bare "Word.Application"
                    // the suffix "Application" fails to parse, so the method returns -1.
                    if (dotPos != -1 && dotPos != currVersionString.Length - 1)
                    {
                        int version;
                        if (Int32.TryParse(currVersionString.Substring(dotPos + 1), out version))
                        {
                            return version;
                        }
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Lookups take the first entry whose extension list contains the lowercased extension, so
        /// each extension should appear in only one entry.
        /// </summary>
        private static KnownType[] Items = new KnownType[] {
            new KnownType() {
                 Extensions = new string[] { ".doc", ".docx" },
                 ProcessName = "Word.Application",
                 RequiredBuildNumber = 12,
                 ConversionDelegate = ConvertToPdfWord,
                 SupportedBits = PDFConversionSource.All
            },
            new KnownType() {
                 Extensions = new string[] { ".xls", ".xlsx" },
                 ProcessName = "Excel.Application",
                 RequiredBuildNumber = 12,
                 ConversionDelegate = ConvertToPdfExcel,
                 SupportedBits = PDFConversionSource.All
            },
            new KnownType() {
                 Extensions = new string[] { ".ppt", ".pptx" },
                 ProcessName = "Powerpoint.Application",
                 RequiredBuildNumber = 12,
                 ConversionDelegate = ConvertToPdfPowerPoint,
                 SupportedBits = PDFConversionSource.Unrestricted
            }
        };

        /// <summary>
        /// Only Word extensions are listed; both the extension checks and the running-document scan
        /// use this list, not the known-type table.
        /// </summary>
        static List<string> SupportedExtensions = new List<string>()
        {
            ".doc", ".docx"
        };

        /// <summary>
        /// Both extensions must include the leading dot and are lowercased before matching, so
        /// ".DOCX" and ".doc" pass while ".pdf" fails.
        /// </summary>
        public static bool IsExtensionValid(string extensionA, string extensionB)
        {
            return (SupportedExtensions.Contains(extensionA.ToLower()) && SupportedExtensions.Contains(extensionB.ToLower()));
        }

        public static bool IsExtensionValid(string extension)
        {
            return (SupportedExtensions.Contains(extension.ToLower()));
        }



        /// <summary>
        /// Every extension must pass; with no extensions All returns true.
        /// </summary>
        public static bool CanConvertToPdf(PDFConversionSource source, params string[] extensions)
        {
            var separateExtensions = extensions;

            return separateExtensions.All(extension => FilterExtension(source, extension));
        }

        /// <summary>
        /// Fails when no entry matches, when the entry's SupportedBits lack any bit of source
        /// (HasFlag needs all of them), or when the installed version is too old.
        /// </summary>
        static bool FilterExtension(PDFConversionSource source, string extension)
        {
            var item = Items.FirstOrDefault(i => i.Extensions.Contains(extension.ToLowerInvariant()));
            if (item == null) return false;
            if (!item.SupportedBits.HasFlag(source)) return false;
            // The registry is read only on the first check for each entry; the stored result lasts
            // for the process lifetime.
            if (!item.VersionConditionCheck.HasValue)
            {
                var version = GetWordVersion(item.ProcessName);
                item.VersionConditionCheck = version >= item.RequiredBuildNumber;
            }
            return item.VersionConditionCheck.Value;
        }

        /// <summary>
        /// Selects the delegate by the file's lowercased extension and returns null for unknown
        /// types; it does not repeat the source or version checks of CanConvertToPdf.
        /// </summary>
        public static string ConvertToPdf(IParentWindow pwin, string file)
        {
            //Get initial variables for the call
            var pdfFile = file;
            var lmItem = Items.FirstOrDefault(x => x.Extensions.Contains(Path.GetExtension(pdfFile).ToLowerInvariant()));

            //Run 
            if (lmItem != null)
            {
                return lmItem.ConversionDelegate(pwin, pdfFile);
            }

            return null;
        }

        /// <summary>
        /// Starts a separate hidden Word instance, opens the file read-only, exports it to a new
        /// temp PDF and quits Word; the caller receives the PDF path and owns that file.
        /// </summary>
        public static string ConvertToPdfWord(IParentWindow pwin, string file)
        {

            NetOffice.WordApi.Document objDoc = null;
            NetOffice.WordApi.Application objApp = null;

            try
            {
                //create a new instance of word
                objApp = new NetOffice.WordApi.Application();
                objApp.Visible = false;

                var missing = Type.Missing;

                try
                {
                    // By NetOffice argument order this opens read-only, without adding the file to
                    // recent files and without showing the document window; a failed first attempt
                    // is retried once with the same arguments.
                    objDoc = objApp.Documents.OpenNoRepairDialog(file, false, true, false, missing, missing, false, missing, missing, missing, missing, false, missing, missing, missing, missing);
                }
                catch (Exception)
                {
                    objDoc = objApp.Documents.OpenNoRepairDialog(file, false, true, false, missing, missing, false, missing, missing, missing, missing, false, missing, missing, missing, missing);
                }

                //get a temporary random file name in the temp path.
                var pdfFileName = UtilityFunctions.PathFileCombine(Path.GetTempPath(), (Guid.NewGuid().ToString() + ".PDF"));

                // The markup warning is turned off so exporting a document that contains tracked
                // changes or comments does not stop on a prompt in a hidden instance, then
                // restored after the export.
                var warnBeforeSavingOld = objApp.Options.WarnBeforeSavingPrintingSendingMarkup;
                objApp.Options.WarnBeforeSavingPrintingSendingMarkup = false;

                objDoc.ExportAsFixedFormat(pdfFileName, WdExportFormat.wdExportFormatPDF);

                objApp.Options.WarnBeforeSavingPrintingSendingMarkup = warnBeforeSavingOld;

                // The document is closed and its proxy disposed before Word quits; a failure
                // inside Quit is ignored because the PDF already exists.
                objDoc.Close();
                objDoc.Dispose();
                objDoc = null;

                try
                {
                    objApp.Quit(false);
                }
                catch (Exception)
                {

                }

                objApp.Dispose();
                objApp = null;

                return pdfFileName;
            }
            catch (Exception ex1)
            {
                // Cleanup mirrors the success path, but each Close and Quit is wrapped so a second
                // COM error cannot hide the original one.
                if (objDoc != null)
                {
                    try
                    {
                        objDoc.Close(false);
                    }
                    catch (Exception ex)
                    {

                    }

                    objDoc.Dispose();
                    objDoc = null;
                }

                if (objApp != null)
                {
                    try
                    {
                        objApp.Quit(false);
                    }
                    catch (Exception ex)
                    {

                    }

                    objApp.Dispose();
                    objApp = null;
                }
                Logging.WriteException(ex1);
                // The innermost exception is unwrapped so the ContainerException carries the root
                // COM or file error rather than the automation wrappers around it.
                var iex = ex1;
                while (iex.InnerException != null) { iex = iex.InnerException; }
                throw new ContainerException(iex);
            }
        }

        /// <summary>
        /// Follows the same open, export, close and quit sequence as the Word path, using a hidden
        /// Excel instance with alerts suppressed.
        /// </summary>
        public static string ConvertToPdfExcel(IParentWindow pwin, string file)
        {
            NetOffice.ExcelApi.Workbook objWorkbook = null;
            NetOffice.ExcelApi.Workbooks objWorkbooks = null;
            NetOffice.ExcelApi.Application objExcel = null;

            try
            {
                //create a new instance of excel
                objExcel = new NetOffice.ExcelApi.Application();
                // Turning off alerts keeps prompts such as save or link-update dialogs from
                // blocking the invisible instance.
                objExcel.DisplayAlerts = false;
                objExcel.Visible = false;

                //get a temporary random file name in the temp path.
                var pdfFileName = UtilityFunctions.PathFileCombine(Path.GetTempPath(), (Guid.NewGuid().ToString() + ".PDF"));

                // The Workbooks collection is kept in its own variable so its proxy can be
                // disposed explicitly along with the workbook and application.
                objWorkbooks = objExcel.Workbooks;

                //open a new workbook
                objWorkbook = objWorkbooks.Open(file);

                objWorkbook.ExportAsFixedFormat(XlFixedFormatType.xlTypePDF, pdfFileName);
                // Closing with false discards any changes Excel made while opening, so the source
                // file is never written.
                objWorkbook.Close(false);

                objWorkbook.Dispose();
                objWorkbook = null;

                objWorkbooks.Dispose();
                objWorkbooks = null;

                try
                {
                    objExcel.Quit();
                }
                catch (Exception)
                {
                }

                objExcel.Dispose();
                objExcel = null;

                return pdfFileName;

            }
            catch (Exception ex1)
            {
                if (objWorkbooks != null)
                {
                    objWorkbooks.Dispose();
                    objWorkbook = null;
                }

                if (objWorkbook != null)
                {
                    try
                    {
                        objWorkbook.Close(false);
                    }
                    catch (Exception ex)
                    {

                    }
                    objWorkbook.Dispose();
                    objWorkbook = null;

                }
                if (objExcel != null)
                {
                    try
                    {
                        objExcel.Quit();
                    }
                    catch (Exception ex)
                    {

                    }
                    objExcel.Dispose();
                    objExcel = null;
                }
                Logging.WriteException(ex1);
                var iex = ex1;
                while (iex.InnerException != null) { iex = iex.InnerException; }
                throw new ContainerException(iex);
            }
            finally
            {
                // Runs on success and failure alike, logging NetOffice's live proxy count before
                // and after a forced collection so leftover COM references show up in the log.
                Logging.WriteInfo(string.Format("ProxyCount {0}", NetOffice.Core.Default.ProxyCount));

                GC.Collect();
                GC.WaitForPendingFinalizers();

                Logging.WriteInfo(string.Format("GC ProxyCount {0}", NetOffice.Core.Default.ProxyCount));
            }
        }

        /// <summary>
        /// Uses a PowerPoint instance with alerts turned off; the application is not made visible
        /// here, and the presentation is opened without a window.
        /// </summary>
        public static string ConvertToPdfPowerPoint(IParentWindow pwin, string file)
        {
            NetOffice.PowerPointApi.Presentation mPres = null;
            NetOffice.PowerPointApi.Application mApp = null;
            try
            {
                mApp = new NetOffice.PowerPointApi.Application();
                mApp.DisplayAlerts = PpAlertLevel.ppAlertsNone;
                // The arguments open the presentation read-only, not as untitled, and with no
                // window.
                mPres = mApp.Presentations.Open(file,
                          MsoTriState.msoTrue, MsoTriState.msoFalse, MsoTriState.msoFalse);

                var pdfFileName = UtilityFunctions.PathFileCombine(Path.GetTempPath(), (Guid.NewGuid().ToString() + ".PDF"));

                // ExportAsFixedFormat takes a print range object as an argument, so a range of
                // slide 1 to 1 is built from the presentation's print options.
                var ppr = mPres.PrintOptions.Ranges.Add(1, 1);

                // Exports slides at screen quality without frames or hidden slides; the trailing
                // flags skip document properties, keep rights-management settings, add structure
                // tags, render missing fonts as bitmaps and do not use PDF/A.
                mPres.ExportAsFixedFormat(pdfFileName,
                            PpFixedFormatType.ppFixedFormatTypePDF,
                            PpFixedFormatIntent.ppFixedFormatIntentScreen,
                            MsoTriState.msoFalse, PpPrintHandoutOrder.ppPrintHandoutVerticalFirst,
                            PpPrintOutputType.ppPrintOutputSlides, MsoTriState.msoFalse, ppr,
                            PpPrintRangeType.ppPrintAll, string.Empty, false, true,
                            true, true, false, Type.Missing);

                mPres.Close();

                mPres.Dispose();
                mPres = null;

                try
                {
                    mApp.Quit();
                }
                catch (Exception)
                {
                }

                mApp.Dispose();
                mApp = null;

                return pdfFileName;
            }
            catch (Exception ex1)
            {
                // Each object is closed and disposed in turn, with COM errors during cleanup
                // ignored so the original exception is the one that gets logged and wrapped.
                if (mPres != null)
                {
                    try
                    {
                        mPres.Close();
                    }
                    catch (Exception ex)
                    {

                    }
                    mPres.Dispose();
                    mPres = null;
                }

                if (mApp != null)
                {
                    try
                    {
                        mApp.Quit();
                    }
                    catch (Exception ex)
                    {

                    }
                    mApp.Dispose();
                    mApp = null;
                }
                Logging.WriteException(ex1);
                var iex = ex1;
                while (iex.InnerException != null) { iex = iex.InnerException; }
                throw new ContainerException(iex);
            }
        }

        /// <summary>
        /// Looks up a top-level window by exact title with any class name and, if one is found,
        /// brings it to the foreground; nothing happens when no window matches.
        /// </summary>
        static void ActivateWindow(string windowTitle)
        {
            string lpClassName = null;
            System.IntPtr calcWindow = new System.IntPtr(0);

            calcWindow = FindWindow(lpClassName, windowTitle);
            if (!calcWindow.Equals(IntPtr.Zero))
            {
                SetForegroundWindow(calcWindow);
            }
        }
        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern long SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Returns the display names of running-object-table entries that end with a supported Word
        /// extension, or null when the table or its enumerator cannot be obtained.
        /// </summary>
        public static List<string> GetOpenedDocuments()
        {
            IRunningObjectTable rot = null;
            GetRunningObjectTable(0, out rot);

            if (rot == null)
                return null;
            System.Runtime.InteropServices.ComTypes.IEnumMoniker enumMoniker = null;
            rot.EnumRunning(out enumMoniker);

            if (enumMoniker == null)
                return null;

            enumMoniker.Reset();

            var res = new List<string>();
            IntPtr fetched = new IntPtr();
            IMoniker[] monikers = new IMoniker[1];

            // Next returns 0 while it still yields a moniker; one moniker is fetched per pass into
            // the single-element array.
            while (enumMoniker.Next(1, monikers, fetched) == 0)
            {
                System.Runtime.InteropServices.ComTypes.IBindCtx bindCtx;
                // Avoid error "RPC_E_WRONG_THREAD" 
                CreateBindCtx(0, out bindCtx);

                if (bindCtx != null)
                {
                    string displayName;
                    // For file monikers the display name is the full path, which CompareDocs
                    // matches against the paths it is given.
                    monikers[0].GetDisplayName(bindCtx, null, out displayName);

                    // The comparison ignores case, and the break keeps a name from being added
                    // twice when more than one extension matches.
                    foreach (string extension in SupportedExtensions)
                    {
                        if (displayName.EndsWith(extension, StringComparison.InvariantCultureIgnoreCase))
                        {
                            res.Add(displayName);
                            break;
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Refuses to compare when the new file, or the old file during a checkout, already shows
        /// up in the running object table, because an open copy would block or change what Word
        /// opens.
        /// </summary>
        public static void CompareDocs(IParentWindow pwin, string file1, string file2, bool isCheckout)
        {
            var opened = GetOpenedDocuments();

            // List.Contains uses exact, case-sensitive string equality, so a path spelled
            // differently from the registered display name is not seen as open.
            if (isCheckout && opened.Contains(file1))
            {
                Message.ErrorBox(pwin, tr._("{0} is already opened.", file1));
                return;
            }
            if (opened.Contains(file2))
            {
                Message.ErrorBox(pwin, tr._("{0} is already opened.", file2));
                return;
            }

            try
            {
                CompareDocCore(pwin, file1, file2);
                return;
            }
            catch (Exception ex)
            {
                // Any failure from the comparison is shown to the user here rather than passed up
                // to the caller.
                Message.Error(pwin, 95, ex, null, tr._("Microsoft Word got problem. You may do comparison using CalriMex."));
                return;
            }
        }

        /// <summary>
        /// On success the Word instance stays open and visible with the comparison for the user, so
        /// the new document and the comparison are never closed or quit here; only the error path
        /// shuts Word down.
        /// </summary>
        private static void CompareDocCore(IParentWindow pwin, string oldFile, string newFile)
        {
            NetOffice.WordApi.Document objOldDoc = null;
            NetOffice.WordApi.Document objNewDoc = null;
            NetOffice.WordApi.Document objCompareDoc = null;

            NetOffice.WordApi.Application objApp = null;
            try
            {
                objApp = new NetOffice.WordApi.Application();
                objApp.Visible = false;

                // This writes the shared static, so IsCompareSupported later reports what the
                // running Word instance said rather than the registry guess.
                isCompareSupported = objApp.EntityIsAvailable("Compare");

                if (!isCompareSupported.Value)
                {
                    Message.Info(pwin, tr._("This version of Microsoft Word does not support the function. You may use CalriMex to do compare."));
                    objApp.Quit(false);
                    return;
                }

                var missing = Type.Missing;
                try
                {
                    // The old document opens read-only and hidden, because it only serves as the
                    // base of the comparison.
                    objOldDoc = objApp.Documents.OpenNoRepairDialog(oldFile, false, true, false, missing, missing, false, missing, missing, missing, missing, false, missing, missing, missing, missing);
                }
                catch (Exception)
                {
                    objOldDoc = objApp.Documents.OpenNoRepairDialog(oldFile, false, true, false, missing, missing, false, missing, missing, missing, missing, false, missing, missing, missing, missing);
                }

                try
                {
                    // The new document opens writable and visible, as the comparison result is
                    // written into it.
                    objNewDoc = objApp.Documents.OpenNoRepairDialog(newFile, false, false, false, missing, missing, false, missing, missing, missing, missing, true, missing, missing, missing, missing);
                }
                catch (Exception)
                {
                    objNewDoc = objApp.Documents.OpenNoRepairDialog(newFile, false, false, false, missing, missing, false, missing, missing, missing, missing, true, missing, missing, missing, missing);
                }

                // wdCompareDestinationRevised puts the marked-up differences into the revised
                // (new) document at character granularity, with every compare option turned on.
                objCompareDoc = objApp.CompareDocuments(objOldDoc, objNewDoc, WdCompareDestination.wdCompareDestinationRevised, WdGranularity.wdGranularityCharLevel, true, true, true, true, true, true, true, true, true, true, string.Empty, true);

                objCompareDoc.Activate();

                // The old document is no longer needed once the comparison exists, so only it is
                // closed before Word is shown.
                objOldDoc.Close(false);

                // Word was hidden during the work; showing it, activating it and then forcing its
                // window forward by caption hands the result to the user.
                objApp.Visible = true;
                objApp.Activate();

                ActivateWindow(objApp.Caption);
            }
            catch (Exception ex)
            {
                // Every document that was created is closed without saving and Word is quit, each
                // step guarded so cleanup errors are ignored.
                if (objCompareDoc != null)
                {
                    try
                    {
                        objCompareDoc.Close(false);
                    }
                    catch (Exception) { }
                }

                if (objOldDoc != null)
                {
                    try
                    {
                        objOldDoc.Close(false);
                    }
                    catch (Exception) { }
                }

                if (objNewDoc != null)
                {
                    try
                    {
                        objNewDoc.Close(false);
                    }
                    catch (Exception) { }
                }

                if (objApp != null)
                {
                    try
                    {
                        objApp.Quit(false);
                    }
                    catch (Exception) { };
                }

                // The innermost exception is logged for detail, but the bare throw rethrows the
                // original exception with its stack intact for CompareDocs to report.
                var iex = ex;
                while (iex.InnerException != null) { iex = iex.InnerException; }
                Logging.WriteError("CompareDocCore failed", iex);
                throw;
            }
        }
        /// <summary>
        /// One entry of the conversion table; the fields are set once in Items, except the cached
        /// version result.
        /// </summary>
        private class KnownType
        {
            public string[] Extensions { get; set; }
            public string ProcessName { get; set; }
            /// <summary>
            /// Null until FilterExtension first checks this entry, then holds whether the installed
            /// version met RequiredBuildNumber.
            /// </summary>
            public bool? VersionConditionCheck { get; set; }
            /// <summary>
            /// Compared with the registry ProgID suffix, so a value of 12 passes for suffix 12 or
            /// higher and fails when the lookup returns -1.
            /// </summary>
            public int RequiredBuildNumber { get; set; }
            public Func<IParentWindow, string, string> ConversionDelegate { get; set; }
            /// <summary>
            /// A flags value; a request passes only if every bit of its source is present here.
            /// </summary>
            public PDFConversionSource SupportedBits { get; set; }
        }


    }
}
