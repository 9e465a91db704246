/*
 * Delegate with the window subclass callback shape: a window handle, a message and its two
 * parameters, plus an id and a data value.
 */
using Microsoft.DwayneNeed.Win32.User32;
using System;
using System.Security.Permissions;

namespace Microsoft.DwayneNeed.Win32.ComCtl32
{
    public delegate nint SUBCLASSPROC(nint hwnd, int msg, nint wParam, nint lParam, nint id, nint data);
}
