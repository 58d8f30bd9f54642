/*
 * Lets a model carry parsed HTTP Link header values, settable after construction.
 */
using norvilor.BTApp.Foundation.ApiConnection.WebApi.Headers;

namespace norvilor.BTApp.Foundation.ApiConnection.WebApi.Models
{
    public interface IProvideLinks
    {
        LinkHeaderValue[] LinkHeaderValues { get; set; }
    }
}
