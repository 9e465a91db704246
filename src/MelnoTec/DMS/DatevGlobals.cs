/*
 * Holds the identifiers and labels used for DATEV-related document metadata. The field and
 * field-group ids are GUID-formatted strings that share one prefix and differ only in the last
 * segment. German display names cover the ledger-part columns, plus fixed values for the checked
 * state and the two document types. A set collects the field ids treated as mandatory. All members
 * are constants or static, so nothing here carries per-instance state.
 */
using System.Collections.Generic;
using MelnoTec.Common.Convert;

namespace MelnoTec.DMS
{
    class DatevGlobals
    {
        /// <summary>
        /// Group ids such as this one and the optional and mandatory groups live in the same id
        /// space as the field ids. Every string in this list must stay unique.
        /// </summary>
        public const string DatevRootFieldGroupId       = "00000000-0000-5000-a000-000000000000";
        /// <summary>
        /// Each id keeps 5000 as its third segment, while the ids in Globals use 4000, so the two
        /// sets can never hold the same string.
        /// </summary>
        public const string BookingPeriodFieldId        = "00000000-0000-5000-a000-000000000002";
        public const string DatevFolderFieldId          = "00000000-0000-5000-a000-000000000003";
        public const string AmountFieldId               = "00000000-0000-5000-a000-000000000004";
        public const string DateFieldId                 = "00000000-0000-5000-a000-000000000005";
        public const string CurrencyCodeFieldId         = "00000000-0000-5000-a000-000000000006";
        public const string InvoiceIdFieldId            = "00000000-0000-5000-a000-000000000008";
        public const string DatevTableFieldId           = "00000000-0000-5000-a000-000000000009";
        public const string IbanFieldId                 = "00000000-0000-5000-a000-000000000010";
        public const string SwiftCodeFieldId            = "00000000-0000-5000-a000-000000000011";
        public const string BpAccountNoFieldId          = "00000000-0000-5000-a000-000000000012";
        public const string ContactNameFieldId          = "00000000-0000-5000-a000-000000000013";
        public const string TypeFieldId                 = "00000000-0000-5000-a000-000000000014";
        public const string ExportedAtFieldId           = "00000000-0000-5000-a000-000000000016";
        public const string DatevOptionalFieldGroupId   = "00000000-0000-5000-a000-000000000017";
        public const string DatevMandatoryFieldGroupId  = "00000000-0000-5000-a000-000000000018";
        public const string ContactCityFieldId          = "00000000-0000-5000-a000-000000000019";
        public const string BankCountryFieldId          = "00000000-0000-5000-a000-000000000020";
        public const string DiscountPaymentDateFieldId  = "00000000-0000-5000-a000-000000000023";
        public const string DueDateFieldId              = "00000000-0000-5000-a000-000000000024";
        public const string BatchBeginFieldId           = "00000000-0000-5000-a000-000000000025";
        public const string BatchEndFieldId             = "00000000-0000-5000-a000-000000000026";
        public const string BatchNameFieldId            = "00000000-0000-5000-a000-000000000027";
        /// <summary>
        /// The members from here down to VatIdField end in "Field" rather than "FieldId", but hold
        /// the same kind of id string.
        /// </summary>
        public const string FYBeginField                = "00000000-0000-5000-a000-000000000029";
        public const string ClientIdField               = "00000000-0000-5000-a000-000000000030";
        public const string ConsultantIdField           = "00000000-0000-5000-a000-000000000031";
        public const string InitialsField               = "00000000-0000-5000-a000-000000000032";
        public const string AssesmentYearField          = "00000000-0000-5000-a000-000000000033";
        public const string VatIdField                  = "00000000-0000-5000-a000-000000000035";
        public const string InvoidId2FieldId            = "00000000-0000-5000-a000-000000000036";

        /// <summary>
        /// The ledger-part names are German column labels. Because they are const, their values are
        /// copied into every referencing assembly at compile time. A changed text therefore takes
        /// effect there only after those assemblies are rebuilt.
        /// </summary>
        public const string LedgerPartBookingTextName         = "Buchungstext";
        public const string LedgerPartAmountName              = "Betrag";
        public const string LedgerPartAccountNoName           = "Gegenkonto";
        public const string LedgerPartTaxName                 = "Steuer %";
        public const string LedgerPartBuName                  = "Buchungsschlüssel";
        public const string LedgerPartDiscountPercentageName  = "Skonto in %";
        public const string LedgerPartDiscountAmountName      = "Skontobetrag";
        public const string LedgerPartPerformanceDateName     = "Leistungsdatum";
        public const string LedgerPartKost1                   = "Kostenstelle 1";
        public const string LedgerPartKost2                   = "Kostenstelle 2";
        public const string LedgerPartKostDate                = "Kostenrechnung Datum";
        public const string LedgerPartKostAmount              = "Kostenrechnung Menge";

        /// <summary>
        /// These are literal German values. Any code comparing stored metadata against them has to
        /// match the exact spelling, including case.
        /// </summary>
        public const string IsCheckedValue  = "sachlich richtig";
        /// <summary>
        /// The two type values separate the two document kinds by their prefix, "EK" or "VK".
        /// </summary>
        public const string TypeEK          = "EK-Beleg";
        public const string TypeVK          = "VK-Beleg";

        /// <summary>
        /// Uses the default string comparer, so Contains is case-sensitive and an id must be
        /// spelled exactly as listed. The eight entries are all ids declared above. The field is
        /// readonly, but code can still add or remove entries from the set itself.
        /// </summary>
        public static readonly HashSet<string> MandatoryFields = new HashSet<string> {
            BpAccountNoFieldId,
            InvoiceIdFieldId,
            IbanFieldId,
            AmountFieldId,
            BookingPeriodFieldId,
            CurrencyCodeFieldId,
            DatevFolderFieldId,
            DateFieldId,
        };
    }
}
