/*
 * Exception type with the three common constructors, each passing its arguments straight to
 * Exception.
 */
using System;

namespace NORNEZA.Infrastructure.Core
{
    public class RowVersionException : Exception
    {
        public RowVersionException() { }

        public RowVersionException(string message) : base(message) { }

        public RowVersionException(string message, Exception inner) : base(message, inner) { }
    }
}
