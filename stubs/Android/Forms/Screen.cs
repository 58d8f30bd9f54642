// Stand-in for the phone's screen and the person holding it. What drives the app (the launcher, the
// tests) uses this class in place of a display and a finger: it runs the UI queue, answers dialogs
// and reads what the screen shows.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android.AppCompat;

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>
    /// A dialog the app showed and the button it was answered with; null means cancelled without a
    /// cancel button.
    /// </summary>
    public class ShownDialog
    {
        internal ShownDialog(string title, string message, IEnumerable<string> buttons, string answer)
        {
            Title = title;
            Message = message;
            Buttons = buttons.Where(b => b != null).ToList();
            Answer = answer;
        }

        public string Title { get; }

        public string Message { get; }

        public IReadOnlyList<string> Buttons { get; }

        public string Answer { get; }
    }

    public static class Screen
    {
        static readonly TimeSpan quietPeriod = TimeSpan.FromMilliseconds(250);
        static readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        static readonly AutoResetEvent posted = new AutoResetEvent(false);
        static readonly Queue<string> answers = new Queue<string>();
        static readonly List<Timer> timers = new List<Timer>();
        static readonly ConditionalWeakTable<TabbedPage, TabbedPageRenderer> renderers = new ConditionalWeakTable<TabbedPage, TabbedPageRenderer>();
        static DateTime lastActivity;

        internal static int UiThreadId { get; private set; }

        internal static global::Android.Content.Context Context { get; private set; }

        internal static Application Application { get; set; }

        /// <summary>
        /// The dialogs shown since the app was started, oldest first.
        /// </summary>
        public static List<ShownDialog> Dialogs { get; } = new List<ShownDialog>();

        /// <summary>
        /// The page the user sees: the top modal page, else the main page, each followed down into
        /// the current page of a navigation or tabbed page (Parent leads back up).
        /// </summary>
        public static Page CurrentPage
        {
            get
            {
                var modals = Application?.NavigationProxy.ModalStack;
                var page = modals?.Count > 0 ? modals[modals.Count - 1] : Application?.MainPage;
                while (page is IPageContainer<Page> container && container.CurrentPage != null)
                {
                    page = container.CurrentPage;
                }
                return page;
            }
        }

        /// <summary>
        /// Runs the UI queue on the calling thread until the condition holds or the time is up;
        /// returns whether the condition held.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, TimeSpan timeout)
        {
            var end = DateTime.UtcNow + timeout;
            while (!condition())
            {
                if (queue.TryDequeue(out var action))
                {
                    action();
                    lastActivity = DateTime.UtcNow;
                    continue;
                }
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    return false;
                }
                posted.WaitOne(left < quietPeriod ? left : quietPeriod);
            }
            return true;
        }

        /// <summary>
        /// Runs the UI queue until nothing has been queued for a quarter second or the time is up;
        /// returns whether the queue went quiet.
        /// </summary>
        public static bool Drain(TimeSpan timeout)
        {
            lastActivity = DateTime.UtcNow;
            return RunUntil(() => queue.IsEmpty && DateTime.UtcNow - lastActivity >= quietPeriod, timeout);
        }

        /// <summary>
        /// Queues the answer to the next alert or action sheet: the button to tap. A dialog with no
        /// queued answer is cancelled. Answers stay queued until dialogs take them, across starts.
        /// </summary>
        public static void AnswerNext(string button)
        {
            lock (answers)
            {
                answers.Enqueue(button);
            }
        }

        /// <summary>
        /// The texts a user sees on the page: its title in a navigation bar, labels, buttons, entries
        /// and search bars (or their placeholders), pickers, the items of its lists and the text of
        /// the pages its web views load, in tree order.
        /// </summary>
        public static List<string> VisibleTexts(Page page)
        {
            var texts = new List<string>();
            if (page.Parent is NavigationPage && NavigationPage.GetHasNavigationBar(page))
            {
                var titleView = NavigationPage.GetTitleView(page);
                if (titleView != null)
                {
                    Collect(titleView, texts);
                }
                else
                {
                    Add(texts, page.Title);
                }
            }
            Collect(page, texts);
            return texts;
        }

        /// <summary>
        /// The native view the stand-in made for a tabbed page on screen, as Android would.
        /// </summary>
        public static global::Android.Views.ViewGroup GetRenderer(TabbedPage page) => renderers.TryGetValue(page, out var renderer) ? renderer : null;

        internal static void Start(global::Android.Content.Context context)
        {
            Context = context;
            UiThreadId = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext());
            while (queue.TryDequeue(out _))
            {
            }
            lock (timers)
            {
                timers.ForEach(t => t.Dispose());
                timers.Clear();
            }
            lock (Dialogs)
            {
                Dialogs.Clear();
            }
        }

        internal static void Post(Action action)
        {
            queue.Enqueue(action);
            lastActivity = DateTime.UtcNow;
            posted.Set();
        }

        internal static void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Post(() =>
            {
                if (callback())
                {
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                }
                else
                {
                    lock (timers)
                    {
                        timers.Remove(timer);
                    }
                    timer.Dispose();
                }
            }));
            lock (timers)
            {
                timers.Add(timer);
            }
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        internal static void OnAlert(Page sender, AlertArguments args)
        {
            var answer = Answer(args.Title, args.Message, new[] { args.Accept, args.Cancel }, args.Cancel);
            args.SetResult(answer != null && answer == args.Accept);
        }

        internal static void OnActionSheet(Page sender, ActionSheetArguments args)
        {
            args.SetResult(Answer(args.Title, null, args.Buttons.Concat(new[] { args.Destruction, args.Cancel }), args.Cancel));
        }

        /// <summary>
        /// Makes the view tree of a tabbed page that comes on screen: the renderer registered for its
        /// type with ExportRenderer, else the plain one.
        /// </summary>
        internal static void CreateRenderer(TabbedPage page)
        {
            if (renderers.TryGetValue(page, out _))
            {
                return;
            }
            var type = Registrar.Registered.GetHandlerTypeForObject(page) ?? typeof(TabbedPageRenderer);
            var renderer = (TabbedPageRenderer)Activator.CreateInstance(type, Context);
            renderers.Add(page, renderer);
            renderer.SetElement(page);
        }

        static string Answer(string title, string message, IEnumerable<string> buttons, string cancel)
        {
            string answer;
            lock (answers)
            {
                answer = answers.Count > 0 ? answers.Dequeue() : cancel;
            }
            lock (Dialogs)
            {
                Dialogs.Add(new ShownDialog(title, message, buttons, answer));
            }
            return answer;
        }

        static void Collect(Element element, List<string> texts)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                return;
            }
            switch (element)
            {
                case Label label:
                    Add(texts, label.FormattedText?.ToString() ?? label.Text);
                    break;
                case Button button:
                    Add(texts, button.Text);
                    break;
                case Entry entry:
                    Add(texts, string.IsNullOrEmpty(entry.Text) ? entry.Placeholder : entry.Text);
                    break;
                case SearchBar searchBar:
                    Add(texts, string.IsNullOrEmpty(searchBar.Text) ? searchBar.Placeholder : searchBar.Text);
                    break;
                case Picker picker:
                    Add(texts, picker.SelectedIndex >= 0 ? picker.Items[picker.SelectedIndex] : picker.Title);
                    break;
                case WebView webView when webView.Source is UrlWebViewSource source:
                    foreach (var line in WebPageText(source.Url).Split('\n'))
                    {
                        Add(texts, line.Trim());
                    }
                    break;
                case ListView list:
                    foreach (Cell cell in list.TemplatedItems)
                    {
                        Collect(cell, texts);
                    }
                    break;
                case ItemsView items when items.ItemsSource != null:
                    foreach (var item in items.ItemsSource)
                    {
                        var template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
                        if (template?.CreateContent() is View view)
                        {
                            view.BindingContext = item;
                            view.Parent = items;
                            Collect(view, texts);
                        }
                    }
                    break;
            }
            foreach (var child in element.LogicalChildren)
            {
                Collect(child, texts);
            }
        }

        /// <summary>
        /// What a web view shows for the address, as text: an app's asset (file:///android_asset/,
        /// the Assets folder beside the app) without its markup, else Android's error page.
        /// </summary>
        static string WebPageText(string url)
        {
            const string assets = "file:///android_asset/";
            var path = url != null && url.StartsWith(assets) ? Path.Combine(AppContext.BaseDirectory, "Assets", url.Substring(assets.Length)) : null;
            if (path == null || !File.Exists(path))
            {
                return "Webpage not available";
            }
            // One line a block: the source's line breaks are spaces, each tag ends a line.
            var body = Regex.Replace(File.ReadAllText(path), "<head>.*</head>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(body, "\\s+", " "), "<[^>]*>", "\n"));
        }

        static void Add(List<string> texts, string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                texts.Add(text);
            }
        }
    }
}
