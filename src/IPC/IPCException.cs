/*
 * Exception for non-Ok IPC results. It keeps the result's type, code and server message and turns
 * them into a localized Message.
 */
using System;
using General = MelnoTec.Common;

namespace TorroNix.IPC
{
  class IPCException : Exception
  {
    private int m_code;
    private string m_message;
    private RequestResultType m_type;

    public IPCException() : base() {}

    public IPCException(RequestResult res, Exception innerException = null) : base("IPC Exception", innerException)
    {
      m_type = res.Type;
      m_code = res.Code;
      m_message = res.Message;
    }

    /// <summary>
    /// Replaces the base text. Known types map to fixed translated sentences; other types read like
    /// "Failed (5): disk full" when the server sent a message, and otherwise as a translated
    /// sentence with the type name and code.
    /// </summary>
    public override string Message
    {
      get
      {
        switch(m_type)
        {
          case RequestResultType.Ok:
              return string.Empty;
          case RequestResultType.InvalidAPIVersion:
            return General.tr._("The IPC server does not support the client protocol version.");
          case RequestResultType.UserCancel:
            return General.tr._("The request was canceled.");
          case RequestResultType.InvalidAction:
            return General.tr._("The IPC server does not support this action.");
          default:
            if (!String.IsNullOrEmpty(m_message))
              return String.Format("{0} ({1}): {2}", m_type.ToString("G"), m_code, m_message);
            else
              return General.tr._("The IPC request failed: {0} ({1}).", m_type.ToString("G"), m_code);
        }
      }
    }

    public RequestResultType Type { get { return m_type; } }

    public int Code { get { return m_code; } }

    /// <summary>
    /// The raw server message, also used inside Message for unlisted types.
    /// </summary>
    public string SubMessage { get { return m_message; } }
  }
}
