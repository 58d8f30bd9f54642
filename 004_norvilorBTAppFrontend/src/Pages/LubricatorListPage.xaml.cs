/*
 * Code-behind for a Xamarin.Forms page that hands its navigation service to a view model, binds to
 * it and forwards appearing and disappearing events to it, while a tap handler focuses or
 * unfocuses the search bar and fades the search row depending on the row's visibility.
 */
using System;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LubricatorListPage : ContentPage
    {
        private LubricatorListPageVM viewModel = null;

        public LubricatorListPage()
        {
            this.InitializeComponent();
            // The view model receives this page's Navigation object.
            viewModel = new LubricatorListPageVM(this.Navigation);
            // The XAML bindings resolve against the view model once it is set as BindingContext.
            this.BindingContext = viewModel;
        }

        /// <summary>
        /// When the search row is visible, focus the search bar, otherwise drop focus and fade the
        /// row out.
        /// </summary>
        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            if (searchRow.IsVisible)
            {
                searchBar.Focus();
                // FadeTo only animates Opacity over 700 ms and leaves IsVisible unchanged.
                searchRow.FadeTo(1.0, 700, Easing.BounceOut);
            }
            else
            {
                searchBar.Unfocus();
                searchRow.FadeTo(0.0, 700, Easing.BounceIn);
            }
        }

        protected override void OnAppearing()
        {
            viewModel.OnAppearing();
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            viewModel.OnDisappearing();
            base.OnDisappearing();
        }

    }
}
