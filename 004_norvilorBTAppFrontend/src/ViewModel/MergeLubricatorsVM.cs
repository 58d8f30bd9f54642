/*
 * Lists the unlinked lubricators of the current user's area and merges a tapped one into the
 * lubricator passed to the constructor. The list is filtered once, at construction, by a
 * case-insensitive match of area ids. The tap command then goes through a fixed sequence of
 * checks: busy state, network access and user confirmation. Only after all three pass does it call
 * the server merge. On success it refreshes the shared detail page view model and pops this page;
 * on failure it logs the error and shows it to the user.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.ApiConnection;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Frontend.Helper;
using norvilor.BTApp.Frontend.ViewModel.Base;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
    /// <summary>
    /// Lists the unlinked lubricators of the user's area (server entries without a MAC address); a
    /// tap merges the tapped one into the lubricator of the detail page.
    /// </summary>
    public class MergeLubricatorsVM : VMBase
    {
        private readonly INavigation navigation;
        private readonly Lubricator lubricator;
        private bool isBusy;

        public MergeLubricatorsVM(INavigation navigation, Lubricator lubricator)
        {
            this.navigation = navigation;
            this.lubricator = lubricator;

            // A user without a model gives a null area id, and string.Equals then matches only
            // lubricators whose area id is null as well.
            var areaId = UserDataAccess.GetUser.UserModel?.AreaId;
            Lubricators = new ObservableCollection<Lubricator>(LubricatorAccess.Shared.GetAllUnlinkedLubricators()
                .Where(l => string.Equals(l.CustomerAreaId, areaId, StringComparison.OrdinalIgnoreCase)));
        }

        public ObservableCollection<Lubricator> Lubricators { get; }

        /// <summary>
        /// Change is raised only when the value really changes; besides driving the busy indicator,
        /// the flag makes the tap command ignore taps while a merge is awaited.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return isBusy;
            }
            set
            {
                if (isBusy != value)
                {
                    isBusy = value;
                    OnPropertyChanged(nameof(IsBusy));
                }
            }
        }

        /// <summary>
        /// The merge needs the server, so it is refused offline; after confirmation the merged
        /// entry replaces the lubricator's and the page closes.
        /// </summary>
        public ICommand LubricatorTappedCommand
        {
            get
            {
                return new Xamarin.Forms.Command<ItemTappedEventArgs>(async listItem =>
                {
                    // The server merge takes the source's ZalvevelAppId, so a tapped item that is
                    // not a Lubricator or has no such id is ignored, as is any tap during a
                    // running merge.
                    if (IsBusy || !(listItem.Item is Lubricator source) || !source.ZalvevelAppId.HasValue)
                    {
                        return;
                    }

                    // Anything short of full internet access, such as a local-only or constrained
                    // network, counts as offline here.
                    if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                    {
                        await MessageBox.ShowMessageBoxAsync(string.Empty, ResourceLoader.Instance["Merge_InternetConnectivity"], ResourceLoader.Instance["Ok"]);
                        return;
                    }

                    if (!await MessageBox.ShowMessageBoxAsync(string.Empty, ResourceLoader.Instance["Merge_Confirmation"], ResourceLoader.Instance["Accept"], ResourceLoader.Instance["Cancel"]))
                    {
                        return;
                    }

                    IsBusy = true;
                    // The merge always targets the detail lubricator's Id and sends the stored
                    // user model along with the request.
                    MergeLubricatorResult result = await SynchronizationManager.PerformMergeAsync(UserDataAccess.GetUser.UserModel, source.ZalvevelAppId.Value, lubricator.Id);
                    IsBusy = false;

                    if (result.Succeeded)
                    {
                        // The detail page shows the lubricator as the merge stored it.
                        LubricatorDetailPageVM.Instance.UpdateLubricatorDetailPage(LubricatorDetailPageVM.Instance.LubricatorVM, navigation);
                        await navigation.PopAsync();
                    }
                    else
                    {
                        // The failure's source exception is logged, and its message is the text of
                        // the alert shown to the user.
                        Logging.Instance.LogException(result.Exception.SourceException);
                        await MessageBox.ShowMessageBoxAsync(string.Empty, result.Exception.SourceException.Message, ResourceLoader.Instance["Ok"]);
                    }
                });
            }
        }
    }
}
