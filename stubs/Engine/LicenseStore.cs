// Stand-in for the VPN engine: the licence store and the licence server. The store holds licence
// records (their JSON text, one "*.json" file each) and the active licence id; the licence server
// stand-in refuses every key, so nothing is ever added.
using System.Text.Json;

namespace ZaltaVan.Engine;

public sealed class LicenseStore
{
    private readonly string _folder;
    private readonly EngineLog _log;

    public LicenseStore(string folder, EngineLog log)
    {
        _folder = folder;
        _log = log;
        Directory.CreateDirectory(folder);
    }

    private string ActivePath => Path.Combine(_folder, "active_license");

    public List<string> Records => Files().Select(File.ReadAllText).ToList();

    public string ActiveLicenseId => File.Exists(ActivePath) ? File.ReadAllText(ActivePath).Trim() : string.Empty;

    public void Add(string encodedLicense)
    {
        _log.Write("The licence server refused a licence key");
        throw new InvalidOperationException("The licence server refused the licence key.");
    }

    /// <summary>
    /// Removes the record whose text is encodedLicense, or whose license_id is licenseId.
    /// </summary>
    public void Remove(string encodedLicense, string licenseId)
    {
        var file = Files().FirstOrDefault(file =>
            (!string.IsNullOrEmpty(encodedLicense) && File.ReadAllText(file).Trim() == encodedLicense.Trim()) ||
            (!string.IsNullOrEmpty(licenseId) && IdOf(file) == licenseId))
            ?? throw new FileNotFoundException("Licence not found.");
        var id = IdOf(file);
        File.Delete(file);
        if (id == ActiveLicenseId)
        {
            File.Delete(ActivePath);
        }
        _log.Write($"Licence '{id}' removed");
    }

    public void SetActive(string licenseId)
    {
        if (string.IsNullOrEmpty(licenseId) || !Files().Any(file => IdOf(file) == licenseId))
        {
            throw new FileNotFoundException($"Licence '{licenseId}' not found.");
        }
        File.WriteAllText(ActivePath, licenseId);
        _log.Write($"Licence '{licenseId}' is active");
    }

    private IEnumerable<string> Files() => Directory.EnumerateFiles(_folder, "*.json");

    private static string IdOf(string file)
    {
        try
        {
            using var record = JsonDocument.Parse(File.ReadAllText(file));
            return record.RootElement.GetProperty("license_id").GetString();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }
}
