// Stand-in for the vendor core library (not the vendor's code): the rules of the profile text (a
// WireGuard-style text, [Interface] then [Peer], one "Key = Value" a line) and of its values, shared
// by WireSockProfile and the client's editors and settings.
using System.Globalization;
using System.Reflection;
using WireSock.Core.Native;

namespace WireSock.Core;

public static class WireSockConfigValidator
{
    internal const string InterfaceSection = "Interface";
    internal const string PeerSection = "Peer";

    /// <summary>A line with this prefix holds a key kept as a comment for other WireGuard tools.</summary>
    private const string WireSockPrefix = "#@ws:";

    private static readonly char[] InvalidAppChars = ['<', '>', '"', '|', '?', '*'];

    /// <summary>A key of the profile text: its section, its spelling, the WireSockProfile property it fills, and its value rule.</summary>
    internal sealed record Key(string Section, string Name, string Property, Func<string, bool> IsValid, bool IsList = false)
    {
        private readonly PropertyInfo _property = typeof(WireSockProfile).GetProperty(Property)!;

        public string Get(WireSockProfile profile) => (string)_property.GetValue(profile);

        public void Set(WireSockProfile profile, string value) => _property.SetValue(profile, value);
    }

    /// <summary>Every key, in the order ProfileText writes them. Names match case-insensitively.</summary>
    internal static readonly Key[] Keys =
    [
        new(InterfaceSection, "InterfaceName", nameof(WireSockProfile.InterfaceName), AnyValue),
        new(InterfaceSection, "PrivateKey", nameof(WireSockProfile.PrivateKey), WireSockProfile.ValidateKey),
        new(InterfaceSection, "Address", nameof(WireSockProfile.Address), v => ValidateAddresses(v, IpHelper.IsValidSubnetOrSingleIpAddress), true),
        new(InterfaceSection, "DNS", nameof(WireSockProfile.Dns), v => ValidateAddresses(v, IpHelper.IsValidIpAddress), true),
        new(InterfaceSection, "MTU", nameof(WireSockProfile.Mtu), v => WireSockProfile.ValidateInt(v, 576, 65535)),
        new(InterfaceSection, "ListenPort", nameof(WireSockProfile.ListenPort), v => WireSockProfile.ValidateInt(v, 1, 65535)),
        new(InterfaceSection, "Table", nameof(WireSockProfile.Table), AnyValue),
        new(InterfaceSection, "ScriptExecTimeout", nameof(WireSockProfile.ScriptExecTimeout), AnyValue),
        new(InterfaceSection, "PreUp", nameof(WireSockProfile.PreUpScript), AnyValue),
        new(InterfaceSection, "PostUp", nameof(WireSockProfile.PostUpScript), AnyValue),
        new(InterfaceSection, "PreDown", nameof(WireSockProfile.PreDownScript), AnyValue),
        new(InterfaceSection, "PostDown", nameof(WireSockProfile.PostDownScript), AnyValue),
        new(InterfaceSection, "BypassLanTraffic", nameof(WireSockProfile.BypassLanTraffic), IsBool),
        new(InterfaceSection, "VirtualAdapterMode", nameof(WireSockProfile.VirtualAdapterMode), IsBool),
        new(InterfaceSection, "Jc", nameof(WireSockProfile.Jc), v => WireSockProfile.ValidateInt(v, 0, 128)),
        new(InterfaceSection, "Jmin", nameof(WireSockProfile.Jmin), v => WireSockProfile.ValidateInt(v, 0, 1280)),
        new(InterfaceSection, "Jmax", nameof(WireSockProfile.Jmax), v => WireSockProfile.ValidateInt(v, 0, 1280)),
        new(InterfaceSection, "Jd", nameof(WireSockProfile.Jd), v => WireSockProfile.ValidateInt(v, 0, 200)),
        new(InterfaceSection, "S1", nameof(WireSockProfile.S1), v => WireSockProfile.ValidateInt(v, 0, 1280)),
        new(InterfaceSection, "S2", nameof(WireSockProfile.S2), v => WireSockProfile.ValidateInt(v, 0, 1280)),
        new(InterfaceSection, "H1", nameof(WireSockProfile.H1), IsMagicHeader),
        new(InterfaceSection, "H2", nameof(WireSockProfile.H2), IsMagicHeader),
        new(InterfaceSection, "H3", nameof(WireSockProfile.H3), IsMagicHeader),
        new(InterfaceSection, "H4", nameof(WireSockProfile.H4), IsMagicHeader),
        new(PeerSection, "PeerName", nameof(WireSockProfile.PeerName), AnyValue),
        new(PeerSection, "PublicKey", nameof(WireSockProfile.PeerKey), WireSockProfile.ValidateKey),
        new(PeerSection, "PresharedKey", nameof(WireSockProfile.PresharedKey), WireSockProfile.ValidateKey),
        new(PeerSection, "AllowedIPs", nameof(WireSockProfile.AllowedIPs), v => ValidateAddresses(v, IpHelper.IsValidSubnetOrSingleIpAddress), true),
        new(PeerSection, "DisallowedIPs", nameof(WireSockProfile.DisallowedIPs), v => ValidateAddresses(v, IpHelper.IsValidSubnetOrSingleIpAddress), true),
        new(PeerSection, "AllowedApps", nameof(WireSockProfile.AllowedApps), ValidateAppFilter, true),
        new(PeerSection, "DisallowedApps", nameof(WireSockProfile.DisallowedApps), ValidateAppFilter, true),
        new(PeerSection, "Endpoint", nameof(WireSockProfile.Endpoint), v => ValidateAddresses(v, IpHelper.IsValidAddress)),
        new(PeerSection, "PersistentKeepalive", nameof(WireSockProfile.PersistentKeepAlive), v => WireSockProfile.ValidateInt(v, 0, 65535)),
        new(PeerSection, "Socks5Proxy", nameof(WireSockProfile.Socks5Proxy), v => ValidateAddresses(v, IpHelper.IsValidAddress)),
        new(PeerSection, "Socks5ProxyUsername", nameof(WireSockProfile.Socks5ProxyUsername), AnyValue),
        new(PeerSection, "Socks5ProxyPassword", nameof(WireSockProfile.Socks5ProxyPassword), AnyValue),
        new(PeerSection, "Socks5ProxyAllTraffic", nameof(WireSockProfile.Socks5ProxyAllTraffic), IsBool),
    ];

