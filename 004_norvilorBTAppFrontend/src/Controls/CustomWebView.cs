using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Controls
{
    /// <summary>
    /// Adds nothing to WebView yet; gives renderers a distinct type to target.
    /// </summary>
    public class CustomWebView : WebView
    {
    }
}
