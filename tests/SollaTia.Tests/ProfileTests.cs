/*
 * Exercises WireSockProfileManagerRpc's import, listing, loading, renaming, removal and saving
 * against the shared service. Each test imports the same profile text under its own name through
 * ImportAs. Each successful test removes its profile at the end, so later tests and listings do
 * not see it.
 */
using SollaTia.ZaltaVan;
using Xunit;

namespace SollaTia.Tests;

/// <summary>
/// The profile jobs through WireSockProfileManagerRpc against the service, as the profiles page
/// calls it. The edit view model and the text highlighter raise their notifications through WPF's
/// dispatcher, so they do not run here.
/// </summary>
[Collection(ServiceTestCollection.Name)]
public sealed class ProfileTests
{
    /// <summary>
    /// Holds both sections plus an MTU line, so an optional field can be read back after import and
    /// after an edit.
    /// </summary>
    private const string ValidProfile =
        "[Interface]\nPrivateKey = 8DMkZOrE3Nezj4PTFPdN5wMVG2AcqcnZ84RAZuAgM1K=\nAddress = 10.8.0.2/32\nMTU = 1420\n\n" +
        "[Peer]\nPublicKey = m0aFdDmSQm9iuUvPY2XxRZ+7qdlzMfKi6NzqgLUr0BU=\nEndpoint = vpn.example.com:51820\nAllowedIPs = 0.0.0.0/0\n";

    private static WireSockProfileManagerRpc ImportAs(string name)
    {
        // The file name without .conf becomes the profile name, as the listing in the first test
        // shows.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name + ".conf");
        File.WriteAllText(path, ValidProfile);
        var manager = new WireSockProfileManagerRpc(new WireSockRpcAppClient());
        manager.ImportProfileFromFile(path);
        return manager;
    }

    [Fact]
    public void ImportedFileIsListedUnderItsNameAndLoads()
    {
        var manager = ImportAs("imported");

        // Load returns the listed profile names.
        Assert.Contains("imported", manager.Load());
        var profile = manager.LoadProfile("imported");
        Assert.Equal("vpn.example.com:51820", profile.Endpoint);
        Assert.Equal("1420", profile.Mtu);
        manager.RemoveProfile("imported");
    }

    [Fact]
    public void RenamedProfileIsFoundOnlyUnderTheNewNameIgnoringCase()
    {
        var manager = ImportAs("home");

        manager.RenameProfile("home", "cottage");
        manager.Load();
        // The list is reloaded before the lookups. "Cottage" finds the profile stored as
        // "cottage", so names are compared without regard to case.
        Assert.True(manager.ProfileExists("Cottage"));
        Assert.False(manager.ProfileExists("home"));
        // After the rename, the stored text is still exactly the imported text.
        Assert.Equal(ValidProfile, manager.LoadProfileAsString("cottage"));
        manager.RemoveProfile("cottage");
    }

    [Fact]
    public void DeletedProfileLeavesTheList()
    {
        var manager = ImportAs("spare");

        Assert.True(manager.RemoveProfile("spare"));
        Assert.DoesNotContain("spare", manager.Load());
    }

    [Fact]
    public void EditedProfileIsSavedAndReadsBackTheSame()
    {
        var manager = ImportAs("edited");
        // The form's save: the loaded profile with a field changed.
        var profile = manager.LoadProfile("edited");
        profile.Mtu = "1380";

        manager.SaveProfile(profile);
        var saved = manager.LoadProfile("edited");
        Assert.Equal("1380", saved.Mtu);
        Assert.Equal("0.0.0.0/0", saved.AllowedIPs);
        // The stored text equals the edited profile's ProfileText, so saving writes the text
        // generated from the fields, not the imported text.
        Assert.Equal(profile.ProfileText, manager.LoadProfileAsString("edited"));
        manager.RemoveProfile("edited");
    }
}
