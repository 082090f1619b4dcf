using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Grpc.Core;
using WireSock.Core.Native;
using SollaTia.Properties;
using SollaTia.ZaltaVan;
using static SollaTia.Logger.CommonLoggers;

namespace SollaTia.Licensing;

/// <summary>
/// A base licence with the overlays (maintenance, seat add-ons) whose parent_license_id is its id,
/// and the licence they make together.
/// </summary>
public sealed class LicenseStore
{
    public LicenseRecord Base { get; init; }
    public EffectiveLicense Effective { get; init; }
    public List<LicenseRecord> Overlays { get; init; } = [];
}

/// <summary>
/// The licences the service holds, as of the last ReloadLicenses. The client verifies and makes
/// nothing itself: adding, removing and choosing the active licence are the service's, and a
/// refusal (non-zero status) is thrown as a LicenseValidationException.
/// </summary>
public sealed class LicenseManager(WireSockRpcAppClient rpcAppClient)
{
    public string ActiveLicenseId { get; private set; }

    public List<LicenseStore> Stores { get; private set; } = [];

    /// <summary>
    /// Raised after each reload, on the caller's thread.
    /// </summary>
    public event EventHandler LicensesChanged;

    private LicenseStore ActiveStore => Stores.Find(s => s.Base.LicenseId == ActiveLicenseId);

    /// <summary>
    /// The active licence in words, empty when none is active.
    /// </summary>
    public string ActiveLicenseString => ActiveStore?.Effective.Summary ?? string.Empty;

    /// <summary>
    /// The day the client's executable was built (written): the day an update entitlement must cover.
    /// </summary>
    public DateOnly AppBuildDate { get; } = DateOnly.FromDateTime(File.GetLastWriteTimeUtc(ApplicationEx.AppFullPath));

    /// <summary>
    /// True only when the active licence is not blacklisted and allows running on that day. An id
    /// that cannot be checked against the blacklist counts as blacklisted.
    /// </summary>
    public bool IsActiveLicenseValid(DateOnly todayUtc)
    {
        var effective = ActiveStore?.Effective;
        if (effective is null)
        {
            return false;
        }

        try
        {
            if (LicenseBlackList.IsLicenseBlackListed(effective.Base.LicenseId))
            {
                return false;
            }
        }
        catch (Exception)
        {
            return false;
        }

        return effective.IsRuntimeAllowed(todayUtc);
    }

    /// <summary>
    /// Reads the licences from the service. A record that is not licence JSON is left out; when
    /// the service cannot be reached, the list is empty.
    /// </summary>
    public void ReloadLicenses()
    {
        var records = new List<LicenseRecord>();
        string activeId = null;
        try
        {
            var response = rpcAppClient.GetLicenses();
            activeId = string.IsNullOrEmpty(response.ActiveLicenseId) ? null : response.ActiveLicenseId;
            foreach (var text in response.Licenses)
            {
                try
                {
                    var record = JsonSerializer.Deserialize<LicenseRecord>(text);
                    if (record?.LicenseId is null)
                    {
                        continue;
                    }
                    record.Key = text;
                    records.Add(record);
                }
                catch (JsonException ex)
                {
                    AppLogger.Warn($"[LicenseManager.ReloadLicenses] {Resources.xstrLicenseNotValidJson} {ex.Message}");
                }
            }
        }
        catch (RpcException ex)
        {
            AppLogger.Error($"[LicenseManager.ReloadLicenses] {ex.Message}");
        }

        Stores = records.Where(r => string.IsNullOrEmpty(r.ParentLicenseId)).Select(b => Build(b, records.Where(o => o.ParentLicenseId == b.LicenseId).ToList())).ToList();
        ActiveLicenseId = activeId;
        LicensesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Effective contract end: the latest of the base's and the overlays'; seats: the base's plus
    /// the overlays' deltas; metric: the base's.
    /// </summary>
    private static LicenseStore Build(LicenseRecord @base, List<LicenseRecord> overlays)
    {
        var until = overlays.Select(o => o.ContractUntil).Append(@base.ContractUntil).Max();
        var seats = (@base.Seats ?? 0) + overlays.Sum(o => o.SeatsDelta ?? 0);
        return new LicenseStore { Base = @base, Overlays = overlays, Effective = new EffectiveLicense(@base, until, seats, @base.Metric) };
    }

    public void AddLicense(string encodedLicense)
    {
        try
        {
            Check(rpcAppClient.AddLicense(encodedLicense), Resources.xstrFailedToAddLicense);
        }
        finally
        {
            ReloadLicenses();
        }
    }

    /// <summary>
    /// Removing a base licence removes its overlays first.
    /// </summary>
    public void RemoveLicense(string licenseId)
    {
        try
        {
            foreach (var overlay in Stores.Find(s => s.Base.LicenseId == licenseId)?.Overlays ?? [])
            {
                Check(rpcAppClient.RemoveLicenseById(overlay.LicenseId), Resources.xstrFailedToUploadLicense);
            }
            Check(rpcAppClient.RemoveLicenseById(licenseId), Resources.xstrFailedToUploadLicense);
        }
        finally
        {
            ReloadLicenses();
        }
    }

    public void SetActiveLicenseExternal(string licenseId)
    {
        try
        {
            Check(rpcAppClient.SetActiveLicense(licenseId), Resources.xstrFailedToReportLicense);
        }
        finally
        {
            ReloadLicenses();
        }
    }

    private static void Check(int status, string format)
    {
        if (status != 0)
        {
            throw new LicenseValidationException(string.Format(format, $"status {status}"));
        }
    }
}
