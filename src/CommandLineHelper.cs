/*
 * Answers questions about the program's command line in two ways. Plain parameters are checked
 * through CommandLine.Instance. Wrapped arguments are parsed once from the raw process arguments
 * into a cached key/value dictionary, and a link found by ProgramLink is added to it under "link".
 * StartUri picks the starting connection from the plain parameters, and the remaining methods log
 * parameters, wrapped arguments or the raw command line; each has an Info and a Debug variant that
 * differ only in the level WriteLogHelper writes at.
 */
using MelnoTec.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorroNix
{
    internal static class CommandLineHelper
    {
        /// <summary>
        /// Null until the first wrapped lookup; after that it holds the parsed result, or an empty
        /// dictionary if parsing failed, for the rest of the process.
        /// </summary>
        private static Dictionary<string, string> wrappedArgs;


        public static bool IsDefined(string paramName)
        {
            return AnyDefined(paramName);
        }

        public static bool AnyDefined(params string[] paramNames)
        {
            // A null or empty name list counts as nothing defined.
            if (paramNames is null || !paramNames.Any())
            {
                return false;
            }

            return paramNames.Any(a => CommandLine.Instance.ParamSpecified(a));
        }

        public static bool NotDefined(params string[] paramNames)
        {
            return !AnyDefined(paramNames);
        }

        public static bool HasValue(string paramName)
        {
            return CommandLine.Instance.ValueSpecified(paramName);
        }

        public static string GetValue(string paramName)
        {
            // Without a value this returns string.Empty rather than null, so callers use HasValue
            // to tell an absent value from a present one.
            if (!CommandLine.Instance.ValueSpecified(paramName))
            {
                return string.Empty;
            }

            return CommandLine.Instance[paramName];
        }

        public static bool HasWrappedValue(string paramName)
        {
            return WrappedCommandLineArguments().ContainsKey(paramName);
        }

        public static string GetWrappedValue(string paramName)
        {
            if (WrappedCommandLineArguments().TryGetValue(paramName, out var value))
            {
                return value;
            }

            // A missing key gives string.Empty rather than null.
            return string.Empty;
        }

        private static Dictionary<string, string> WrappedCommandLineArguments()
        {
            // Built on the first call only; later calls reuse the same dictionary object.
            if (wrappedArgs == null)
            {
                try
                {
                    wrappedArgs = ParseWrappedArgsFromCommandLine();
                    // A link in one of the forms the program writes for itself is read as the wrapped "link".
                    string link = ProgramLink();
                    // A "link" key given directly as a wrapped argument takes precedence over the
                    // one from ProgramLink.
                    if (link != null && !wrappedArgs.ContainsKey("link"))
                    {
                        wrappedArgs["link"] = link;
                    }
                }
                catch (Exception e)
                {
                    // Any failure, such as a repeated key during parsing or an unreadable --open
                    // file, replaces everything with an empty dictionary, so a ProgramLink failure
                    // also discards arguments already parsed.
                    Logging.WriteError("Exception during retrieval and parsing of EPA CommandLine Arguments", e);
                    wrappedArgs = new Dictionary<string, string>();
                }
            }
            return wrappedArgs;
        }

        /// <summary>
        /// The link of -connection "&lt;link&gt;" (notifications), --open "&lt;file&gt;" (a .dmslink file holding the link),
        /// the protocol handlers' bare "DMSPAConnect://…" / "DMSPAConnects://…" (read as http / https) or "dms://&lt;link&gt;";
        /// null without one.
        /// </summary>
        private static string ProgramLink()
        {
            // Sources are checked in this order and the first match wins: -connection takes
            // precedence over --open, and raw arguments are scanned only when neither is given.
            if (CommandLine.Instance.ValueSpecified("connection"))
            {
                return CommandLine.Instance["connection"];
            }
            if (CommandLine.Instance.ValueSpecified("open"))
            {
                // The whole file content, with surrounding whitespace trimmed, is taken as the
                // link; a missing file throws into the caller's catch.
                return File.ReadAllText(CommandLine.Instance["open"]).Trim();
            }
            // Skip(1) leaves out the program path, and the first remaining argument that matches
            // either prefix is returned.
            foreach (string a in Environment.GetCommandLineArgs().Skip(1))
            {
                if (a.StartsWith("dms://", StringComparison.OrdinalIgnoreCase))
                {
                    return a.Substring("dms://".Length);
                }
                if (a.StartsWith("DMSPAConnect", StringComparison.OrdinalIgnoreCase) && a.IndexOf(':') > 0)
                {
                    return "http" + a.Substring("DMSPAConnect".Length);
                }
            }
            return null;
        }

        /// <summary>
        /// The connection to start with: dmsuri, or a desktop shortcut's --url=&lt;uri&gt; / --clientid=&lt;id&gt; (the cloud
        /// connection of that client id); null without one.
        /// </summary>
        public static string StartUri()
        {
            if (HasValue("dmsuri"))
            {
                return GetValue("dmsuri");
            }
            if (HasValue("url"))
            {
                return GetValue("url");
            }
            return HasValue("clientid") ? "cloud://" + GetValue("clientid") : null;
        }

        private static Dictionary<string, string> ParseWrappedArgsFromCommandLine()
        {
            // The earliest of these characters ends the key, and everything after it, including
            // any later separators, is the value.
            char[] separators = new[] { ' ', '=', ':' };
            char[] switchChars = new[] { '-', '/' };
            char[] quoteChars = new[] { '"', '\'' };

            // Strips surrounding whitespace, then quote characters, then whitespace again, so a
            // quoted "-a=b" with spaces becomes -a=b.
            static string TrimValue(string url, char[] quoteChars) => url.Trim().Trim(quoteChars).Trim();
            // Keeps only arguments that start with - or /; for an empty string, FirstOrDefault
            // yields the null character, so the argument is dropped.
            bool flagEval(string x) => switchChars.Contains(x.FirstOrDefault());


            var returnValue = new Dictionary<string, string>();
            // TrimStart removes every leading switch character, so both -name and --name give
            // name.
            foreach (var rawenum in Environment.GetCommandLineArgs()
                                            .Select(a => TrimValue(a, quoteChars))
                                            .Where(flagEval)
                                            .Select(a => a.TrimStart(switchChars)))
            {
                var firstSeparatorIndex = int.MaxValue;
                foreach (var separator in separators)
                {
                    int sepIndex = rawenum.IndexOf(separator);
                    // A separator that is absent (-1) or at index 0 is ignored, so an argument
                    // such as -=x finds no key.
                    if (sepIndex > 0)
                    {
                        firstSeparatorIndex = Math.Min(firstSeparatorIndex, sepIndex);
                    }
                }

                // Worked case: --server=host:80 becomes server=host:80, where '=' at 6 and ':' at
                // 11 give key server and value host:80. With no separator the index stays
                // int.MaxValue and the argument is skipped.
                if (firstSeparatorIndex > 0 && firstSeparatorIndex < rawenum.Length)
                {
                    string key = rawenum.Substring(0, firstSeparatorIndex);
                    string val = rawenum.Substring(firstSeparatorIndex + 1);
                    // Add throws on a repeated key, which the caller's catch turns into an empty
                    // dictionary; the value also loses surrounding quotes, so -a='b' gives b.
                    returnValue.Add(key, val.Trim(quoteChars));
                }
            }
            return returnValue;
        }

        public static void WriteDefinedArgsToLog()
        {
            WriteDefinedArgsToLog(debugMode: false);
        }

        public static void WriteDefinedArgsToLogDebug()
        {
            WriteDefinedArgsToLog(debugMode: true);
        }
        private static void WriteDefinedArgsToLog(bool debugMode)
        {
            var args = CommandLine.Instance.GetParameter();
            // A null or empty parameter list is logged as one message instead of one message per
            // parameter.
            if (args is null || !args.Any())
            {
                WriteLogHelper(debugMode, "No CommandLine Arguments found (Command was called with no arguments)");
                return;
            }

            WriteArgsToLog(debugMode, args);
        }
        public static void WriteArgsToLog(params string[] paramNames)
        {
            WriteArgsToLog(debugMode: false, paramNames: paramNames);
        }

        public static void WriteArgsToLogDebug(params string[] paramNames)
        {
            WriteArgsToLog(debugMode: true, paramNames: paramNames);
        }

        private static void WriteArgsToLog(bool debugMode, string[] paramNames)
        {
            // An empty array logs nothing, and null or empty names inside the array are skipped.
            if (paramNames != null && paramNames.Length == 0)
                return;

            foreach (string paramName in paramNames)
            {
                if (string.IsNullOrEmpty(paramName)) continue;
                bool wasBoolean = CommandLine.Instance.ParamSpecified(paramName);
                bool hasValue = CommandLine.Instance.ValueSpecified(paramName);
                // The value is checked before the flag, so a parameter given with a value is
                // logged as a Parameter, not as a Flag.
                if (hasValue)
                {
                    WriteLogHelper(debugMode, "EPA CommandLine contains Parameter '{0}' with value='{1}'", paramName, CommandLine.Instance[paramName]);
                }
                else if (wasBoolean)
                {
                    WriteLogHelper(debugMode, "EPA CommandLine contains Flag '{0}'", paramName);
                }
                else
                {
                    WriteLogHelper(debugMode, "EPA CommandLine does not contain '{0}'", paramName);
                }
            }
        }

        public static void WriteFoundWrappedArgsToLog()
        {
            WriteFoundWrappedArgsToLog(debugMode: false);
        }

        public static void WriteFoundWrappedArgsToLogDebug()
        {
            WriteFoundWrappedArgsToLog(debugMode: true);
        }
        private static void WriteFoundWrappedArgsToLog(bool debugMode)
        {

            if (WrappedCommandLineArguments() is null || !WrappedCommandLineArguments().Any())
            {
                WriteLogHelper(debugMode, "Wrapped CommandLine Arguments is empty.");
                return;
            }
            // Logs every parsed key, including a link added from ProgramLink, with its value.
            WriteWrappedArgsToLog(debugMode, WrappedCommandLineArguments().Keys.ToArray());
        }

        public static void WriteWrappedArgsToLog(params string[] paramNames)
        {
            WriteWrappedArgsToLog(debugMode: false, paramNames: paramNames);
        }

        public static void WriteWrappedArgsToLogDebug(params string[] paramNames)
        {
            WriteWrappedArgsToLog(debugMode: true, paramNames: paramNames);
        }
        private static void WriteWrappedArgsToLog(bool debugMode, string[] paramNames)
        {
            if (paramNames != null && paramNames.Length == 0)
                return;

            foreach (string paramName in paramNames)
            {
                if (string.IsNullOrEmpty(paramName))
                    continue;
                if (!WrappedCommandLineArguments().TryGetValue(paramName, out var value))
                {
                    WriteLogHelper(debugMode, "EPA Wrapped CommandLine does not contain '{0}'", paramName);
                    continue;
                }
                WriteLogHelper(debugMode, "EPA Wrapped CommandLine contains Parameter '{0}' with value='{1}'", paramName, value);
            }
        }

        public static void WriteRawArgsToLog()
        {
            WriteRawArgsToLog(debugMode: false);
        }

        public static void WriteRawArgsToLogDebug()
        {
            WriteRawArgsToLog(debugMode: true);
        }

        private static void WriteRawArgsToLog(bool debugMode)
        {
            string rawPCommandLine = string.Empty;
            string rawUserArgs = string.Empty;

            try
            {
                rawPCommandLine = Environment.CommandLine;

                var wargs = Environment.GetCommandLineArgs();
                if (wargs is not null && wargs.Length > 1)
                {
                    // The first element, the program path, is left out and the rest are joined
                    // with "; ", so app.exe -a b gives -a; b.
                    rawUserArgs = string.Join("; ", wargs.Skip(1));
                }
            }
            catch (NotSupportedException notSupEx)
            {
                // On any failure only the error is logged, and neither raw line is written.
                Logging.WriteError("Exception during retrieval of EPA CommandLine Values", notSupEx);
                return;
            }
            catch (Exception ex)
            {
                Logging.WriteError("Exception during retrieval of EPA CommandLine Values", ex);
                return;
            }

            WriteLogHelper(debugMode, "EPA CommanLine: '{0}'", rawPCommandLine ?? "null");
            WriteLogHelper(debugMode, "Full CommanLine Arguments: '{0}'", rawUserArgs);
        }
        private static void WriteLogHelper(bool debugMode, string s, params object[] p)
        {
            // The flag only selects the log level, Debug or Info; the message and arguments are
            // passed unchanged.
            if (debugMode)
                Logging.WriteDebug(s, p);
            else
                Logging.WriteInfo(s, p);
        }

    }
}
