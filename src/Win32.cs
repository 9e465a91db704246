// TorroNix.Win32: the program's P/Invoke declarations (user32, kernel32, mpr, shlwapi) for window activation and placement.
namespace TorroNix
{
	using System;
	using System.Runtime.InteropServices;
	using System.Text;

	/// <summary>
	/// Holds only extern declarations, constants and interop types. Every call goes straight to the
	/// named system DLL, and callers supply the window handles.
	/// </summary>
	internal static class Win32
	{
		public const int SW_RESTORE = 9;

		/// <summary>
		/// RESTORE and SW_RESTORE are two names for one value. It equals the SW_RESTORE constant
		/// and ShowWindowCommands.Restore, so any of them can be cast for ShowWindow.
		/// </summary>
		public enum SW { RESTORE = 9, SW_RESTORE = 9 }
		public enum ShowWindowCommands { Hide = 0, Normal = 1, Minimize = 6, Restore = 9 }
		/// <summary>
		/// The uint underlying type matches the command parameter of GetWindow, which is declared
		/// with this enum.
		/// </summary>
		public enum GetWindowCmd : uint { GW_OWNER = 4, GW_CHILD = 5, GW_ENABLEDPOPUP = 6 }
		public enum SPI : uint { SPI_GETWORKAREA = 0x0030 }
		/// <summary>
		/// Members combine with bitwise OR; None passes no flag at all.
		/// </summary>
		[Flags] public enum SPIF : uint { None = 0, SPIF_UPDATEINIFILE = 1, SPIF_SENDCHANGE = 2 }
		/// <summary>
		/// Flags combine by OR. For example, IgnoreResize | IgnoreZOrder gives 0x0005, which moves
		/// a window without resizing it or changing its z-order.
		/// </summary>
		[Flags] public enum SetWindowPosFlags : uint { IgnoreResize = 0x0001, IgnoreMove = 0x0002, IgnoreZOrder = 0x0004, DoNotActivate = 0x0010 }

		/// <summary>
		/// Sequential layout keeps the four ints in declared order, the shape that GetWindowRect
		/// and SystemParametersInfo write into.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct RECT
		{
			public int Left, Top, Right, Bottom;
			/// <summary>
			/// Width and Height are computed from the edges and not stored, so they add no fields
			/// to the marshalled layout. Left 100 and Right 400 give Width 300.
			/// </summary>
			public int Width => Right - Left;
			public int Height => Bottom - Top;
		}

		[DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
		/// <summary>
		/// EntryPoint binds this uint overload to the same user32 ShowWindow as the int version
		/// above.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "ShowWindow")] public static extern bool ShowWindow(IntPtr hWnd, uint nCmdShow);
		[DllImport("user32.dll")] public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
		[DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hWnd);
		[DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
		[DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
		[DllImport("user32.dll")] public static extern bool BringWindowToTop(IntPtr hWnd);
		[DllImport("user32.dll")] public static extern IntPtr GetParent(IntPtr hWnd);
		[DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr hWnd, GetWindowCmd uCmd);
		/// <summary>
		/// The process-id pointer is an IntPtr, so IntPtr.Zero can be passed when only the returned
		/// thread id is needed.
		/// </summary>
		[DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr lpdwProcessId);
		[DllImport("user32.dll")] public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);
		[DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
		[DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SetWindowPosFlags uFlags);
		/// <summary>
		/// SetLastError keeps the Win32 error code, so Marshal.GetLastWin32Error can read it after
		/// a false return.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)] public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, SPIF fWinIni);
		/// <summary>
		/// This overload takes the RECT by ref, so SPI_GETWORKAREA can write the work area straight
		/// into it.
		/// </summary>
		[DllImport("user32.dll", SetLastError = true)] public static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref RECT pvParam, SPIF fWinIni);
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern bool SetDllDirectory(string lpPathName);
		/// <summary>
		/// Returns a Win32 error code rather than a bool. The caller sizes remoteName, and length
		/// passes its capacity in characters by reference.
		/// </summary>
		[DllImport("mpr.dll", CharSet = CharSet.Unicode)] public static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);
		/// <summary>
		/// Returns a negative, zero or positive result like a comparer. It treats digit runs as
		/// numbers, so "file2" sorts before "file10".
		/// </summary>
		[DllImport("shlwapi.dll", CharSet = CharSet.Unicode)] public static extern int StrCmpLogicalW(string psz1, string psz2);
	}
}
