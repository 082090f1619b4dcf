/*
 * Checks a license ID against a fixed list of blocked codes by reading the ID as a base-36 number
 * and testing membership.
 */
using System.Linq;
using System.Numerics;
using WireSock.Core.Native;

namespace SollaTia.Licensing;

internal static class LicenseBlackList
{
    private static readonly BigInteger[] BlackList =
    {
        3413652797830840,
        1641528082807480
    };

    public static bool IsLicenseBlackListed(string licenseId) => BlackList.Contains(GetLicenseCode(licenseId));

    private static BigInteger GetLicenseCode(string licenseId) => Base36.FromBase36(licenseId);
}
