// Stand-in for Android starting the app: creates the head's MainActivity, calls OnCreate, lets the
// UI queue run and prints the page shown with its visible texts. An optional first argument is the
// API address (ZALVEVEL_API_URI).
using System;
using norvilor.BTApp.Droid;
using Xamarin.Forms.Platform.Android;

namespace Launcher
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                Environment.SetEnvironmentVariable("ZALVEVEL_API_URI", args[0]);
            }

            new MainActivity().PerformCreate(null);
            Screen.Drain(TimeSpan.FromSeconds(10));

            var page = Screen.CurrentPage;
            Console.WriteLine(page.GetType().FullName);
            foreach (var text in Screen.VisibleTexts(page))
            {
                Console.WriteLine("  " + text);
            }
        }
    }
}
