// Stand-in for MelnoTec.DMS.Connection.Types (DMS server client data model): plain data classes kept in the local DMS store.
using System;
using System.Collections.Generic;

namespace MelnoTec.DMS.Connection.Types
{
	public enum ConnectionStatus { Unkwon = -1, NotReady = 0, Disconnected = 0, Connecting = 1, Ready = 2, Connected = 2, LoggedIn = 2, ConfigError = 3, FatalError = 4 }
	public enum FileSystemEditOptions { None = 0, Silent = 1, AllowAdoptVersion = 2, Default = 4, All = 7 }
	[Flags] public enum FileSystemEntryType { Invalid = 0, Folder = 1, File = 2, FolderLink = 4, FileLink = 8, Field = 16, FieldGroup = 32, LinkTarget = 64 }
	[Flags] public enum SubfileFlags { None = 0, Attachment = 1, LatestVersion = 2, CommonGroupData = 4, DontVersion = 8, HighestVersion = 16, SubDossier = 32, Edit = 64, FixedSubfile = 128, Update = 256, HasEmbeddedData = 512, KeepCurrentVersion = 1024, NewVirtual = 2048, SubFileTooBig = 4096, SynchronousPDFCreator = 8192, Version = 16384, WhereUsedLink = 32768, AsynchronousPDFCreator = 1 << 16, EInvoiceValidation = 1 << 17, EInvoiceVisualization = 1 << 18, EMBEDDED_ZUGFERD_XML_V2 = 1 << 19, PDFCreationDisabled = 1 << 20, PDFCreationFailed = 1 << 21, PDFCreationPending = 1 << 22, Pdf = 1 << 23, PdfArchive = 1 << 24, PdfDocument = 1 << 25, PdfEncryptedPortfolio = 1 << 26, PdfGeneratedPortfolio = 1 << 27, XMLMetaData = 1 << 28 }
	public enum RequestResultType { Error, Warning, ItemLinked, InvalidParameter, Locked, ConstraintConflict, InconsistentDataSet, LockIsNotReleased, MissingPermissions, NotAllowed, NotFound, ParameterMissingOrWorng, Conflict, EConfigLocked, FileIsMaster, InternalDMSError, InvalidRequest, NOT_POSSIBLE_DUE_TO_OTHER_LOCK, NotSupported, OcrNotPossible, QueryException, RE_ALREADY_LOCKED, TwoFactorCodeInvalid, NoConnectionToCloudServer, NotAuthorized }
	[Flags] public enum FieldFlags { None = 0, Optional = 1, Visible = 2, DontContinue = 4, NoContinue = 4 }
	public static class FolderFieldFlags { public const FieldFlags Filing = FieldFlags.Visible, Optional = FieldFlags.Optional, Continue = FieldFlags.NoContinue; }
	public enum CredObjectType { unknown, User, Group, Password, MAD, Mode, Theme, Virtual }
	public enum SavedLoginState { Recent, AutoLogin, TrustedDevice }
	[Flags] public enum LockFlags { None = 0, Lock = 1, Exists = 2, OwnLock = 4, Local = 8, Permanent = 16, PERMANENT = 16, Persistent = 32, FULLNAME = 64, LockedVersionable = 128, ModifyMetadata = 256, IsLinked = 512, WebAppOpenedByLocal = 1024, MayDelocked = 2048, CheckedOut = 4096, Committed = 8192 }
	public static class LockInfoFlags { public const LockFlags CheckedOut = LockFlags.CheckedOut, Committed = LockFlags.Committed, Permanent = LockFlags.Permanent; }
	public enum LockType { None, FullLock }
	public static class LockFlag { public const LockFlags Active = LockFlags.Lock, Exclusive = LockFlags.Permanent; }
	public enum Credential { Read, ReadContent, Reporead, Reportemplateread, Write, Create, CreateFilesFolders, CreateVersion, CreateVersions, CREATE_VERSION, Modify, ModifyContent, CanModify, Update, UPDATE, UPDATE_NAME, EditItem, ChangeName, RENAME, RenameDeleteFilesFolders, CopyFilesFolders, MoveHere, Delete, DELETE, DELETE_FILE, DELETE_FOLDER, DELETE_FINAL, CredDeleteVersionChild, ReferenceDelete, Destroy, DESTROY, Archive, ARCHIVE, ArchiveCheckoutCheckinOnly, CreateArchive, Check_Out, Release, Version, AllowAdoptVersion, Administrator, ManageUserRights, AccessRightsControl, ChangeAccessRights, Certificate, CredUpdateFileEx, CredUpdateFolder, CredUpdateFolderEx, MAY_ADD, OPEN, READ_FILE, READ_INFO, read_children, modify_inherited_properties }

