/*
 * Fields a lubricator list can be sorted by, such as plant, area or remaining discharge period.
 */
namespace norvilor.BTApp.Foundation.Models
{
    public enum SortOptions
    {
        RemainingDischargePeriod,
        Plant,
        Area,
        Point,
        LubricationSystem,
        Lubricant,
        DischargePeriod
    }
}
