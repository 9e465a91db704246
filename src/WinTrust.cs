// P/Invoke structures of WinVerifyTrust (wintrust.h) used by AuthenticodeTools.
namespace TorroNix
{
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// WINTRUST_FILE_INFO of one file, kept in unmanaged memory (Pointer) until disposed.
  /// </summary>
  internal sealed class WINTRUST_FILE_INFO : IDisposable
  {
    /// <summary>
    /// Managed mirror of the native layout. The constructor fills it once and copies it into the
    /// unmanaged block behind Pointer; after that the managed copy is not used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Native
    {
      public uint cbStruct;
      public IntPtr pcwszFilePath;
      public IntPtr hFile;
      public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Unmanaged blocks that the native struct points into. This object owns them, and Dispose
    /// frees them together with Pointer.
    /// </summary>
    private IntPtr m_path;
    private IntPtr m_subject;

    public WINTRUST_FILE_INFO(string fileName, Guid subject)
    {
      m_path = Marshal.StringToHGlobalUni(fileName);
      // An empty Guid allocates nothing, so m_subject stays zero and pgKnownSubject is a null
      // pointer.
      if (subject != Guid.Empty)
      {
        m_subject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
        Marshal.StructureToPtr(subject, m_subject, false);
      }
      // cbStruct carries the marshalled size of the struct. hFile stays zero, so the file is
      // identified only by its path.
      var native = new Native { cbStruct = (uint)Marshal.SizeOf(typeof(Native)), pcwszFilePath = m_path, hFile = IntPtr.Zero, pgKnownSubject = m_subject };
      Pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Native)));
      // fDeleteOld is false because the block was just allocated and holds no earlier structure to
      // release.
      Marshal.StructureToPtr(native, Pointer, false);
    }

    /// <summary>
    /// Becomes IntPtr.Zero after Dispose.
    /// </summary>
    public IntPtr Pointer { get; private set; }

    public void Dispose()
    {
      // Zero pointers are skipped, so an absent subject block is never passed to FreeHGlobal.
      foreach (IntPtr p in new[] { Pointer, m_path, m_subject })
        if (p != IntPtr.Zero)
          Marshal.FreeHGlobal(p);
      // With all three zeroed, a second Dispose frees nothing.
      Pointer = m_path = m_subject = IntPtr.Zero;
    }
  }

  /// <summary>
  /// WINTRUST_DATA for verifying one file without UI and without revocation checks.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  internal struct WINTRUST_DATA
  {
    public uint cbStruct;
    public IntPtr pPolicyCallbackData;
    public IntPtr pSIPClientData;
    public UiChoice dwUIChoice;
    public RevocationCheckFlags fdwRevocationChecks;
    public UnionChoice dwUnionChoice;
    public IntPtr pInfoStruct;
    public StateAction dwStateAction;
    public IntPtr hWVTStateData;
    public IntPtr pwszURLReference;
    public TrustProviderFlags dwProvFlags;
    public UIContext dwUIContext;

    /// <summary>
    /// pInfoStruct copies fileInfo.Pointer, so fileInfo must stay undisposed as long as this struct
    /// is used.
    /// </summary>
    public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
    {
      // cbStruct holds the marshalled size of this struct.
      cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
      pPolicyCallbackData = IntPtr.Zero;
      pSIPClientData = IntPtr.Zero;
      dwUIChoice = UiChoice.NoUI;
      fdwRevocationChecks = RevocationCheckFlags.None;
      dwUnionChoice = UnionChoice.File;
      pInfoStruct = fileInfo.Pointer;
      dwStateAction = StateAction.Ignore;
      hWVTStateData = IntPtr.Zero;
      pwszURLReference = IntPtr.Zero;
      dwProvFlags = TrustProviderFlags.Safer;
      dwUIContext = UIContext.Execute;
    }
  }
}
