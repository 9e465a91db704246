namespace WelvaRia.DatevOnlineExport.Ledger
{
	using System;
	using System.Xml.Serialization;

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://xml.datev.de/bedi/tps/ledger/v050")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="http://xml.datev.de/bedi/tps/ledger/v050", IsNullable=false)]
	public class LedgerImport {
		
		private LedgerImportConsolidate consolidateField;
		
		private string versionField;
		
		private string generator_infoField;
		
		private string generating_systemField;
		
		private string xml_dataField;
		
		/// <remarks/>
		public LedgerImportConsolidate consolidate {
			get {
				return this.consolidateField;
			}
			set {
				this.consolidateField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string version {
			get {
				return this.versionField;
			}
			set {
				this.versionField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string generator_info {
			get {
				return this.generator_infoField;
			}
			set {
				this.generator_infoField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string generating_system {
			get {
				return this.generating_systemField;
			}
			set {
				this.generating_systemField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string xml_data {
			get {
				return this.xml_dataField;
			}
			set {
				this.xml_dataField = value;
			}
		}

		[XmlAttribute("schemaLocation", Namespace = System.Xml.Schema.XmlSchema.InstanceNamespace)]
		public string xsiSchemaLocation = "http://xml.datev.de/bedi/tps/ledger/v050 ledger.xsd";

		public LedgerImport()
		{
			this.xml_dataField = "Kopie nur zur Verbuchung berechtigt nicht zum Vorsteuerabzug";
		}
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://xml.datev.de/bedi/tps/ledger/v050")]
	public class LedgerImportConsolidate {
		
		private @base[] itemsField;
		
		private string consolidatedAmountField;
		
		private System.DateTime consolidatedDateField;
		
		private string consolidatedInvoiceIdField;
		
		private string consolidatedCurrencyCodeField;
		
		private System.DateTime consolidatedDeliveryDateField;
		
		private bool consolidatedDeliveryDateFieldSpecified;
		
		private string consolidatedOrderIdField;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute("accountsPayableLedger", typeof(accountsPayableLedger))]
		[System.Xml.Serialization.XmlElementAttribute("accountsReceivableLedger", typeof(accountsReceivableLedger))]
		[System.Xml.Serialization.XmlElementAttribute("cashLedger", typeof(cashLedger))]
		public @base[] Items {
			get {
				return this.itemsField;
			}
			set {
				this.itemsField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string consolidatedAmount {
			get {
				return this.consolidatedAmountField;
			}
			set {
				this.consolidatedAmountField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute(DataType="date")]
		public System.DateTime consolidatedDate {
			get {
				return this.consolidatedDateField;
			}
			set {
				this.consolidatedDateField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string consolidatedInvoiceId {
			get {
				return this.consolidatedInvoiceIdField;
			}
			set {
				this.consolidatedInvoiceIdField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string consolidatedCurrencyCode {
			get {
				return this.consolidatedCurrencyCodeField;
			}
			set {
				this.consolidatedCurrencyCodeField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute(DataType="date")]
		public System.DateTime consolidatedDeliveryDate {
			get {
				return this.consolidatedDeliveryDateField;
			}
			set {
				this.consolidatedDeliveryDateField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool consolidatedDeliveryDateSpecified {
			get {
				return this.consolidatedDeliveryDateFieldSpecified;
			}
			set {
				this.consolidatedDeliveryDateFieldSpecified = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlAttributeAttribute()]
		public string consolidatedOrderId {
			get {
				return this.consolidatedOrderIdField;
			}
			set {
				this.consolidatedOrderIdField = value;
			}
		}
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof(cashLedger))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof(accountsPayableLedger))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof(accountsReceivableLedger))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof(@base1))]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://xml.datev.de/bedi/tps/ledger/v050")]
	public class @base {
		
		private System.DateTime dateField;
		
		private string amountField;
		
		private decimal discountAmountField;
		
		private bool discountAmountFieldSpecified;
		
		private uint accountNoField;
		
		private bool accountNoFieldSpecified;
		
		private ushort buCodeField;
		
		private bool buCodeFieldSpecified;
		
		private decimal costAmountField;
		
		private bool costAmountFieldSpecified;
		
		private string costCategoryIdField;
		
		private string costCategoryId2Field;
		
		private decimal taxField;
		
		private bool taxFieldSpecified;
		
		private string informationField;
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute(DataType="date")]
		public System.DateTime date {
			get {
				return this.dateField;
			}
			set {
				this.dateField = value;
			}
		}
		
		/// <remarks/>
		public string amount {
			get {
				return this.amountField;
			}
			set {
				this.amountField = value;
			}
		}
		
		/// <remarks/>
		public decimal discountAmount {
			get {
				return this.discountAmountField;
			}
			set {
				this.discountAmountField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool discountAmountSpecified {
			get {
				return this.discountAmountFieldSpecified;
			}
			set {
				this.discountAmountFieldSpecified = value;
			}
		}
		
		/// <remarks/>
		public uint accountNo {
			get {
				return this.accountNoField;
			}
			set {
				this.accountNoField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool accountNoSpecified {
			get {
				return this.accountNoFieldSpecified;
			}
			set {
				this.accountNoFieldSpecified = value;
			}
		}
		
		/// <remarks/>
		public ushort buCode {
			get {
				return this.buCodeField;
			}
			set {
				this.buCodeField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool buCodeSpecified {
			get {
				return this.buCodeFieldSpecified;
			}
			set {
				this.buCodeFieldSpecified = value;
			}
		}
		
		/// <remarks/>
		public decimal costAmount {
			get {
				return this.costAmountField;
			}
			set {
				this.costAmountField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool costAmountSpecified {
			get {
				return this.costAmountFieldSpecified;
			}
			set {
				this.costAmountFieldSpecified = value;
			}
		}
		
		/// <remarks/>
		public string costCategoryId {
			get {
				return this.costCategoryIdField;
			}
			set {
				this.costCategoryIdField = value;
			}
		}
		
		/// <remarks/>
		public string costCategoryId2 {
			get {
				return this.costCategoryId2Field;
			}
			set {
				this.costCategoryId2Field = value;
			}
		}
		
		/// <remarks/>
		public decimal tax {
			get {
				return this.taxField;
			}
			set {
				this.taxField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool taxSpecified {
			get {
				return this.taxFieldSpecified;
			}
			set {
				this.taxFieldSpecified = value;
			}
		}
		
		/// <remarks/>
		public string information {
			get {
				return this.informationField;
			}
			set {
				this.informationField = value;
			}
		}
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://xml.datev.de/bedi/tps/ledger/v050")]
	public class cashLedger : @base {
		
		private string currencyCodeField;
		
		private string invoiceIdField;
		
		private string bookingTextField;

		public cashLedger() {
			this.currencyCodeField = "EUR";
		}
		
		/// <remarks/>
		public string currencyCode {
			get {
				return this.currencyCodeField;
			}
			set {
				this.currencyCodeField = value;
			}
		}
		
		/// <remarks/>
		public string invoiceId {
			get {
				return this.invoiceIdField;
			}
			set {
				this.invoiceIdField = value;
			}
		}
		
		/// <remarks/>
		public string bookingText {
			get {
				return this.bookingTextField;
			}
			set {
				this.bookingTextField = value;
			}
		}
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof(accountsReceivableLedger))]
	[System.Xml.Serialization.XmlIncludeAttribute(typeof(accountsPayableLedger))]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://xml.datev.de/bedi/tps/ledger/v050")]
	public class @base1 : @base {
		
		private string currencyCodeField;
		
		private string invoiceIdField;
		
		private string bookingTextField;
		
		private string partyIdField;
		
		private System.DateTime paidAtField;
		
		private bool paidAtFieldSpecified;
		
		private string internalInvoiceIdField;
		
		private string vatIdField;
		
		private decimal exchangeRateField;
		
		private bool exchangeRateFieldSpecified;
		
		private string bankCodeField;
		
		private string bankAccountField;
		
		private string bankCountryField;
		
		private string ibanField;
		
		private string swiftCodeField;
		
		private string accountNameField;
		
		private short paymentConditionsIdField;
		
		private bool paymentConditionsIdFieldSpecified;
		
		private decimal discountPercentageField;
		
		private bool discountPercentageFieldSpecified;
		
		private System.DateTime discountPaymentDateField;
		
		private bool discountPaymentDateFieldSpecified;
		
		private decimal discountAmount2Field;
		
		private bool discountAmount2FieldSpecified;
		
		private decimal discountPercentage2Field;
		
		private bool discountPercentage2FieldSpecified;
		
		private System.DateTime discountPaymentDate2Field;
		
		private bool discountPaymentDate2FieldSpecified;
		
		private System.DateTime dueDateField;
		
		private bool dueDateFieldSpecified;
		
		private uint bpAccountNoField;
		
		private bool bpAccountNoFieldSpecified;
		
		private System.DateTime deliveryDateField;
		
		private bool deliveryDateFieldSpecified;
		
		private string orderIdField;
		
		/// <remarks/>
		public string currencyCode {
			get {
				return this.currencyCodeField;
			}
			set {
				this.currencyCodeField = value;
			}
		}
		
		/// <remarks/>
		public string invoiceId {
			get {
				return this.invoiceIdField;
			}
			set {
				this.invoiceIdField = value;
			}
		}
		
		/// <remarks/>
		public string bookingText {
			get {
				return this.bookingTextField;
			}
			set {
				this.bookingTextField = value;
			}
		}
		
		/// <remarks/>
		public string partyId {
			get {
				return this.partyIdField;
			}
			set {
				this.partyIdField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute(DataType="date")]
		public System.DateTime paidAt {
			get {
				return this.paidAtField;
			}
			set {
				this.paidAtField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool paidAtSpecified {
			get {
				return this.paidAtFieldSpecified;
			}
			set {
				this.paidAtFieldSpecified = value;
			}
		}
		
		/// <remarks/>
		public string internalInvoiceId {
			get {
				return this.internalInvoiceIdField;
			}
			set {
				this.internalInvoiceIdField = value;
			}
		}
		
		/// <remarks/>
		public string vatId {
			get {
				return this.vatIdField;
			}
			set {
				this.vatIdField = value;
			}
		}
		
		/// <remarks/>
		public decimal exchangeRate {
			get {
				return this.exchangeRateField;
			}
			set {
				this.exchangeRateField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool exchangeRateSpecified {
			get {
				return this.exchangeRateFieldSpecified;
			}
			set {
				this.exchangeRateFieldSpecified = value;
			}
		}
		
		/// <remarks/>
		public string bankCode {
			get {
				return this.bankCodeField;
			}
			set {
				this.bankCodeField = value;
			}
		}
		
		/// <remarks/>
		public string bankAccount {
			get {
				return this.bankAccountField;
			}
			set {
				this.bankAccountField = value;
			}
		}
		
		/// <remarks/>
		public string bankCountry {
			get {
				return this.bankCountryField;
			}
			set {
				this.bankCountryField = value;
			}
		}
		
		/// <remarks/>
		public string iban {
			get {
				return this.ibanField;
			}
			set {
				this.ibanField = value;
			}
		}
		
		/// <remarks/>
		public string swiftCode {
			get {
				return this.swiftCodeField;
			}
			set {
				this.swiftCodeField = value;
			}
		}
		
		/// <remarks/>
		public string accountName {
			get {
				return this.accountNameField;
			}
			set {
				this.accountNameField = value;
			}
		}
		
		/// <remarks/>
		public short paymentConditionsId {
			get {
				return this.paymentConditionsIdField;
			}
			set {
				this.paymentConditionsIdField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool paymentConditionsIdSpecified {
			get {
				return this.paymentConditionsIdFieldSpecified;
			}
			set {
				this.paymentConditionsIdFieldSpecified = value;
			}
		}
		
		/// <remarks/>
		public decimal discountPercentage {
			get {
				return this.discountPercentageField;
			}
			set {
				this.discountPercentageField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool discountPercentageSpecified {
			get {
				return this.discountPercentageFieldSpecified;
			}
			set {
				this.discountPercentageFieldSpecified = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute(DataType="date")]
		public System.DateTime discountPaymentDate {
			get {
				return this.discountPaymentDateField;
			}
			set {
				this.discountPaymentDateField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool discountPaymentDateSpecified {
			get {
				return this.discountPaymentDateFieldSpecified;
			}
			set {
				this.discountPaymentDateFieldSpecified = value;
			}
		}
		
		/// <remarks/>
		public decimal discountAmount2 {
			get {
				return this.discountAmount2Field;
			}
			set {
				this.discountAmount2Field = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool discountAmount2Specified {
			get {
				return this.discountAmount2FieldSpecified;
			}
			set {
				this.discountAmount2FieldSpecified = value;
			}
		}
		
		/// <remarks/>
		public decimal discountPercentage2 {
			get {
				return this.discountPercentage2Field;
			}
			set {
				this.discountPercentage2Field = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool discountPercentage2Specified {
			get {
				return this.discountPercentage2FieldSpecified;
			}
			set {
				this.discountPercentage2FieldSpecified = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute(DataType="date")]
		public System.DateTime discountPaymentDate2 {
			get {
				return this.discountPaymentDate2Field;
			}
			set {
				this.discountPaymentDate2Field = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool discountPaymentDate2Specified {
			get {
				return this.discountPaymentDate2FieldSpecified;
			}
			set {
				this.discountPaymentDate2FieldSpecified = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute(DataType="date")]
		public System.DateTime dueDate {
			get {
				return this.dueDateField;
			}
			set {
				this.dueDateField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool dueDateSpecified {
			get {
				return this.dueDateFieldSpecified;
			}
			set {
				this.dueDateFieldSpecified = value;
			}
		}
		
		/// <remarks/>
		public uint bpAccountNo {
			get {
				return this.bpAccountNoField;
			}
			set {
				this.bpAccountNoField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool bpAccountNoSpecified {
			get {
				return this.bpAccountNoFieldSpecified;
			}
			set {
				this.bpAccountNoFieldSpecified = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlElementAttribute(DataType="date")]
		public System.DateTime deliveryDate {
			get {
				return this.deliveryDateField;
			}
			set {
				this.deliveryDateField = value;
			}
		}
		
		/// <remarks/>
		[System.Xml.Serialization.XmlIgnoreAttribute()]
		public bool deliveryDateSpecified {
			get {
				return this.deliveryDateFieldSpecified;
			}
			set {
				this.deliveryDateFieldSpecified = value;
			}
		}
		
		/// <remarks/>
		public string orderId {
			get {
				return this.orderIdField;
			}
			set {
				this.orderIdField = value;
			}
		}
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://xml.datev.de/bedi/tps/ledger/v050")]
	public class accountsPayableLedger : @base1 {
		
		private string supplierNameField;
		
		private string supplierCityField;
		
		/// <remarks/>
		public string supplierName {
			get {
				return this.supplierNameField;
			}
			set {
				this.supplierNameField = value;
			}
		}
		
		/// <remarks/>
		public string supplierCity {
			get {
				return this.supplierCityField;
			}
			set {
				this.supplierCityField = value;
			}
		}
	}

	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
	[System.SerializableAttribute()]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://xml.datev.de/bedi/tps/ledger/v050")]
	public class accountsReceivableLedger : @base1 {
		
		private string customerNameField;
		
		private string customerCityField;
		
		/// <remarks/>
		public string customerName {
			get {
				return this.customerNameField;
			}
			set {
				this.customerNameField = value;
			}
		}
		
		/// <remarks/>
		public string customerCity {
			get {
				return this.customerCityField;
			}
			set {
				this.customerCityField = value;
			}
		}
	}
}
