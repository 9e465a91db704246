/*
 * Reads, writes and deletes generic credentials in the Windows Credential Manager through Advapi32
 * calls. A read returns its native record in a safe handle whose release calls CredFree. The
 * record's target, user name, secret and comment are copied into a managed Credential before that
 * handle is disposed. A write copies each string into COM task memory and fills a CREDENTIAL
 * record that points at those buffers. It then calls CredWrite and frees the buffers in a finally
 * block. Every lookup uses the Generic type and is keyed by the application name passed in.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace TorroNix
{
    /// <summary>
    /// Handling save password in windows credential manager
    /// </summary>
    internal class CredHandling
    {
        /// <summary>
        /// These values follow the Win32 CRED_PERSIST constants: 1 for session, 2 for local
        /// machine, 3 for enterprise.
        /// </summary>
        public enum CredentialPersistence : uint
        {
            Session = 1,
            LocalMachine,
            Enterprise
        }

        /// <summary>
        /// Numbered from 1 to follow the Win32 CRED_TYPE constants; the methods here pass only
        /// Generic.
        /// </summary>
        public enum CredentialType
        {
            Generic = 1,
            DomainPassword,
            DomainCertificate,
            DomainVisiblePassword,
            GenericCertificate,
            DomainExtended,
            Maximum,      // Maximum supported cred type
            MaximumEx = Maximum + 1000,  // Allow new applications to run on old OSes
        }


        public enum SaveType
        {
            Unselected,
            Selected,
            Hidden
        }

        /// <summary>
        /// Field order and Unicode layout must match the native CREDENTIAL structure, because it is
        /// passed to CredWrite and read back from a pointer. The string fields are raw pointers
        /// into memory owned by whoever filled the record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct CREDENTIAL
        {
            public uint Flags;
            public CredentialType Type;
            public IntPtr TargetName;
            public IntPtr Comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
            public UInt32 CredentialBlobSize;
            public IntPtr CredentialBlob;
            public CredentialPersistence Persist;
            public UInt32 AttributeCount;
            public IntPtr Attributes;
            public IntPtr TargetAlias;
            public IntPtr UserName;
        }

        /// <summary>
        /// The record that CredRead returns is allocated natively. Receiving it as a
        /// CredentialSafeHandle means it is freed when the handle is disposed.
        /// </summary>
        [DllImport("Advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool CredRead(string target, CredentialType type, int reservedFlag, out CredentialSafeHandle credentialPtr);

        [DllImport("Advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool CredDelete(string target, CredentialType type, int reservedFlag);

        [DllImport("Advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool CredWrite([In] ref CREDENTIAL userCredential, [In] UInt32 flags);

        /// <summary>
        /// Frees a record allocated by CredRead; it is called from the safe handle's ReleaseHandle.
        /// </summary>
        [DllImport("Advapi32.dll", EntryPoint = "CredFree", SetLastError = true)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern bool CredFree([In] IntPtr cred);

        public static Credential ReadCredential(string applicationName)
        {
            CredentialSafeHandle credentialHandle;
            bool read = CredRead(applicationName, CredentialType.Generic, 0, out credentialHandle);
            // Conversion happens inside the using, so the data is copied out before disposal frees
            // the native record. Disposal also runs when the read failed.
            using (credentialHandle)
            {
                if (read)
                {
                    return CredentialFromNative(credentialHandle.GetCredential());
                }
            }

            // Null means that no credential could be read under that name, whatever the reason.
            return null;
        }

        public static bool HasSavedCredential(string applicationName)
        {
            CredentialSafeHandle credentialHandle;
            // Same lookup as ReadCredential, but only the success flag is used; the record is
            // freed without being converted.
            bool read = CredRead(applicationName, CredentialType.Generic, 0, out credentialHandle);
            using (credentialHandle)
            {
                if (read)
                {
                    return true;
                }
            }

            return false;
        }

        static private Credential CredentialFromNative(CREDENTIAL credential)
        {
            string targetName = Marshal.PtrToStringUni(credential.TargetName);
            string userName = Marshal.PtrToStringUni(credential.UserName);

            string secret = null;
            if (credential.CredentialBlob != IntPtr.Zero)
            {
                // The blob size is in bytes and the secret is UTF-16, so halving it gives the
                // character count, e.g. 20 bytes gives 10 characters. A zero blob pointer leaves
                // the secret null.
                secret = Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
            }

            string comment = Marshal.PtrToStringUni(credential.Comment);
            return new Credential(credential.Type, targetName, userName, secret, comment);
        }

        static public void WriteCredential(string applicationName, string userName, string secret, CredentialPersistence persistence)
        {
            WriteCredential(applicationName, userName, secret, null, persistence);
        }

        static public void WriteCredential(string applicationName, string userName, string secret, string comment, CredentialPersistence persistence)
        {
            if (applicationName == null) throw new ArgumentNullException("applicationName");
            if (userName == null) throw new ArgumentNullException("userName");
            if (secret == null) throw new ArgumentNullException("secret");

            // Each UTF-16 character takes 2 bytes. Example: a 300-character secret is 600 bytes,
            // which passes the 2560-byte limit but fails the 512-byte limit used on OS versions
            // below 6.1.
            var byteCount = secret.Length * 2;
            if (System.Environment.OSVersion.Version < new Version(6, 1))
            {
                if (byteCount > 512) throw new ArgumentOutOfRangeException("secret", "The secret message has exceeded 512 bytes.");
            }
            else
            {
                if (byteCount > 2560) throw new ArgumentOutOfRangeException("secret", "The secret message has exceeded 2560 bytes.");
            }
            // The comment limit counts characters, not bytes.
            if (comment != null && comment.Length > 255) throw new ArgumentOutOfRangeException("comment", "The comment has execeeded 255 characters.");

            // All pointers start at zero so that, if an allocation throws part way, the finally
            // block frees only what was actually allocated.
            var commentPtr = IntPtr.Zero;
            var secretPtr = IntPtr.Zero;
            var applicationNamePtr = IntPtr.Zero;
            var userNamePtr = IntPtr.Zero;
            try
            {
                commentPtr = comment != null ? Marshal.StringToCoTaskMemUni(comment) : IntPtr.Zero;
                applicationNamePtr = Marshal.StringToCoTaskMemUni(applicationName);
                secretPtr = Marshal.StringToCoTaskMemUni(secret);
                userNamePtr = Marshal.StringToCoTaskMemUni(userName);

                // CredentialBlobSize is set to byteCount, so the terminating null that
                // StringToCoTaskMemUni appends is not stored as part of the secret.
                var credential = new CREDENTIAL
                {
                    AttributeCount = 0,
                    Attributes = IntPtr.Zero,
                    Comment = commentPtr,
                    TargetAlias = IntPtr.Zero,
                    Type = CredentialType.Generic,
                    Persist = persistence,
                    CredentialBlobSize = (UInt32)byteCount,
                    TargetName = applicationNamePtr,
                    CredentialBlob = secretPtr,
                    UserName = userNamePtr
                };

                bool written = CredWrite(ref credential, 0);
                // The error code is read right after CredWrite, before any other interop call can
                // overwrite it; it is used only when the write failed.
                int lastError = Marshal.GetLastWin32Error();
                if (!written)
                {
                    throw new Win32Exception(lastError, "CredWrite failed with the error code " + lastError.ToString((System.IFormatProvider) System.Globalization.CultureInfo.InvariantCulture) + ".");
                }
            }
            finally
            {
                // Runs on both success and failure; FreeMemory skips pointers that were never
                // allocated.
                FreeMemory(commentPtr);
                FreeMemory(applicationNamePtr);
                FreeMemory(secretPtr);
                FreeMemory(userNamePtr);
            }
        }

        static public void DeleteCredential(string applicationName)
        {
            // Unlike a failed read, a failed delete, including one for a name with no stored
            // credential, throws a Win32Exception carrying the last error.
            if (applicationName == null) throw new ArgumentNullException("applicationName");
            if (!CredDelete(applicationName, CredentialType.Generic, 0))
            {
                int lastError = Marshal.GetLastWin32Error();
                throw new Win32Exception(lastError);
            }
        }

        static private void FreeMemory(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
                return;

            Marshal.FreeCoTaskMem(ptr);
        }

        /// <summary>
        /// Read-only copy of a stored credential; its ToString output includes the password text.
        /// </summary>
        public sealed class Credential
        {
            private readonly CredentialType credentialType;
            private readonly string applicationName;
            private readonly string userName;
            private readonly string password;
            private readonly string comment;

            public Credential(CredentialType credentialType, string applicationName, string userName, string password, string comment)
            {
                this.applicationName = applicationName;
                this.userName = userName;
                this.password = password;
                this.credentialType = credentialType;
                this.comment = comment;
            }

            public CredentialType CredentialType
            {
                get { return this.credentialType; }
            }

            public string ApplicationName
            {
                get { return this.applicationName; }
            }

            public string UserName
            {
                get { return this.userName; }
            }

            public string Password
            {
                get { return this.password; }
            }

            public string Comment
            {
                get { return this.comment; }
            }

            public override string ToString()
            {
                return string.Format("Credential:(type={0},application={1},username={2},password={3},comment={4})", this.CredentialType, this.ApplicationName, this.UserName, this.Password, this.Comment);
            }
        }

        /// <summary>
        /// Owns the pointer returned by CredRead. Zero and -1 count as invalid, and releasing
        /// passes the pointer to CredFree.
        /// </summary>
        internal sealed class CredentialSafeHandle : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid
        {
            public CredentialSafeHandle() : base(true)
            {
            }

            /// <summary>
            /// Copies the native record into a managed struct. Its string pointers still refer to
            /// native memory, so they must be read before the handle is disposed.
            /// </summary>
            public CREDENTIAL GetCredential()
            {
                if (!this.IsInvalid)
                {
                    return Marshal.PtrToStructure<CREDENTIAL>(this.handle);
                }

                // Reached when the handle is still invalid, as after a failed CredRead.
                throw new InvalidOperationException("Invalid CriticalHandle!");
            }

            protected override bool ReleaseHandle()
            {
                return CredFree(this.handle);
            }
        }
    }
}
