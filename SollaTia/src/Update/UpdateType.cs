/*
 * Defines two update kinds, exe and msi, with implicit values.
 */
namespace SollaTia.Update
{
    enum UpdateType
    {
        /// <summary>
        /// Value 0, so an unassigned UpdateType field defaults to this.
        /// </summary>
        UpdateTypeExe,
        UpdateTypeMsi
    }
}
