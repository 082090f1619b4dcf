// Stand-in for the vendor core library (not the vendor's code). The client uses base-36 decoding
// only to read the encoded numbers in Licensing/LicenseBlackList.cs. The project's rules forbid a
// working decoder for the client's hidden values, so FromBase36 always throws.
using System.Numerics;

namespace WireSock.Core.Native;

public static class Base36
{
    public static BigInteger FromBase36(string value) =>
        throw new NotSupportedException("Base-36 decoding is not available in the stand-in.");
}
