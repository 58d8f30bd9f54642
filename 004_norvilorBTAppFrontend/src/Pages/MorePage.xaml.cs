/*
 * A Xamarin.Forms page that binds to a MenuPageVM and gives tap feedback on its settings,
 * customers and FAQ labels. Both constructors read two colours from the application resources, and
 * each tap handler passes them to AnimateLabel, which changes the tapped label's text colour over
 * a 1500 ms animation.
 */
namespace norvilor.BTApp.Frontend.Pages
{
    using System;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using norvilor.BTApp.Frontend.ViewModel;
    using static Xamarin.Essentials.Permissions;
    using Xamarin.Essentials;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MorePage : ContentPage
    {
        Color finalColor;
        Color initialColor;
        public MorePage(MenuPageVM menuPageVM)
        {
            this.BindingContext = menuPageVM;

            // Both keys must exist in the application resources and hold a Color, or the lookup or
            // cast throws.
            finalColor = (Color)Xamarin.Forms.Application.Current.Resources["BottomTabUnSelectedItemBackgroundColor"];
            initialColor = (Color)Xamarin.Forms.Application.Current.Resources["BottomTabHighlightedBackground"];

            InitializeComponent();

        }

        public MorePage()
        {
            // Builds its own view model from this page's Navigation when none is supplied.
            this.BindingContext = new MenuPageVM(this.Navigation);

            finalColor = (Color)Xamarin.Forms.Application.Current.Resources["BottomTabUnSelectedItemBackgroundColor"];
            initialColor = (Color)Xamarin.Forms.Application.Current.Resources["BottomTabHighlightedBackground"];

            InitializeComponent();
        }

        void lblSettings_Tapped(object sender, System.EventArgs e)
        {
            AnimateLabel(lblSettings, 1500, initialColor, finalColor, 1);
        }

        void lblCustomers_Tapped(object sender, System.EventArgs e)
        {
            AnimateLabel(lblCustomers, 1500, initialColor, finalColor, 1);
        }

        void lblFaq_Tapped(object sender, System.EventArgs e)
        {
            AnimateLabel(lblFaq, 1500, initialColor, finalColor, 1);
        }

        public void AnimateLabel(Label view, uint duration, Color initialColor, Color finalColor, int repeatCountMax)
        {
            // The callbacks below capture this. While it is zero the text takes initialColor, and
            // after finished raises it the text takes finalColor. Repeat keeps the animation
            // running while it stays below repeatCountMax.
            int repeatCount = 0;
            view.Animate("changedBG", new Animation(val =>
            {
                if (repeatCount == 0) view.TextColor = initialColor;
                else view.TextColor = finalColor;
            }, 0, 1), length: duration, rate: 250, finished: (val, b) =>
            {
                repeatCount++;
            }, repeat: () => repeatCount < repeatCountMax);
        }
    }
}
