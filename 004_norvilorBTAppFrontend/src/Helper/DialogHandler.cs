using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Helper
{
    /// <summary>
    /// Shows dialogs as modal pages. Bluetooth handlers call it from background threads, so every
    /// page operation is moved to the main thread here.
    /// </summary>
    public static class DialogHandler
    {
        private static readonly object presentedLock = new object();
        private static readonly Dictionary<DialogView, DialogContentPage> presentedDialogs = new Dictionary<DialogView, DialogContentPage>();

        /// <summary>
        /// The dialog counts as presenting from this call on, so a page that disappears behind it
        /// already sees IsPresenting as true.
        /// </summary>
        public static void PresentDialog(DialogView dialog, INavigation navigation)
        {
            if (dialog == null)
            {
                return;
            }

            lock (presentedLock)
            {
                if (presentedDialogs.ContainsKey(dialog))
                {
                    return;
                }
                presentedDialogs.Add(dialog, null);
            }

            RunOnMainThread(async () =>
            {
                var page = new DialogContentPage(dialog);
                lock (presentedLock)
                {
                    // Closed again before it could be shown.
                    if (!presentedDialogs.ContainsKey(dialog))
                    {
                        return;
                    }
                    presentedDialogs[dialog] = page;
                }
                await GetNavigation(navigation).PushModalAsync(page);
            });
        }

        /// <summary>
        /// Accepts a null dialog or one that is not shown, and then does nothing.
        /// </summary>
        public static void CloseDialog(DialogView dialog, INavigation navigation)
        {
            if (dialog == null)
            {
                return;
            }

            lock (presentedLock)
            {
                if (!presentedDialogs.ContainsKey(dialog))
                {
                    return;
                }
            }

            RunOnMainThread(async () =>
            {
                DialogContentPage page;
                lock (presentedLock)
                {
                    if (!presentedDialogs.TryGetValue(dialog, out page))
                    {
                        return;
                    }
                    presentedDialogs.Remove(dialog);
                }

                var nav = GetNavigation(navigation);
                if (page != null && nav.ModalStack.LastOrDefault() == page)
                {
                    await nav.PopModalAsync();
                }
                dialog.OnDialogDisappearing();
            });
        }

        public static bool IsPresenting()
        {
            lock (presentedLock)
            {
                return presentedDialogs.Count > 0;
            }
        }

        /// <summary>
        /// Dialogs are modal to the whole application, so the main page's navigation is used; the
        /// caller's navigation only serves when there is no main page.
        /// </summary>
        private static INavigation GetNavigation(INavigation navigation)
        {
            return Application.Current?.MainPage?.Navigation ?? navigation;
        }

        private static void RunOnMainThread(Func<Task> action)
        {
            if (Device.IsInvokeRequired)
            {
                Device.BeginInvokeOnMainThread(async () => await action());
            }
            else
            {
                _ = action();
            }
        }
    }
}