	public class LockInfo
	{
		public string LockId { get; set; }
		public string LockGroup { get; set; }
		public string LockedBy { get; set; }
		public LockFlags Flags { get; set; }
		public DateTime? Expires { get; set; }
		public DateTime LockTimestamp { get; set; }
	}

	public class FieldData
	{
		public string FieldId { get; set; }
		public string FileId { get; set; }
		public string Version { get; set; }
		public string Data { get; set; }
		public int Flags { get; set; }
	}

	public class GroupData
	{
		public string FileId { get; set; }
		public string Version { get; set; }
		public string SubfileId { get; set; }
		public string SubfileVersion { get; set; }
		public SubfileFlags Flags { get; set; }
		public string LastName { get; set; }
		public DateTime? Deleted { get; set; }
		public string DeletedBy { get; set; }
		public string DeletedOnBehalfOf { get; set; }
	}

	public class FolderField
	{
		public static class FieldFlags { public const Types.FieldFlags ACTIVE = Types.FieldFlags.Visible, OPTIONAL = Types.FieldFlags.Optional, RESET = Types.FieldFlags.NoContinue; }
		public string FieldId { get; set; }
		public string FolderId { get; set; }
		public Types.FieldFlags Flags { get; set; }
		public int Position { get; set; }
		public string DefaultValue { get; set; }
	}

	public class FileSystemEntry
	{
		public const string Static_Root = "0";
		public string Id { get; set; }
		public string Name { get; set; }
		public string Parent { get; set; }
		public FileSystemEntryType Type { get; set; }
		public LockInfo Lock { get; set; }
		public string LinkTo { get; set; }
		public uint NumChildren { get; set; }
		public uint NumContainers { get; set; }
		public DateTime Timestamp { get; set; }
	}

	public class VersionInfo
	{
		public string Id { get; set; }
		public string Version { get; set; }
		public GroupData[] GroupData { get; set; }
		public FieldData[] FieldData { get; set; }
		public GroupData[] AttachmentData { get; set; }
		public DateTime Created { get; set; }
		public string CreatedBy { get; set; }
		public string CreatedOnBehalfOf { get; set; }
		public DateTime? Imported { get; set; }
		public string ImportedBy { get; set; }
		public string ImportedOnBehalfOf { get; set; }
		public long Size { get; set; }
		public string Hash { get; set; }
	}

