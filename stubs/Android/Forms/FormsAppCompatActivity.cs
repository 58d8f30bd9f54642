// Stand-in for Xamarin.Forms.Platform.Android's activity: loads the app, shows its pages as Android
// would (platform enabled, Appearing and Disappearing on each change, modal pages on top) and
// starts it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// Shows the loaded application's pages without renderers. Elements are marked platform-enabled
    /// directly, and Appearing and Disappearing are sent from navigation events and from the modal
    /// stack this stub keeps.
    /// </summary>
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        protected void LoadApplication(Application application)
        {
            // The pages of an app loaded before leave the screen, as the former activity ends.
            Screen.Application?.MainPage?.SendDisappearing();
            Screen.Application = application;
            application.NavigationProxy.Inner = new ModalNavigation();
            application.DescendantAdded += (sender, e) => Enable(e.Element);
            application.PropertyChanging += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                {
                    application.MainPage?.SendDisappearing();
                }
            };
            application.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                {
                    Show(application.MainPage);
                }
            };
            Show(application.MainPage);
            application.SendStart();
        }

        static void Show(Page page)
        {
            if (page == null)
            {
                return;
            }
            Enable(page);
            foreach (var element in page.Descendants())
            {
                Enable(element);
            }
            page.SendAppearing();
        }

        /// <summary>
        /// What a renderer does for an element it draws.
        /// </summary>
        static void Enable(Element element)
        {
            if (!(element is VisualElement visual) || visual.IsPlatformEnabled)
            {
                return;
            }
            visual.IsPlatformEnabled = true;
            if (element is NavigationPage navigationPage)
            {
                navigationPage.Pushed += (sender, e) =>
                {
                    var stack = navigationPage.Navigation.NavigationStack;
                    stack.ElementAtOrDefault(stack.Count - 2)?.SendDisappearing();
                    e.Page.SendAppearing();
                };
                navigationPage.Popped += (sender, e) =>
                {
                    e.Page.SendDisappearing();
                    navigationPage.CurrentPage?.SendAppearing();
                };
                navigationPage.PoppedToRoot += (sender, e) =>
                {
                    foreach (var popped in ((PoppedToRootEventArgs)e).PoppedPages)
                    {
                        popped.SendDisappearing();
                    }
                    navigationPage.CurrentPage?.SendAppearing();
                };
            }
            else if (element is TabbedPage tabbedPage)
            {
                tabbedPage.PropertyChanging += (sender, e) =>
                {
                    if (e.PropertyName == nameof(TabbedPage.CurrentPage))
                    {
                        tabbedPage.CurrentPage?.SendDisappearing();
                    }
                };
                tabbedPage.CurrentPageChanged += (sender, e) => tabbedPage.CurrentPage?.SendAppearing();
                Screen.CreateRenderer(tabbedPage);
            }
        }

        /// <summary>
        /// The modal stack: a pushed page covers the one shown before it until popped. Pages
        /// outside a NavigationPage cannot be pushed, as on Android.
        /// </summary>
        class ModalNavigation : INavigation
        {
            readonly List<Page> modalStack = new List<Page>();

            public IReadOnlyList<Page> ModalStack => modalStack;

            public IReadOnlyList<Page> NavigationStack => new List<Page>();

            public Task PushModalAsync(Page page) => PushModalAsync(page, true);

            /// <summary>
            /// The animated flag is ignored: no transition runs, and the returned task is already
            /// complete.
            /// </summary>
            public Task PushModalAsync(Page page, bool animated)
            {
                Top()?.SendDisappearing();
                modalStack.Add(page);
                Show(page);
                return Task.CompletedTask;
            }

            public Task<Page> PopModalAsync() => PopModalAsync(true);

            public Task<Page> PopModalAsync(bool animated)
            {
                var page = modalStack[modalStack.Count - 1];
                modalStack.Remove(page);
                page.SendDisappearing();
                Top()?.SendAppearing();
                return Task.FromResult(page);
            }

            public void InsertPageBefore(Page page, Page before) => throw new InvalidOperationException();

            public Task<Page> PopAsync() => throw new InvalidOperationException();

            public Task<Page> PopAsync(bool animated) => throw new InvalidOperationException();

            public Task PopToRootAsync() => throw new InvalidOperationException();

            public Task PopToRootAsync(bool animated) => throw new InvalidOperationException();

            /// <summary>
            /// Throws, as Android's platform does for global push and pop outside a NavigationPage.
            /// </summary>
            public Task PushAsync(Page page) => throw new InvalidOperationException();

            public Task PushAsync(Page page, bool animated) => throw new InvalidOperationException();

            public void RemovePage(Page page) => throw new InvalidOperationException();

            Page Top() => modalStack.LastOrDefault() ?? Screen.Application?.MainPage;
        }
    }
}
