// Stand-in for the vendor core library (not the vendor's code). Authenticode signatures cannot be
// verified here, so IsFileSigned answers false for every file: a downloaded update never passes the
// signature check, and the update verification stays in force.

namespace WireSock.Core.Native;

public static class CertificateUtilities
{
    public static bool IsFileSigned(string filePath) => false;
}
