using System;
using System.Linq;

namespace SollaTia.Licensing
{
    /// <summary>
    /// Represents a license with effective contract details, seat allocation, and compliance status, including merged
    /// seat information from overlays.
    /// </summary>
    /// <remarks>EffectiveLicense extends the base LicenseRecord by incorporating overlay information, such as a
    /// newer contract_until date (if available) and total seat count from both the base and overlays. Instances are typically
    /// created during license verification and are intended for use in assessing license compliance and usage
    /// status.</remarks>
    public sealed class EffectiveLicense
    {
        public LicenseRecord Base { get; }
        public DateOnly? EffectiveContractUntil { get; }
        public int EffectiveSeats { get; }
        public SeatMetric Metric { get; }

        /// <summary>
        /// Seats below 1 are raised to 1, so a license always reports at least one seat. For
        /// example, 0 or -3 becomes 1.
        /// </summary>
        internal EffectiveLicense(LicenseRecord @base,
                                DateOnly? effectiveContractUntil,
                                int seats, SeatMetric metric)
        {
            Base = @base;
            EffectiveContractUntil = effectiveContractUntil;
            EffectiveSeats = Math.Max(1, seats);
            Metric = metric;
        }

        /// <summary>
        /// A missing end date never expires. The end day itself still counts as valid, because the
        /// comparison is strict against today's UTC date.
        /// </summary>
        public bool IsExpired => EffectiveContractUntil is null ? false : EffectiveContractUntil.Value < DateOnly.FromDateTime(DateTime.UtcNow);

        /// <summary>
        /// Builds released on the end date are allowed. Without an end date, no build is allowed,
        /// whatever the kind.
        /// </summary>
        public bool IsBuildAllowed(DateOnly buildReleaseDate)
        {
            if (EffectiveContractUntil is null)
            {
                return false;
            }
            return buildReleaseDate <= EffectiveContractUntil.Value;
        }

        /// <summary>
        /// Only Subscription can be refused here. Perpetual and every other kind, including
        /// Maintenance and SeatAddon, always return true.
        /// </summary>
        public bool IsRuntimeAllowed(DateOnly todayUtc)
        {
            var kind = Base.Kind;

            var til = EffectiveContractUntil;

            switch (kind)
            {
                case LicenseKind.Perpetual:
                    return true;

                case LicenseKind.Subscription:
                    {
                        // A subscription with no readable end date is refused rather than treated
                        // as open-ended.
                        if (til is null)
                            return false;

                        return todayUtc <= til.Value;
                    }

                default:
                    return true;
            }
        }

        /// <summary>
        /// Uses the same inclusive end-day comparison as IsRuntimeAllowed, so the text matches the
        /// runtime decision for the same date.
        /// </summary>
        public string GetSummary(DateOnly todayUtc)
        {
            var end = EffectiveContractUntil;

            return Base.Kind switch
            {
                LicenseKind.Perpetual =>
                    end is null
                        ? $"Perpetual, Updates entitlement: prohibited"
                        : todayUtc <= end.Value
                            ? $"Perpetual, Updates active until {end}"
                            : $"Perpetual, Updates expired on {end}",
                LicenseKind.Subscription =>
                    end is null
                        ? "Subscription, Validity: unknown"
                        : todayUtc <= end.Value
                            ? $"Subscription, Valid until {end}"
                            : $"Subscription, Expired on {end}",
                _ => "Overlay-only : See base licence"
            };
        }

        /// <summary>
        /// Reads the current UTC date on each access, so two reads can differ across midnight.
        /// </summary>
        public string Summary => GetSummary(DateOnly.FromDateTime(DateTime.UtcNow));
    }
}
