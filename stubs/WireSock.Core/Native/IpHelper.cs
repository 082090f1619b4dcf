// Stand-in for the vendor core library (not the vendor's code): checks of single addresses, subnets
// and endpoints as profiles and settings hold them.
using System.Net;
using System.Net.Sockets;

namespace WireSock.Core.Native;

public static class IpHelper
{
    /// <summary>An IPv4 address in four dotted decimal parts, or an IPv6 address.</summary>
    public static bool IsValidIpAddress(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return false;
        }

        address = address.Trim();
        if (address.Contains(':'))
        {
            return IPAddress.TryParse(address, out var ip) && ip.AddressFamily == AddressFamily.InterNetworkV6;
        }

        var parts = address.Split('.');
        return parts.Length == 4 && parts.All(p => IsNumber(p, 255));
    }

    /// <summary>An address, alone or with a prefix length: up to /32 for IPv4, /128 for IPv6.</summary>
    public static bool IsValidSubnetOrSingleIpAddress(string subnet)
    {
        if (string.IsNullOrWhiteSpace(subnet))
        {
            return false;
        }

        var parts = subnet.Trim().Split('/');
        return parts.Length <= 2 && IsValidIpAddress(parts[0]) &&
               (parts.Length == 1 || IsNumber(parts[1], parts[0].Contains(':') ? 128 : 32));
    }

    /// <summary>An endpoint: host:port, where the host is an IPv4 address, [IPv6] or a host name, and the port 1 to 65535.</summary>
    public static bool IsValidAddress(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return false;
        }

        address = address.Trim();
        int colon = address.LastIndexOf(':');
        if (colon <= 0 || !IsNumber(address[(colon + 1)..], 65535) || address[(colon + 1)..].All(c => c == '0'))
        {
            return false;
        }

        string host = address[..colon];
        if (host.Length > 2 && host[0] == '[' && host[^1] == ']')
        {
            return host.Contains(':') && IsValidIpAddress(host[1..^1]);
        }

        return !host.Contains(':') && (IsValidIpAddress(host) || WireSockConfigValidator.ValidateDomain(host));
    }

    private static bool IsNumber(string text, int max) =>
        text.Length is > 0 and <= 5 && text.All(char.IsAsciiDigit) && int.Parse(text) <= max;
}
