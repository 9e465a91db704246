/*
 * Bit flags for Word, Excel and PowerPoint, so one value can name several at once; Undefined,
 * which is 0, names none.
 */
using MelnoTec.SME;
using System;
using System.Windows;

namespace MelnoTec.DMS
{
    [Flags]
    internal enum OfficeApplication
    {
        Undefined = 0x00,
        Word = 0x01,
        Excel = 0x02,
        PowerPoint = 0x04,
    };
}
