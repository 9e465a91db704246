// Rules of the DATEV export's ledger parts: ExportLedgerPart.Check/ToDatevType, and the ledger XML's root.
using System;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;
using WelvaRia.DatevOnlineExport;
using WelvaRia.DatevOnlineExport.Ledger;
using Xunit;

namespace TorroNix.Tests
{
	public class DatevRulesTests
	{
		/// <summary>
		/// Each row runs Check on a ledger dated 2024-03-05 with a part of amount 119; the second
		/// assertion requires an empty message exactly when the part passes.
		/// </summary>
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
			// IsEK set makes the part an accounts-payable entry whose supplier name comes from
			// BPName.
			var ledger = new ExportLedger { IsEK = true, BPName = "Papier GmbH", Date = new DateTime(2024, 3, 5), DiscountPaymentDate = new DateTime(2024, 3, 10) };
			// Odd values test the written precision: 19.999 must come back as "20.00" and 2.345 as
			// 2.34.
			var part = new ExportLedgerPart { Amount = 19.999, DiscountAmount = 2.345m, BuCode = 9 };

			var payable = Assert.IsType<accountsPayableLedger>(part.ToDatevType(ledger));
			Assert.Equal("Papier GmbH", payable.supplierName);
			Assert.Equal("20.00", payable.amount);
			Assert.Equal(2.34m, payable.discountAmount);
			// The discount date counts as specified only because a discount amount is set; no tax
			// is given, so tax stays unspecified.
			Assert.True(payable.discountPaymentDateSpecified && payable.buCodeSpecified && !payable.taxSpecified);

			// Clearing IsEK turns the same part into a receivable entry, and dropping the amount
			// hides the ledger's discount date.
			ledger.IsEK = false;
			part.DiscountAmount = null;
			var receivable = Assert.IsType<accountsReceivableLedger>(part.ToDatevType(ledger));
			Assert.Equal("Papier GmbH", receivable.customerName);
			Assert.False(receivable.discountPaymentDateSpecified);
		}

		[Fact]
		public void LedgerXmlCarriesTheFixedXmlDataTextTheImportExpects()
		{
			// serialized as DatevExporter.InsertLedger writes it
			var ledger = new ExportLedger { InvoiceId = "RE-1", CurrenyCode = "EUR", Date = new DateTime(2024, 3, 5) };
			ledger.Parts.Add(new ExportLedgerPart { Amount = 119 });
			var xml = new StringWriter();
			// The whole ledger goes through LedgerImport, so the check reads the root element's
			// xml_data attribute.
			new XmlSerializer(typeof(LedgerImport)).Serialize(xml, ledger.ToDatevType());
			Assert.Equal("Kopie nur zur Verbuchung berechtigt nicht zum Vorsteuerabzug", XDocument.Parse(xml.ToString()).Root.Attribute("xml_data")?.Value);
		}
	}
}
