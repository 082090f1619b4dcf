using System.Runtime.CompilerServices;

namespace SollaTia
{
    /// <summary>Installs Windows 7 CoreCLR EH workarounds before JIT / first delegate use.</summary>
    internal static class Win7CoreClrFixInitializer
    {
        /// <summary>
        /// The module initializer runs before any other code in this assembly, so the fix is
        /// installed before anything else here can run.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize() => global::WireSock.Core.Native.Win7CoreClrFix.Install();
    }
}
