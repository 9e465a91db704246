/*
 * Holds the values of one ledger line and turns them, together with header data from an
 * ExportLedger, into an XML-serializable ledger record. ToDatevType picks the record type, and
 * CopyToBase fills the fields that both record types share. Each nullable source value sets the
 * matching "Specified" flag, so XmlSerializer leaves out the elements that have no value. Check
 * validates the discount fields against the ledger, and on failure returns a German message
 * through its out parameter.
 */
namespace WelvaRia.DatevOnlineExport
{
	using System;

	internal class ExportLedgerPart
	{
		public double Amount { get; set; }

		public DateTime? DeliveryDate { get; set; }

		public string BookingText { get; set; }

		public uint? AccountNo { get; set; }

		public decimal? Tax { get; set; }

		public byte? BuCode { get; set; }

		public decimal? DiscountPercentage { get; set; }

		public decimal? DiscountAmount { get; set; }

		public string Kost1 { get; set; }

		public string Kost2 { get; set; }

		public decimal? KostAmount { get; set; }

		/// <summary>
		/// If ledger.IsEK is true, the result is an accountsPayableLedger that gets the supplier
		/// name and city. Otherwise it is an accountsReceivableLedger that gets the customer name
		/// and city. Both records take their remaining fields from CopyToBase.
		/// </summary>
		public Ledger.@base ToDatevType(ExportLedger ledger)
		{
			if (ledger.IsEK)
			{
				Ledger.accountsPayableLedger accountsPayableLedger = new Ledger.accountsPayableLedger();
				this.CopyToBase(ledger, accountsPayableLedger);
				accountsPayableLedger.supplierName = ledger.BPName;
				accountsPayableLedger.supplierCity = ledger.BPCity;
				return accountsPayableLedger;
			}
			else
			{
				Ledger.accountsReceivableLedger accountsReceivableLedger = new Ledger.accountsReceivableLedger();
				this.CopyToBase(ledger, accountsReceivableLedger);
				accountsReceivableLedger.customerName = ledger.BPName;
				accountsReceivableLedger.customerCity = ledger.BPCity;
				return accountsReceivableLedger;
			}
		}

		/// <summary>
		/// The target is typed as base1, the common parent of both record types, so one routine
		/// serves the payable and the receivable path.
		/// </summary>
		private void CopyToBase(ExportLedger ledger, Ledger.base1 target)
		{
			target.date = ledger.Date;

			// Amount is not nullable on both
			target.amount = this.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

			// BookingText not nullable on both.
			target.bookingText = this.BookingText;

			// Set Tax
			target.taxSpecified = Tax.HasValue;
			if (target.taxSpecified) target.tax = Tax.Value;

			// Account No
			target.accountNoSpecified = AccountNo.HasValue;
			if (target.accountNoSpecified) target.accountNo = AccountNo.Value;

			target.buCodeSpecified = BuCode.HasValue;
			// The nullable byte is widened implicitly to the ushort field of the record.
			if (target.buCodeSpecified) target.buCode = BuCode.Value;

			target.costAmountSpecified = KostAmount.HasValue;
			if (target.costAmountSpecified) target.costAmount = KostAmount.Value;

			target.deliveryDateSpecified = DeliveryDate.HasValue;
			if (target.deliveryDateSpecified) target.deliveryDate = DeliveryDate.Value;

			target.costCategoryId = this.Kost1;
			target.costCategoryId2 = this.Kost2;

			target.currencyCode = ledger.CurrenyCode;

			target.invoiceId = ledger.InvoiceId;

			target.iban = ledger.IBAN;
			target.bankCountry = ledger.BankCountry;

			target.swiftCode = ledger.SwiftCode;

			target.information = ledger.Message;
			target.dueDateSpecified = ledger.DueDate.HasValue;
			if (target.dueDateSpecified) target.dueDate = ledger.DueDate.Value;

			// The discount payment date is written only when DiscountAmount is also present. For
			// example, a date with a null DiscountAmount leaves both the date and the amount flags
			// false.
			target.discountPaymentDateSpecified = ledger.DiscountPaymentDate.HasValue && this.DiscountAmount.HasValue;
			if (target.discountPaymentDateSpecified)
				target.discountPaymentDate = ledger.DiscountPaymentDate.Value;

			target.discountAmountSpecified = this.DiscountAmount.HasValue;

			// Math.Round on a decimal rounds half to even by default, so a discount of 2.345 is
			// written as 2.34.
			if (target.discountAmountSpecified)
				target.discountAmount = System.Math.Round(this.DiscountAmount.Value, 2);

			target.discountPercentageSpecified = DiscountPercentage.HasValue;
			if (target.discountPercentageSpecified)
				target.discountPercentage = System.Math.Round(DiscountPercentage.Value, 2);

			target.bpAccountNoSpecified = ledger.BPAccountNo.HasValue;
			if (target.bpAccountNoSpecified) target.bpAccountNo = ledger.BPAccountNo.Value;

			target.internalInvoiceId = ledger.InternalInvoiceID;
			target.partyId = ledger.PartyId;

			target.vatId = ledger.VatId;
			target.paidAtSpecified = ledger.PaidAt.HasValue;
			if (target.paidAtSpecified)
				target.paidAt = ledger.PaidAt.Value;
		}

		/// <summary>
		/// Returns true with an empty message when neither discount value is set. Otherwise it
		/// requires the payment date, the percentage and the amount to all be present. The amount
		/// must be above 0 and the percentage above 0 and below max. The payment date must not fall
		/// before ledger.Date.
		/// </summary>
		public bool Check(ExportLedger ledger, out string message)
		{
			var max = 100;

			message = string.Empty;

			if (this.DiscountPercentage == null && this.DiscountAmount == null)
				return true;

			// A percentage of 2 with a null DiscountAmount fails here, because either discount
			// value demands all three.
			if (ledger.DiscountPaymentDate == null || this.DiscountPercentage == null || this.DiscountAmount == null)
			{
				message = "überschreibendes Zahlungsdatum bei angeführtem Skonto ist nicht gesetzt für die Ledgerzeile (JObj): ";
				return false;
			}

			// Check DiscountAmount when set
			if (this.DiscountAmount <= 0)
			{
				message = "Der Wert für DiscountAmount ist kleiner oder gleich 0 für']' die Ledgerzeile (JObj): ";
				return false;
			}

			// Check DiscountPercentage when set
			if (this.DiscountPercentage <= 0 || this.DiscountPercentage >= max)
			{
				// A percentage of exactly 100 also fails, because the test is >= max.
				message = "Der Wert für den prozentualen Skontoabzug ist kleiner oder gleich 0 oder größer als 100 für die Ledgerzeile (JObj): ";
				return false;
			}

			// Check DiscountPaymentDate when set
			if (ledger.DiscountPaymentDate != null && ledger.DiscountPaymentDate.Value < ledger.Date)
			{
				message = "das Zahlungsdatum bei der angeführten Skonto ist älter als das Rechnungsdatum der Ledgerzeile (JObj): ";
				return false;
			}

			return true;
		}
	}
}
