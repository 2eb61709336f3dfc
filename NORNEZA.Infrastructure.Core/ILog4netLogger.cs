/*
 * Declares leveled logging for Debug, Info, Warn, Error and Fatal, each with an object form and a
 * format-plus-args form; Error and Fatal also take an Exception.
 */
using System;

namespace NORNEZA.Infrastructure.Core
{
    public interface ILog4netLogger : IDependInject
    {
        void Debug(object message);

        void Debug(string format, params object[] args);

        void Info(object message);

        void Info(string format, params object[] args);

        void Warn(object message);

        void Warn(string format, params object[] args);

        void Error(object message);

        void Error(string format, params object[] args);

        void Error(object message, Exception exception);

        /// <summary>
        /// Error("Failed", ex) binds here with empty args, because string and Exception both match
        /// exactly.
        /// </summary>
        void Error(string format, Exception exception, params object[] args);

        void Fatal(object message);

        void Fatal(string format, params object[] args);

        void Fatal(object message, Exception exception);

        void Fatal(string format, Exception exception, params object[] args);
    }
}
