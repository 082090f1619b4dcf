/*
 * Carries an address, country, country code and city to event handlers, all read-only.
 */
using System;

namespace SollaTia.Events;

public class ConnectionInformationEventArgs(string ip, string country, string countryCode, string city) : EventArgs
{
    public string Ip { get; } = ip;
    public string Country { get; } = country;
    public string CountryCode { get; } = countryCode;
    public string? City { get; } = city;
}
