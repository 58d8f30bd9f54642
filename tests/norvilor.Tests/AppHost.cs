using System;
using System.IO;
using System.Linq;
using System.Reflection;
using norvilor.BTApp.Droid;
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.ApiConnection;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using Zalvevel.Server;

namespace norvilor.Tests
{
    /// <summary>
    /// Starts the app as Android does (MainActivity.OnCreate) in a store of its own, against the
    /// server stand-in on 127.0.0.1. The app keeps global state, so one store and one server serve
    /// the whole test run, and each start runs the app's start-up again on that store.
    /// </summary>
    public static class AppHost
    {
        static AppHost()
        {
            var home = Path.Combine(Path.GetTempPath(), "norvilor-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            Server = ZalvevelServer.Start("http://127.0.0.1:0");
            Environment.SetEnvironmentVariable("ZALVEVEL_API_URI", Server.Url + "/api2.php");
        }

        public static ZalvevelServer Server { get; }

        public static TimeSpan Timeout { get; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Starts the app and runs its UI queue until it is quiet; returns the page shown.
        /// </summary>
        public static Page Start()
        {
            // Dialogs that earlier starts left open belong to apps no longer shown; they would keep
            // the next dialog from opening.
            ((System.Collections.IDictionary)typeof(DialogHandler).GetField("presentedDialogs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            DetachListPages();
            // Nor does the app of the earlier start run its pending automatic synchronization,
            // which would run with the user this start finds.
            if (Application.Current is norvilor.BTApp.Frontend.App app)
            {
                var debounced = (Action)typeof(norvilor.BTApp.Frontend.App).GetProperty("OnSynchronizeDebounced", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
                var timer = debounced.Target.GetType().GetFields().Select(f => f.GetValue(debounced.Target)).OfType<System.Threading.Timer>().Single();
                timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
            new MainActivity().PerformCreate(null);
            Screen.Drain(Timeout);
            return Screen.CurrentPage;
        }

        /// <summary>
        /// The list pages of earlier starts stay subscribed to the shared events and refetch on
        /// broadcasts and sorts, which blocks the UI queue for seconds; on a phone one app runs,
        /// so only the one started next listens.
        /// </summary>
        static void DetachListPages()
        {
            foreach (var (type, owner) in new (Type, object)[] { (typeof(CommunicationManager), CommunicationManager.Instance), (typeof(DataFetchHandler), DataFetchHandler.Instance), (typeof(SynchronizationManager), null) })
            {
                foreach (var field in type.GetFields(BindingFlags.NonPublic | (owner == null ? BindingFlags.Static : BindingFlags.Instance)).Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType)))
                {
                    var handler = (Delegate)field.GetValue(owner);
                    foreach (var listPage in handler?.GetInvocationList().Where(d => d.Target is LubricatorListPageVM) ?? Enumerable.Empty<Delegate>())
                    {
                        typeof(LubricatorListPageVM).GetMethod("OnDisappearing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(listPage.Target, null);
                        handler = Delegate.Remove(handler, listPage);
                    }
                    field.SetValue(owner, handler);
                }
            }
        }

        /// <summary>
        /// Stores the user state the app starts from: none, logged in only, or logged in with customer
        /// and area chosen (the demo user of the server's seed).
        /// </summary>
        public static void StoreUser(bool loggedIn, bool withArea = true)
        {
            if (UserDataAccess.GetUser.UserModel != null)
            {
                UserDataAccess.DeleteUser();
            }
            if (loggedIn)
            {
                UserDataAccess.GetUser.UserModel = new norvilor.BTApp.Foundation.Models.User
                {
                    Login = "demo",
                    Password = "demo1234",
                    CustomerId = withArea ? "1" : null,
                    CustomerCaption = withArea ? "Northfield Paper Mill" : null,
                    AreaId = withArea ? "11" : null,
                    AreaCaption = withArea ? "Machine hall A" : null,
                };
                UserDataAccess.SaveUser();
            }
        }

        /// <summary>
        /// Runs the UI queue until a page of the type is shown.
        /// </summary>
        public static T WaitFor<T>() where T : Page
        {
            Assert.True(Screen.RunUntil(() => Screen.CurrentPage is T, Timeout), $"{typeof(T).Name} not shown; shown: {Screen.CurrentPage?.GetType().Name}");
            return (T)Screen.CurrentPage;
        }

        /// <summary>
        /// Runs the UI queue until the page shows the text.
        /// </summary>
        public static void WaitForText(string text)
        {
            Assert.True(Screen.RunUntil(() => Screen.VisibleTexts(Screen.CurrentPage).Any(t => t.Contains(text)), Timeout),
                $"\"{text}\" not shown; shown: {string.Join(" | ", Screen.VisibleTexts(Screen.CurrentPage))}");
        }
    }
}
