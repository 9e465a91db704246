// Stand-in for WelvaRia.DatevOnlineExport.ExportLedger (DATEV ledger export library): one invoice with its booking parts, checked and converted to the ledger import XML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.DATEVconnect;
using WelvaRia.DatevOnlineExport.Ledger;

namespace WelvaRia.DatevOnlineExport
{
	internal class ExportLedger : IExportLedger
	{
		public string Id { get; set; }
		public string FileId { get; set; }
		public string FileName { get; set; }
		public long FileSize { get; set; }
		public string Folder { get; set; }
		public bool IsEK { get; set; }
		public double Amount { get; set; }
		public string BookingPeriod { get; set; }
		public string CurrenyCode { get; set; }
		public DateTime Date { get; set; }
		public string InvoiceId { get; set; }
		public string InternalInvoiceID { get; set; }
		public string IBAN { get; set; }
		public string BankCountry { get; set; }
		public string SwiftCode { get; set; }
		public string BPName { get; set; }
		public string BPCity { get; set; }
		public uint? BPAccountNo { get; set; }
		public string PartyId { get; set; }
		public string VatId { get; set; }
		public string Message { get; set; }
		public DateTime? DueDate { get; set; }
		public DateTime? DiscountPaymentDate { get; set; }
		public DateTime? PaidAt { get; set; }
		public List<ExportLedgerPart> Parts { get; } = new List<ExportLedgerPart>();

		/// <summary>Extension of the document file without the dot; empty when the file has none.</summary>
		public string DocumentExtension => Path.GetExtension(this.FileName ?? string.Empty).TrimStart('.');

		public string GetExportFilename(string version) => this.GetBaseName(version) + ".xml";

		public string GetDocumentFilename(string version) => this.GetBaseName(version) + "." + this.DocumentExtension;

		/// <summary>Invoice id, file id and version, with characters not allowed in file names replaced by '_'.</summary>
		private string GetBaseName(string version)
		{
			char[] invalid = Path.GetInvalidFileNameChars();
			return new string($"{this.InvoiceId}_{this.FileId}_{version}".Select(c => invalid.Contains(c) || c == ' ' ? '_' : c).ToArray());
		}

		/// <summary>Checks the fields the ledger import limits; on false, message says which one.</summary>
		public bool Check(out string message)
		{
			message = string.Empty;
			if (this.InvoiceId.Length > 36)
				message = tr._("Die Rechnungsnummer \"{0}\" ist länger als 36 Zeichen.", this.InvoiceId);
			else if (this.CurrenyCode.Length != 3 || !this.CurrenyCode.All(char.IsLetter))
				message = tr._("Der Währungscode \"{0}\" besteht nicht aus drei Buchstaben.", this.CurrenyCode);
			else if (this.BankCountry != null && (this.BankCountry.Length != 2 || !this.BankCountry.All(char.IsLetter)))
				message = tr._("Das Bankland \"{0}\" besteht nicht aus zwei Buchstaben.", this.BankCountry);
			else if (this.IBAN != null && (this.IBAN.Length > 34 || !this.IBAN.All(char.IsLetterOrDigit)))
				message = tr._("Die IBAN \"{0}\" ist ungültig.", this.IBAN);
			else if (this.SwiftCode != null && this.SwiftCode.Length > 11)
				message = tr._("Der SWIFT-Code \"{0}\" ist länger als 11 Zeichen.", this.SwiftCode);
			else if (this.DueDate.HasValue && this.DueDate.Value < this.Date)
				message = tr._("Das Fälligkeitsdatum liegt vor dem Rechnungsdatum.");
			return message.Length == 0;
		}

		public LedgerImport ToDatevType()
		{
			return new LedgerImport
			{
				version = "5.0",
				generator_info = "TorroNix",
				generating_system = "TorroNix",
				consolidate = new LedgerImportConsolidate
				{
					Items = this.Parts.Select(p => p.ToDatevType(this)).ToArray(),
					consolidatedAmount = this.Amount.ToString("0.00", CultureInfo.InvariantCulture),
					consolidatedDate = this.Date,
					consolidatedInvoiceId = this.InvoiceId,
					consolidatedCurrencyCode = this.CurrenyCode
				}
			};
		}
	}
}
