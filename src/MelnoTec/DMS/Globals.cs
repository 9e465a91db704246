/*
 * Collects the shared constants for the client: service namespaces, I/O buffer sizes, intervals,
 * header and OIDC parameter names, and well-known GUID-formatted ids for fields, locks and other
 * server objects. It also holds the German labels used for exported original metadata and the
 * message names used by background jobs. ConfigFilePath is the only member that does work when
 * read: it builds a per-user folder path from the assembly's company attribute. The class ends
 * with two marshalled structs for a multi-file container format, whose header and footer are told
 * apart by distinct id values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Text;
using MelnoTec.Common;
using MelnoTec.Common.Convert;
using MelnoTec.DMS.ClientPlugin.Base;
using System.Reflection;
using System.Windows.Markup;
using MelnoTec.Common.GUI;
using System.Runtime.InteropServices;

namespace MelnoTec.DMS
{
    class Globals
    {
        // *** Infrastructure ***
        public const string Namespace         = "http://schemas.melnotec.example/MelveVo/";
        /// <summary>
        /// Namespace and DataNamespace currently hold the same string, but code can refer to them
        /// separately.
        /// </summary>
        public const string DataNamespace     = "http://schemas.melnotec.example/MelveVo/";

        /// <summary>
        /// 512 KiB, which is 524,288 bytes. The asynchronous block size below is eight times larger
        /// at 4 MiB, or 4,194,304 bytes.
        /// </summary>
        public const int    FileIOBlockSize                 = 512 * 1024;
        public const int    AsyncFileIOBlockSize            = 4 * 1024 * 1024;
        public const int    NetworkBufferSize               = 512 * 1024;
        /// <summary>
        /// 64 KiB is 65,536. MaxFieldNum 0xFFFFFF is 16,777,215.
        /// </summary>
        public const int    MaxMetadataFieldSize            = 64 * 1024;
        public const int    MaxFieldNum                     = 0xFFFFFF;
        /// <summary>
        /// These intervals and timeouts are plain ints, unlike the TimeSpan fields below, so their
        /// unit is set by the code that reads them.
        /// </summary>
        public const int    InfoFetchRetrySeconds           = 30;
        public const int    NotificationFetchInterval       = 5;
        public const int    KeepAliveInterval               = 60;
        public const int    DefaultKillTimeout              = 300;
        public const int    ChallengeResponseKeyLength      = 4096;
        public const string ChallengeResponseHashAlgorithm  = "SHA512";

        /// <summary>
        /// A UTF8Encoding built with no arguments writes no byte-order mark. The field is static
        /// but not readonly, so any code can replace it for the whole process.
        /// </summary>
        public static Encoding FileEncoding = new UTF8Encoding();

        /// <summary>
        /// Each timeout is three times its keep-alive interval: 60 s against 20 s, and 30 s against
        /// 10 s.
        /// </summary>
        public static readonly TimeSpan WebSocketKeepAliveInterval  = TimeSpan.FromSeconds(20);
        public static readonly TimeSpan WebSocketKeepAliveTimeout   = TimeSpan.FromSeconds(60);
        public static readonly TimeSpan SignalRKeepAliveInterval    = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan SignalRKeepAliveTimeout     = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The device id key length is separate from the 4096 challenge-response key length above.
        /// </summary>
        public const int    DeviceIdKeyLength               = 1024;

        public const string ClientUpdateCheckURL   = "https://update.melvevo.example/UpdateV3/client";
        public const string HostingURI              = "https://cloud.melvevo.example/Cloud";
        
        /// <summary>
        /// Resolves to %AppData%\&lt;company&gt;\MelveVo and tries to create the folder on every
        /// read. If creation fails, the path is still returned even though the folder may not
        /// exist.
        /// </summary>
        public static string ConfigFilePath
        {
            get
            {
                string company = string.Empty;
                // GetExecutingAssembly returns the assembly that contains Globals, not necessarily
                // the program that was started. The company therefore comes from this assembly's
                // attributes, and the fixed fallback is used when it has none.
                object[] companyAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                if(companyAttributes.Length == 0)
                {
                    company = "MelnoTec";
                }
                else
                {
                    company = ((AssemblyCompanyAttribute)companyAttributes[0]).Company;
                }
                // With a company attribute of "X", the result is the ApplicationData folder, then
                // \X, then the product subfolder.
                string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + System.IO.Path.DirectorySeparatorChar + company;
                path = path + System.IO.Path.DirectorySeparatorChar + "MelveVo";

                try
                {
                    // The attribute lookup and this file-system check run again on every read of
                    // the property, because nothing is cached.
                    if(!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                }
                catch (Exception) { }

                return path;
            }
        }

        /// <summary>
        /// The name of the entry under which a checked-out local file is recorded.
        /// </summary>
        public const string CheckoutLocalFileEntry = "local_file";

        public const string FilesystemImportUser = "";

        /// <summary>
        /// Header names are const, so their values are compiled into every caller. Sender and
        /// receiver must be built with the same spelling.
        /// </summary>
        public const string LoginChallengeHeaderName        = "LoginChallenge";
        public const string SecondFactorHeaderName          = "SecondFactor";

        /// <summary>
        /// The Request* header names carry the result type, code, message, call and job ids, and
        /// server time of a request.
        /// </summary>
        public const string RequestResultTypeHeaderName         = "ResultType";
        public const string RequestResultCodeHeaderName         = "ResultCode";
        public const string RequestResultMessageHeaderName      = "ResultMessage";
        public const string RequestResultCallIdHeaderName       = "ResultCallID";
        public const string RequestResultJobIdHeaderName        = "ResultJobID";
        public const string RequestResultServerTimestampHeaderName = "ServerTimestamp";
        public const string OriginSessionHeaderName             = "OriginSessionID";

        /// <summary>
        /// These are the two OIDC scopes. The parameter names that follow use the "imp_" prefix for
        /// impersonation-related values.
        /// </summary>
        public const string OidcLoginScope                      = "login";
        public const string OidcImpersonateScope                = "impersonate";
        public const string OidcParameterDeviceId               = "device_id";
        public const string OidcParameterDeviceName             = "device_name";
        public const string OidcParameterImpersonateSessionId   = "imp_sid";
        public const string OidcParameterImpersonateAppName     = "imp_app";
        public const string OidcParameterImpersonateDescription = "imp_desc";
        public const string OidcParameterImpersonateLifetime    = "imp_life";

        public const string MelveVoTokenIssuer = "melvevo";

        /// <summary>
        /// Fields shown as dates. NameFields lists the fields shown as user names, and the two
        /// lists do not overlap.
        /// </summary>
        public static readonly List<string> DateFields = new List<string> { Globals.FieldCreatedId, Globals.FieldArchivedId, Globals.FieldVersionedId, Globals.FieldExpirationDateId, Globals.FieldImportedId, Globals.FieldSystemId };
        /// <summary>
        /// Both lists refer to consts declared further down. Consts are compile-time values, so the
        /// order of static initialisation cannot leave these entries null.
        /// </summary>
        public static readonly List<string> NameFields = new List<string> { Globals.FieldCreatedById, Globals.FieldArchivedById, Globals.FieldVersionedById, Globals.FieldImportedById, Globals.FieldCreatedOnBehalfOfId };

        public const string BAFTokenKey         = "<BAF_TOKEN_KEY>";
        public const string BAFAuthDispatcher   = "melvevo";

        /// <summary>
        /// The stored values are "1" and "0", and the _Text members give their German display forms
        /// "Ja" and "Nein".
        /// </summary>
        public const string MetaData_Yes        = "1";
        public const string MetaData_Yes_Text   = "Ja";
        public const string MetaData_No         = "0";
        public const string MetaData_No_Text    = "Nein";

        public const string UniversalCredGroupName   = "all";

        /// <summary>
        /// Ids in this class keep 4000 as their third segment, so they cannot collide with the 5000
        /// ids in DatevGlobals.
        /// </summary>
        public const string FileSystemRootId    = "00000000-0000-4000-a000-000000000000";
        public const string FileSystemObjectDataRoot = "00000000-0000-4000-a000-000000000003";
        
        // *** Fields ***
        public const string FieldRootId                   = "00000000-0000-4000-a000-000000000001";
        public const string FieldSystemId                 = "00000000-0000-4000-a000-000000000002";
        /// <summary>
        /// The last segment of the ids in each section below starts with a different leading digit,
        /// so a new id should follow its section's pattern and stay unique across the class.
        /// </summary>
        public const string FieldCreatedId                = "00000000-0000-4000-a000-100000000001";
        public const string FieldCreatedById              = "00000000-0000-4000-a000-100000000002";
        public const string FieldModifiedId               = "00000000-0000-4000-a000-100000000003";
        public const string FieldModifiedById             = "00000000-0000-4000-a000-100000000004";
        public const string FieldArchivedId               = "00000000-0000-4000-a000-100000000005";
        public const string FieldArchivedById             = "00000000-0000-4000-a000-100000000006";
        public const string FieldVersionedId              = "00000000-0000-4000-a000-100000000007";
        public const string FieldVersionedById            = "00000000-0000-4000-a000-100000000008";
        public const string FieldImportedId               = "00000000-0000-4000-a000-100000000027";
        public const string FieldImportedById             = "00000000-0000-4000-a000-100000000028";
        public const string FieldFilenameId               = "00000000-0000-4000-a000-100000000009";
        public const string FieldStateId                  = "00000000-0000-4000-a000-100000000010";
        public const string FieldExpirationDateId         = "00000000-0000-4000-a000-100000000011";
        public const string FieldDocumentContentId        = "00000000-0000-4000-a000-100000000012";
        public const string FieldFolderId                 = "00000000-0000-4000-a000-100000000024";
        public const string FieldAllowReadPermission      = "00000000-0000-4000-a000-100000000025";
        public const string FieldExportInformationId      = "00000000-0000-4000-a000-100000000013";
        public const string FieldModifiedOnBehalfOfId     = "00000000-0000-4000-a000-100000000014";
        public const string FieldArchivedOnBehalfOfId     = "00000000-0000-4000-a000-100000000015";
        public const string FieldVersionedOnBehalfOfId    = "00000000-0000-4000-a000-100000000016";
        public const string FieldAdditionalInformationId  = "00000000-0000-4000-a000-100000000017";
        public const string FieldCreatedOnBehalfOfId      = "00000000-0000-4000-a000-100000000018";
        public const string FieldMetaDataContentId        = "00000000-0000-4000-a000-100000000019";
        public const string FieldEmailGroup               = "00000000-0000-4000-a000-100000000020";
        /// <summary>
        /// These ids use lowercase hex letters in the last segment. Under ordinal comparison, an
        /// uppercase spelling of the same id would not match.
        /// </summary>
        public const string FieldEmailSubject             = "00000000-0000-4000-a000-10000000001a";
        public const string FieldEmailReceived            = "00000000-0000-4000-a000-10000000001b";
        public const string FieldEmailSender              = "00000000-0000-4000-a000-10000000001c";
        public const string FieldEmailTo                  = "00000000-0000-4000-a000-10000000001d";
        public const string FieldEmailCc                  = "00000000-0000-4000-a000-10000000001e";
        public const string FieldEmailCurrentAttachmentName = "00000000-0000-4000-a000-10000000001f";
        public const string FieldEmailHasAttachments      = "00000000-0000-4000-a000-100000000021";
        public const string FieldEmailAllAttachmentNames  = "00000000-0000-4000-a000-100000000022";
        public const string FieldEmailSent                = "00000000-0000-4000-a000-100000000023";
        public const string FieldEmailBcc                 = "00000000-0000-4000-a000-100000000026";

        // *** Lock IDs ***
        public const string UserManagementLockID         = "00000000-0000-4000-a000-200000000000";
        public const string OCRPrepareUserLockID         = "00000000-0000-4000-a000-300000000000";
        public const string OCRQueueUserLockID           = "00000000-0000-4000-a000-300000000001";
        public const string OCRActiveUserLockID          = "00000000-0000-4000-a000-300000000002";

        // *** Others *** 
        public const string MenuBackgroundFileID         = "00000000-0000-4000-a000-400000000000";
        public const string ServerTempFolderID           = "00000000-0000-4000-a000-400000000001";
        public const string SystemUserId                 = "00000000-0000-4000-a000-500000000000";
        public const string SystemSessionId              = "00000000-0000-4000-a000-600000000000";

        // *** Special Export Field Names ***
        public const string ExportCreatedName                = "[Original] Erzeugt am";
        public const string ExportCreatedByName              = "[Original] Erzeugt von";
        public const string ExportCreatedOnBehalfOfName      = "[Original] Erzeugung ausgeführt durch";
        public const string ExportModifiedName               = "[Original] Modifiziert am";
        public const string ExportModifiedByName             = "[Original] Modifiziert von";
        public const string ExportModifiedOnBehalfOfName     = "[Original] Modifizierung ausgeführt durch";
        public const string ExportArchivedName               = "[Original] Archiviert am";
        public const string ExportArchivedByName             = "[Original] Archiviert von";
        public const string ExportArchivedOnBehalfOfName     = "[Original] Archivierung ausgeführt durch";
        public const string ExportVersionedName              = "[Original] Versioniert am";
        public const string ExportVersionedByName            = "[Original] Versioniert von";
        public const string ExportVersionedOnBehalfOfName    = "[Original] Versionierung ausgeführt durch";
        public const string ExportImportedName               = "[Original] Importiert am";
        public const string ExportImportedByName             = "[Original] Importiert von";
        public const string ExportImportedOnBehalfOfName     = "[Original] Import ausgeführt durch";
        public const string ExportExpirationDateName         = "[Original] Ablaufdatum";
        public const string ExportAdditionalInformationName  = "[Original] Zusatzinformationen";

        // *** OCR ***
        public const string OCRUserName                  = "OCR";

        // *** Process Executor ***
        public const string BgJobStartMessage             = "bgjob_start";
        public const string BgJobFinishMessage            = "bgjob_finish";
        public const string BgJobErrorMessage             = "bgjob_error";
        public const string BgJobProgressMessage          = "bgjob_progress";
        public const string BgJobOutputMessage            = "bgjob_output";
        public const string BgJobHaltMessage              = "bgjob_halt";
        public const string BgJobCancelMessage            = "bgjob_cancel";
        public const string BgJobResumeMessage            = "bgjob_resume";

        // *** Multi-file ***
        public const uint MultiFileHeaderId               = 0x44414548;
        public const uint MultiFileFooterId               = 0x544F4F46;

        /// <summary>
        /// Size sets the struct's declared byte size to 272, which is written as 4 + 4 + 264.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 4 + 4 + 264)]
        public struct MultiFileHeader
        {
            [MarshalAs(UnmanagedType.I4)]
            public UInt32 Id;
            [MarshalAs(UnmanagedType.I8)]
            public Int64 Size;
            /// <summary>
            /// ByValTStr stores the name inline in a fixed buffer of 260 characters instead of as a
            /// pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public String Name;
        }

        /// <summary>
        /// The footer holds only the 4-byte id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        public struct MultiFileFooter
        {
            [MarshalAs(UnmanagedType.I4)]
            public UInt32 Id;
        }
    }
}
