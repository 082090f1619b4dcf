/*
 * Round-trips general settings through the local store. One AppSettings instance changes and saves
 * them, a fresh instance loads them back, and the change events raised along the way are recorded.
 */
using Xunit;

namespace SollaTia.Tests;

public class SettingsTests
{
    [Fact]
    public void GeneralSettingsComeBackFromTheLocalStoreAndCultureIsAnnounced()
    {
        var settings = new AppSettings();
        settings.LoadLocal();
        // Picks a culture that differs from the stored one, so the assignment is a real change and
        // raises an event.
        var culture = settings.Culture == "de-DE" ? "fr-FR" : "de-DE";
        var changed = new List<string>();
        settings.SettingsUpdated += (_, e) => changed.Add(e.Name);

        settings.Culture = culture;
        // Assigning an equal value a second time must not add a second Culture entry to the
        // recorded names.
        settings.Culture = culture;
        settings.Theme = "Dark";
        settings.VirtualAdapterMode = true;
        settings.PreferredMaskingDomains = "a.example;b.example";
        settings.ConfirmDisconnectOnShutdown = true;
        settings.SaveLocal();

        var loaded = new AppSettings();
        loaded.LoadLocal();
        Assert.Equal(culture, loaded.Culture);
        Assert.Equal("Dark", loaded.Theme);
        // Stored as TunnelMode 2.
        Assert.True(loaded.VirtualAdapterMode);
        Assert.Equal("a.example;b.example", loaded.PreferredMaskingDomains);
        Assert.True(loaded.ConfirmDisconnectOnShutdown);
        Assert.Single(changed, "Culture");
    }
}
