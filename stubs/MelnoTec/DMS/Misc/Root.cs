// Stand-in for root types of MelnoTec.DMS (the maker's DMS library): shell association flags, default mail field names, configuration flag names.
namespace MelnoTec.DMS
{
	// ASSOCF flags of the Windows shell association API (AssocQueryKey).
	[System.Flags]
	public enum AssocF { None = 0, OpenByExeName = 0x2 }

	// ASSOCKEY values of the Windows shell association API (AssocQueryKey).
	public enum Assoc { Command = 1 }

	// Names of the default metadata fields filled from a saved mail or file.
	public static class FieldList
	{
		public const string DateiName = "DateiName";
		public const string DateinameErweiterung = "DateinameErweiterung";
		public const string DateiPfad = "DateiPfad";
		public const string Dateidatum = "Dateidatum";
		public const string Dateizeit = "Dateizeit";
		public const string WindowsBenutzerName = "WindowsBenutzerName";
		public const string WindowsBenutzerDom = "WindowsBenutzerDom";
		public const string Domaene = "Domaene";
		public const string DomaeneUser = "DomaeneUser";
	}

	// Server permission names that switch on optional features.
	public static class ConfigurationFlags
	{
		public const string FULLTEXT_SEARCH = "FULLTEXT_SEARCH";
	}
}
