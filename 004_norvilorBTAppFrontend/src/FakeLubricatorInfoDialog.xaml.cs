/*
 * Shows a modal page for one fake lubricator, bound to a view model that raises save and delete
 * events. Saving closes the page. Deleting first asks the user to confirm with localized text,
 * then removes the lubricator from the fake adapter and closes the page.
 */
using System;
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Frontend.ViewModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace norvilor.BTApp.Frontend
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FakeLubricatorInfoDialog : ContentPage
    {
        public FakeLubricatorInfoDialog(FakeLubricator lubricator)
        {
            InitializeComponent();

            var viewModel = new FakeLubricatorInfoDialogVM(lubricator);

            viewModel.DeleteLubricatorEvent += ViewModel_DeleteLubricatorEvent;

            viewModel.SaveLubricatorEvent += ViewModel_SaveLubricatorEvent;

            BindingContext = viewModel;
        }

        /// <summary>
        /// The lubricator argument is ignored here; the handler only closes the modal page.
        /// </summary>
        async void ViewModel_SaveLubricatorEvent(object sender, Lubricator e)
        {
            await Navigation.PopModalAsync();
        }

        async void ViewModel_DeleteLubricatorEvent(object sender, Lubricator e)
        {
            // The delete message fills its first placeholder with the lubricator's Id.
            bool yes = await DisplayAlert(ResourceLoader.Instance["FakeLubricatorInfoDialog_DeleteLubTitle"],
                string.Format(ResourceLoader.Instance["FakeLubricatorInfoDialog_DeleteLubInfo"], e.Id),
                ResourceLoader.Instance["Delete"],
                ResourceLoader.Instance["Cancel"]);

            // On cancel, nothing is removed and the page stays open.
            if (yes)
            {
                FakeAdapter.Instance.RemoveFakeLubricator(e as FakeLubricator);

                await Navigation.PopModalAsync();
            }
        }
    }
}
