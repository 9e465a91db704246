/*
 * Supplies DATEV settings and message texts through static members. GetDatevExceptionMessage maps
 * a DatevExceptionType to a translated text through tr._, and for some types it passes the cause
 * and result details as arguments. UseSandbox reads a boolean from the "Setting" section of an INI
 * file next to the executable and caches it for the whole process. OfflineAccess is fixed to
 * false.
 */
using System;
using System.IO;
using System.Windows.Forms;
using MelnoTec.Common;
using MelnoTec.DATEVconnect;

namespace TorroNix.DatevExport
{
    class DatevOnlineHelper
    {
        /// <summary>
        /// This is the key of the sandbox flag inside the INI "Setting" section.
        /// </summary>
        internal static readonly string IsSandboxConfigName = "IsSandbox";
        internal static readonly string OfflineAccessConfigName = "OfflineAccess";
        internal static readonly string PluginNameERP = "DATEV_Sandbox";
        /// <summary>
        /// The value is computed once at type initialization. For example, for C:\App\Tool.exe it
        /// is C:\App\ToolDatevHelper.ini, with no separator between the executable name and the
        /// suffix.
        /// </summary>
        private static string s_DatevConfigFileName = Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(Application.ExecutablePath) + "DatevHelper.ini";
        /// <summary>
        /// Null means the file has not been read yet; after the first read, later changes to the
        /// file are not seen until the process restarts.
        /// </summary>
        private static bool? s_UseSandbox = null;

        public DatevOnlineHelper()
        {}

