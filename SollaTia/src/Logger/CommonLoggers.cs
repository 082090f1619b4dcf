using System;
using NLog;
using NLog.Config;
using NLog.Targets;
using WireSock.Core.Native;

namespace SollaTia.Logger
{
    public static class CommonLoggers
    {
    /// <summary>
    /// The client's log, written to logs\client.log under the application data folder, which the
    /// feedback archive collects.
    /// </summary>
    public static class AppLogger
    {
        /// <summary>
        /// Built on first use, with a LogFactory of its own, so NLog's global LogManager
        /// configuration does not reach this log.
        /// </summary>
        private static readonly NLog.Logger Log = Create();

        private static NLog.Logger Create()
        {
            var config = new LoggingConfiguration();
            // Above 1,048,576 bytes the file is rolled into an archive, and at most 3 archives are
            // kept.
            var file = new FileTarget("client")
            {
                FileName = System.IO.Path.Combine(ApplicationEx.AppdataFolderPath, "logs", "client.log"),
                ArchiveAboveSize = 1024 * 1024,
                MaxArchiveFiles = 3,
                Layout = "${longdate} ${level:uppercase=true} ${message}"
            };
            // Every level, Trace through Fatal, is written.
            config.AddRuleForAllLevels(file);
            var factory = new LogFactory { Configuration = config };
            return factory.GetLogger("SollaTia");
        }

        public static void Debug(string message) => Log.Debug(message);
        public static void Info(string message) => Log.Info(message);
        public static void Warn(string message) => Log.Warn(message);
        public static void Warn(Exception ex, string message) => Log.Warn(ex, message);
        public static void Error(string message) => Log.Error(message);
        public static void Error(Exception ex, string message) => Log.Error(ex, message);
    }
}
}
