/*
 * Plain mutable fields holding tunnel traffic counters, loss and round-trip estimates, and
 * connection time.
 */
using System;

namespace SollaTia.ZaltaVan;

public class WireSockStatistics
{
    public ulong tx_bytes;
    public ulong rx_bytes;
    public ulong tx_bytes_sec;
    public ulong rx_bytes_sec;
    public float estimated_loss;
    public int estimated_rtt;
    public TimeSpan connection_time;
}
