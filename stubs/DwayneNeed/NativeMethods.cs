// Stand-in for Microsoft.DwayneNeed.Win32 NativeMethods (DwayneNeed Win32 interop library): the user32 SetWindowPos import with SWP flags.
using System;
using System.Runtime.InteropServices;
using Microsoft.DwayneNeed.Win32.User32;

namespace Microsoft.DwayneNeed.Win32
{
	public static class NativeMethods
	{
		[DllImport("user32.dll", SetLastError = true)]
		public static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int cx, int cy, SWP flags);
	}
}