    internal static Key FindKey(string section, string key) =>
        Keys.FirstOrDefault(k => Same(k.Section, section) && Same(k.Name, key));

    /// <summary>"[Name]" gives (true, "Name"); any other line gives (false, "").</summary>
    public static (bool, string) IsSection(string line)
    {
        var text = line?.Trim() ?? string.Empty;
        return text.Length >= 2 && text[0] == '[' && text[^1] == ']'
            ? (true, text[1..^1].Trim())
            : (false, string.Empty);
    }

    public static bool IsValidSection(string section) => Same(section, InterfaceSection) || Same(section, PeerSection);

    /// <summary>A line starting with '#' or ';'.</summary>
    public static bool IsComment(string line) => line?.TrimStart() is ['#' or ';', ..];

    /// <summary>Splits "Key = Value" at the first '='; false when there is no '=' or no key.</summary>
    public static bool ParseKeyValue(string line, out string key, out string value)
    {
        int equals = line?.IndexOf('=') ?? -1;
        key = equals > 0 ? line![..equals].Trim() : string.Empty;
        value = equals > 0 ? line![(equals + 1)..].Trim() : string.Empty;
        return key.Length > 0;
    }

    /// <summary>
    /// Whether the value suits the key; an empty value is left to the mandatory-field check. A key
    /// that the section does not have throws FormatException.
    /// </summary>
    public static bool IsValidValue(string section, string key, string value)
    {
        var entry = FindKey(section, key) ?? throw new FormatException(string.IsNullOrEmpty(section)
            ? $"'{key}' stands outside a section."
            : $"'{key}' is not a key of the [{section}] section.");
        return string.IsNullOrWhiteSpace(value) || entry.IsValid(value.Trim());
    }

    /// <summary>Trims the line and takes off the prefix of a key kept as a comment.</summary>
    public static string TrimAndStripWireSockPrefix(string line)
    {
        var text = line?.Trim() ?? string.Empty;
        return text.StartsWith(WireSockPrefix, StringComparison.OrdinalIgnoreCase) ? text[WireSockPrefix.Length..].Trim() : text;
    }

    /// <summary>True when AllowedIPs route everything: empty, or only 0.0.0.0/0 and ::/0.</summary>
    public static bool IsDefaultAllowedIps(string allowedIps) =>
        string.IsNullOrWhiteSpace(allowedIps) ||
        allowedIps.Split(',').Select(a => a.Trim()).All(a => a is "0.0.0.0/0" or "::/0");

    /// <summary>A host name (letters, digits and '-' in dot-separated labels, IDN allowed); empty passes.</summary>
    public static bool ValidateDomain(string domain)
    {
        if (string.IsNullOrWhiteSpace(domain))
        {
            return true;
        }

        string ascii;
        try
        {
            ascii = new IdnMapping().GetAscii(domain.Trim());
        }
        catch (ArgumentException)
        {
            return false;
        }

        var labels = ascii.Split('.');
        return ascii.Length <= 253 && labels.All(IsLabel) && !labels[^1].All(char.IsAsciiDigit);
    }

    /// <summary>A comma-separated list whose every item passes the check; empty passes.</summary>
    public static bool ValidateAddresses(string addresses, Func<string, bool> isValidAddress) =>
        ValidateList(addresses, isValidAddress);

    /// <summary>A comma-separated list of application names, folders or paths; empty passes.</summary>
    public static bool ValidateAppFilter(string apps) =>
        ValidateList(apps, app => app.IndexOfAny(InvalidAppChars) < 0 && !app.Any(char.IsControl));

    private static bool ValidateList(string list, Func<string, bool> isValidItem) =>
        string.IsNullOrWhiteSpace(list) ||
        list.Split(',').Select(item => item.Trim()).All(item => item.Length > 0 && isValidItem(item));

    private static bool IsLabel(string label) =>
        label.Length is > 0 and <= 63 && label[0] != '-' && label[^1] != '-' &&
        label.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    private static bool AnyValue(string value) => true;

    private static bool IsBool(string value) => bool.TryParse(value, out _);

    private static bool IsMagicHeader(string value) =>
        WireSockProfile.ValidateInt(value, 0, uint.MaxValue, NumberStyles.Integer | NumberStyles.AllowHexSpecifier);

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
