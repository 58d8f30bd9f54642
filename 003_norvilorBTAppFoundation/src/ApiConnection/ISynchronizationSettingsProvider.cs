/*
 * Loads and saves SynchronizationSettings separately for each customer area id.
 */
namespace norvilor.BTApp.Foundation.ApiConnection
{
    public interface ISynchronizationSettingsProvider
    {
        SynchronizationSettings LoadSettings(string customerAreaId);

        void SaveSettings(string customerAreaId, SynchronizationSettings settings);
    }
}
