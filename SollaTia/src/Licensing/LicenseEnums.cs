namespace SollaTia.Licensing;

public enum LicenseKind
{
    Perpetual,
    Subscription,
    Maintenance,
    SeatAddon
}

public enum SeatMetric
{
    Named,
    Concurrent,
    Device,
    Site,
    Reserved
}

public enum PostContractPolicy
{
    ContinueNoUpdates,
    StopRuntime
}
