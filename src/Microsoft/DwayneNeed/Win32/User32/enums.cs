
/*
 * Two User32 value sets: MA with four activation choices numbered 1 to 4, and GA with parent, root
 * and root-owner choices numbered 1 to 3.
 */
namespace Microsoft.DwayneNeed.Win32.User32
{
    public enum MA
    {
        ACTIVATE = 1,
        ACTIVATEANDEAT = 2,
        NOACTIVATE = 3,
        NOACTIVATEANDEAT = 4
    }

    public enum GA
    {
        PARENT = 1,
        ROOT = 2,
        ROOTOWNER = 3
    }
}
