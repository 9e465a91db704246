// Stand-in for Microsoft.DwayneNeed.Win32.User32.SWP (SetWindowPos flags of the DwayneNeed Win32 interop library).
using System;

namespace Microsoft.DwayneNeed.Win32.User32
{
	[Flags]
	public enum SWP : uint
	{
		NOSIZE = 0x0001,
		NOMOVE = 0x0002,
		NOCOPYBITS = 0x0100
	}
}
