// Stand-in for the vendor core library (not the vendor's code): the text for a tunnel error code.
using System.ComponentModel;

namespace WireSock.Core;

/// <summary>Error code 0 means no error and gives an empty text; any other code gives the system's text for it.</summary>
public class WireSockError(int code)
{
    public string ErrorMessage { get; } = code == 0 ? string.Empty : new Win32Exception(code).Message;
}
