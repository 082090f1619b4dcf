using System;

namespace SollaTia.Licensing;

/// <summary>
/// A licence operation the service refused; the message is ready to show.
/// </summary>
public sealed class LicenseValidationException(string message) : Exception(message);