	public class FileDataInfo
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Path { get; set; }
		public string GuidPath { get; set; }
		public string MaxVersion { get; set; }
		public string BinaryVersion { get; set; }
		public bool OnLastVersion { get; set; }
		public GroupData[] GroupData { get; set; }
		public FieldData[] FieldData { get; set; }
		public GroupData[] AttachmentData { get; set; }
		public DateTime Created { get; set; }
		public string CreatedBy { get; set; }
		public string CreatedOnBehalfOf { get; set; }
		public DateTime? Modified { get; set; }
		public string ModifiedBy { get; set; }
		public string ModifiedOnBehalfOf { get; set; }
		public DateTime? Imported { get; set; }
		public string ImportedBy { get; set; }
		public string ImportedOnBehalfOf { get; set; }
		public DateTime? Archived { get; set; }
		public string ArchivedBy { get; set; }
		public string ArchivedOnBehalfOf { get; set; }
		public DateTime? ExpirationDate { get; set; }
		public LockInfo Lock { get; set; }
		public long Size { get; set; }
		public string Hash { get; set; }
		public bool AccessDenied { get; set; }
		public string AdditionalInformation { get; set; }
		public Credential[] Credentials { get; set; }
		public MelnoTec.Common.CKVersion GetMaxVersion() => new MelnoTec.Common.CKVersion(MaxVersion);
	}

	public class FolderInfo
	{
		public const string RootFolderId = FileSystemEntry.Static_Root;
		public string Id { get; set; }
		public string Name { get; set; }
		public string Path { get; set; }
		public string GuidPath { get; set; }
		public FolderField[] Fields { get; set; } = new FolderField[0];
		public bool CreateVersionCreate { get; set; }
		public bool CreateVersionCheckin { get; set; }
		public bool AutomaticOCR { get; set; }
		public DateTime Created { get; set; }
		public string CreatedBy { get; set; }
		public string CreatedOnBehalfOf { get; set; }
		public DateTime? Modified { get; set; }
		public string ModifiedBy { get; set; }
		public string ModifiedOnBehalfOf { get; set; }
		public Credential[] Credentials { get; set; }
		public LockInfo Lock { get; set; }
		public int NumFolders { get; set; }
		public int NumFiles { get; set; }
		public Dictionary<string, string> Configuration { get; set; } = new Dictionary<string, string>();
		public string GetFilenameRegex() => Configuration != null && Configuration.TryGetValue("FilenameRegex", out var r) ? r : null;
		public void SetFilenameRegex(string regex) { (Configuration ??= new Dictionary<string, string>())["FilenameRegex"] = regex; }
		internal MelnoTec.DMS.ColumnStates GetColumnStates() => Configuration != null && Configuration.TryGetValue("ColumnStates", out var c) && !string.IsNullOrEmpty(c) ? Newtonsoft.Json.JsonConvert.DeserializeObject<MelnoTec.DMS.ColumnStates>(c) : null;
		internal void SetColumnState(MelnoTec.DMS.ColumnStates state) { (Configuration ??= new Dictionary<string, string>())["ColumnStates"] = state == null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(state); }
	}

	public class MetaField
	{
		public static class Values { public const string Text = "text", Number = "number", Date = "date", Code = "code", RelationSelection = "relationselection"; }
		public string Id { get; set; }
		public string Name { get; set; }
		public string Type { get; set; } = Values.Text;
		public string Config { get; set; }
		public bool ConfigReadOnly { get; set; }
		public bool ReadOnly { get; set; }
	}

	public class CredObject
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string Login { get; set; }
		public CredObjectType Type { get; set; }
		public string SourceName { get; set; }
		public string SourceDisplayName { get; set; }
		public bool ReadOnly { get; set; }
	}

	public class CredRule
	{
		public CredObject Object { get; set; }
		public Credential[] Allowed { get; set; } = new Credential[0];
		public Credential[] Denied { get; set; } = new Credential[0];
		public bool Inherited { get; set; }
		public bool Inheritable { get; set; }
		public string ResourceId { get; set; }
		public string SourceName { get; set; }
		public string SourceDisplayName { get; set; }
	}

	public class EntriesResult
	{
		public FileSystemEntry[] Entries { get; set; } = new FileSystemEntry[0];
		public bool PermissionDenied { get; set; }
		public Credential[] Credentials { get; set; }
	}

	public class QueryEntry
	{
		public string QueryID { get; set; }
		public string Name { get; set; }
		public string Query { get; set; }
		public Dictionary<string, string> Parameters { get; set; }
	}

	public class SearchFileVersionResult
	{
		public VersionInfo Version { get; set; }
		public Dictionary<string, string> Highlights { get; set; } = new Dictionary<string, string>();
	}

	public class SearchFileResult
	{
		public FileDataInfo File { get; set; }
		public SearchFileVersionResult[] Versions { get; set; }
	}

	public class UserManagementCustomId
	{
		public string Id { get; set; }
		public string SourceName { get; set; }
		public string SourceDisplayName { get; set; }
	}

	public class UserManagementEntity
	{
		public const string TwoFactorAuth = "TwoFactorAuth";
		public string Id { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public string[] ParentGroups { get; set; } = new string[0];
		public Dictionary<string, string> EntityAttributes { get; set; } = new Dictionary<string, string>();
		public UserManagementCustomId[] CustomIds { get; set; } = new UserManagementCustomId[0];
	}

	public class UserManagementUser : UserManagementEntity
	{
		public const string TwoFactorDisabled = "TwoFactorDisabled", TwoFactorAuthAddedOn = "TwoFactorAuthAddedOn";
		public string DisplayName { get; set; }
		public string Forename { get; set; }
		public string Surname { get; set; }
		public string Password { get; set; }
		public bool HasPassword { get; set; }
		public string PasswordPolicyName { get; set; }
		public bool PasswordChangeForced { get; set; }
		public bool PasswordChangeDenied { get; set; }
		public bool Enabled { get; set; } = true;
		public bool Locked { get; set; }
		public DateTime? Expires { get; set; }
	}

	public class UserManagementGroup : UserManagementEntity
	{
		public string[] ChildGroups { get; set; } = new string[0];
		public string[] ChildUsers { get; set; } = new string[0];
	}

	public class UserManagementPasswordPolicy
	{
		public const string AsciiOnlyName = "AsciiOnly";
		public string Name { get; set; }
		public string Description { get; set; }
		public uint MinLength { get; set; }
		public uint MaxLength { get; set; }
		public uint MinCharTypes { get; set; }
		public uint MinLifetime { get; set; }
		public uint MaxLifetime { get; set; }
		public uint CompareLastPasswords { get; set; }
		public uint CompareDictionaryLength { get; set; }
		public uint CompareUserDataLenth { get; set; }
		public uint MaxFailedAttemps { get; set; }
		public uint LockoutDuration { get; set; }
		public uint LockoutObservationWindow { get; set; }
	}

	public class ArchiveTimespan
	{
		public string Name { get; set; }
		public int Years { get; set; }
		public int Months { get; set; }
		public int Days { get; set; }
	}

	public class PluginConfiguration
	{
		public string PlugIn { get; set; }
		public string Key { get; set; }
		public string Value { get; set; }
	}

	public class ConnectionConfiguration
	{
		public const string CONNECTION_ADMIN = "CONNECTION_ADMIN", DEVICE_MANAGEMENT = "DEVICE_MANAGEMENT", GET_CHANGESET = "GET_CHANGESET", SERVER_INFO = "SERVER_INFO", USER_READER = "USER_READER", GETLOGFILE = "GETLOGFILE", GETVERSIONFILE = "GETVERSIONFILE", JOURNAL = "JOURNAL", INFO_CURRENT_LICENSE_MAX_ATTACHMENT = "INFO_CURRENT_LICENSE_MAX_ATTACHMENT";
		public string[] Permissions { get; set; } = new string[0];
		public Dictionary<string, string> Configuration { get; set; } = new Dictionary<string, string>();
		public ArchiveTimespan[] ArchiveTimespans { get; set; } = new ArchiveTimespan[0];
		public string DefaultVersionIncrement { get; set; } = "0.1.0";
		public int DisplayedVersionFields { get; set; } = 2;
		public bool HasPermission(string permission) => Permissions != null && Array.IndexOf(Permissions, permission) >= 0;
	}

	public class DmsParameters
	{
		public MelnoTec.Common.CKVersion DefaultVersionIncrement { get; set; }
		public int DisplayedVersionFields { get; set; }
		public ArchiveTimespan[] Timespans { get; set; }
	}

	public class ImpersonalisationToken
	{
		public string Token { get; set; }
		public string ApplicationName { get; set; }
		public string RequesterName { get; set; }
		public string RequesterDisplayName { get; set; }
		public DateTime Expires { get; set; }
	}

	public class ServerInformationValue
	{
		public string Name { get; set; }
		public string CurrentValue { get; set; }
		public string AllowedValue { get; set; }
	}

	public class ServerInformations
	{
		public ConnectionConfiguration Configuration { get; set; }
		public ServerInformationValue[] InformationValues { get; set; } = new ServerInformationValue[0];
		public ImpersonalisationToken[] ImpersonalisationTokens { get; set; } = new ImpersonalisationToken[0];
	}

	public class SMIMECertificate
	{
		public string CertPem { get; set; }
		public string PrivateKeyPem { get; set; }
		public bool CertKeyPemSet { get; set; }
		public bool PrivateKeyPemSet { get; set; }
		private System.Security.Cryptography.X509Certificates.X509Certificate2 Cert
		{
			get
			{
				var m = System.Text.RegularExpressions.Regex.Match(CertPem ?? "", "-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", System.Text.RegularExpressions.RegexOptions.Singleline);
				try { return m.Success ? new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Convert.FromBase64String(m.Groups[1].Value.Trim())) : null; } catch (Exception) { return null; }
			}
		}
		public string Thumbprint => Cert?.Thumbprint;
		public string Subject => Cert?.Subject;
		public DateTime? NotAfter => Cert?.NotAfter;
	}

	public class SmtpServerConfiguration
	{
		public string Url { get; set; }
		public int Port { get; set; }
		public bool UseSsl { get; set; }
	}

	public class SmtpUserConfiguration
	{
		public string UserName { get; set; }
		public string Password { get; set; }
		public bool PasswordSet { get; set; }
		public string SenderAddress { get; set; }
		public string SenderDisplayName { get; set; }
	}

	public class SmtpOAuthClientCredentialsConfiguration
	{
		public string TenantId { get; set; }
		public string ClientId { get; set; }
		public string ClientSecret { get; set; }
		public bool ClientSecretSet { get; set; }
		public string CertificatePem { get; set; }
	}

	public class SmtpOAuthConfiguration
	{
		public SmtpOAuthClientCredentialsConfiguration ClientCredentials { get; set; }
		public string SenderAddress { get; set; }
		public string SenderDisplayName { get; set; }
	}

	public class SmtpConnectionConfiguration
	{
		public string Name { get; set; }
		public string DisplayName { get; set; }
		public bool IsPreset { get; set; }
		public SmtpServerConfiguration Server { get; set; }
		public SmtpUserConfiguration User { get; set; }
		public SmtpOAuthConfiguration OAuth { get; set; }
		public SMIMECertificate SMime { get; set; }
	}

	public class MailConnectionConfiguration
	{
		public SmtpConnectionConfiguration[] SmtpConnectionConfigurations { get; set; } = new SmtpConnectionConfiguration[0];
		public Dictionary<string, string> AdditionalData { get; set; } = new Dictionary<string, string>();
	}

	public class SavedLogin
	{
		public string Id { get; set; }
		public string DeviceDisplay { get; set; }
		public DateTime? FirstLogin { get; set; }
		public DateTime? LastLogin { get; set; }
		public SavedLoginState State { get; set; }
	}

	public class SecondFactorInfo
	{
		public string Key { get; set; }
		public string Url { get; set; }
		public string UserName { get; set; }
		public string UserDisplayName { get; set; }
	}

	public class Notification
	{
		public DateTime Timestamp { get; set; }
		public string Type { get; set; }
		public string Message { get; set; }
		public Dictionary<string, string> Parameters { get; set; }
	}

	public class FileImportDates
	{
		public DateTime? Created { get; set; }
		public DateTime? Modified { get; set; }
		public DateTime? Imported { get; set; }
		public DateTime? Archived { get; set; }
		public string CreatedBy { get; set; }
		public string ModifiedBy { get; set; }
		public static FileImportDates Create(DateTime? created, string createdBy, DateTime? modified, string modifiedBy)
			=> new FileImportDates { Created = created, CreatedBy = createdBy, Modified = modified, ModifiedBy = modifiedBy };
	}

	public static class LoginParameter { public const string TestLogin = "TestLogin"; }
}
