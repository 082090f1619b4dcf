/*
 * Checks LicenseRecord's static parsers of raw licence text, and its expiry rule, without the
 * service.
 */
using SollaTia.Licensing;
using Xunit;

namespace SollaTia.Tests;

public class LicenseRecordTests
{
    [Fact]
    public void RawFieldsParseWithTheirOwnFallbacks()
    {
        // Kind parsing trims the text and accepts other names: " Seat-Addon " gives SeatAddon and
        // "lifetime" gives Perpetual. A null metric falls back to Reserved.
        Assert.Equal(LicenseKind.SeatAddon, LicenseRecord.ParseKind(" Seat-Addon "));
        Assert.Equal(LicenseKind.Perpetual, LicenseRecord.ParseKind("lifetime"));
        Assert.Equal(SeatMetric.Reserved, LicenseRecord.ParseMetric(null));
        // Policy (nullable) keeps blank as null and reads unknown text as ContinueNoUpdates;
        // PostContractPolicy reads both as StopRuntime.
        Assert.Null(LicenseRecord.ParsePolicy(" "));
        Assert.Equal(PostContractPolicy.ContinueNoUpdates, LicenseRecord.ParsePolicy("other"));
        Assert.Equal(PostContractPolicy.StopRuntime, LicenseRecord.ParsePostContractPolicy("other"));
        // Dates must be zero-padded yyyy-MM-dd, so "2026-1-5" gives null.
        Assert.Null(LicenseRecord.ParseDate("2026-1-5"));
        Assert.Equal(new DateOnly(2026, 1, 5), LicenseRecord.ParseDate("2026-01-05"));
    }

    [Fact]
    public void RecordExpiresAfterItsContractDay()
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // Today's contract day still counts, yesterday's has expired, and a record with no
        // contract date is not expired.
        Assert.False(new LicenseRecord { ContractUntilRaw = today.ToString("yyyy-MM-dd") }.IsExpired);
        Assert.True(new LicenseRecord { ContractUntilRaw = today.AddDays(-1).ToString("yyyy-MM-dd") }.IsExpired);
        Assert.False(new LicenseRecord().IsExpired);
    }
}
