// Stand-in for the vendor core library (not the vendor's code): extensions the client calls.

namespace WireSock.Core.Extensions;

public static class CoreExtensions
{
    /// <summary>True for "true" in any letter case, around spaces; the value profiles write for an on switch.</summary>
    public static bool IsTrue(this string value) => bool.TryParse(value?.Trim(), out bool result) && result;

    /// <summary>Compares two versions with a missing build or revision part read as 0, so 1.2 equals 1.2.0.0.</summary>
    public static int CompareToEx(this Version version, Version other)
    {
        if (other is null)
        {
            return 1;
        }

        static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        return Full(version).CompareTo(Full(other));
    }
}
