/*
 * Caches logger wrappers by name in a concurrent dictionary. It hands out the one named
 * Application by default and creates a new wrapper the first time any other name is requested.
 */
using System.Collections.Concurrent;

namespace NORNEZA.Infrastructure.Core
{
    public static class LoggerManager
    {
        private static readonly object LockObj;
        static LoggerManager()
        {
            LockObj = new object();
            Loggers = new ConcurrentDictionary<string, ILog4netLogger>();
        }
        private static readonly ConcurrentDictionary<string, ILog4netLogger> Loggers;
    

        public static ILog4netLogger GetLogger()
        {
            return GetLogger("Application");
        }

        public static ILog4netLogger GetLogger(string name)
        {
            if (Loggers.TryGetValue(name, out ILog4netLogger logger))
            {
                return logger;
            }
            else
            {
                // Two threads that miss at the same moment can each build a wrapper; the indexer
                // keeps whichever is stored last.
                logger = new Log4netLogger(name);
                Loggers[name] = logger;
                return logger;
            }
        }
    }
}
