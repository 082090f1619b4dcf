/*
 * Carries four launch options as event data, built by Parse from command-line strings; Culture
 * alone has a setter, so it can be replaced after parsing.
 */
using System;

namespace SollaTia
{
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

        /// <summary>
        /// Switches, case-insensitive, with "/" or "-": autoconnect, donotminimize, skipelevation
        /// and culture:NAME (for example /culture:de-DE). Without a culture switch the given
        /// default stays. Unknown arguments are ignored.
        /// </summary>
        public static WireSockAppManagerStartupArgs Parse(string[] args, string defaultCulture)
        {
            bool autoConnect = false, doNotMinimize = false, skipElevation = false;
            var culture = defaultCulture;
            foreach (var arg in args)
            {
                // Strips any run of leading slashes and dashes and lowercases, so "--AutoConnect"
                // and "/autoconnect" both become "autoconnect"; a null element would throw here.
                var option = arg.TrimStart('/', '-').ToLowerInvariant();
                switch (option)
                {
                    case "autoconnect": autoConnect = true; break;
                    case "donotminimize": doNotMinimize = true; break;
                    case "skipelevation": skipElevation = true; break;
                    default:
                        if (option.StartsWith("culture:"))
                        {
                            // The value is cut from the original arg, so its case survives:
                            // "/Culture:de-DE" matches as "culture:de-de" and yields "de-DE"; a
                            // later culture switch overwrites an earlier one, and "/culture:"
                            // gives an empty string.
                            culture = arg.Substring(arg.IndexOf(':') + 1);
                        }
                        break;
                }
            }
            return new WireSockAppManagerStartupArgs(autoConnect, doNotMinimize, culture, skipElevation);
        }
    }

}