        public static string GetDatevExceptionMessage(DatevException dex)
        {
            // Some cases pass CAUSE and RESULT, or only RESULT, to tr._ as format arguments for
            // their text.
            switch (dex.Type)
            {
                case DatevExceptionType.VAL_METHOD_ARGUMENT_EXCEPTION:
                    return tr._("DX_034_1064_DATEV_VAL_METHOD_ARGUMENT_EXCEPTION");
                case DatevExceptionType.VAL_METHOD_OBJECT_DISPOSED_EXCEPTION:
                    return tr._("DX_034_1064_DATEV_VAL_METHOD_OBJECT_DISPOSED_EXCEPTION");
                case DatevExceptionType.VAL_METHOD_FAILED:
                    return tr._("DX_034_1064_DATEV_VAL_METHOD_FAILED");
                case DatevExceptionType.VAL_METHOD_ARGUMENT_NULL_EXCEPTION:
                    return tr._("DX_034_1064_DATEV_VAL_METHOD_ARGUMENT_NULL_EXCEPTION");
                case DatevExceptionType.VAL_METHOD_DATEV_EXCEPTION:
                    return tr._("DX_034_1067_DATEV_VAL_METHOD_DATEV_EXCEPTION", dex.GetDetail(DatevExceptionDetails.CAUSE), dex.GetDetail(DatevExceptionDetails.RESULT));
                case DatevExceptionType.VAL_METHOD_UNKNOWN_DATEV_EXCEPTION:
                    return tr._("DX_034_1067_DATEV_VAL_METHOD_UNKNOWN_DATEV_EXCEPTION", dex.GetDetail(DatevExceptionDetails.CAUSE), dex.GetDetail(DatevExceptionDetails.RESULT));
                case DatevExceptionType.VAL_METHOD_SECURITY_EXCEPTION:
                    return tr._("DX_034_1075_DATEV_VAL_METHOD_SECURITY_EXCEPTION");
                case DatevExceptionType.VAL_METHOD_INVALID_OPERATION_EXCEPTION:
                    return tr._("DX_034_1067_DATEV_VAL_METHOD_INVALID_OPERATION_EXCEPTION");
                case DatevExceptionType.VAL_CLIPBOARD_CONTENT_CORRUPT:
                    return tr._("DX_034_1076_DATEV_CLIPBOARD_CONTENT_CORRUPT");
                case DatevExceptionType.VAL_EMPTY_CLIPBOARD:
                    return tr._("DX_034_1077_DATEV_CLIPBOARD_EMPTY");
                case DatevExceptionType.VAL_NOT_SET:
                    return tr._("DX_034_1014_DATEV_EXCEPTION_NOT_SET");
                case DatevExceptionType.SCB_SCBI_INITIALIZE_USER_DENIED_PERMISSION:
                    return tr._("DX_034_1078_DATEV_SCB_SCBI_INITIALIZE_USER_DENIED_PERMISSION");
                case DatevExceptionType.SCB_SCBI_ENDPROCESS_INTERNAL_ERROR:
                    return tr._("DX_034_1067_DATEV_SCB_SCBI_ENDPROCESS_INTERNAL_ERROR", dex.GetDetail(DatevExceptionDetails.CAUSE), dex.GetDetail(DatevExceptionDetails.RESULT));
                case DatevExceptionType.SCB_SCBI_SHOW_LOGIN_IMPLICIT_SECURITY_EXCEPTION:
                    return tr._("DX_034_1067_DATEV_SCB_IMPLICIT_SECURITY_EXCEPTION");
                case DatevExceptionType.SCB_SCBI_SHOW_LOGIN_EXPLICIT_SECURITY_EXCEPTION:
                    return tr._("DX_034_1067_DATEV_SCB_EXPLICIT_SECURITY_EXCEPTION");
                case DatevExceptionType.SCB_SCBI_LOGOUT_NO_USER_IS_LOGGED_ON:
                    return tr._("DX_034_1079_DATEV_SCB_LOGOUT_NO_USER_IS_LOGGED_ON");
                case DatevExceptionType.SCB_SCBI_GET_USER_NAME_CONTEXT_MISSING:
                    return tr._("DX_034_1066_DATEV_SCB_NO_CONTEXTE", dex.GetDetail(DatevExceptionDetails.RESULT));
                case DatevExceptionType.SCB_SCBI_GET_USER_NAME_USER_DEVICE_DENIED_PERMISSION:
                    return tr._("DX_034_1083_DATEV_SCB_USER_DEVICE_DENIED_PERMISSION");
                case DatevExceptionType.SCB_SCBI_GET_USER_NAME_SENTINEL_USER_NOT_FOUND:
                    return tr._("DX_034_1066_DATEV_SCB_SENTINEL_USER_NOT_FOUND");
                case DatevExceptionType.SCB_SCBI_GET_USER_NAME_SENTINEL_USER_ALREADY_LOGGED_ON:
                    return tr._("DX_034_1084_DATEV_SCB_SENTINEL_USER_ALREADY_LOGGED_ON");
                case DatevExceptionType.SCB_SCBI_INITIALIZE_DATEVSCB_INTERNAL_ERROR:
                    return tr._("DX_034_1085_DATEV_SCB_INITIALIZE_INTERNAL_ERROR", dex.GetDetail(DatevExceptionDetails.RESULT));
                case DatevExceptionType.SCB_SCBI_SHOW_LOGIN_USER_CANCEL:
                    return tr._("DX_034_1086_DATEV_SCB_SHOW_LOGIN_USER_CANCEL");
                case DatevExceptionType.SCB_SCBI_GET_USER_NAME_SENTINEL_FOUND_NO_LICENSE:
                    return tr._("DX_034_1087_DATEV_SCB_SENTINEL_FOUND_NO_LICENSE");
            }
            // Any type not listed above falls back to the same text as
            // VAL_METHOD_ARGUMENT_EXCEPTION.
            return tr._("DX_034_1064_DATEV_VAL_METHOD_ARGUMENT_EXCEPTION");
        }

        public static bool UseSandbox
        {
            get
            {
                // The first access reads the INI file, and each later access returns the cached
                // value.
                if (!s_UseSandbox.HasValue)
                {
                    s_UseSandbox = GetBoolSetting(IsSandboxConfigName);
                }
                return s_UseSandbox.Value;
            }
        }

        public static bool OfflineAccess
        {
            get
            {
                return false; // no offlinaccess is used to avoide login dialog during a session for the Datev Login
            }
        }

        private static bool GetBoolSetting(string name)
        {
            IniConfig.ConfigSection sec = new IniConfig(s_DatevConfigFileName).Sections["Setting"];
            // A missing section or a missing key yields false, so without the INI file the sandbox
            // is off.
            if (sec == null)
            {
                return false;
            }
            if (!sec.HasValue(name)) return false;
            // The extension ToBool decides which stored texts count as true.
            return sec[name].Value.ToBool();
        }
    }
}
