using System;

namespace TorroNix.Utility
{
    /// <summary>
    /// Provides a simple "smart" reference to a pointer to unmanaged memory.
    /// </summary>
    internal sealed class UnmanagedPointer : IDisposable
    {
        /// <summary>
        /// The pointer to unmanaged memory this instance references.
        /// </summary>
        private IntPtr ptr;

        /// <summary>
        /// How the pointer was allocated.
        /// </summary>
        private AllocMethod method;

        /// <summary>
        /// Creates a new UnmanagedPointer.
        /// </summary>
        internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
        {
            this.method = method;
            this.ptr = ptr;
        }

        /// <summary>
        /// Frees the unmanaged memory.
        /// </summary>
        ~UnmanagedPointer()
        {
            //
            // We should never reach this
            // since IDisplosable will
            // suppress the finalizer.
            // But better safe than sorry.
            //
            Dispose(false);
        }

        /// <summary>
        /// Free the unmanaged memory if necessary.
        /// </summary>
        private void Dispose(bool disposeManagedResources)
        {
            // Zeroing the pointer after freeing makes a second Dispose, or the finalizer, do
            // nothing.
            if (ptr != IntPtr.Zero)
            {
                if (method == AllocMethod.HGlobal)
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
                }
                else if (method == AllocMethod.CoTaskMem)
                {
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(ptr);
                }

                ptr = IntPtr.Zero;
            }

            if (disposeManagedResources)
            {
                GC.SuppressFinalize(this);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Frees the unmanaged memory.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable Members

        /// <summary>
        /// Allow this instance to act as an IntPtr.
        /// </summary>
        /// <param name="ptr">The source UnmanagedPtr.</param>
        /// <returns>The actual unmanaged pointer.</returns>
        public static implicit operator IntPtr(UnmanagedPointer ptr)
        {
            // Gives IntPtr.Zero once the instance has been disposed.
            return ptr.ptr;
        }
    }
}
