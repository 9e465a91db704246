/*
 * Exception that carries an IPC result type and a numeric code, and builds a fallback message from
 * them.
 */
using System;

using TorroNix.IPC;

namespace TorroNix.IPC
{
    public class RequestException : Exception
    {
        public RequestResultType Type;
        public int Code;

        public RequestException(RequestResultType type, int code, string message, Exception innerException = null) : base(message, innerException)
        {
            this.Type = type;
            this.Code = code;
        }

        /// <summary>
        /// When base.Message is empty, the text comes from Type and Code; for example, code 5 gives
        /// "[ERROR] type: &lt;Type&gt; - code: 5".
        /// </summary>
        public override string Message
        {
            get => string.IsNullOrEmpty(base.Message) ? $"[ERROR] type: {Type} - code: {Code}" : base.Message;
        }

        /// <summary>
        /// Returns the base message without that fallback.
        /// </summary>
        public string RawMessage
        {
            get => base.Message;
        }
    }
}
