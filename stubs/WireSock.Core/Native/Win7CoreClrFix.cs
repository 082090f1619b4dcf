// Stand-in for the vendor core library (not the vendor's code). The client installs this Windows 7
// workaround for the .NET runtime at start; .NET 10 does not run on Windows 7, so there is nothing
// to install and Install does nothing.

namespace WireSock.Core.Native;

public static class Win7CoreClrFix
{
    public static void Install()
    {
    }
}
