using System.Linq;
using System.Text;

namespace SollaTia.Licensing;

internal static class StringHelpers
{
    public static string NormalizeBase64(string s)
    {
        // remove spaces or line breaks to avoid FormatError
        var sb = new StringBuilder(s.Length);
        // Every whitespace character is dropped, including ones inside the text. For example, "QUJ
        // D\n" becomes "QUJD".
        foreach (var ch in s.Where(ch => !char.IsWhiteSpace(ch)))
        {
            sb.Append(ch);
        }

        return sb.ToString();
    }
}
