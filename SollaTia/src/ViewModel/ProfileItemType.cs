/*
 * Kinds of entries in the profile list: none, head, or import.
 */
using System.ServiceProcess;

namespace SollaTia.ViewModel
{
    public enum ProfileItemType
    {
        None,
        Head,
        Import
    }
}
