// Stand-in for WelvaRia.DatevOnlineExport.Dok (DATEV export archive library): the archive of ledgers and its index document (datev_export.xsd).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace WelvaRia.DatevOnlineExport.Dok
{
	internal class ExportArchive
	{
		public DateTime Date { get; set; }
		public List<ExportLedger> Ledger { get; } = new List<ExportLedger>();

		/// <summary>Index of the archive: one document per ledger naming its ledger XML and, when there is one, its document file.</summary>
		public archive ToDatevType(string version)
		{
			return new archive
			{
				version = version,
				header = new archiveHeader { date = this.Date, documentCount = this.Ledger.Count },
				content = this.Ledger.Select(l => new archiveDocument
				{
					id = l.FileId,
					invoiceId = l.InvoiceId,
					bookingPeriod = l.BookingPeriod,
					folder = string.IsNullOrEmpty(l.Folder) ? null : l.Folder,
					ledger = l.GetExportFilename(version),
					file = string.IsNullOrEmpty(l.DocumentExtension) ? null : l.GetDocumentFilename(version)
				}).ToArray()
			};
		}
	}

	[XmlType(Namespace = Ns), XmlRoot(Namespace = Ns, IsNullable = false)]
	public class archive
	{
		public const string Ns = "datev_export.xsd";
		[XmlAttribute] public string version;
		[XmlAttribute] public string generatingSystem = "TorroNix";
		public archiveHeader header;
		[XmlArray("content"), XmlArrayItem("document")] public archiveDocument[] content;
	}

	[XmlType(Namespace = archive.Ns)]
	public class archiveHeader
	{
		public DateTime date;
		public int documentCount;
	}

	[XmlType(Namespace = archive.Ns)]
	public class archiveDocument
	{
		[XmlAttribute] public string id;
		[XmlAttribute] public string invoiceId;
		[XmlAttribute] public string bookingPeriod;
		[XmlAttribute] public string folder;
		public string ledger;
		public string file;
	}
}
