/*
 * Turns DMS file items into a DATEV ZIP export. AddLedger reads one item's field values, checks
 * them and builds a ledger with its booking parts. It also queues a new item version in which the
 * DATEV field holds today's date. SaveZip then writes the archive description and every ledger as
 * XML, checks each against embedded schemas, adds the extracted documents, and asks the user where
 * to save. Only after the user confirms are the queued versions written and the ZIP saved.
 * CheckExportedAt is a separate pre-check that asks for confirmation when items were already
 * archived or exported.
 */
using WelvaRia.DatevOnlineExport;
using WelvaRia.DatevOnlineExport.Dok;
using WelvaRia.DatevOnlineExport.Ledger;
using TorroNix.SystemItems;
using MelnoTec.Common;
using MelnoTec.Common.Base.CSV;
using MelnoTec.DMS;
using MelnoTec.DMS.ClientPlugin.API;
using MelnoTec.DMS.Connection.Types;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace TorroNix.DatevExport
{
    internal class DatevExporter
    {
        /// <summary>
        /// Holds every ledger accepted by AddLedger; its Date is set in the constructor, so it
        /// records when this exporter was created, not when SaveZip runs.
        /// </summary>
        private ExportArchive mExport;
        /// <summary>
        /// Parses the booking block CSV (semicolon separated, double-quote bracketed, first row is
        /// the header); it is set up once and reused for every item.
        /// </summary>
        private CsvReader mCsvReader;
        /// <summary>
        /// One pending version per accepted ledger; PostUpdateVersion overwrites all of their
        /// version strings with one common value.
        /// </summary>
        private List<VersionInfo> mVersions;
        private SystemConnection mMan;
        /// <summary>
        /// Lets InsertLedger find the FileItem to extract by ledger FileId; it is filled at the
        /// start of AddLedger, and a repeated id replaces the earlier entry.
        /// </summary>
        private Dictionary<string, FileItem> items = new Dictionary<string, FileItem>();
        public DatevExporter(SystemConnection connection)
        {
            mMan = connection;
            mVersions = new List<VersionInfo>();
            this.mExport = new ExportArchive();
            this.mExport.Date = DateTime.Now;
            mCsvReader = new CsvReader();
            mCsvReader.Bracket = '\"';
            mCsvReader.Header = true;
            mCsvReader.Separator = ';';
        }

        /// <summary>
        /// German culture, so "1.234,56" parses as 1234.56 and the DATEV date is written as
        /// dd.MM.yyyy.
        /// </summary>
        private static CultureInfo culture = CultureInfo.GetCultureInfo("de-DE");

        /// <summary>
        /// Returns true without a dialog when no FileItem is archived or has a DATEV date;
        /// otherwise it picks the message for the kinds found and returns true only on Yes. Items
        /// that are not FileItems are skipped in the checks but still count towards the plural
        /// choice.
        /// </summary>
        public bool CheckExportedAt(IParentWindow pwin, IEnumerable<BaseItem> items)
        {
            bool exportedArchived = false;
            bool exportedDatev = false;
            string question = string.Empty;
            foreach (FileItem item in items.OfType<FileItem>())
            {
                // Loads the data info when it is missing, because the field values are read from
                // it below.
                if (item.DataInfo == null)
                {
                    item.UpdateInfo(false);
                }

                // The flags accumulate, so one archived item is enough to trigger the question.
                exportedArchived |= item.Archived != null;
                // ToDictionary throws if one item's data holds the same field id twice.
                Dictionary<string, string> values = item.DataInfo.FieldData.ToDictionary(a => a.FieldId, a => a.Data);
                // Only a value that parses as a date counts as exported; an empty or unparsable
                // field does not.
                DateTime? datev = GetDate(values, MelnoTec.DMS.Connection.SystemDef.DATEV_FIELD);
                exportedDatev |= datev != null;
            }

            if (exportedArchived && exportedDatev)
            {
                question = tr.P_("TXT_DOCUMENTS_ALREADY_EXPORTED_ARCHIVED_DATEV", "TXT_DOCUMENTS_ALREADY_EXPORTED_ARCHIVED_DATEV_ALREADY_EXPORTED_PLURAL", items.Count());
            }
            else if (exportedArchived)
            {
                question = tr.P_("TXT_DOCUMENTS_ALREADY_EXPORTED_ARCHIVED", "TXT_DOCUMENTS_ALREADY_EXPORTED_ARCHIVED_PLURAL", items.Count());
            }
            else if (exportedDatev)
            {
                question = tr.P_("TXT_DOCUMENTS_ALREADY_EXPORTED_DATEV", "TXT_DOCUMENTS_ALREADY_EXPORTED_DATEV_PLURAL", items.Count());
            }
            // An empty question means neither flag was set, so no dialog is shown.
            return string.IsNullOrEmpty(question) || Message.Question(pwin, question) == System.Windows.MessageBoxResult.Yes;
        }

        /// <summary>
        /// Checks the fields in a fixed order and returns false with the first error in message. On
        /// success it appends the ledger to mExport and queues a version; on failure neither list
        /// changes.
        /// </summary>
        public bool AddLedger(FileItem item, Dictionary<string, string> values, out string message)
        {
            message = string.Empty;
            ExportLedger ledger = new ExportLedger();
            items[item.Id] = item;
            ledger.FileName = item.Name;
            ledger.FileId = item.Id;
            ledger.FileSize = item.Size;
            ledger.Id = item.Id;

            // The match ignores case and trims spaces, so " EK " counts as "ek"; a missing field
            // gives null and ends in the error branch.
            string ek_oder_debitor = GetValue(values, "@@DE_EKODERDEBITOR", false)?.ToLower()?.Trim();
            if (ek_oder_debitor == "ek".ToLower())
            {
                ledger.IsEK = true;
            }
            else if (ek_oder_debitor == "debitor".ToLower())
            {
                ledger.IsEK = false;
            }
            else
            {
                message = tr._("TXT_DOCUMENTS_EXPORT_FIELD_MUST_CONTAIN", "ek", "debitor");
                return false;
            }

            // Parsed with German culture, so "-119,00" gives -119; negative amounts are accepted,
            // a zero amount is rejected below.
            double? amount = GetAmount(values, "@@DE_BELEGFELD1BRUTTO");
            if (!amount.HasValue)
            {
                message = tr._("TXT_DOCUMENTS_EXPORT_FIELD_MUST_CONTAIN_VALUE");
                return false;
            }

            if (amount == 0)
            {
                message = tr._("TXT_DOCUMENTS_EXPORT_FIELD_NO_ZERO");
                return false;
            }

            ledger.Amount = amount.Value;
            ledger.BookingPeriod = GetValue(values, "@@DE_WIRTSCHFTSJAHR", false);
            if (string.IsNullOrEmpty(ledger.BookingPeriod))
            {
                message = tr._("TXT_DOCUMENTS_EXPORT_BOOKING_PERIOD_MISSING");
                return false;
            }

            string currency = GetValue(values, "@@DE_KZWAEHRUNG", false);
            // Keeps at most three characters and upper-cases them, so "eur" and "Euro" both give
            // "EUR"; a missing field stays null and triggers the error.
            ledger.CurrenyCode = currency?.Substring(0, Math.Min(3, currency.Length)).ToUpper();
            if (string.IsNullOrEmpty(ledger.CurrenyCode))
            {
                message = tr._("TXT_DOCUMENTS_EXPORT_CURRENCY_MISSING");
                return false;
            }

            // DateTime.TryParse is called without a culture, so dates follow the current culture,
            // unlike amounts.
            DateTime? date = GetDate(values, "@@BELEGFELD2DATUM");
            if (!date.HasValue)
            {
                message = tr._("TXT_DOCUMENTS_EXPORT_DATE_MISSING");
                return false;
            }
            ledger.Date = date.Value;

            // The folder is optional, while the invoice id is required just below.
            ledger.Folder = GetValue(values, "@@DE_OE", false);
            ledger.InvoiceId = GetValue(values, "@@DE_BELEGFELD1", false);

            if (string.IsNullOrEmpty(ledger.InvoiceId))
            {
                message = tr._("TXT_DOCUMENTS_EXPORT_INVOICEID_MISSING");
                return false;
            }

            // Optional bank and partner fields pass true, so an empty string is stored as null.
            ledger.IBAN = GetValue(values, "@@DE_BUCHUNGSTEXT", true);
            string bankCountry = GetValue(values, "@@DE_BELEGFELD8", true);
            // Keeps two characters upper-cased, so "de" and "Deutschland" both give "DE".
            ledger.BankCountry = bankCountry?.Substring(0, Math.Min(2, bankCountry.Length)).ToUpper();
            ledger.SwiftCode = GetValue(values, "@@DE_BUCHUNGSTEXT2", true);
            ledger.BPName = GetValue(values, "@@DE_STAGVZWECK1", true);
            ledger.BPCity = GetValue(values, "@@DE_STAGVZWECK2", true);
            ledger.BPAccountNo = GetUint(values, "@@DE_STAGVZWECK3");
            ledger.DueDate = GetDate(values, "@@BELEGFELD3DATUM");
            ledger.DiscountPaymentDate = GetDate(values, "@@BELEGFELDSKONTOFALLIG");

            // Header-level checks run before any booking part is parsed.
            if (!ledger.Check(out message))
            {
                return false;
            }
            // Each CSV row of the booking block becomes one part; the first row that fails rejects
            // the whole item.
            foreach (Dictionary<string, string> blv in GetDictionaryList(values, "@@BUCHUNGSBLOCK"))
            {
                ExportLedgerPart part = GetLedgerPart(blv, out message);
                if (part != null)
                {
                    if (!part.Check(ledger, out message))
                    {
                        return false;
                    }
                    ledger.Parts.Add(part);
                }
                else
                {
                    return false;
                }
            }
            // A missing or empty booking block ends here, because at least one part is required.
            if (ledger.Parts.Count == 0)
            {
                message = tr._("TXT_DOCUMENTS_LEDGER_PARTS_MISSING");
                return false;
            }
            // The parts must add up to the gross amount within half a cent, which allows for
            // double rounding. For 119.00 with parts 100.00 and 19.00 the difference is 0 and the
            // ledger is accepted; with 100.00 and 18.99 the difference is 0.01 and it is rejected.
            double diff = ledger.Amount - ledger.Parts.Sum(a => a.Amount);
            if (Math.Abs(diff) > 0.005)
            {
                message = tr._("TXT_DOCUMENTS_LEDGER_PARTS_AMOUNT_DIFF", diff.ToString("F2"));
                return false;
            }

            mExport.Ledger.Add(ledger);
            // The version is built now but only written to the system in SaveZip.
            mVersions.Add(CreateVersion(item));
            return true;
        }

        /// <summary>
        /// Returns the highest version among the queued versions, starting from CKVersion.Zero;
        /// with nothing queued it returns the zero version's text.
        /// </summary>
        private string GetVersion()
        {
            CKVersion max = CKVersion.Zero;
            foreach (VersionInfo v in mVersions)
            {
                CKVersion current = new CKVersion(v.Version);
                if (current.IsHigher(max))
                {
                    max = current;
                }
            }
            return max.ToString();
        }

        /// <summary>
        /// Gives every queued version the same version string and creates each one through the
        /// connection.
        /// </summary>
        private void PostUpdateVersion(string ver)
        {
            foreach (VersionInfo v in mVersions)
            {
                v.Version = ver;
                mMan.CreateVersion(v);
            }
        }

        /// <summary>
        /// Raises the item's highest version by the configured default increment, limited to the
        /// displayed version fields. It copies the field data and sets the DATEV field to today's
        /// date.
        /// </summary>
        private VersionInfo CreateVersion(FileItem item)
        {
            VersionInfo result = new VersionInfo();
            result.Id = item.Id;
            // get maximum version
            CKVersion version = new CKVersion(item.MaxVersion);
            CKVersion inc = new CKVersion(item.Connection.Configuration.DefaultVersionIncrement);
            CKVersionHelper.Increment(version, inc, item.Connection.Configuration.DisplayedVersionFields);
            result.Version = version.ToString();

            // create version
            List<FieldData> fds = item.DataInfo.FieldData.ToList();
            string date = DateTime.Now.ToString("dd.MM.yyyy", culture);
            // An existing DATEV field is overwritten; otherwise a new field entry is added that is
            // tagged with the new version.
            if (fds.Any(k => k.FieldId == MelnoTec.DMS.Connection.SystemDef.DATEV_FIELD))
            {
                fds.First(k => k.FieldId == MelnoTec.DMS.Connection.SystemDef.DATEV_FIELD).Data = date;
            }
            else
            {
                FieldData action = new FieldData()
                {
                    Data = date,
                    FieldId = MelnoTec.DMS.Connection.SystemDef.DATEV_FIELD,
                    FileId = item.Id,
                    Version = result.Version
                };
                fds.Add(action);
            }
            result.FieldData = fds.ToArray();

            return result;
        }

        /// <summary>
        /// Returns null with a message when the part amount is missing or zero; optional fields
        /// become null when they are missing or don't parse.
        /// </summary>
        private ExportLedgerPart GetLedgerPart(Dictionary<string, string> values, out string message)
        {
            ExportLedgerPart part = new ExportLedgerPart();
            double? amount = this.GetAmount(values, "@@DE_BLVFELD1BRUTTO");
            message = string.Empty;
            if (!amount.HasValue)
            {
                message = tr._("TXT_DOCUMENTS_EXPORT_FIELD_MUST_CONTAIN_VALUE");
                return null;
            }
            if (amount == 0)
            {
                message = tr._("TXT_DOCUMENTS_EXPORT_FIELD_NO_ZERO");
                return null;
            }
            part.Amount = amount.Value;
            part.BookingText = GetValue(values, "@@DE_BLVFELD2BUCHUNGSTEXT", true);
            if (part.BookingText == string.Empty)
            {
                part.BookingText = null;
            }
            part.AccountNo = GetUint(values, "@@DE_BLVFELD7KONTONUMMER");
            // Tax rate, discount and cost amounts are German decimals, so "19,00" gives 19.
            part.Tax = GetDecimal(values, "@@DE_BLVFELD5STEUERSATZ");
            // The BU code must fit a byte (0 to 255), so "300" gives null.
            part.BuCode = GetByte(values, "@@DE_BLVFELD6BUCODE");
            part.DiscountPercentage = GetDecimal(values, "@@DE_BLVFELD3SKONTOPROZENT");
            part.DiscountAmount = GetDecimal(values, "@@DE_BLVFELD4SKONTOBETRAG");
            part.Kost1 = GetValue(values, "@@DE_BLVFELD8KOST1", false);
            part.Kost2 = GetValue(values, "@@DE_BLVFELD9KOST2", false);
            part.KostAmount = GetDecimal(values, "@@DE_BLVFELD10KOSTBETRAG");
            return part;
        }

        /// <summary>
        /// A missing key gives null; with the flag set, an empty string also gives null, otherwise
        /// it is returned unchanged.
        /// </summary>
        private string GetValue(Dictionary<string, string> values, string id, bool bLeerStringIsNull)
        {
            string d = null;
            if (values.ContainsKey(id))
            {
                d = values[id];
            }
            if (bLeerStringIsNull && d == string.Empty)
            {
                return null;
            }
            return d;
        }

        /// <summary>
        /// Builds one dictionary per CSV row, keyed by header name. Cells are paired up to the
        /// shorter of row and header, so header "A;B;C" with row "1;2" gives {A:1, B:2}.
        /// </summary>
        private List<Dictionary<string, string>> GetDictionaryList(Dictionary<string, string> values, string id)
        {
            List<Dictionary<string, string>> dictionaries = new List<Dictionary<string, string>>();
            string csv = GetValue(values, id, false);
            if (!string.IsNullOrEmpty(csv))
            {
                CsvData data = new CsvData();
                // The reader is shared, but each call gets fresh CsvData, so earlier results are
                // not carried over.
                mCsvReader.Read(csv, ref data);
                foreach (string[] row in data.Data)
                {
                    Dictionary<string, string> rowData = new Dictionary<string, string>();
                    for (int i = 0; i < Math.Min(row.Length, data.Headers.Length); i++)
                    {
                        rowData[data.Headers[i]] = row[i];
                    }
                    dictionaries.Add(rowData);
                }
            }
            return dictionaries;
        }

        /// <summary>
        /// Missing, empty or unparsable text gives null, and the current culture decides the date
        /// format.
        /// </summary>
        private DateTime? GetDate(Dictionary<string, string> values, string id)
        {
            string d = GetValue(values, id, false);
            DateTime result;
            if (!string.IsNullOrEmpty(d) && DateTime.TryParse(d, out result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// NumberStyles.Any with German culture accepts a sign, thousands separators and a currency
        /// symbol, so "1.234,56 €" gives 1234.56.
        /// </summary>
        private double? GetAmount(Dictionary<string, string> values, string id)
        {
            string d = GetValue(values, id, false);
            double result;
            if (!string.IsNullOrEmpty(d) && double.TryParse(d, NumberStyles.Any, culture, out result))
            {
                return result;
            }
            return null;
        }

        private decimal? GetDecimal(Dictionary<string, string> values, string id)
        {
            string d = GetValue(values, id, false);
            decimal result;
            if (!string.IsNullOrEmpty(d) && decimal.TryParse(d, NumberStyles.Any, culture, out result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Adds each schema under its given target namespace, then reads the whole document through
        /// a validating reader. Warnings are ignored; any error event makes the result false.
        /// </summary>
        private bool Validate(Stream file, out string message, params Tuple<string, Stream>[] schemas)
        {
            bool valid = false;
            string errorMessage = string.Empty;
            XmlReaderSettings settings = new XmlReaderSettings();

            foreach (Tuple<string, Stream> schema in schemas)
            {
                // The schema stream is read while it is added, which is why the callers can
                // dispose the streams right after this call.
                XmlReader schemaReader = XmlReader.Create(schema.Item2);
                settings.Schemas.Add(schema.Item1, schemaReader);
            }

            settings.ValidationType = System.Xml.ValidationType.Schema;
            message = string.Empty;

            valid = true;
            errorMessage = string.Empty;
            ValidationEventHandler handler = (a, b) =>
            {
                if (b.Severity == XmlSeverityType.Error)
                {
                    valid = false;
                    // A later error overwrites an earlier one, so only the last error text is
                    // reported.
                    errorMessage = b.Message;
                }
            };
            settings.ValidationEventHandler += handler;
            // Create the XmlReader object.
            XmlReader reader = XmlReader.Create(file, settings);

            // Parse the file. 
            while (reader.Read()) ;
            // The handler is removed once reading finishes.
            settings.ValidationEventHandler -= handler;
            message = errorMessage;
            return valid;
        }

        private byte? GetByte(Dictionary<string, string> values, string id)
        {
            string d = GetValue(values, id, false);
            byte result;
            if (!string.IsNullOrEmpty(d) && byte.TryParse(d, NumberStyles.Any, culture, out result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Missing, empty or unparsable text gives null; negative values can't fit a uint, so they
        /// fail to parse.
        /// </summary>
        private uint? GetUint(Dictionary<string, string> values, string id)
        {
            string d = GetValue(values, id, false);
            uint result;
            if (!string.IsNullOrEmpty(d) && uint.TryParse(d, NumberStyles.Any, culture, out result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Builds the whole ZIP in memory before asking for a path, so a failed check returns false
        /// before any dialog. If the dialog is cancelled, false is returned and no versions are
        /// written. All file names use the highest queued version.
        /// </summary>
        public bool SaveZip(IParentWindow pWin, IProgressStatus progress, out string message)
        {
            string version = GetVersion();

            using (ZipFile z = new ZipFile())
            {
                if (!InsertExport(this.mExport, z, version, out message))
                {
                    return false;
                }
                foreach (ExportLedger l in this.mExport.Ledger)
                {
                    if (!InsertLedger(progress, l, z, version, out string message2))
                    {
                        // The error message names the invoice id of the ledger that failed,
                        // followed by its inner message.
                        message = tr._("TXT_DOCUMENTS_EXPORT_FILE_ERROR", l.InvoiceId + " (" + message2);
                        return false;
                    }
                }



                using (System.Windows.Forms.SaveFileDialog s = new System.Windows.Forms.SaveFileDialog())
                {
                    string path = Properties.Settings.Default.Datev_Path;
                    if (!string.IsNullOrEmpty(path))
                    {
                        s.InitialDirectory = path;
                    }

                    s.Filter = tr._("TXT_ZIP_FILE") + "|*.zip";
                    s.CheckPathExists = true;
                    s.AddExtension = true;
                    if (s.ShowDialog(pWin) == System.Windows.Forms.DialogResult.OK)
                    {
                        string d = System.IO.Path.GetDirectoryName(s.FileName);
                        // A changed target folder is stored in Datev_Path, so the next dialog
                        // opens there.
                        if (d != null && d != path)
                        {
                            Properties.Settings.Default.Datev_Path = d;
                        }
                        // The versions are created before the archive is written to the chosen
                        // file.
                        PostUpdateVersion(version);
                        z.Save(s.FileName);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the archive description with the given version as XML, checks it against the
        /// embedded schemas and adds it as EXTF_Buchungsstapel.xml; a failed check adds nothing.
        /// </summary>
        private bool InsertExport(ExportArchive export, ZipFile z, string version, out string message)
        {
            archive arch = export.ToDatevType(version);
            System.Xml.Serialization.XmlSerializer ser = new XmlSerializer(typeof(archive));
            using (MemoryStream t = new MemoryStream())
            {
                using (StreamWriter sw = new StreamWriter(t, System.Text.Encoding.UTF8))
                {

                    ser.Serialize(sw, arch);
                    // Rewinds so the validator reads the XML from its start.
                    t.Seek(0, SeekOrigin.Begin);
                    using (Stream exportSchema = Helper.GetResourceFileAsStream("datev_export.xsd"))
                    using (Stream xsdxml = Helper.GetResourceFileAsStream("xml.xsd"))
                        if (!Validate(t, out message, new Tuple<string, Stream>("datev_export.xsd", exportSchema), new Tuple<string, Stream>("EXTF.xsd", xsdxml)))
                        {
                            return false;
                        }

                    t.Seek(0, SeekOrigin.Begin);
                    z.AddEntry($"EXTF_Buchungsstapel.xml", t.ToArray());
                }
            }
            return true;
        }

        /// <summary>
        /// Writes one ledger as XML and checks it against the ledger schema. When the ledger has a
        /// document extension, the item's document is also extracted into the ZIP under its
        /// version-based name.
        /// </summary>
        private bool InsertLedger(IProgressStatus progress, ExportLedger l, ZipFile z, string version, out string message)
        {
            WelvaRia.DatevOnlineExport.Ledger.LedgerImport ledger = l.ToDatevType();
            System.Xml.Serialization.XmlSerializer ser = new XmlSerializer(typeof(WelvaRia.DatevOnlineExport.Ledger.LedgerImport));
            using (MemoryStream t = new MemoryStream())
            {
                using (StreamWriter sw = new StreamWriter(t, System.Text.Encoding.UTF8))
                {
                    ser.Serialize(sw, ledger);
                    t.Seek(0, SeekOrigin.Begin);
                    using (Stream exporterSchema = Helper.GetResourceFileAsStream("exporter.xml.xsd"))
                    using (Stream xsdxml = Helper.GetResourceFileAsStream("xml.xsd"))
                        if (!Validate(t, out message, new Tuple<string, Stream>("exporter.xml.xsd", xsdxml), new Tuple<string, Stream>("http://xml.datev.de/bedi/tps/ledger/v050", exporterSchema)))
                        {
                            return false;
                        }

                    t.Seek(0, SeekOrigin.Begin);
                    z.AddEntry(l.GetExportFilename(version), t.ToArray());
                }
            }

            if (!string.IsNullOrEmpty(l.DocumentExtension))
            {
                using (System.IO.MemoryStream t = new System.IO.MemoryStream())
                {
                    // The lookup always finds the item, because AddLedger stores every item before
                    // any ledger for it is added.
                    FileItem f = this.items[l.FileId];
                    f.Connection.ExtractToStream(progress, f, t, false);
                    z.AddEntry(l.GetDocumentFilename(version), t.ToArray());
                }
            }
            return true;
        }
    }
}
