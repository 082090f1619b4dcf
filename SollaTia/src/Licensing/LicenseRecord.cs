using System;
using System.Text.Json.Serialization;

namespace SollaTia.Licensing;


/// <summary>
/// Represents a software license agreement, including licensing metadata, contractual terms, seat allocation, and
/// cryptographic signature information.
/// </summary>
/// <remarks>This type encapsulates details relevant to both perpetual and subscription-based licenses, such as
/// license type, contract dates, seat counts, and enforcement policies. Deprecated properties are provided for
/// backwards compatibility and will be ignored if present. The class also supports overlay functionality for temporary
/// parameter changes, such as extension updates or seat adjustments. All date properties are expressed as calendar
/// dates in UTC. The class includes methods for parsing
/// enumerated license attributes from their serialized string representations.</remarks>
public sealed class LicenseRecord
{
    [JsonPropertyName("schema")] public int Schema { get; set; } = 1;
    [JsonPropertyName("product_id")] public string ProductId { get; set; } = default!;
    [JsonPropertyName("owner")] public string Owner { get; set; } = default!;
    [JsonPropertyName("license_id")] public string LicenseId { get; set; } = default!;

    [JsonPropertyName("license_type")] public string LicenseTypeRaw { get; set; } = default!;

    /// <summary>
    /// Computed on each access. A missing or unrecognised license_type is treated as Perpetual.
    /// </summary>
    [JsonIgnore]
    public LicenseKind Kind => ParseKind(LicenseTypeRaw);

    [JsonPropertyName("contract_until")] public string? ContractUntilRaw { get; set; }

    [JsonPropertyName("post_contract_policy")]
    public string? PostContractPolicyRaw { get; set; }

    /// <summary>
    /// These fields are still read from JSON, but nothing in this type uses them.
    /// </summary>
    [JsonPropertyName("perpetual")] public bool? DeprecatedPerpetual { get; set; }
    [JsonPropertyName("updates_until")] public string? DeprecatedUpdatesUntil { get; set; }
    [JsonPropertyName("expires_at")] public string? DeprecatedExpiresAt { get; set; }

    [JsonPropertyName("parent_license_id")]
    public string? ParentLicenseId { get; set; }

    /// <summary>
    /// Nullable, so an absent value stays distinguishable from zero.
    /// </summary>
    [JsonPropertyName("seats")] public int? Seats { get; set; }
    [JsonPropertyName("seats_delta")] public int? SeatsDelta { get; set; }

    [JsonPropertyName("metric")] 
    public string? MetricRaw { get; set; }

    [JsonPropertyName("valid_from")] public string? ValidFromRaw { get; set; }

    [JsonPropertyName("sig")] public string? Sig { get; set; }

    /// <summary>
    /// The JsonIgnore members below are never read from or written to JSON and must be set in code.
    /// </summary>
    [JsonIgnore] public string? CanonicalJson { get; set; }

    [JsonIgnore]
    public SeatMetric Metric => ParseMetric(MetricRaw);

    /// <summary>
    /// Null when the raw value is missing or not exactly yyyy-MM-dd.
    /// </summary>
    [JsonIgnore]
    public DateOnly? ContractUntil => ParseDate(ContractUntilRaw);

    /// <summary>
    /// Null when blank, and unknown text maps to ContinueNoUpdates. PostContractPolicy instead maps
    /// both blank and unknown text to StopRuntime.
    /// </summary>
    [JsonIgnore] public PostContractPolicy? Policy => ParsePolicy(PostContractPolicyRaw);
    [JsonIgnore] public DateOnly? ValidFrom => ParseDate(ValidFromRaw);

    [JsonIgnore]
    public string? Key { get; set; }

    [JsonIgnore]
    public string? FileName { get; set; }

    /// <summary>
    /// Same rule as EffectiveLicense.IsExpired, but it uses only this record's date and ignores
    /// overlays.
    /// </summary>
    [JsonIgnore]
    public bool IsExpired => ContractUntil is null ? false : ContractUntil.Value < DateOnly.FromDateTime(DateTime.UtcNow);

    [JsonIgnore]
    public PostContractPolicy PostContractPolicy => ParsePostContractPolicy(PostContractPolicyRaw);

    // Parsing helpers
    public static LicenseKind ParseKind(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "perpetual" => LicenseKind.Perpetual,
        "subscription" => LicenseKind.Subscription,
        "maintenance" => LicenseKind.Maintenance,
        "seat-addon" => LicenseKind.SeatAddon,
        _ => LicenseKind.Perpetual
    };

    public static PostContractPolicy? ParsePolicy(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null :
        s.Trim().ToLowerInvariant() switch
        {
            "continue-no-updates" => PostContractPolicy.ContinueNoUpdates,
            "stop-runtime" => PostContractPolicy.StopRuntime,
            _ => PostContractPolicy.ContinueNoUpdates
        };

    /// <summary>
    /// Missing or unrecognised metrics map to Reserved.
    /// </summary>
    public static SeatMetric ParseMetric(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "named" => SeatMetric.Named,
        "concurrent" => SeatMetric.Concurrent,
        "device" => SeatMetric.Device,
        "site" => SeatMetric.Site,
        _ => SeatMetric.Reserved
    };

    /// <summary>
    /// Invariant culture with DateTimeStyles.None, so surrounding whitespace or another layout
    /// yields null instead of throwing.
    /// </summary>
    public static DateOnly? ParseDate(string? ymd) =>
        !string.IsNullOrWhiteSpace(ymd) && DateOnly.TryParseExact(ymd, "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
            out var d)
            ? d
            : null;

    public static PostContractPolicy ParsePostContractPolicy(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "continue-no-updates" => PostContractPolicy.ContinueNoUpdates,
        "stop-runtime" => PostContractPolicy.StopRuntime,
        _ => PostContractPolicy.StopRuntime
    };
}
