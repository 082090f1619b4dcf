// Stand-in for the vendor core library (not the vendor's code): names, version and folders of the
// client application. The folders sit under the user's local application-data folder and are not
// created here; the callers that write to them create them.
using System.Reflection;

namespace WireSock.Core.Native;

public static class ApplicationEx
{
    public static string ProductName => "SollaTia";

    /// <summary>The client's assembly name.</summary>
    public static string AppName => "SollaTia";

    /// <summary>The version of the client assembly (of the entry assembly when the client is not loaded).</summary>
    public static Version AppVersion => ClientAssembly.GetName().Version ?? new Version(1, 0, 0, 0);

    public static string AppVersionString => AppVersion.ToString();

    /// <summary>The running executable.</summary>
    public static string AppFullPath => Environment.ProcessPath ?? ClientAssembly.Location;

    public static string AppdataFolderPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        AppName);

    public static string AppConfigFolderPath => Path.Combine(AppdataFolderPath, "Config");

    public static string AppDumpFolderPath => Path.Combine(AppdataFolderPath, "Dumps");

    public static string AppUpdateFolderPath => Path.Combine(AppdataFolderPath, "Update");

    public static string AppProfilesFolderPath => Path.Combine(AppdataFolderPath, "Profiles");

    /// <summary>True when the process runs elevated (Windows) or as root (elsewhere).</summary>
    public static bool IsCurrentProcessElevated() => Environment.IsPrivilegedProcess;

    private static Assembly ClientAssembly =>
        AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == AppName)
        ?? Assembly.GetEntryAssembly()
        ?? typeof(ApplicationEx).Assembly;
}
