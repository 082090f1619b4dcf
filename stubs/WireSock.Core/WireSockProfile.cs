// Stand-in for the vendor core library (not the vendor's code): the profile model. Its text is the
// WireGuard-style profile text; the keys and their rules are in WireSockConfigValidator.
using System.Globalization;
using System.Text;

namespace WireSock.Core;

public class WireSockProfile
{
    public string ProfileName { get; set; }

    // [Interface]
    public string InterfaceName { get; set; }
    public string PrivateKey { get; set; }
    public string Address { get; set; }
    public string Dns { get; set; }
    public string Mtu { get; set; }
    public string ListenPort { get; set; }
    public string Table { get; set; }
    public string ScriptExecTimeout { get; set; }
    public string PreUpScript { get; set; }
    public string PostUpScript { get; set; }
    public string PreDownScript { get; set; }
    public string PostDownScript { get; set; }
    public string BypassLanTraffic { get; set; }
    public string VirtualAdapterMode { get; set; }
    public string Jc { get; set; }
    public string Jmin { get; set; }
    public string Jmax { get; set; }
    public string Jd { get; set; }
    public string S1 { get; set; }
    public string S2 { get; set; }
    public string H1 { get; set; }
    public string H2 { get; set; }
    public string H3 { get; set; }
    public string H4 { get; set; }

    // [Peer]
    public string PeerName { get; set; }
    public string PeerKey { get; set; }
    public string PresharedKey { get; set; }
    public string AllowedIPs { get; set; }
    public string DisallowedIPs { get; set; }
    public string AllowedApps { get; set; }
    public string DisallowedApps { get; set; }
    public string Endpoint { get; set; }
    public string PersistentKeepAlive { get; set; }
    public string Socks5Proxy { get; set; }
    public string Socks5ProxyUsername { get; set; }
    public string Socks5ProxyPassword { get; set; }
    public string Socks5ProxyAllTraffic { get; set; }

    /// <summary>
    /// After a load: every line parsed, every known value passed its rule, and the private key,
    /// address, peer key, endpoint and allowed IPs are there.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>[Interface] then [Peer], one "Key = Value" line for each field that is set.</summary>
    public string ProfileText
    {
        get
        {
            var text = new StringBuilder();
            foreach (var section in new[] { WireSockConfigValidator.InterfaceSection, WireSockConfigValidator.PeerSection })
            {
                if (text.Length > 0)
                {
                    text.AppendLine();
                }

                text.Append('[').Append(section).AppendLine("]");
                foreach (var key in WireSockConfigValidator.Keys.Where(k => k.Section == section))
                {
                    var value = key.Get(this);
                    if (!string.IsNullOrEmpty(value))
                    {
                        text.Append(key.Name).Append(" = ").AppendLine(value);
                    }
                }
            }

            return text.ToString();
        }
    }

    /// <summary>
    /// Replaces every field with the values of the text. Unknown keys are skipped; a repeated list
    /// key (Address, DNS, AllowedIPs, ...) adds to the list, any other repeated key replaces.
    /// </summary>
    public void LoadFromString(string profileText)
    {
        ArgumentNullException.ThrowIfNull(profileText);
        foreach (var key in WireSockConfigValidator.Keys)
        {
            key.Set(this, null);
        }

        bool valid = true;
        string section = null;
        foreach (var rawLine in profileText.Split('\n'))
        {
            var line = WireSockConfigValidator.TrimAndStripWireSockPrefix(rawLine);
            if (line.Length == 0 || WireSockConfigValidator.IsComment(line))
            {
                continue;
            }

            var (isSection, sectionName) = WireSockConfigValidator.IsSection(line);
            if (isSection)
            {
                section = sectionName;
                valid &= WireSockConfigValidator.IsValidSection(sectionName);
                continue;
            }

            if (!WireSockConfigValidator.ParseKeyValue(line, out string name, out string value))
            {
                valid = false;
                continue;
            }

            var entry = WireSockConfigValidator.FindKey(section, name);
            if (entry == null)
            {
                continue;
            }

            var current = entry.Get(this);
            entry.Set(this, entry.IsList && !string.IsNullOrEmpty(current) && value.Length > 0 ? current + ", " + value : value);
            valid &= value.Length == 0 || entry.IsValid(value);
        }

        IsValid = valid && new[] { PrivateKey, Address, PeerKey, Endpoint, AllowedIPs }.All(v => !string.IsNullOrEmpty(v));
    }

    public void LoadFromFile(string path) => LoadFromString(File.ReadAllText(path));

    /// <summary>Writes ProfileText, creating the folder when it is missing.</summary>
    public void SaveToFile(string path)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        File.WriteAllText(path, ProfileText);
    }

    /// <summary>The file's text as it stands.</summary>
    public static string LoadToString(string path) => File.ReadAllText(path);

    /// <summary>Base64 of 32 bytes; empty passes (an optional key).</summary>
    public static bool ValidateKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return true;
        }

        Span<byte> bytes = stackalloc byte[33];
        return Convert.TryFromBase64String(key.Trim(), bytes, out int length) && length == 32;
    }

    /// <summary>
    /// An integer from min to max; empty passes. With AllowHexSpecifier the value may be decimal or
    /// hex, with or without "0x": .NET refuses AllowHexSpecifier beside other styles, so the two
    /// readings are tried one after the other.
    /// </summary>
    public static bool ValidateInt(string value, long min, long max, NumberStyles styles = NumberStyles.Integer)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return true;
        }

        value = value.Trim();
        if (long.TryParse(value, styles & ~NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long number) &&
            number >= min && number <= max)
        {
            return true;
        }

        if ((styles & NumberStyles.AllowHexSpecifier) == 0)
        {
            return false;
        }

        var digits = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value[2..] : value;
        return long.TryParse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out number) &&
               number >= min && number <= max;
    }

    public static bool ValidateAddresses(string addresses, Func<string, bool> isValidAddress) =>
        WireSockConfigValidator.ValidateAddresses(addresses, isValidAddress);

    public static bool ValidateAppFilter(string apps) => WireSockConfigValidator.ValidateAppFilter(apps);
}
