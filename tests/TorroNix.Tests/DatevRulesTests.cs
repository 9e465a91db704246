// Rules and error paths of the DATEV export: DatevExporter.AddLedger's field checks, ExportLedgerPart.Check/ToDatevType, BgJobs.DoDatevExport.
using System;
using System.Collections.Generic;
using MelnoTec.DMS.Connection;
using TorroNix.DatevExport;
using TorroNix.SystemItems;
using WelvaRia.DatevOnlineExport;
using WelvaRia.DatevOnlineExport.Ledger;
using Xunit;

namespace TorroNix.Tests
{
	public class DatevRulesTests
	{
		private const string Block = "@@BUCHUNGSBLOCK", Head = "\"@@DE_BLVFELD1BRUTTO\";\"@@DE_BLVFELD3SKONTOPROZENT\";\"@@DE_BLVFELD4SKONTOBETRAG\"\r\n";

		[Theory]
		[InlineData("@@DE_EKODERDEBITOR", "lieferant", "TXT_DOCUMENTS_EXPORT_FIELD_MUST_CONTAIN")]
		[InlineData("@@DE_BELEGFELD1BRUTTO", "abc", "TXT_DOCUMENTS_EXPORT_FIELD_MUST_CONTAIN_VALUE")]
		[InlineData("@@DE_BELEGFELD1BRUTTO", "0,00", "TXT_DOCUMENTS_EXPORT_FIELD_NO_ZERO")]
		[InlineData("@@DE_WIRTSCHFTSJAHR", "", "TXT_DOCUMENTS_EXPORT_BOOKING_PERIOD_MISSING")]
		[InlineData("@@BELEGFELD2DATUM", "kein Datum", "TXT_DOCUMENTS_EXPORT_DATE_MISSING")]
		[InlineData("@@DE_BELEGFELD1", null, "TXT_DOCUMENTS_EXPORT_INVOICEID_MISSING")]
		[InlineData("@@DE_BELEGFELD1", "R-0123456789012345678901234567890123456", "länger als 36")]
		[InlineData(Block, null, "TXT_DOCUMENTS_LEDGER_PARTS_MISSING")]
		[InlineData(Block, "\"@@DE_BLVFELD1BRUTTO\"\r\n\"0\"", "TXT_DOCUMENTS_EXPORT_FIELD_NO_ZERO")]
		[InlineData(Block, "\"@@DE_BLVFELD1BRUTTO\"\r\n\"100,00\"\r\n\"18,99\"", "TXT_DOCUMENTS_LEDGER_PARTS_AMOUNT_DIFF")]
		[InlineData(Block, Head + "\"119,00\";\"2\";\"2,38\"", "Zahlungsdatum")]
		public void AddLedgerRejectsTheFirstBrokenIndexFieldAndQueuesNothing(string field, string value, string expected)
		{
			var sc = MiscTestEnv.Connect();
			FileItem item = MiscTestEnv.Upload(sc, "R.pdf", "x", null);
			var values = MiscTestEnv.Invoice();
			if (value == null) values.Remove(field); else values[field] = value;
			var exporter = new DatevExporter(sc);

			Assert.False(exporter.AddLedger(item, values, out string message));
			if (expected.StartsWith("TXT_"))
				Assert.Equal(MelnoTec.Common.tr._(expected), message);
			else
				Assert.Contains(expected, message);
			// nothing queued: the archive holds no document
			string zip = System.IO.Path.Combine(MiscTestEnv.NewDir(), "e.zip");
			Assert.True(exporter.SaveZip(MelnoTec.Common.DummyProgressStatus.Instance, zip, out _));
			using (var z = Ionic.Zip.ZipFile.Read(zip))
				Assert.Equal(new[] { "EXTF_Buchungsstapel.xml" }, z.EntryFileNames);
		}

		[Fact]
		public void AddLedgerAcceptsPartsWithinHalfACentAndDebitorAsReceivable()
		{
			var sc = MiscTestEnv.Connect();
			FileItem item = MiscTestEnv.Upload(sc, "R.pdf", "x", null);
			var values = MiscTestEnv.Invoice();
			values["@@DE_EKODERDEBITOR"] = "Debitor";
			values[Block] = "\"@@DE_BLVFELD1BRUTTO\"\r\n\"100,00\"\r\n\"18,996\"";
			Assert.True(new DatevExporter(sc).AddLedger(item, values, out string message), message);
		}

		[Fact]
		public void DoDatevExportNamesTheFileWhoseDataIsRejected()
		{
			var sc = MiscTestEnv.Connect();
			var values = MiscTestEnv.Invoice();
			values.Remove("@@DE_KZWAEHRUNG");
			FileItem bad = MiscTestEnv.Upload(sc, "Ohne Währung.pdf", "x", values);
			var ex = Assert.Throws<Exception>(() => BgJobs.DoDatevExport(null, new List<BaseItem> { bad }, new DatevExporter(sc)));
			Assert.Contains("Ohne Währung.pdf", ex.Message);
		}

		[Theory]
		[InlineData(null, null, null, true)]
		[InlineData(2.0, 2.38, null, false)]      // discount without payment date
		[InlineData(2.0, 0.0, "2024-03-10", false)]
		[InlineData(100.0, 2.38, "2024-03-10", false)]
		[InlineData(2.0, 2.38, "2024-03-01", false)] // payment date before invoice date
		[InlineData(2.0, 2.38, "2024-03-10", true)]
		public void LedgerPartDiscountNeedsPercentAmountAndALaterPaymentDate(double? percent, double? amount, string payDate, bool ok)
		{
			var ledger = new ExportLedger { Date = new DateTime(2024, 3, 5), DiscountPaymentDate = payDate == null ? (DateTime?)null : DateTime.Parse(payDate) };
			var part = new ExportLedgerPart { Amount = 119, DiscountPercentage = (decimal?)percent, DiscountAmount = (decimal?)amount };
			Assert.Equal(ok, part.Check(ledger, out string message));
			Assert.Equal(ok, message.Length == 0);
		}

		[Fact]
		public void LedgerPartBecomesSupplierOrCustomerEntryAndWritesDiscountDateOnlyWithAmount()
		{
			var ledger = new ExportLedger { IsEK = true, BPName = "Papier GmbH", Date = new DateTime(2024, 3, 5), DiscountPaymentDate = new DateTime(2024, 3, 10) };
			var part = new ExportLedgerPart { Amount = 19.999, DiscountAmount = 2.345m, BuCode = 9 };

			var payable = Assert.IsType<accountsPayableLedger>(part.ToDatevType(ledger));
			Assert.Equal("Papier GmbH", payable.supplierName);
			Assert.Equal("20.00", payable.amount);
			Assert.Equal(2.34m, payable.discountAmount);
			Assert.True(payable.discountPaymentDateSpecified && payable.buCodeSpecified && !payable.taxSpecified);

			ledger.IsEK = false;
			part.DiscountAmount = null;
			var receivable = Assert.IsType<accountsReceivableLedger>(part.ToDatevType(ledger));
			Assert.Equal("Papier GmbH", receivable.customerName);
			Assert.False(receivable.discountPaymentDateSpecified);
		}
	}
}
