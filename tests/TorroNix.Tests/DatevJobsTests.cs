// Job tests of the DATEV export (I1) and DATEV online status (I2): through DatevExporter/BgJobs on the local DMS store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Ionic.Zip;
using MelnoTec.Common;
using MelnoTec.DMS.Connection;
using TorroNix.DatevExport;
using TorroNix.SystemItems;
using Xunit;

namespace TorroNix.Tests
{
	public class DatevJobsTests
	{
		private static readonly XNamespace Ledger = "http://xml.datev.de/bedi/tps/ledger/v050", Index = "datev_export.xsd";

		[Fact]
		public void DatevExportWritesLedgerIndexAndDocumentToZipAndMarksTheFile()
		{
			var sc = MiscTestEnv.Connect();
			FileItem item = MiscTestEnv.Upload(sc, "Rechnung.pdf", "%PDF-1.4 invoice", MiscTestEnv.Invoice());
			string before = item.MaxVersion.ToString();
			var exporter = new DatevExporter(sc);
			BgJobs.DoDatevExport(null, new List<BaseItem> { item }, exporter);
			string zipFile = Path.Combine(MiscTestEnv.NewDir(), "export.zip");

			Assert.True(exporter.SaveZip(DummyProgressStatus.Instance, zipFile, out string message), message);

			using (ZipFile zip = ZipFile.Read(zipFile))
			{
				MemoryStream Read(string name) { var ms = new MemoryStream(); zip[name].Extract(ms); ms.Position = 0; return ms; }
				XElement index = XDocument.Load(Read("EXTF_Buchungsstapel.xml")).Root;
				XElement doc = index.Descendants(Index + "document").Single();
				Assert.Equal("1", index.Descendants(Index + "documentCount").Single().Value);
				Assert.Equal("RE-4711", (string)doc.Attribute("invoiceId"));
				Assert.Equal("2024", (string)doc.Attribute("bookingPeriod"));
				string ledgerName = doc.Element(Index + "ledger").Value, fileName = doc.Element(Index + "file").Value;
				Assert.StartsWith("RE-4711_" + item.Id + "_", ledgerName);
				Assert.Equal("%PDF-1.4 invoice", Encoding.UTF8.GetString(Read(fileName).ToArray()));

				XElement consolidate = XDocument.Load(Read(ledgerName)).Root.Element(Ledger + "consolidate");
				Assert.Equal("119.00", (string)consolidate.Attribute("consolidatedAmount"));
				Assert.Equal("EUR", (string)consolidate.Attribute("consolidatedCurrencyCode"));
				var parts = consolidate.Elements(Ledger + "accountsPayableLedger").ToList();
				Assert.Equal(new[] { "100.00", "19.00" }, parts.Select(p => p.Element(Ledger + "amount").Value));
				Assert.Equal(new[] { "4930", "1576" }, parts.Select(p => p.Element(Ledger + "accountNo").Value));
				Assert.Equal("Papier GmbH", parts[0].Element(Ledger + "supplierName").Value);
			}

			// the exported document gets a new version carrying today's export date
			var after = (FileItem)sc.GetItem(item.Id);
			after.UpdateInfo(false);
			Assert.True(after.MaxVersion.IsHigher(new CKVersion(before)), before + " -> " + after.MaxVersion);
			Assert.Equal(DateTime.Now.ToString("dd.MM.yyyy"), after.DataInfo.FieldData.Single(f => f.FieldId == SystemDef.DATEV_FIELD).Data);
		}

		[Fact]
		public void DatevOnlineStandInReportsNoConnectionAndOffersConnect()
		{
			var model = new TorroNix.DatevExport.Config.DatevManagerModel(true, false, new TokenSafe(true));
			Assert.Equal(tr._("Nicht Aktiv"), model.Status);
			Assert.Equal(string.Empty, model.AuthenticatedAs);
			Assert.True(model.CanConnect());
			Assert.False(model.CanRevoke());
		}
	}
}
