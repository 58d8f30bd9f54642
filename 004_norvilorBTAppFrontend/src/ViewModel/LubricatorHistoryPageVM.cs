/*
 * Lists every stored historic version of one lubricator and opens a detail page for a tapped row.
 * The constructor creates the collection and then fills it synchronously from LubricatorAccess.
 * Taps are debounced: each tap runs on a thread-pool task, cancels the tap still pending before
 * it, and waits 300 ms. Only a tap that is not superseded within that window navigates, and the
 * push is run on the main thread.
 */
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Foundation.Support;
using norvilor.BTApp.Frontend.Pages;
using norvilor.BTApp.Frontend.ViewModel.Base;
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using norvilor.BTApp.Foundation;

namespace norvilor.BTApp.Frontend.ViewModel
{
    public class LubricatorHistoryPageVM : VMBase
    {
        public LubricatorListItemVM LubricatorItemVM { get; set; }
        private Xamarin.Forms.INavigation navigation;
        private ObservableCollection<LubricatorHistoryListItemVM> lubricatorHistory;       
        /// <summary>
        /// Debounce window in milliseconds.
        /// </summary>
        private const int delay = 300;
        /// <summary>
        /// Guards the swap of delayCancelTokenSource between taps that run on different threads.
        /// </summary>
        private object delayLock = new object();
        private CancellationTokenSource delayCancelTokenSource;

        public LubricatorHistoryPageVM(LubricatorListItemVM lubricator, INavigation navigation)
        {
            this.navigation = navigation;
            this.LubricatorItemVM = lubricator;
            // The collection must exist before loading, because loading adds to it item by item.
            LubricatorHistory = new ObservableCollection<LubricatorHistoryListItemVM>();
            LoadLubricatorHistoryVersions(lubricator.Lubricator);
        }

        public string ImageSource => ImageHandler.GetImageSource(LubricatorItemVM.Lubricator);

        public double ImageWidthRequest => CalculateLubricatorImageWidth();
       

        public ObservableCollection<LubricatorHistoryListItemVM> LubricatorHistory
        {
            get => lubricatorHistory;
            set
            {
                if (lubricatorHistory != value)
                {
                    lubricatorHistory = value;
                    // Notification fires only when a new collection instance is assigned; adding
                    // items notifies through ObservableCollection itself.
                    OnPropertyChanged(nameof(LubricatorHistory));
                }
            }
        }

        public ICommand LubricatorHistoryItemTappedCommand
        {
            get
            {
                // Each read builds a new Command, and the tap work is started with Task.Run
                // without being awaited, so the handler returns at once.
                return new Command<ItemTappedEventArgs>((listItem) => Task.Run(() => OpenDetailUIAction(listItem)));
            }
        }

        private double CalculateLubricatorImageWidth()
        {
            var displayInfo = DeviceDisplay.MainDisplayInfo;
            var width = displayInfo.Width / displayInfo.Density;

            // Any idiom other than phone gets a fixed width of 75; a phone gets one eighth of the
            // screen width, so 1080 px at density 2.75 gives about 392.7 units and a width of 49.
            if (Device.Idiom != TargetIdiom.Phone)
            {
                return 75;
            }

            return Math.Round(width / 8);
        }

        private void LoadLubricatorHistoryVersions(Foundation.Lubricator lubricator)
        {
            // ToList reads all versions before the loop adds rows.
            var historyLubricators = LubricatorAccess.Shared.GetAllHistoricVersionsForLubricator(lubricator).ToList();

            foreach (var lubr in historyLubricators)
            {
                LubricatorHistory.Add(new LubricatorHistoryListItemVM(lubr));
            }
        }

        private void OpenDetailUIAction(ItemTappedEventArgs listItem)
        {
            CancellationToken token;
            lock (delayLock)
            {
                // Cancels the previous tap's token if it is still pending, so that tap will not
                // navigate.
                if (delayCancelTokenSource?.IsCancellationRequested == false)
                {
                    delayCancelTokenSource.Cancel();
                }
                delayCancelTokenSource = new CancellationTokenSource();
                token = delayCancelTokenSource.Token;
            }

            // Blocks this worker thread for up to 300 ms and returns early if a newer tap cancels
            // the token; with taps at 0 and 100 ms, the first wakes cancelled at 100 ms and the
            // second navigates at about 400 ms.
            token.WaitHandle.WaitOne(delay);

            if (!token.IsCancellationRequested)
            {
                // Tapped items of any other type are ignored.
                if (listItem.Item is LubricatorHistoryListItemVM historyItem)
                {
                    // Navigation has to run on the UI thread, while this method runs on a
                    // thread-pool thread.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await navigation.PushAsync(new LubricatorHistoryDetailPage(historyItem));
                    });
                }
            }
        }
    }
}
