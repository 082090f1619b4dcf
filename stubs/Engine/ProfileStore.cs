// Stand-in for the VPN engine: its profiles, one "<name>.conf" file each in the profiles folder.
namespace ZaltaVan.Engine;

public sealed class ProfileStore
{
    private readonly string _folder;

    public ProfileStore(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
    }

    public List<string> List() => Directory.EnumerateFiles(_folder, "*.conf").Select(Path.GetFileNameWithoutExtension).ToList();

    public string Get(string name) => File.ReadAllText(ExistingPath(name));

    public void Set(string name, string body) => File.WriteAllText(PathOf(name), body);

    public void Import(string name, string body)
    {
        if (File.Exists(PathOf(name)))
        {
            throw new IOException($"Profile '{name}' already exists.");
        }
        File.WriteAllText(PathOf(name), body);
    }

    public void Remove(string name) => File.Delete(ExistingPath(name));

    public void Rename(string name, string newName) => File.Move(ExistingPath(name), PathOf(newName));

    /// <summary>
    /// The copy of "home" is "home (2)", or the next free number.
    /// </summary>
    public void Duplicate(string name)
    {
        var source = ExistingPath(name);
        var number = 2;
        while (File.Exists(PathOf($"{name} ({number})")))
        {
            number++;
        }
        File.Copy(source, PathOf($"{name} ({number})"));
    }

    private string ExistingPath(string name)
    {
        var path = PathOf(name);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Profile '{name}' not found.");
        }
        return path;
    }

    private string PathOf(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            throw new ArgumentException($"Invalid profile name '{name}'.");
        }
        return Path.Combine(_folder, name + ".conf");
    }
}
