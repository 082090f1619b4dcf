/*
 * Drives LicenseManager through a real app client against the shared service. One test shows that
 * adding a key as text is refused. The other writes licence records as JSON into the service's
 * Licenses folder and reloads them. It then checks how a base, its maintenance overlay and a
 * subscription are grouped, merged into effective terms, made active and removed. Records are
 * serialised from anonymous objects, whose snake_case property names become the JSON keys.
 */
using System.Text.Json;
using SollaTia.Licensing;
using SollaTia.ZaltaVan;
using Xunit;

namespace SollaTia.Tests;

/// <summary>
/// Licences through LicenseManager against the real service; licence records are put into the
/// service's licence folder as files, since its licence server stand-in accepts no key.
/// </summary>
[Collection(ServiceTestCollection.Name)]
public sealed class LicenseTests(ServiceFixture service)
{
    /// <summary>
    /// Taken once in UTC; both the written contract dates and the expected ones are offsets from
    /// it.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.UtcNow);

    [Fact]
    public void AddedKeyIsRefusedAsLicenseValidationException()
    {
        using var appClient = new WireSockRpcAppClient();
        var manager = new LicenseManager(appClient);

        // The refusal reaches the caller as LicenseValidationException, and no store is added.
        var error = Assert.Throws<LicenseValidationException>(() => manager.AddLicense("ABCD-EFGH"));
        Assert.StartsWith("Failed to add the license:", error.Message);
        Assert.Empty(manager.Stores);
    }

    [Fact]
    public void StoredLicencesAreListedMergedSetActiveAndRemoved()
    {
        var folder = Path.Combine(service.DataFolder, "Licenses");
        // broken.json holds no JSON, so the reload must skip it rather than fail.
        var files = new[] { "base.json", "overlay.json", "sub.json", "broken.json" }.Select(f => Path.Combine(folder, f)).ToArray();
        Write(files[0], new { license_id = "B1", license_type = "perpetual", contract_until = Day(-10), seats = 5, metric = "device", post_contract_policy = "stop-runtime" });
        // M1 names B1 as its parent, so it is grouped under B1 as an overlay instead of forming
        // its own store. That leaves two stores, B1 and S1.
        Write(files[1], new { license_id = "M1", license_type = "maintenance", parent_license_id = "B1", contract_until = Day(365), seats_delta = 3 });
        Write(files[2], new { license_id = "S1", license_type = "subscription", contract_until = Day(-1), seats = 2, metric = "named" });
        File.WriteAllText(files[3], "not a licence");
        using var appClient = new WireSockRpcAppClient();
        var manager = new LicenseManager(appClient);
        try
        {
            manager.ReloadLicenses();
            Assert.Equal(["B1", "S1"], manager.Stores.Select(s => s.Base.LicenseId).Order());
            // Reloading does not choose an active licence.
            Assert.Null(manager.ActiveLicenseId);

            // The overlay extends the expired base's contract and adds its seats.
            var perpetual = manager.Stores.Single(s => s.Base.LicenseId == "B1");
            Assert.Equal("M1", Assert.Single(perpetual.Overlays).LicenseId);
            Assert.True(perpetual.Base.IsExpired);
            Assert.Equal(PostContractPolicy.StopRuntime, perpetual.Base.PostContractPolicy);
            var effective = perpetual.Effective;
            // The effective contract runs to the overlay's later day. Seats are the base's 5 plus
            // the overlay's delta of 3, giving 8. The metric comes from the base.
            Assert.Equal((Today.AddDays(365), 8, SeatMetric.Device), (effective.EffectiveContractUntil, effective.EffectiveSeats, effective.Metric));
            Assert.False(effective.IsExpired);
            // Builds are allowed up to and including the effective contract day, while runtime is
            // still allowed long after it.
            Assert.True(effective.IsBuildAllowed(Today.AddDays(365)));
            Assert.False(effective.IsBuildAllowed(Today.AddDays(366)));
            Assert.True(effective.IsRuntimeAllowed(Today.AddDays(1000)));

            // A subscription stops running after its last day.
            var subscription = manager.Stores.Single(s => s.Base.LicenseId == "S1").Effective;
            Assert.True(subscription.IsExpired);
            Assert.True(subscription.IsRuntimeAllowed(Today.AddDays(-1)));
            Assert.False(subscription.IsRuntimeAllowed(Today));

            manager.SetActiveLicenseExternal("B1");
            Assert.Equal("B1", manager.ActiveLicenseId);
            // The display text joins the licence kind with the effective contract day.
            Assert.Equal($"Perpetual, Updates active until {Today.AddDays(365)}", manager.ActiveLicenseString);
            // The check stays in force: an id the blacklist cannot be checked against is not valid.
            Assert.False(manager.IsActiveLicenseValid(Today));
            // An id with no stored licence is refused.
            Assert.Throws<LicenseValidationException>(() => manager.SetActiveLicenseExternal("M9"));

            // Removing a base removes its overlay and, being active, the active choice.
            manager.RemoveLicense("B1");
            Assert.Equal("S1", Assert.Single(manager.Stores).Base.LicenseId);
            Assert.Null(manager.ActiveLicenseId);
            // Only the base's and the overlay's files are deleted; S1's file and the broken file
            // remain.
            Assert.Equal([files[3], files[2]], Directory.GetFiles(folder, "*.json").Order());
        }
        finally
        {
            // File.Delete does not throw for a file that is already gone, so all four paths can be
            // cleared whatever the test removed.
            Array.ForEach(files, File.Delete);
        }
    }

    private static string Day(int offset) => Today.AddDays(offset).ToString("yyyy-MM-dd");

    private static void Write(string path, object record) => File.WriteAllText(path, JsonSerializer.Serialize(record));
}
