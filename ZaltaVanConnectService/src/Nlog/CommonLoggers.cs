/*
 * Sends service messages at Info or Error level to one NLog logger named for the service.
 */
using NLog;

namespace ZaltaVan.Connect.Service.Nlog;

public static class CommonLoggers
{
    private static readonly Logger ServiceLogger = LogManager.GetLogger("ZaltaVanConnectService");

    public static void LogInfo(string message) => ServiceLogger.Info(message);

    public static void LogError(string message) => ServiceLogger.Error(message);
}
