// Stand-in for ConnectionDispatch's hidden members (dbg: second-factor callback, dbj: action request dispatch): they compile and decode nothing.
using System;
using MelnoTec.DMS.App.Connect;

namespace TorroNix
{
        internal partial class ConnectionDispatch
        {
            private void dbg(object sender, EventArgs e)
            {
            }

            private string dbj(ConnectionActionRequest request, out byte[] data)
            {
                data = null;
                throw new NotSupportedException();
            }
        }
}
