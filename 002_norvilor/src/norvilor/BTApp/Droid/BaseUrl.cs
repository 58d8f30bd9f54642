using norvilor.BTApp.Foundation.Interfaces;
using Xamarin.Forms;

[assembly: Dependency(typeof(norvilor.BTApp.Droid.BaseUrl))]

namespace norvilor.BTApp.Droid
{
    /// <summary>
    /// The FAQ and the login note are HTML pages among the app's Android assets.
    /// </summary>
    public class BaseUrl : IBaseUrl
    {
        public string GetFaq() => "file:///android_asset/faq.html";

        public string GetLoginNote() => "file:///android_asset/loginnote.html";
    }
}
