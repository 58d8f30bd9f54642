/*
 * Shows the languages listed in AppSettings as LanguageListItemVM items for a settings page.
 * Tapping one stores its two-letter ISO code in Application.Current.Properties under "UICulture"
 * and switches ResourceLoader to that language. It then rebuilds the list, creating new item view
 * models after the switch.
 */
using norvilor.BTApp.Frontend.Config;
using norvilor.BTApp.Frontend.ViewModel.Base;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
    public class SettingsPageVM : VMBase
    {
        private ObservableCollection<LanguageListItemVM> supportedLanguages;

        public SettingsPageVM()
        {
            this.SupportedLanguages = new ObservableCollection<LanguageListItemVM>();
            this.LoadLanguages();
        }

        public bool IsBackButtonVisible
        {
            get
            {
                // Hidden on phones and shown on every other idiom.
                return (Xamarin.Forms.Device.Idiom == TargetIdiom.Phone) ? false : true;
            }
        }

        public ObservableCollection<LanguageListItemVM> SupportedLanguages
        {
            get
            {
                return this.supportedLanguages;
            }

            set
            {
                this.supportedLanguages = value;
                OnPropertyChanged("SupportedLanguages");
            }
        }

        #region Commands

        public ICommand LanguageSelectedCommand
        {
            get
            {
                // A new command is built on each get; taps on items of any other type are ignored.
                return new Xamarin.Forms.Command<ItemTappedEventArgs>(listItem =>
                {
                    if (listItem.Item is LanguageListItemVM languageItem)
                    {
                        string selectedLanguage = languageItem.LanguageCulture.TwoLetterISOLanguageName;
                        // Dictionary Add throws on an existing key, so an existing entry is
                        // overwritten instead.
                        if (Application.Current.Properties.ContainsKey("UICulture"))
                        {
                            Application.Current.Properties["UICulture"] = selectedLanguage;
                        }
                        else
                        {
                            Application.Current.Properties.Add("UICulture", selectedLanguage);
                        }

                        ResourceLoader.Instance.ChangeLanguage(selectedLanguage);
                        // The items are recreated after ChangeLanguage, so each new
                        // LanguageListItemVM is built while the new language is active.
                        this.LoadLanguages();
                    }
                });
            }
        }

        private void LoadLanguages()
        {
            // Clears the existing collection in place, keeping the instance the view is bound to.
            this.SupportedLanguages.Clear();

            foreach (var language in AppSettings.Instance.SupportedLanguages)
            {
                this.SupportedLanguages.Add(new LanguageListItemVM(language));
            }

            OnPropertyChanged("SupportedLanguages");
        }

        #endregion Commands
    }
}
