// Stand-in for the vendor core library (not the vendor's code): the machine's processor architecture,
// as the update check sends it and uses it to pick the installer.
using System.Runtime.InteropServices;

namespace WireSock.Core.Native;

public static class ArchitectureInfo
{
    /// <summary>The operating system's architecture in lower case: "x64", "x86", "arm64", ...</summary>
    public static string GetCurrentArch() => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    /// <summary>True on an ARM64 system, also for an x64 process running there under emulation.</summary>
    public static bool IsArm64() => RuntimeInformation.OSArchitecture == Architecture.Arm64;
}
