/*
 * Checks whether a file carries a valid Authenticode signature from an accepted signer. IsTrusted
 * first has the Windows trust provider verify the signature through WinVerifyTrust, then reads the
 * signing certificate and compares its subject name with a fixed list; both checks must pass.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using TorroNix.Utility;

namespace TorroNix {
  internal static class AuthenticodeTools
  {
    [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = false)]
    private static extern uint WinVerifyTrust(IntPtr hwnd, IntPtr pgActionID, IntPtr pWinTrustData);

    /// <summary>
    /// Copies the action GUID and the trust data into HGlobal blocks owned by UnmanagedPointer,
    /// which frees them when the using block ends; the raw status is returned, and zero means the
    /// signature verified.
    /// </summary>
    private static uint WinVerifyTrust(string fileName)
    {
      Guid wintrust_action_generic_verify_v2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
      uint result = 0;
      using (WINTRUST_FILE_INFO wintrust_file_info = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
      using (UnmanagedPointer guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal))
      using (UnmanagedPointer wvtDataPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
      {
        WINTRUST_DATA wintrust_data = new WINTRUST_DATA(wintrust_file_info);
        IntPtr pGuid = (IntPtr)guidPtr;
        IntPtr pWVTData = (IntPtr)wvtDataPtr;
        Marshal.StructureToPtr(wintrust_action_generic_verify_v2, pGuid, true);
        Marshal.StructureToPtr(wintrust_data, pWVTData, true);
        result = WinVerifyTrust(IntPtr.Zero, pGuid, pWVTData);
      }
      return result;
    }

    public static bool IsTrusted(string fileName) {
      // The issuer check runs only after the signature has verified.
      return AuthenticodeTools.WinVerifyTrust(fileName) == 0
        && AuthenticodeTools.IsValidIssuer(fileName);
    }

    private static bool IsValidIssuer(string fileName) {
      // A file whose content is not Authenticode returns false before any certificate is loaded.
      if (X509Certificate2.GetCertContentType(fileName) != X509ContentType.Authenticode)
        return false;

      using (X509Certificate2 cert = new X509Certificate2(fileName)) {
        // The subject's common name, lowercased, must equal one of the names exactly, so a longer
        // name that merely contains one is not accepted.
        string subject = cert.GetNameInfo(X509NameType.SimpleName, false)?.ToLowerInvariant();
        // Zertifikat des Herstellers oder eines Partners
        return new string[] { "melnotec gmbh", "example partner organisation" }
          .Any(item => subject == item);
      }
    }


  }
}
