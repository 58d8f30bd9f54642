/*
 * Shows one stored historic version of a lubricator on a detail page. The constructor takes the
 * list row's lubricator along with its connection and broadcast data. Each value property then
 * reads from one of the two data blocks based on the lubricator's Source: broadcast data when
 * Source is Broadcast, and connection data for any other source. Values are computed on every
 * read, and no setter here raises a change notification, so the page shows whatever the properties
 * hold when it binds.
 */
using norvilor.BTApp.Foundation;
using norvilor.BTApp.Foundation.Extensions;
using norvilor.BTApp.Foundation.Models.DataAccess;
using norvilor.BTApp.Foundation.Models;
using norvilor.BTApp.Foundation.Support;
using norvilor.BTApp.Frontend.ViewModel.Base;
using System;
using System.Globalization;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace norvilor.BTApp.Frontend.ViewModel
{
    public class LubricatorHistoryDetailPageVM : VMBase
    {
        /// <summary>
        /// Besides the lubricator, this row supplies the ready-made received date, time and source
        /// strings reused below.
        /// </summary>
        public LubricatorHistoryListItemVM LubricatorHistoryVM;
        public Lubricator Lubricator { get; set; }

        private Xamarin.Forms.INavigation navigation;

        private LubricatorConnectionData connectionData;

        private LubricatorBroadcastData broadcastData;

        /// <summary>
        /// A zero-height absolute length, used to collapse grid rows that only connection data can
        /// fill.
        /// </summary>
        private Xamarin.Forms.GridLength noGrid = new Xamarin.Forms.GridLength(0, Xamarin.Forms.GridUnitType.Absolute);

        public LubricatorHistoryDetailPageVM(LubricatorHistoryListItemVM lubricatorHistoryVM, Xamarin.Forms.INavigation navigation)
        {
            this.navigation = navigation;
            this.LubricatorHistoryVM = lubricatorHistoryVM;
            // Lubricator must be assigned first, because the next two lines read their data from
            // it.
            Lubricator = LubricatorHistoryVM.Lubricator;
            ConnectionData = Lubricator.ConnectionData;
            BroadcastData = Lubricator.BroadcastData;

        }

        /// <summary>
        /// The setter only stores a different reference and raises no PropertyChanged, so a later
        /// change does not reach already-bound controls.
        /// </summary>
        public LubricatorConnectionData ConnectionData
        {
            get => connectionData;
            set
            {
                if (connectionData != value)
                {
                    connectionData = value;
                }
            }
        }

        public LubricatorBroadcastData BroadcastData
        {
            get => broadcastData;
            set
            {
                if (broadcastData != value)
                {
                    broadcastData = value;
                }
            }
        }

        public LubricatorCanisterType LcSize 
        {
            get
            {
                // Any source other than Broadcast, such as Connection or ZALVEVEL, is read from
                // ConnectionData, so that block must be present for those sources.
                return Lubricator.Source != Lubricator.DataSource.Broadcast ? ConnectionData.LcSize : BroadcastData.CanisterSize;
            }
            
        }

        public float RemainingVolume
        {
            get
            {
                 return Lubricator.Source != Lubricator.DataSource.Broadcast ? ConnectionData.RemainingVolume : BroadcastData.LcLevel;
            }

        }

        public int RunTimeValue
        {
            get
            {
                 // For connection data the value is derived from SetPeriod through
                 // GetRuntimeValue; a broadcast carries it directly.
                 return Lubricator.Source != Lubricator.DataSource.Broadcast ? ConnectionData.SetPeriod.GetRuntimeValue() : BroadcastData.RunTimeValue;
            }

        }

        public RunTimeBaseUnit RunTimeBase
        {
            get
            {
                // BroadcastData.RunTimeBase is nullable, and .Value throws
                // InvalidOperationException when it has no value, so broadcast versions need a
                // base unit.
                return Lubricator.Source != Lubricator.DataSource.Broadcast ? (RunTimeBaseUnit)ConnectionData.SetPeriod.GetRuntimeBase() : BroadcastData.RunTimeBase.Value;
            }

        }

        public string ImageSource => ImageHandler.GetImageSource(Lubricator);

        public double ImageHeightRequest
        {
            get
            {
                var displayInfo = DeviceDisplay.MainDisplayInfo;
                // Pixels divided by density give device-independent units, and a third of that is
                // used: 2400 px at density 3 gives 800, so the height is 267 (266.67 rounded).
                return Math.Round(displayInfo.Height / displayInfo.Density / 3);
            }
        }

        public bool IsPlaceholderImage => string.Equals(ImageHandler.LubricatorPlaceholderImage, ImageSource);

        public string TimeReceived => LubricatorHistoryVM.LubricatorReceivedDate + " " + LubricatorHistoryVM.LubricatorReceivedTime;

        /// <summary>
        /// The caption comes from the signed-in user, not from the lubricator.
        /// </summary>
        public string Customer => UserDataAccess.GetUser.UserModel.CustomerCaption;

        public string DeviceStateIcon => CheckLubricatorCurrentStatus();

        /// <summary>
        /// Non-broadcast versions get 40-unit rows and 1-unit separator lines; broadcast versions
        /// collapse both to zero height because they lack these values.
        /// </summary>
        public GridLength RowHeight => Lubricator.Source != Lubricator.DataSource.Broadcast ? new Xamarin.Forms.GridLength(40, Xamarin.Forms.GridUnitType.Absolute) : noGrid;
        public GridLength LineHeight => Lubricator.Source != Lubricator.DataSource.Broadcast ? new Xamarin.Forms.GridLength(1.0, Xamarin.Forms.GridUnitType.Absolute) : noGrid;

        public string DeviceStateText
        {
            get
            {
                var deviceState = Lubricator.Source == Lubricator.DataSource.Broadcast ? BroadcastData.Status : ConnectionData.DeviceState;

                // For a null nullable status, ToString returns an empty string, so an unknown
                // state yields no text.
                if (!string.IsNullOrWhiteSpace(deviceState.ToString()))
                {
                    // Ok and OFF already show through the state icon, so they get no text;
                    // any other state is looked up by name in the resources.
                    if (deviceState != LubricatorStatus.OFF && deviceState != LubricatorStatus.Ok)
                    {
                        // The resource key is built from the enum member's name, so every
                        // displayed state needs a matching "LubricatorDeviceState_" entry.
                        return ResourceLoader.Instance[$"LubricatorDeviceState_{deviceState}"];
                    }
                }

                return string.Empty;
            }
        }

        public string LastExchange
        {
            get
            {
                // "-" covers both a missing ConnectionData and a missing LastExchange date.
                if (ConnectionData?.LastExchange == null)
                {
                    return "-";
                }

                // .Date drops the time of day, so only the culture's short date is shown.
                var lastExchange = ConnectionData.LastExchange.Value.Date;

                var shortDatePattern = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;

                return lastExchange.ToString(shortDatePattern, CultureInfo.CurrentCulture);
            }
        }

        public string NextExchange
        {
            get
            {
                // NextExchange is read as a plain value here, so the "-" fallback only applies
                // when ConnectionData itself is null.
                return ConnectionData?.NextExchange.Date.ToString(CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentCulture) ?? "-";
            }
        }

        public string LubricatorDataSource => LubricatorHistoryVM.LubricatorSource;

        /// <summary>
        /// Null and every state other than OFF and Ok map to Attention.png; unlike the list rows,
        /// conflict and unlinked states are not checked here.
        /// </summary>
        private string CheckLubricatorCurrentStatus()
        {
            var deviceState = Lubricator.Source == Lubricator.DataSource.Broadcast ? BroadcastData.Status : ConnectionData.DeviceState;

            if (deviceState.HasValue)
            {
                switch (deviceState)
                {
                    case LubricatorStatus.OFF:
                        return "OFF.png";
                    case LubricatorStatus.Ok:
                        return "OK.png";
                }
            }
            return "Attention.png";
        }

    }
}
