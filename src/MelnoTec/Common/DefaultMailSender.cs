using TorroNix.Mail;
using TorroNix.Properties;
using MelnoTec.Common.Properties;
using MelnoTec.SME.GUI;
using DevExpress.Data;
using Microsoft.Win32;
using System;
using System.IO.Packaging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;

namespace MelnoTec.Common
{
    /// <summary>
    /// COM interface matched by its GUID; members must stay in vtable order with matching
    /// signatures, or calls reach the wrong slot.
    /// </summary>
    [ComImport]
    [Guid("3D8B0590-F691-11d2-8EA9-006097DF5BD4")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAsyncOperation
    {
        /// <summary>
        /// COM BOOL values are passed as int: zero is false, any other value is true.
        /// </summary>
        void SetAsyncMode([In] int fDoOpAsync);
        void GetAsyncMode(out int pfIsOpAsync);
        void StartOperation([In] System.Runtime.InteropServices.ComTypes.IBindCtx pbcReserved);
        void InOperation(out int pfInAsyncOp);
        /// <summary>
        /// dwEffects carries the drop effect that finished the operation.
        /// </summary>
        void EndOperation([In] int hResult, [In] System.Runtime.InteropServices.ComTypes.IBindCtx pbcReserved, [In] uint dwEffects);
    }
    /// <summary>
    /// Describes one file in data taken from Outlook; the times are nullable because they may be
    /// missing.
    /// </summary>
    public struct OutlookDataFile
    {
        /// <summary>
        /// The file size in bytes.
        /// </summary>
        public ulong Size;

        /// <summary>
        /// The file name part, including the file extension.
        /// </summary>
        public string FileName;

        /// <summary>
        /// Creation time of the file.
        /// </summary>
        public DateTime? CreationTime;

        /// <summary>
        /// Last access time of the file.
        /// </summary>
        public DateTime? LastAccessTime;

        /// <summary>
        /// Last write time of the file.
        /// </summary>
        public DateTime? LastWriteTime;
    }
}
