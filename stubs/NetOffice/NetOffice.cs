// Stand-in for NetOffice (Word/Excel/PowerPoint/Outlook automation): Office is a host program; every Application reports it is not installed.
using System;
using System.Runtime.InteropServices;

namespace NetOffice
{
	public class Core
	{
		public static Core Default { get; } = new Core();
		/// <summary>
		/// Always 0 here, while NetOffice reports how many COM proxies it currently holds.
		/// </summary>
		public int ProxyCount => 0;
		internal static Exception NotInstalled(string progId) => new COMException(progId + ": Microsoft Office is not installed.", unchecked((int)0x80040154));
	}

	public abstract class OfficeObject : IDisposable
	{
		/// <summary>
		/// Does nothing here, while NetOffice releases the COM proxy and its child proxies.
		/// </summary>
		public void Dispose() { }
	}
}

namespace NetOffice.OfficeApi.Enums
{
	public enum MsoTriState { msoTrue = -1, msoFalse = 0 }
}

namespace NetOffice.WordApi.Enums
{
	public enum WdExportFormat { wdExportFormatPDF = 17 }
	public enum WdCompareDestination { wdCompareDestinationRevised = 1 }
	public enum WdGranularity { wdGranularityCharLevel = 0 }
}

namespace NetOffice.WordApi
{
	using NetOffice.WordApi.Enums;

	public class Application : OfficeObject
	{
		/// <summary>
		/// Always throws here, while NetOffice creates a running Word instance through COM.
		/// </summary>
		public Application() { throw Core.NotInstalled("Word.Application"); }
		public bool Visible { get; set; }
		public string Caption { get; }
		public Documents Documents { get; }
		public Options Options { get; }
		public bool EntityIsAvailable(string name) => false;
		public Document CompareDocuments(Document original, Document revised, params object[] args) => null;
		public void Activate() { }
		public void Quit(object saveChanges = null) { }
	}

	public class Options { public bool WarnBeforeSavingPrintingSendingMarkup { get; set; } }
	/// <summary>
	/// Returns null here instead of the opened document.
	/// </summary>
	public class Documents : OfficeObject { public Document OpenNoRepairDialog(object fileName, params object[] args) => null; }

	public class Document : OfficeObject
	{
		public void ExportAsFixedFormat(string outputFileName, WdExportFormat format) { }
		public void Activate() { }
		public void Close(object saveChanges = null) { }
	}
}

namespace NetOffice.ExcelApi.Enums
{
	public enum XlFixedFormatType { xlTypePDF = 0 }
}

namespace NetOffice.ExcelApi
{
	using NetOffice.ExcelApi.Enums;

	public class Application : OfficeObject
	{
		public Application() { throw Core.NotInstalled("Excel.Application"); }
		public bool DisplayAlerts { get; set; }
		public bool Visible { get; set; }
		public Workbooks Workbooks { get; }
		public void Quit() { }
	}

	/// <summary>
	/// Returns null here instead of the opened workbook.
	/// </summary>
	public class Workbooks : OfficeObject { public Workbook Open(string fileName) => null; }

	public class Workbook : OfficeObject
	{
		public void ExportAsFixedFormat(XlFixedFormatType type, object fileName) { }
		public void Close(object saveChanges = null) { }
	}
}

namespace NetOffice.PowerPointApi.Enums
{
	public enum PpAlertLevel { ppAlertsNone = 1 }
	public enum PpFixedFormatType { ppFixedFormatTypePDF = 2 }
	public enum PpFixedFormatIntent { ppFixedFormatIntentScreen = 1 }
	public enum PpPrintHandoutOrder { ppPrintHandoutVerticalFirst = 1 }
	public enum PpPrintOutputType { ppPrintOutputSlides = 1 }
	public enum PpPrintRangeType { ppPrintAll = 1 }
}

namespace NetOffice.PowerPointApi
{
	using NetOffice.OfficeApi.Enums;
	using NetOffice.PowerPointApi.Enums;

	public class Application : OfficeObject
	{
		public Application() { throw Core.NotInstalled("PowerPoint.Application"); }
		public PpAlertLevel DisplayAlerts { get; set; }
		public Presentations Presentations { get; }
		public void Quit() { }
	}

	/// <summary>
	/// Returns null here instead of the opened presentation.
	/// </summary>
	public class Presentations { public Presentation Open(string fileName, MsoTriState readOnly, MsoTriState untitled, MsoTriState withWindow) => null; }
	public class PrintOptions { public PrintRanges Ranges { get; } }
	public class PrintRanges { public PrintRange Add(int start, int end) => null; }
	public class PrintRange { }

	public class Presentation : OfficeObject
	{
		public PrintOptions PrintOptions { get; }
		public void ExportAsFixedFormat(string path, PpFixedFormatType type, params object[] args) { }
		public void Close() { }
	}
}

namespace NetOffice.OutlookApi.Enums
{
	public enum OlItemType { olMailItem = 0 }
	public enum OlBodyFormat { olFormatHTML = 2 }
}

namespace NetOffice.OutlookApi
{
	using NetOffice.OutlookApi.Enums;

	public class Application : OfficeObject
	{
		public Application() { throw Core.NotInstalled("Outlook.Application"); }
		public object CreateItem(OlItemType itemType) => null;
	}

	public class Attachments { public object Add(object source, object type = null, object position = null, object displayName = null) => null; }

	public class MailItem : OfficeObject
	{
		public string Subject { get; set; }
		public OlBodyFormat BodyFormat { get; set; }
		public string HTMLBody { get; set; }
		public string To { get; set; }
		public string CC { get; set; }
		public string BCC { get; set; }
		public Attachments Attachments { get; }
		public void Display(object modal = null) { }
		public void Send() { }
	}
}
