/*
 * Exposes named log4net loggers as static properties that call LogManager.GetLogger on every read.
 * LogManager returns the same logger for a given name, so repeated reads stay consistent.
 */
using log4net;

namespace Norvatro.Norverex.Apps4.Core.Common
{
    /// <summary>
    /// The Monitoring mechanism classes
    /// </summary>
    public static class Logger
    {
        public static ILog MonitoringLogger
        {
            get { return LogManager.GetLogger("MonitoringLogger"); }
        }

        public static ILog ExceptionLogger
        {
            get { return LogManager.GetLogger("ExceptionLogger"); }
        }

        /// <summary>
        /// Uses the same logger name as DumpHelper's private logger, so both write to one
        /// configured target.
        /// </summary>
        public static ILog DumpFileLogger
        {
            get { return LogManager.GetLogger("LoggerDumpFile"); }
        }

        public static ILog LoggerSiteWeb
        {
            get { return LogManager.GetLogger("LoggerSiteWeb"); }
        }

        public static ILog LoggerPerformances
        {
            get { return LogManager.GetLogger("LoggerPerformances"); }
        }

        public static ILog LoggerModel
        {
            get { return LogManager.GetLogger("LoggerModel"); }
        }
    }
}
