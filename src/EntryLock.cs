/*
 * Holds a delegate and its arguments and invokes it once on Release or Dispose, so a using block
 * runs the release at its end. Clear drops the delegate so nothing runs. By default the call is
 * queued to the thread pool; the sync argument or forceSync runs it on the calling thread.
 */
using System;
using System.Threading;

namespace TorroNix
{
    public class EntryLock : IDisposable
    {
        private Delegate m_dReleaseFunc;
        private Object[] m_oArgs;
        /// <summary>
        /// When true, every release runs synchronously, whatever the argument passed to Release.
        /// </summary>
        private bool m_bForceSync;

        public EntryLock(Delegate releaseFunc, params Object[] args)
        {
            m_dReleaseFunc = releaseFunc;
            m_oArgs = args;
        }

        public EntryLock(bool forceSync, Delegate releaseFunc, params Object[] args)
        {
            m_bForceSync = forceSync;
            m_dReleaseFunc = releaseFunc;
            m_oArgs = args;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Release();
            }
        }

        public void Clear()
        {
            m_dReleaseFunc = null;
            m_oArgs = null;
        }

        public void Release(bool sync = false)
        {
            if (m_dReleaseFunc != null)
            {
                // The fields are cleared before invoking, so a second Release or a later Dispose
                // does nothing and the delegate runs at most once.
                Delegate f = m_dReleaseFunc;
                Object[] a = m_oArgs;
                m_dReleaseFunc = null;
                m_oArgs = null;
                if (sync || m_bForceSync)
                {
                    f.DynamicInvoke(a);
                }
                else
                {
                    // The delegate and arguments are copied to locals first, so the queued call
                    // still has them after the fields are nulled.
                    ThreadPool.QueueUserWorkItem(delegate { f.DynamicInvoke(a); });
                }
            }
        }
    }
}
