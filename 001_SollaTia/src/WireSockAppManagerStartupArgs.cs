using System;

namespace SollaTia
{
    /// <summary>
    /// Startup options; Culture alone is settable, so a handler may replace it after construction.
    /// </summary>
    public class WireSockAppManagerStartupArgs : EventArgs
    {
        public WireSockAppManagerStartupArgs(bool autoConnect, bool doNotMinimize, string culture, bool skipElevation)
        {
            AutoConnect = autoConnect;
            DoNotMinimize = doNotMinimize;
            Culture = culture;
            SkipElevation = skipElevation;
        }

        public bool AutoConnect { get; }
        
        public bool DoNotMinimize { get; }
        
        public string Culture { get; set; }
        
        public bool SkipElevation { get; }
    }

}
