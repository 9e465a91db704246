// Stand-in for the enums and constants of MelnoTec.DMS.ClientPlugin.API (the maker's plug-in API).
using System;

namespace MelnoTec.DMS.ClientPlugin.API
{
	public enum ToolbarEntryType { None, File, Open, Edit, Update, Checkout, Version, Compare, Preview, Print, Mail, NewDocument, Copy, CopyTo, Cut, Paste, Move, Duplicate, Rename, Delete, Information, Connection, Box, WebPresence, FeaturedWebPresence, SubMenu }

	[Flags]
	public enum ItemVisibility
	{
		None = 0, NoVisibility = 0, Files = 1, Folders = 2, Browse = 4, Edit = 8, ContentView = 16, ContentViewStructure = 32, TreeViewStructure = 64, ActionStructure = 128,
		ConnectionMenuItem = 256, GroupedColumns = 512, LeftWindow = 1024, RightWindow = 2048, MainWindow = 4096, FolderView = 8192, OnlyVisible = 16384, Hidden = 32768
	}

	[Flags]
	public enum LinkFlags { None = 0, PreferPdf = 1, HwndPassThrough = 2, NoNavigation = 4, Noop = 8 }

	public enum LinkOpenType { Automatic, Open, Show, Goto = Show, Page, OpenOnParent, SME }

	[Flags]
	public enum ViewProperties { None = 0, Overview = 1, PreviewContent = 2 }

	[Flags]
	public enum SystemItemProperties { None = 0 }

	public enum SystemItemType { Unknown, Root, Server, Cloud, PAC, Folder, FolderLink, File, FileLink, Version }

	public enum CallState { Unknown, Ringing, RINGING = Ringing, Dialing, Connected, CONNECTED = Connected, ONTHEPHONE, Busy, Disconnected }

	[Flags]
	public enum CallOrgins { Unknown = 0, Inbound = 1, Outbound = 2, Internal = 4, External = 8, Origin_Call = Inbound, Origin_Dial = Outbound, Mailbox_Missed = 64, Mailbox_Voicemail = 128 }

	public enum AttachmentType { EInvoicePreview, EInvoiceValidation, EInvoiceValidationData }

	public enum ExtActionDataType { String, Integer, Date }

	public enum PluginConfigItemValueType { String, Boolean }

	public static class GroupFlags { public const MelnoTec.DMS.Connection.Types.LockFlags ConfigMode = (MelnoTec.DMS.Connection.Types.LockFlags)16384; }
}

namespace MelnoTec.DMS.ClientPlugin.API.Credentials
{
	public enum CredentialObjectType { Undefined, unknown = Undefined, User, user = User, USER = User, Group, localGroup = Group, GROUP = Group, transient, Default, Basic, Bearer, ApiKey, ClientCertificate, Mode, Theme }
}

namespace MelnoTec.DMS.ClientPlugin.API
{
	[Flags]
	public enum IndicatorType { None = 0, Warning = 1 }
}

namespace MelnoTec.DMS.ClientPlugin.API
{
	// Link, permission and configuration names shared by the client and its plug-ins.
	public static class Constants
	{
		public const string CV_PROTOCOL = "melvevo:";
		public const string CLIENT_URI_SCHEME = "melvevo";
		public const string PREVIEW_LINK_PREFIX = "pvw:";
		public const string HTTP_PREFIX = "http";
		public const string HTTPS_PREFIX = "https";
		public const string API_PREFIX = "api";
		public const string CD_PROTOCOL = "cloud:/";
		public const string ONLINE_URI = "melvevo";
		public const string DMSOBJECT_URI = "dmsobject";
		public const string PARAM_DOCID = "id";
		public const string PARAM_DOCVERSION = "att";
		public const string PARAM_DOCREADONLY = "ro";
		public const string PARAM_DOCREADONLY_TRUE = "1";
		public const string RootId = "0";
		public const string HIERARCHICAL_EA = "HIERARCHICAL_EA";
		public const string AOPropIni = "AOPropIni";
		public const string AOIniPushSettings = "AOIniPushSettings";
		public const string AOAnonymizing = "AOAnonymizing";
	}
}
