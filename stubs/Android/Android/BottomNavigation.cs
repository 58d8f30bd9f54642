// Stand-in for the Android support library's bottom navigation bar: the bar and one item view per
// tab.
using Android.Content;
using Android.Views;

namespace Android.Support.Design.Widget
{
    public class BottomNavigationView : ViewGroup
    {
        public BottomNavigationView(Context context) : base(context)
        {
        }
    }
}

namespace Android.Support.Design.Internal
{
    public class BottomNavigationItemView : ViewGroup
    {
        public BottomNavigationItemView(Context context) : base(context)
        {
        }
    }
}
