// Stand-in for Xamarin.Forms.Platform.Android's tabbed page renderer and renderer registration:
// the renderer builds a bottom navigation bar with one item per tab, each holding its title.
using System;
using Android.Content;
using Android.Support.Design.Internal;
using Android.Support.Design.Widget;
using Android.Widget;

namespace Xamarin.Forms
{
    /// <summary>
    /// Renderer registration and a tabbed page renderer that draws one bar of tab titles.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement NewElement { get; }

        public TElement OldElement { get; }
    }
}

namespace Xamarin.Forms.Platform.Android.AppCompat
{
    public class TabbedPageRenderer : global::Android.Views.ViewGroup
    {
        public TabbedPageRenderer(Context context) : base(context)
        {
        }

        public TabbedPage Element { get; private set; }

        public global::Android.Views.ViewGroup ViewGroup => this;

        public void SetElement(TabbedPage element)
        {
            var oldElement = Element;
            Element = element;
            OnElementChanged(new ElementChangedEventArgs<TabbedPage>(oldElement, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TabbedPage> e)
        {
            if (e.NewElement == null)
            {
                return;
            }
            // This stub always makes a bottom bar of titles only; Xamarin.Forms uses top tabs
            // unless placement is Bottom, and adds icons.
            var bar = new BottomNavigationView(Context);
            foreach (var page in e.NewElement.Children)
            {
                var item = new BottomNavigationItemView(Context);
                item.AddView(new TextView(Context) { Text = page.Title });
                bar.AddView(item);
            }
            AddView(bar);
        }
    }
}
