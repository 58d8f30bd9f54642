/*
 * A tappable label that selects its own tab in the TabControl two levels up. Tapping makes it that
 * control's selected button, and hiding it asks the control to redraw if it was the selected one.
 * Both paths look up the grandparent and throw ArgumentException unless its exact type is
 * TabControl.
 */
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.Controls
{
    public class TabButton : Label
    {
        public TabButton()
        {
            BackgroundColor = Color.Transparent;
            HorizontalOptions = LayoutOptions.Start;
            Padding = new Thickness(5);
            FontSize = 15;
            var tap = new TapGestureRecognizer();
            tap.Tapped += TabButton_Clicked;
            GestureRecognizers.Add(tap);
        }

        private void TabButton_Clicked(object sender, EventArgs e)
        {
            ValidateParent().SelectedTabButton = this;
        }

        private TabControl ValidateParent()
        {
            if (Parent != null && Parent.Parent != null && Parent.Parent.GetType() == typeof(TabControl))
                return (TabControl)Parent.Parent;
            throw new ArgumentException("Grandparent of TabButton must be TabControl!");
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // This runs only when IsVisible becomes false, so hiding a button before it sits under
            // a TabControl throws.
            if (propertyName == "IsVisible" && !IsVisible)
                ValidateParent().InvalidateUI(this);
        }
    }
}
