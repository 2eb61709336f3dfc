/*
 * Hooks into EF Core logging so executed database commands reach the "SQLLog" logger. The provider
 * makes one EFDbContextLogger per category, and only the logger for the database-command category
 * writes anything.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;

namespace NORNEZA.Infrastructure.EF
{
    public class EFDbContextLoggerProvider : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new EFDbContextLogger(categoryName);


        public void Dispose()
        {
           
        }
    }

    public class EFDbContextLogger : ILogger
    {
        private readonly string categoryName;

        public EFDbContextLogger(string categoryName) => this.categoryName = categoryName;

        /// <summary>
        /// Every level counts as enabled; the only filtering is by category in Log.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
        {
            //如果需要拦截处理sql ，则return true;
            return true;
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (categoryName == DbLoggerCategory.Database.Command.Name)
            {
                var logContent = formatter(state, exception);
                // The formatted command text is followed by a newline and, when an exception is
                // present, its message.
                Core.LoggerManager.GetLogger("SQLLog").Info(logContent + Environment.NewLine + (exception != null ? "Except:" + exception.Message : string.Empty));
            }
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // Scopes are not supported: null is returned, so there is nothing to dispose.
            return null;
        }
    }
}
