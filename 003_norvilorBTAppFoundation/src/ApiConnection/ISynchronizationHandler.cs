/*
 * Converts between user applications and Lubricator models in both directions, using Zalvevel
 * master data. Building a Lubricator also receives the previous Lubricator.
 */
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Models;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    public interface ISynchronizationHandler
    {
        Lubricator BuildLubricator(ResolvedUserApplication app, Lubricator previous, ZalvevelMasterData masterData);

        UserApplication BuildUserApplication(Lubricator lubricator, ZalvevelMasterData masterData);
    }
}
