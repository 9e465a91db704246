/*
 * Exception that carries a numeric Code next to its message. Constructors without a message use an
 * empty string, and the parameterless one sets Code to 0.
 */
using System;

namespace MelnoTec.DMS
{
    internal class SearchException : Exception
    {
        public int Code;

        public SearchException(int code, string message)
            : base(message)
        {
            this.Code = code;
        }

        public SearchException(int code)
            : base(string.Empty)
        {
            this.Code = code;
        }

        public SearchException()
            : base(string.Empty)
        {
            this.Code = 0;
        }
    }
}
