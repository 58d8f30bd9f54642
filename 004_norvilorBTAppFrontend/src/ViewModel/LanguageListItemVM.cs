using norvilor.BTApp.Frontend.ViewModel.Base;
using System.Globalization;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
    /// <summary>
    /// Ein Eintrag im LanguageSettingsDialog
    /// </summary>
    public class LanguageListItemVM : VMBase
    {
        /// <summary>
        /// One entry per language; the culture is created from the name passed to the constructor.
        /// </summary>
        private CultureInfo languageCulture;

        /// <summary>
        /// Gibt das CultureInfo der im Eintrag zu verwendenden Sprache an
        /// </summary>
        public CultureInfo LanguageCulture
        {
            get => this.languageCulture;
            set
            {
                if (this.languageCulture != value)
                {
                    this.languageCulture = value;
                    OnPropertyChanged(nameof(LanguageCulture));
                    OnPropertyChanged(nameof(LanguageDisplayName));
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        /// <summary>
        /// Gibt an, ob dieser Eintrag mit der ausgewählten Sprache in den Einstellungen übereinstimmt
        /// </summary>
        public bool IsSelected => this.LanguageCulture.TwoLetterISOLanguageName.Equals(
            Application.Current.Properties["UICulture"] as string);

        /// <summary>
        /// Gibt den anzuzeigenden Namen des Eintrags zurück
        /// </summary>
        public string LanguageDisplayName => ResourceLoader.Instance["Language_" + this.LanguageCulture.EnglishName];

        /// <summary>
        /// Initialisiert einen Eintrag im Dialog
        /// </summary>
        /// <param name="languageName">Name des CultureInfo Objektes für die Sprache</param>
        public LanguageListItemVM(string languageName)
        {
            this.LanguageCulture = new CultureInfo(languageName);
        }
    }
}
