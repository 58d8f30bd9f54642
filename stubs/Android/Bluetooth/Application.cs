// Stand-in for Android's Application (Mono.Android): only Application.Context, the context the
// Android head connects to lubricators with.
namespace Android.App
{
    public class Application : global::Android.Content.Context
    {
        /// <summary>
        /// The context of the whole app, there from the start.
        /// </summary>
        public static global::Android.Content.Context Context { get; } = new Application();
    }
}
