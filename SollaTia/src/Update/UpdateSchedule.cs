/*
 * Update check frequencies; Auto is pinned to 10, apart from the sequential 0–4.
 */
namespace SollaTia.Update
{
    public enum UpdateSchedule
    {
        Never,
        Daily,
        Weekly,
        Monthly,
        Minutely,
        Auto = 10
    }
}
