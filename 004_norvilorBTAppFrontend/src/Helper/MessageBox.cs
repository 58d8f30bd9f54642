using System.Threading.Tasks;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Helper
{
    /// <summary>
    /// Alerts shown over the main page; callers may be on any thread.
    /// </summary>
    public static class MessageBox
    {
        public static Task ShowMessageBoxAsync(string title, string message, string ok)
        {
            return Device.InvokeOnMainThreadAsync(() => Application.Current.MainPage.DisplayAlert(title, message, ok));
        }

        /// <returns>true when the user chose accept</returns>
        public static Task<bool> ShowMessageBoxAsync(string title, string message, string accept, string cancel)
        {
            return Device.InvokeOnMainThreadAsync(() => Application.Current.MainPage.DisplayAlert(title, message, accept, cancel));
        }
    }
}
