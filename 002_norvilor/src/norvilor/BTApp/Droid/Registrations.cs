using Xamarin.Forms;

// The Foundation's own index factory resolver, and the tab bar renderer for the app's tab page.
[assembly: Dependency(typeof(norvilor.BTApp.Foundation.DataStorage.LuceneIndexFactoryResolver))]
[assembly: ExportRenderer(typeof(norvilor.BTApp.Frontend.Pages.TabPage), typeof(MyApp.Droid.Renderers.MyTabbedPageRenderer))]
