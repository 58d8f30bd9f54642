/*
 * Supplies on demand the CultureInfo currently used for the user interface.
 */
using System.Globalization;

namespace norvilor.BTApp.Foundation.ApiConnection
{
    public interface ICultureInfoProvider
    {
        CultureInfo GetCurrentUiCulture();
    }
}
