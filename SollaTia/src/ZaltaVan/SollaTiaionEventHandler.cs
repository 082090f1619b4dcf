/*
 * Delegate that takes only the event arguments, with no sender parameter.
 */
using System.Net.Http;
using SollaTia.Logger;
using SollaTia.Properties;
using WireSockGrpcAPI;

namespace SollaTia.ZaltaVan
{
    public delegate void SollaTiaionEventHandler(SollaTiaionEventArgs args);
}
