/*
 * Restyles the AppCompat tabbed page on Android. After the base renderer handles an element
 * change, it walks the whole native view tree under the renderer's ViewGroup. It sets the top
 * padding of each bottom navigation item to 9 dp and makes each other text view draw transparent
 * text. A recursive helper flattens the tree into a de-duplicated list, and the loop checks each
 * entry by type.
 */
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Support.Design.Widget;
using Android.Views;
using Android.Widget;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms.Internals;
using Xamarin.Forms;

namespace MyApp.Droid.Renderers
{
    public class MyTabbedPageRenderer : Xamarin.Forms.Platform.Android.AppCompat.TabbedPageRenderer
    {
        public MyTabbedPageRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<TabbedPage> e)
        {
            base.OnElementChanged(e);

            var childViews = GetAllChildViews(ViewGroup);

            var density = Resources.DisplayMetrics.Density;
            // Converts 9 dp to pixels, rounding to the nearest pixel: at density 2.625 this is 9 ×
            // 2.625 + 0.5 = 24.125, which truncates to 24 px.
            int actualPx = (int)((9 * density) + 0.5f);

            foreach (var childView in childViews)
            {
                if (childView is Android.Support.Design.Internal.BottomNavigationItemView navItem)
                {
                    navItem.SetPadding(navItem.PaddingLeft, actualPx, navItem.PaddingRight, navItem.PaddingBottom);
                }
                else if (childView is TextView textView)
                {
                    // Labels text color
                    textView.SetTextColor(Android.Graphics.Color.Transparent);
                }
            }
        }

        private List<Android.Views.View> GetAllChildViews(Android.Views.View view)
        {
            var group = view as Android.Views.ViewGroup;

            if (group == null)
            {
                // View is not a group and has no children
                return new List<Android.Views.View> { view };
            }

            var result = new List<Android.Views.View>();

            for (var i = 0; i < group.ChildCount; i++)
            {
                var child = group.GetChildAt(i);

                // Add the child as well as its children recursively
                var childList = new List<Android.Views.View> { child };
                // For a child that is not a group, this call returns a list holding just that
                // child, so each leaf is added twice; the Distinct at the end drops the copy.
                childList.AddRange(GetAllChildViews(child));

                result.AddRange(childList);
            }

            // Remove duplicates and return
            return result.Distinct().ToList();
        }
    }
}
