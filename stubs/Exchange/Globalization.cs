// Stands in for the host's (Exchange's) transport API: the invalid charset error.
using System;

namespace Microsoft.Exchange.Data.Globalization
{
    public class InvalidCharsetException : Exception
    {
        public InvalidCharsetException(string charset)
            : base("Invalid charset: " + charset)
        {
        }
    }
}
