/*
 * Turns exceptions into RequestResult replies and stamps every reply with a call id before a
 * service method returns it.
 */
using System;
using System.ServiceModel;
using General = MelnoTec.Common;
using Connection = MelnoTec.DMS.Connection;
using IO = System.IO;
using System.Security;

namespace TorroNix.IPC
{
  internal static class IPCHelper
  {
    public static void ToRequestResult(this RequestException self, RequestResult r)
    {
      r.Type = self.Type;
      r.Code = self.Code;
      r.Message = self.RawMessage;
    }

    public static void ConvertException(Exception ex, RequestResult r)
    {
      // Only one level is unwrapped, and only the first inner exception of an aggregate is
      // reported.
      if (ex is AggregateException)
        ex = ex.InnerException;

      if (ex is RequestException)
      {
        ((RequestException)ex).ToRequestResult(r);
      }
      else if (ex is Connection.DMSException)
      {
        Connection.DMSException cex = (Connection.DMSException)ex;
        switch (cex.Type)
        {
          case Connection.Types.RequestResultType.NotSupported:
            r.Type = RequestResultType.NotSupported;
            r.Code = cex.Code;
            r.Message = ex.Message;
            break;

          case Connection.Types.RequestResultType.InvalidRequest:
            r.Type = RequestResultType.InvalidRequest;
            r.Code = cex.Code;
            r.Message = ex.Message;
            break;


          // Other DMS types become Failed, with the numeric DMS type stored as the code so the
          // original type can still be told apart.
          default:
            r.Type = RequestResultType.Failed;
            r.Code = (int)cex.Type;
            r.Message = ex.Message;
            break;
        }
      } else {
        // Other exceptions become Failed with code 0 and keep only their message; every path logs
        // the exception.
        r.Type = RequestResultType.Failed;
        r.Code = 0;
        r.Message = ex.Message;
      }

      General.Logging.WriteException(ex);
    }

    public static T OnReturn<T>(Exception ex) where T : RequestResult, new()
    {
      T r = new T();
      ConvertException(ex, r);
      return OnReturn(r);
    }

    public static T OnReturn<T>(T r, bool noOutput = false) where T : RequestResult
    {
      // The call id is the hash code of the current request message, or 0 outside a service call.
      r.CallId = (uint)(OperationContext.Current?.RequestContext?.RequestMessage?.GetHashCode() ?? 0);

      return r;
    }
  }


}
