/*
 * Exception that signals a missing session. Its constructors pass straight to Exception, and the
 * protected one rebuilds the exception from SerializationInfo to match the Serializable attribute.
 */
using System;

namespace NORNEZA.Infrastructure.Core
{
    /// <summary>
    /// 会话失效异常
    /// </summary>
    [Serializable]
    public class NoSessionException : Exception
    {
        public NoSessionException() { }

        public NoSessionException(string message) : base(message) { }

        public NoSessionException(string message, Exception inner) : base(message, inner) { }

        protected NoSessionException(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context) : base(info, context)
        { }
    }
}
