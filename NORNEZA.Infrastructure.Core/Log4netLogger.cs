/*
 * Wraps a named log4net logger behind ILog4netLogger. Each level has a plain-object overload and a
 * composite-format overload, and the error and fatal levels add exception overloads. Every call is
 * forwarded one-to-one to the wrapped ILog, so level filtering and output follow whatever log4net
 * configuration is loaded.
 */
using System;
using System.Reflection;
using log4net;
using NORNEZA.Infrastructure.Utility;

namespace NORNEZA.Infrastructure.Core
{
    public class Log4netLogger : ILog4netLogger, IDependInject
    {
        private readonly ILog _logger;

        public Log4netLogger(string name)
        {
            // The logger is looked up in the log4net repository tied to the entry assembly, so
            // configuration must have been loaded into that repository for output to appear.
            _logger = LogManager.GetLogger(Assembly.GetEntryAssembly(), name);
        }
        
        public void Debug(object message)
        {
            _logger.Debug(message);
        }

        public void Debug(string format, params object[] args)
        {
            // Placeholders follow String.Format, e.g. Debug("{0} of {1}", 3, 5) logs "3 of 5".
            _logger.DebugFormat(format, args);
        }

        public void Info(object message)
        {
            _logger.Info(message);
        }

        public void Info(string format, params object[] args)
        {
            _logger.InfoFormat(format, args);
        }

        public void Warn(object message)
        {
            _logger.Warn(message);
        }

        public void Warn(string format, params object[] args)
        {
            _logger.WarnFormat(format, args);
        }

        public void Error(object message)
        {
            _logger.Error(message);
        }

        public void Error(string format, params object[] args)
        {
            _logger.ErrorFormat(format, args);
        }

        public void Error(object message, Exception exception)
        {
            _logger.Error(message, exception);
        }

        public void Error(string format, Exception exception, params object[] args)
        {
            _logger.ErrorFormat(format, exception, args);
        }

        public void Fatal(object message)
        {
            _logger.Fatal(message);
        }

        public void Fatal(string format, params object[] args)
        {
            _logger.FatalFormat(format, args);
        }

        public void Fatal(object message, Exception exception)
        {
            _logger.Fatal(message, exception);
        }

        public void Fatal(string format, Exception exception, params object[] args)
        {
            _logger.FatalFormat(format, exception, args);
        }
    }
}
