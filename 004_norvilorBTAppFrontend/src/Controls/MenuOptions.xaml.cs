/*
 * A menu of four tappable labels: each tap briefly shows the label's text in a highlight color,
 * then opens a terms, privacy, imprint or website page in the browser. The constructor reads both
 * colors from application resources into fields that every tap handler shares, then sets all
 * labels to the unselected color.
 */
using System;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using norvilor.BTApp.Foundation.Configuration;

namespace norvilor.BTApp.Frontend.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuOptions : ContentView
    {
        private Color finalColor;
        private Color initialColor; 
        public MenuOptions()
        {
            InitializeComponent();

            // The cast fails if a resource key is missing or holds something other than a Color;
            // this must follow InitializeComponent because SetDefaultIconAndTextColor uses the
            // labels.
            finalColor = (Color)Application.Current.Resources["BottomTabUnSelectedItemBackgroundColor"];
            initialColor = (Color)Application.Current.Resources["BottomTabHighlightedBackground"];
            SetDefaultIconAndTextColor();
        }

        private void lblTAndC_Tapped(object sender, EventArgs e)
        {
            AnimateLabel(lblTAndC, 1500, initialColor, finalColor, 1);
            LoadWebPage(MenuItems.TermsAndConditions);
        }

        private void lblPrivacy_Tapped(object sender, EventArgs e)
        {
            AnimateLabel(lblPrivacy, 1500, initialColor, finalColor, 1);
            LoadWebPage(MenuItems.Privacy);
        }

        private void lblImprint_Tapped(object sender, EventArgs e)
        {
            AnimateLabel(lblImprint, 1500, initialColor, finalColor, 1);
            LoadWebPage(MenuItems.Imprints);
        }

        private void lblWebsite_Tapped(object sender, EventArgs e)
        {
            AnimateLabel(lblWebsite, 1500, initialColor, finalColor, 1);
            LoadWebPage(MenuItems.Website);
        }

        /// <summary>
        /// The tick callback ignores the animated value and picks the color from repeatCount alone:
        /// initialColor while it is 0, finalColor after. The finished callback increments
        /// repeatCount, and the repeat predicate keeps going only while it is below repeatCountMax.
        /// </summary>
        public void AnimateLabel(Label view, uint duration, Color initialColor, Color finalColor, int repeatCountMax)
        {
            // Captured by all three callbacks, so each call starts its own count from zero.
            int repeatCount = 0;
            view.Animate("changedBG",
                        new Animation(val =>
                        {
                            if (repeatCount == 0)
                            {
                                view.TextColor = initialColor;
                            }
                            else
                            {
                                view.TextColor = finalColor;
                            }
                        },
                        0, 1),
                        duration,
                        250,
                        null,
                        (val, b) => repeatCount++,
                        () => repeatCount < repeatCountMax);
        }

        public void LoadWebPage(MenuItems selectedItem)
        {
            // Exactly "en" selects the English URI; any other language string falls through to the
            // German one.
            var language = App.AppInstance.GetLanguage();
            string uri = string.Empty;

            switch (selectedItem)
            {
                case MenuItems.TermsAndConditions:
                    uri = language == "en" ? BaseConfig.Instance.TermsAndConditionsUriEn : BaseConfig.Instance.TermsAndConditionsUriDe;
                    break;
                case MenuItems.Imprints:
                    uri = language == "en" ? BaseConfig.Instance.ImprintUriEn : BaseConfig.Instance.ImprintUriDe;
                    break;
                case MenuItems.Website:
                    uri = language == "en" ? BaseConfig.Instance.WebsiteUriEn : BaseConfig.Instance.WebsiteUriDe;
                    break;
                case MenuItems.Privacy:
                    uri = language == "en" ? BaseConfig.Instance.PrivacyUriEn : BaseConfig.Instance.PrivacyUriDe;
                    break;
                // An unmatched item leaves uri empty, and it is still passed to the browser.
                default:
                    break;
            }
            // The returned task is not awaited, so the tap handler returns before the page opens.
            Browser.OpenAsync(uri);
        }

        /// <summary>
        /// Each of the four labels gets finalColor, the unselected look.
        /// </summary>
        public void SetDefaultIconAndTextColor()
        {
            lblTAndC.TextColor = lblImprint.TextColor = lblPrivacy.TextColor = lblWebsite.TextColor = finalColor;
        }
    }
}
